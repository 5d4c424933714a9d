/*
 * An e-mail form whose verification the presenter brackets with started and finished calls.
 */
using System;

namespace Selbevio.UI.Views
{
	public interface IInvalidRegionView : IEmailView, IView
	{
		event EventHandler SubmitEmailVerificationActivated;

		void OnVerificationStarted ();
		void OnVerificationFinished (bool success);
	}
}
