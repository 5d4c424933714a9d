/*
 * An intro screen that raises sign-up, sign-in and server-choice events; its presenter sets the
 * button texts, toggles the dev-server options and calls OnSessionReady.
 */
using System;

namespace Selbevio.UI.Views
{
	public interface IIntroView : IView
	{
		event EventHandler LaunchSignUp;
		event EventHandler SignInActivated;
		event EventHandler ChooseServerActivated;

		void OnSessionReady ();
		void SetDevServerText (string text);
		void SetSubscribeButtonText (string text);
		void SetSubscriptionExtraInfoText (string text);
		void ShowDevServerOptions (bool show);
	}
}
