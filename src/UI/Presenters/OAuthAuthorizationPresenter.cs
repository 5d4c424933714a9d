/*
 * Runs an app-authorization screen. It first fetches the requesting app's metadata by the view's
 * app key to show the app's name. When the user allows access, it authenticates with the session's
 * email and password, using the view's key and secret. On success, the token and token secret are
 * written back to the view, and each stage reports its start and finish to the view.
 */
using System;

using Selbevio.MobileCarrier;
using Selbevio.UI;
using Hyena;
using Hyena.Json;
using Hyena.Net.OAuth;
using Selbevio.Net;
using Selbevio.Data;
using Selbevio.Data.Models;
using System.Collections.Generic;
using Selbevio.Util;
using Selbevio.Net.Secret;
using Selbevio.Localization;
using Selbevio.UI.Views;

namespace Selbevio.UI.Presenters
{
    public class OAuthAuthorizationPresenter : Presenter<IOAuthAuthorizationView>
    {
        SelbevioOAuth1Service service;

        public OAuthAuthorizationPresenter (IOAuthAuthorizationView view) : base (view)
        {
        	view.AllowOAuthActivated += OnAllowOAuthActivated;

			Session.WebService.GetApplicationMetadata ((response) => {
				// if we fail at this then we fail softly, not using custom app metadata at all.
				if (response.Success) {
					// A failed request leaves AppName unchanged, but
					// OnRequestingAppMetadataFinished is still called with the result.
					view.AppName = response.Result.GetValueOrDefault<string> ("name");
				}
				view.OnRequestingAppMetadataFinished (response.Success);
			}, view.AppKey);

			view.OnRequestingAppMetadataStarted ();
		}

        public override void Dispose ()
        {
			if (view != null) {
				view.AllowOAuthActivated -= OnAllowOAuthActivated;
			}
			service = null;

            base.Dispose ();
        }

		void OnAllowOAuthActivated (object sender, EventArgs e)
		{
			service = new SelbevioOAuth1Service () {
				Credentials = new OAuth1aCredentials() {
					ClientId = view.AppKey,
					ClientSecret = view.AppSecret
                }
            };

			view.OnOAuthStarted ();

			service.Authenticate (Session.Email, Session.Password, (success) => {
				if (!Disposed) {
					if (success) {
						view.TokenKey = service.Credentials.Token;
						view.TokenSecret = service.Credentials.TokenSecret;
					}
					// Called on failure as well, unless the presenter was disposed before the
					// callback ran.
					view.OnOAuthFinished (success);
				}
			});
        }
    }
}
