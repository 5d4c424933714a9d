/*
 * Contract for a sign-in view: it holds email and password fields, raises SignInActivated, and
 * receives callbacks for authentication progress and session readiness.
 */
using System;

namespace Selbevio.UI.Views
{
	public interface ISignInView : IHeaderedView, IView
	{
		event EventHandler SignInActivated;
		string Email { get; set; }
		string Password { get; set; }
		void OnAuthenticationStarted();
		void OnAuthenticationFinished(bool success);
		void OnSessionReady();
		void DoInitialNavigation();
	}
}
