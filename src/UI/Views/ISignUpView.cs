/*
 * Contract for a sign-up view: email input comes from IEmailView, plus a verification trigger
 * event and verification callbacks.
 */
using System;

namespace Selbevio.UI.Views
{
	public interface ISignUpView : IEmailView, IHeaderedView, IView
	{
		event EventHandler SignUpVerificationActivated;
		void OnVerificationStarted();
		void OnVerificationFinished(bool success);
		void OnSessionReady();
	}
}
