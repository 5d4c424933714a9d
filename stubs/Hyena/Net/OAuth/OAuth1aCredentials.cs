// Replacement for part of the Hyena library (Hyena.Net.OAuth), written from its callers in src/
// (OAuthWebService.cs, SelbevioOAuth1Service.cs, OAuthAuthorizationPresenter.cs).

using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;

namespace Hyena.Net.OAuth
{
    // OAuth 1.0a (RFC 5849) client credentials with HMAC-SHA1 signatures. ClientId/ClientSecret
    // are the consumer key and secret. Token/TokenSecret hold the request token after
    // PrepareAuthorization and the access token after FinishAuthorization. Both token answers
    // are read as form-encoded bodies: oauth_token=...&oauth_token_secret=...
    // (the request-token answer may also carry login_url, the page the user is sent to).
    public class OAuth1aCredentials : IOAuthCredentials
    {
        private bool has_access_token;

        public OAuth1aCredentials ()
        {
        }

        public string ClientId { get; set; }
        public string ClientSecret { get; set; }

        // login_url of the request-token answer with oauth_token added; null when not given
        public Uri CallbackUri { get; private set; }

        public string CallbackVerifier { get; set; }

        public string Token { get; private set; }
        public string TokenSecret { get; private set; }

        public bool IsAuthorized {
            get { return has_access_token && !String.IsNullOrEmpty (Token); }
        }

        public void PrepareAuthorization (HttpRequestState response)
        {
            ResetAuthorization ();

            var reply = ReadTokenReply (response);
            if (reply == null) {
                return;
            }

            Token = reply["oauth_token"];
            TokenSecret = reply["oauth_token_secret"];

            string login_url = reply["login_url"];
            Uri login_uri;
            if (!String.IsNullOrEmpty (Token) && Uri.TryCreate (login_url, UriKind.Absolute, out login_uri)) {
                CallbackUri = new Uri (login_uri.AbsoluteUri + (String.IsNullOrEmpty (login_uri.Query) ? "?" : "&") +
                    "oauth_token=" + HttpUtilities.UrlEncode (Token));
            }
        }

        public void FinishAuthorization (HttpRequestState response)
        {
            var reply = ReadTokenReply (response);
            if (reply == null || String.IsNullOrEmpty (reply["oauth_token"]) ||
                String.IsNullOrEmpty (reply["oauth_token_secret"])) {
                ResetAuthorization ();
                return;
            }

            Token = reply["oauth_token"];
            TokenSecret = reply["oauth_token_secret"];
            CallbackVerifier = null;
            has_access_token = true;
        }

        public void ResetAuthorization ()
        {
            has_access_token = false;
            Token = null;
            TokenSecret = null;
            CallbackUri = null;
            CallbackVerifier = null;
        }

        // Signs the request (method, URI, its query string and form body, and the oauth_*
        // parameters) and sets "Authorization: OAuth ..." on it.
        public void AuthorizeHttpRequestState (HttpRequestState requestState)
        {
            var oauth = new List<KeyValuePair<string, string>> ();
            oauth.Add (Pair ("oauth_consumer_key", ClientId ?? String.Empty));
            oauth.Add (Pair ("oauth_nonce", HttpUtilities.NextTokenString (Random.Shared, 32)));
            oauth.Add (Pair ("oauth_signature_method", "HMAC-SHA1"));
            oauth.Add (Pair ("oauth_timestamp", DateTimeOffset.UtcNow.ToUnixTimeSeconds ().ToString ()));
            oauth.Add (Pair ("oauth_version", "1.0"));
            if (!String.IsNullOrEmpty (Token)) {
                oauth.Add (Pair ("oauth_token", Token));
            }
            if (!has_access_token && !String.IsNullOrEmpty (CallbackVerifier)) {
                oauth.Add (Pair ("oauth_verifier", CallbackVerifier));
            }

            var signed = new List<KeyValuePair<string, string>> (oauth);
            signed.AddRange (QueryParameters.FromUri (requestState.RequestUri).Pairs);
            if (requestState.Parameters != null) {
                signed.AddRange (requestState.Parameters.Pairs);
            }

            oauth.Add (Pair ("oauth_signature", Sign (requestState, signed)));

            var header = new StringBuilder ("OAuth ");
            for (int i = 0; i < oauth.Count; i++) {
                if (i > 0) {
                    header.Append (", ");
                }
                header.AppendFormat ("{0}=\"{1}\"", HttpUtilities.UrlEncode (oauth[i].Key),
                    HttpUtilities.UrlEncode (oauth[i].Value));
            }

            requestState.SetHeader ("Authorization", header.ToString ());
        }

        // RFC 5849 3.4: HMAC-SHA1 over METHOD&base-URI&normalized-parameters
        private string Sign (HttpRequestState requestState, List<KeyValuePair<string, string>> parameters)
        {
            var encoded = new List<KeyValuePair<string, string>> ();
            foreach (var pair in parameters) {
                encoded.Add (Pair (HttpUtilities.UrlEncode (pair.Key), HttpUtilities.UrlEncode (pair.Value)));
            }
            encoded.Sort ((a, b) => {
                int order = String.CompareOrdinal (a.Key, b.Key);
                return order != 0 ? order : String.CompareOrdinal (a.Value, b.Value);
            });

            var normalized = new StringBuilder ();
            foreach (var pair in encoded) {
                if (normalized.Length > 0) {
                    normalized.Append ('&');
                }
                normalized.Append (pair.Key).Append ('=').Append (pair.Value);
            }

            string base_uri = requestState.RequestUri.GetComponents (
                UriComponents.SchemeAndServer | UriComponents.Path, UriFormat.UriEscaped);

            string base_string = requestState.RequestMethod.ToUpperInvariant () + "&" +
                HttpUtilities.UrlEncode (base_uri) + "&" + HttpUtilities.UrlEncode (normalized.ToString ());
            string key = HttpUtilities.UrlEncode (ClientSecret) + "&" + HttpUtilities.UrlEncode (TokenSecret);

            using (var hmac = new HMACSHA1 (Encoding.ASCII.GetBytes (key))) {
                return Convert.ToBase64String (hmac.ComputeHash (Encoding.ASCII.GetBytes (base_string)));
            }
        }

        private static QueryParameters ReadTokenReply (HttpRequestState response)
        {
            int status = (int)response.ResponseStatusCode;
            if (status < 200 || status >= 300 || String.IsNullOrEmpty (response.ResponseData)) {
                return null;
            }
            return QueryParameters.Parse (response.ResponseData.Trim ());
        }

        private static KeyValuePair<string, string> Pair (string key, string value)
        {
            return new KeyValuePair<string, string> (key, value);
        }
    }
}
