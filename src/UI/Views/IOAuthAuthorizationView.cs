/*
 * An OAuth authorization screen that raises AllowOAuthActivated when the user allows access.
 */
using System;

namespace Selbevio.UI.Views
{
	public interface IOAuthAuthorizationView : IView
	{
		event EventHandler AllowOAuthActivated;

		/// <summary>
		/// The view supplies the app key and secret; the app name and token come back in through
		/// setters.
		/// </summary>
		string AppKey { get; }
		string AppSecret { get; }
		string AppName { set; }
		string TokenKey { set; }
		string TokenSecret { set; }

		void OnRequestingAppMetadataStarted ();
		void OnRequestingAppMetadataFinished (bool success);
		void OnOAuthStarted ();
		void OnOAuthFinished (bool success);
	}
}
