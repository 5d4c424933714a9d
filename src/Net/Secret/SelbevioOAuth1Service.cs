/*
 * Runs an out-of-band OAuth 1.0a login from an email and password kept in fields across
 * asynchronous requests. Authenticate stores the email, password and an optional completion
 * callback, then starts the OAuth1a out-of-band method. The RequestOutOfBandToken override fetches
 * a request token, posts it with the email and password to the authorize-token URI, and hands the
 * returned oauth_verifier to AccessToken. A missing input, token or verifier ends the flow through
 * OnOAuthAuthenticationComplete, which clears the email and password and reports authorization to
 * the callback. Without an email and password, the base token request runs instead.
 */
using System;

using Hyena;
using Hyena.Json;
using Hyena.Net;
using Hyena.Net.OAuth;

namespace Selbevio.Net.Secret
{
    /// <summary>
    /// Selbevio service with support for OAuth authentication.
    /// </summary>
    public class SelbevioOAuth1Service : SelbevioService
    {
        const string TAG = "SelbevioOAuth1Service";

        static Uri oauth_authorize_token_uri = new Uri ("https://www.auth.example/oauth/authorize_token");
        protected Uri OAuthAuthorizeTokenUri {
            get { return ServiceHost.Follow (oauth_authorize_token_uri); }
        }

        string email;
        string password;
        Action<bool> oauth_complete_callback;
        /// <summary>
        /// Hides the base property with a typed view; the as cast yields null when the base
        /// credentials are not OAuth1aCredentials.
        /// </summary>
        public new OAuth1aCredentials Credentials {
            get { return base.Credentials as OAuth1aCredentials; }
            set { base.Credentials = value; }
        }
        public virtual void Authenticate (string email, string password, Action<bool> oauthCallback = null)
        {
            this.email = email;
            this.password = password;
            oauth_complete_callback = oauthCallback;
            Authenticate (AuthenticationMethod.OAuth1a_OutOfBand);
        }

        public void Deauthenticate ()
        {
            this.email = null;
            this.password = null;
            oauth_complete_callback = null;
            // The old status is read before ResetAuthorization so that the change event reports
            // Authenticated only when the credentials were authorized.
            AuthenticationStatus oldstatus = Credentials.IsAuthorized ? AuthenticationStatus.Authenticated : AuthenticationStatus.NotAuthenticated;
            Credentials.ResetAuthorization ();
            OnAuthenticationStatusChanged (oldstatus, AuthenticationStatus.NotAuthenticated);
        }

        protected override void RequestOutOfBandToken ()
        {
            if (string.IsNullOrEmpty (email) || string.IsNullOrEmpty (password)) {
                base.RequestOutOfBandToken ();
                return;
            }

            OnAuthenticationStatusChanged (AuthenticationStatus.NotAuthenticated, AuthenticationStatus.Authenticating);

            PerformHttp (OAuthRequestTokenUri, QP ("oauth_callback", "oob"), delegate (HttpRequestState token_response) {
                Credentials.PrepareAuthorization (token_response);

                // Checked again after the first response because the fields may have been cleared
                // in the meantime, and an empty Token means no request token was granted.
                if (string.IsNullOrEmpty (email) || string.IsNullOrEmpty (password) || string.IsNullOrEmpty (Credentials.Token)) {
                    OnOAuthAuthenticationComplete ();
                    return;
                }

                PerformHttp (OAuthAuthorizeTokenUri, QP ("email", email, "password", password, "request_token", Credentials.Token), delegate (HttpRequestState auth_response) {
                    password = null; // we can throw away our local copy of the password now

                    JsonObject response = null;
                    // A reply without data is treated like one lacking oauth_verifier, and the
                    // flow completes without an access token.
                    if (auth_response.ResponseData != null) {
                        response = auth_response.JsonObject;
                    }
                    string oauth_verifier = response == null ? null : response.GetValueOrDefault<string> ("oauth_verifier");
                    if (string.IsNullOrEmpty (oauth_verifier)) {
                        OnOAuthAuthenticationComplete ();
                    } else {
                        Credentials.CallbackVerifier = oauth_verifier;
                        AccessToken ();
                    }
                });
            });
        }

        protected override void OnOAuthAuthenticationComplete ()
        {
            email = null;
            password = null;

            if (oauth_complete_callback != null) {
                oauth_complete_callback (Credentials.IsAuthorized);
                // Cleared after the call so that each Authenticate reaches its callback at most
                // once.
                oauth_complete_callback = null;
            }

            base.OnOAuthAuthenticationComplete ();
        }
    }
}
