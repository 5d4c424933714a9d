// Replacement for part of the Hyena library (Hyena.Net.OAuth), written from its callers in src/
// (OAuthWebService.cs, SelbevioSecretService.cs, SessionImplementationBase.cs).

using System;
using System.Collections.Generic;

using Hyena.Json;

namespace Hyena.Net.OAuth
{
    // OAuth 2.0 bearer-token credentials. OAuthWebService sends the token requests (password,
    // refresh_token and client_credentials grants, parameters in the form body) to the token
    // endpoint the service names; FinishAuthorization reads the RFC 6749 JSON answer
    // {"access_token": ..., "refresh_token": ..., ...}.
    public class OAuth2Credentials : IOAuthCredentials
    {
        public OAuth2Credentials ()
        {
        }

        public string ClientId { get; set; }
        public string ClientSecret { get; set; }
        public string Scope { get; set; }

        // OAuth 2 password and client grants have no login page
        public Uri CallbackUri {
            get { return null; }
        }

        public string CallbackVerifier { get; set; }

        public string AccessToken { get; private set; }
        public string RefreshToken { get; private set; }

        // Client-level token (client_credentials grant), sent while no user token exists
        public string TemporaryClientAccessToken { get; set; }

        public bool IsAuthorized {
            get { return !String.IsNullOrEmpty (AccessToken); }
        }

        // Authorization: Bearer <AccessToken, else TemporaryClientAccessToken>; none without either
        public void AuthorizeHttpRequestState (HttpRequestState requestState)
        {
            string token = IsAuthorized ? AccessToken : TemporaryClientAccessToken;
            requestState.SetHeader ("Authorization", String.IsNullOrEmpty (token) ? null : "Bearer " + token);
        }

        // OAuth 2 has no request-token step
        public void PrepareAuthorization (HttpRequestState response)
        {
        }

        // A 2xx JSON answer with access_token sets the tokens (a missing refresh_token keeps the
        // old one); any other outcome clears them, so IsAuthorized is false afterwards.
        public void FinishAuthorization (HttpRequestState response)
        {
            JsonObject json = null;
            int status = (int)response.ResponseStatusCode;
            if (status >= 200 && status < 300) {
                json = response.JsonObject;
            }

            string access_token = GetString (json, "access_token");
            if (String.IsNullOrEmpty (access_token)) {
                AccessToken = null;
                RefreshToken = null;
                return;
            }

            AccessToken = access_token;
            string refresh_token = GetString (json, "refresh_token");
            if (!String.IsNullOrEmpty (refresh_token)) {
                RefreshToken = refresh_token;
            }
        }

        public void ResetAuthorization ()
        {
            AccessToken = null;
            RefreshToken = null;
            TemporaryClientAccessToken = null;
            CallbackVerifier = null;
        }

        // "access_token=...&refresh_token=..." (form-encoded), or null when there is no token
        public string GetAuthorizationString ()
        {
            if (String.IsNullOrEmpty (AccessToken) && String.IsNullOrEmpty (RefreshToken)) {
                return null;
            }

            return new QueryParameters (true,
                "access_token", AccessToken,
                "refresh_token", RefreshToken
            ).ToString ();
        }

        // Restores what GetAuthorizationString gave; null or empty clears the tokens
        public void SetAuthorizationString (string authorization)
        {
            AccessToken = null;
            RefreshToken = null;

            if (String.IsNullOrEmpty (authorization)) {
                return;
            }

            var parameters = QueryParameters.Parse (authorization);
            string access_token = parameters["access_token"];
            string refresh_token = parameters["refresh_token"];
            AccessToken = String.IsNullOrEmpty (access_token) ? null : access_token;
            RefreshToken = String.IsNullOrEmpty (refresh_token) ? null : refresh_token;
        }

        private static string GetString (JsonObject json, string key)
        {
            object value;
            if (json == null || !((IDictionary<string, object>)json).TryGetValue (key, out value) || value == null) {
                return null;
            }
            return value.ToString ();
        }
    }
}
