// Replacement of the Selbevio music service's servers, written from the client's calls (src/): not the
// service's code. This file: OAuth. OAuth 2 token endpoint (/oauth2/token: password, refresh_token and
// client_credentials grants for the app pair of the catalogue; JSON answers; errors are 400, never
// 401/403, which the client takes as "refresh the token") and bearer checks; OAuth 1.0a for third-party
// apps (/oauth/request_token, /oauth/authorize_token with e-mail and password, /oauth/access_token;
// HMAC-SHA1 signatures per RFC 5849 checked against the consumer secret). Tokens live in memory.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace Selbevio.Server
{
    enum TokenKind
    {
        None,     // no credentials sent
        Invalid,  // unknown or expired
        Client,   // an application token (client_credentials)
        User
    }

    class OAuth
    {
        class AccessToken
        {
            public string UserKey, ClientId;
            public DateTime Expires;
        }

        class RequestToken
        {
            public string Token, Secret, ConsumerKey, UserKey, Verifier;
            public DateTime Created;
        }

        class OAuth1Token
        {
            public string Secret, ConsumerKey, UserKey;
        }

        const int TIMESTAMP_WINDOW_SECONDS = 15 * 60;

        readonly Catalogue data;
        readonly object sync = new object ();
        readonly Dictionary<string, AccessToken> access_tokens = new Dictionary<string, AccessToken> ();
        readonly Dictionary<string, AccessToken> refresh_tokens = new Dictionary<string, AccessToken> ();
        readonly Dictionary<string, RequestToken> request_tokens = new Dictionary<string, RequestToken> ();
        readonly Dictionary<string, OAuth1Token> oauth1_tokens = new Dictionary<string, OAuth1Token> ();
        readonly HashSet<string> nonces = new HashSet<string> ();

        public OAuth (Catalogue data)
        {
            this.data = data;
        }

        static HttpReply Error (string error, string description)
        {
            return HttpReply.Json (400, new JsonObject { ["error"] = error, ["error_description"] = description });
        }

        #region OAuth 2

        public HttpReply Token (HttpCall call)
        {
            string client_id = call.Get ("client_id"), client_secret = call.Get ("client_secret");
            var basic = call.Header ("Authorization");
            if (client_id == null && basic != null && basic.StartsWith ("Basic ", StringComparison.OrdinalIgnoreCase)) {
                try {
                    var pair = Encoding.UTF8.GetString (Convert.FromBase64String (basic.Substring (6).Trim ())).Split (new [] { ':' }, 2);
                    client_id = Uri.UnescapeDataString (pair[0]);
                    client_secret = pair.Length > 1 ? Uri.UnescapeDataString (pair[1]) : null;
                } catch (FormatException) {
                }
            }
            if (client_id != data.App.ClientId || client_secret != data.App.ClientSecret) {
                return Error ("invalid_client", "Unknown client or wrong client secret.");
            }

            string user_key = null;
            string refresh = null;
            switch (call.Get ("grant_type")) {
            case "password":
                User user;
                lock (data) {
                    user = data.FindUserByEmail (call.Get ("username"));
                    if (user == null || user.Password != call.Get ("password")) {
                        return Error ("invalid_grant", "Wrong e-mail address or password.");
                    }
                }
                user_key = user.Key;
                break;
            case "refresh_token":
                // a refresh token stays good after use: the client may not keep the one answered
                lock (sync) {
                    AccessToken known;
                    refresh = call.Get ("refresh_token");
                    if (refresh == null || !refresh_tokens.TryGetValue (refresh, out known) || known.ClientId != client_id) {
                        return Error ("invalid_grant", "Unknown refresh token.");
                    }
                    user_key = known.UserKey;
                }
                break;
            case "client_credentials":
                break;
            default:
                return Error ("unsupported_grant_type", "grant_type must be password, refresh_token or client_credentials.");
            }

            int lifetime = Math.Max (1, data.App.TokenLifetimeSeconds);
            var access = ServerCrypto.NewToken ();
            lock (sync) {
                access_tokens[access] = new AccessToken { UserKey = user_key, ClientId = client_id, Expires = DateTime.UtcNow.AddSeconds (lifetime) };
                if (user_key != null && refresh == null) {
                    refresh = ServerCrypto.NewToken ();
                    refresh_tokens[refresh] = new AccessToken { UserKey = user_key, ClientId = client_id };
                }
            }
            var answer = new JsonObject {
                ["access_token"] = access,
                ["token_type"] = "bearer",
                ["expires_in"] = lifetime,
                ["scope"] = call.Get ("scope") ?? (user_key != null ? "trusted" : "client"),
            };
            if (refresh != null) {
                answer["refresh_token"] = refresh;
            }
            return HttpReply.Json (200, answer);
        }

        // Checks "Authorization: Bearer <token>"
        public TokenKind CheckBearer (HttpCall call, out string userKey, out string clientId)
        {
            userKey = clientId = null;
            var header = call.Header ("Authorization");
            if (String.IsNullOrEmpty (header)) {
                return TokenKind.None;
            }
            if (!header.StartsWith ("Bearer ", StringComparison.OrdinalIgnoreCase)) {
                return TokenKind.Invalid;
            }
            var token = header.Substring (7).Trim ();
            lock (sync) {
                AccessToken known;
                if (!access_tokens.TryGetValue (token, out known) || known.Expires <= DateTime.UtcNow) {
                    return TokenKind.Invalid;
                }
                userKey = known.UserKey;
                clientId = known.ClientId;
                return userKey == null ? TokenKind.Client : TokenKind.User;
            }
        }

        #endregion

        #region OAuth 1.0a

        // RFC 3986 percent-encoding, as RFC 5849 asks
        static string Encode (string value)
        {
            var builder = new StringBuilder ();
            foreach (byte b in Encoding.UTF8.GetBytes (value ?? "")) {
                if ((b >= 'A' && b <= 'Z') || (b >= 'a' && b <= 'z') || (b >= '0' && b <= '9') ||
                    b == '-' || b == '.' || b == '_' || b == '~') {
                    builder.Append ((char)b);
                } else {
                    builder.Append ('%').Append (b.ToString ("X2"));
                }
            }
            return builder.ToString ();
        }

        // The oauth_* parameters of "Authorization: OAuth k="v", ..."
        static Dictionary<string, string> HeaderParameters (string header)
        {
            var result = new Dictionary<string, string> ();
            if (header == null || !header.StartsWith ("OAuth ", StringComparison.OrdinalIgnoreCase)) {
                return result;
            }
            foreach (var part in header.Substring (6).Split (',')) {
                var pair = part.Trim ().Split (new [] { '=' }, 2);
                if (pair.Length != 2) {
                    continue;
                }
                var name = Uri.UnescapeDataString (pair[0].Trim ());
                if (name == "realm") {
                    continue;
                }
                result[name] = Uri.UnescapeDataString (pair[1].Trim ().Trim ('"'));
            }
            return result;
        }

        // Checks the signature of a request; the oauth_* values come from the header, the query or the form.
        // Gives null and the error, or the parameters with the consumer.
        Dictionary<string, string> Verify (HttpCall call, Func<string, string> tokenSecret, out OAuth1App app, out string error)
        {
            app = null;
            error = null;
            var oauth = HeaderParameters (call.Header ("Authorization"));
            var all = new List<KeyValuePair<string, string>> (oauth.Where (p => p.Key != "oauth_signature"));
            all.AddRange (call.QueryPairs);
            all.AddRange (call.FormPairs);
            foreach (var pair in call.QueryPairs.Concat (call.FormPairs).Where (p => p.Key.StartsWith ("oauth_"))) {
                if (!oauth.ContainsKey (pair.Key)) {
                    oauth[pair.Key] = pair.Value;
                }
            }
            all.RemoveAll (p => p.Key == "oauth_signature");

            string consumer, signature, nonce, stamp;
            oauth.TryGetValue ("oauth_consumer_key", out consumer);
            oauth.TryGetValue ("oauth_signature", out signature);
            oauth.TryGetValue ("oauth_nonce", out nonce);
            oauth.TryGetValue ("oauth_timestamp", out stamp);
            string method;
            oauth.TryGetValue ("oauth_signature_method", out method);
            string version;
            if (oauth.TryGetValue ("oauth_version", out version) && version != "1.0") {
                error = "oauth_version must be 1.0";
                return null;
            }
            if (consumer == null || signature == null || nonce == null || stamp == null) {
                error = "The request is not signed.";
                return null;
            }
            // Only HMAC-SHA1 signatures are accepted here. RFC 5849 also defines RSA-SHA1 and
            // PLAINTEXT, and this stub turns both away.
            if (method != "HMAC-SHA1") {
                error = "oauth_signature_method must be HMAC-SHA1";
                return null;
            }
            lock (data) {
                app = data.FindOAuth1App (consumer);
            }
            if (app == null) {
                error = "Unknown consumer key.";
                return null;
            }
            long seconds;
            if (!Int64.TryParse (stamp, out seconds) || Math.Abs (DateTimeOffset.UtcNow.ToUnixTimeSeconds () - seconds) > TIMESTAMP_WINDOW_SECONDS) {
                error = "oauth_timestamp is too far from now.";
                return null;
            }

            string token;
            oauth.TryGetValue ("oauth_token", out token);
            string secret = token == null ? "" : tokenSecret (token);
            if (secret == null) {
                error = "Unknown token.";
                return null;
            }

            var normalized = String.Join ("&", all.Select (p => new KeyValuePair<string, string> (Encode (p.Key), Encode (p.Value)))
                .OrderBy (p => p.Key, StringComparer.Ordinal).ThenBy (p => p.Value, StringComparer.Ordinal)
                .Select (p => p.Key + "=" + p.Value));
            var base_uri = call.Url.GetComponents (UriComponents.SchemeAndServer | UriComponents.Path, UriFormat.UriEscaped);
            var base_string = call.HttpMethod.ToUpperInvariant () + "&" + Encode (base_uri) + "&" + Encode (normalized);
            var key = Encode (app.ConsumerSecret) + "&" + Encode (secret);
            var expected = Convert.ToBase64String (HMACSHA1.HashData (Encoding.ASCII.GetBytes (key), Encoding.ASCII.GetBytes (base_string)));
            if (!CryptographicOperations.FixedTimeEquals (Encoding.ASCII.GetBytes (expected), Encoding.ASCII.GetBytes (signature))) {
                error = "Bad signature.";
                return null;
            }
            lock (sync) {
                if (!nonces.Add (consumer + "|" + stamp + "|" + nonce)) {
                    error = "oauth_nonce was used before.";
                    return null;
                }
            }
            return oauth;
        }

        static HttpReply Form (params string [] pairs)
        {
            var builder = new StringBuilder ();
            for (int i = 0; i < pairs.Length; i += 2) {
                if (builder.Length > 0) {
                    builder.Append ('&');
                }
                builder.Append (Encode (pairs[i])).Append ('=').Append (Encode (pairs[i + 1]));
            }
            return HttpReply.Text (200, builder.ToString (), "application/x-www-form-urlencoded");
        }

        static HttpReply FormError (string message)
        {
            return HttpReply.Text (400, "error=" + Encode (message), "application/x-www-form-urlencoded");
        }

        // Signed with the consumer only; answers a request token
        public HttpReply RequestTokenEndpoint (HttpCall call)
        {
            OAuth1App app;
            string error;
            var oauth = Verify (call, token => null, out app, out error);
            if (oauth == null) {
                return FormError (error);
            }
            var request = new RequestToken {
                Token = ServerCrypto.NewToken (16), Secret = ServerCrypto.NewToken (16), ConsumerKey = app.ConsumerKey, Created = DateTime.UtcNow
            };
            lock (sync) {
                request_tokens[request.Token] = request;
            }
            // The callback is always confirmed, but no oauth_callback is read, required or kept.
            // RFC 5849 has the server require that parameter on this request before it answers
            // oauth_callback_confirmed=true.
            return Form ("oauth_token", request.Token, "oauth_token_secret", request.Secret, "oauth_callback_confirmed", "true");
        }

        // email, password, request_token -> {"oauth_verifier": ...}
        public HttpReply AuthorizeTokenEndpoint (HttpCall call)
        {
            User user;
            lock (data) {
                user = data.FindUserByEmail (call.Get ("email"));
                if (user == null || user.Password != call.Get ("password")) {
                    return HttpReply.Json (400, new JsonObject { ["error"] = "Wrong e-mail address or password." });
                }
            }
            lock (sync) {
                RequestToken request;
                var token = call.Get ("request_token");
                if (token == null || !request_tokens.TryGetValue (token, out request) || request.UserKey != null ||
                    request.Created < DateTime.UtcNow.AddHours (-1)) {
                    return HttpReply.Json (400, new JsonObject { ["error"] = "Unknown or used request token." });
                }
                request.UserKey = user.Key;
                request.Verifier = ServerCrypto.NewToken (8);
                return HttpReply.Json (200, new JsonObject { ["oauth_verifier"] = request.Verifier, ["oauth_token"] = request.Token });
            }
        }

        // Signed with an authorized request token and its verifier; answers an access token
        public HttpReply AccessTokenEndpoint (HttpCall call)
        {
            OAuth1App app;
            string error;
            var oauth = Verify (call, token => {
                lock (sync) {
                    RequestToken known;
                    return request_tokens.TryGetValue (token, out known) ? known.Secret : null;
                }
            }, out app, out error);
            if (oauth == null) {
                return FormError (error);
            }
            string token_key, verifier;
            oauth.TryGetValue ("oauth_token", out token_key);
            oauth.TryGetValue ("oauth_verifier", out verifier);
            lock (sync) {
                RequestToken request;
                if (token_key == null || !request_tokens.TryGetValue (token_key, out request) || request.ConsumerKey != app.ConsumerKey) {
                    return FormError ("Unknown request token.");
                }
                if (request.UserKey == null || verifier == null || verifier != request.Verifier) {
                    return FormError ("The request token is not authorized.");
                }
                request_tokens.Remove (token_key);
                var access = ServerCrypto.NewToken (16);
                var secret = ServerCrypto.NewToken (16);
                oauth1_tokens[access] = new OAuth1Token { Secret = secret, ConsumerKey = app.ConsumerKey, UserKey = request.UserKey };
                return Form ("oauth_token", access, "oauth_token_secret", secret);
            }
        }

        // A /1/<method> call signed with an access token: the user, or null with the error
        public string VerifyApiCall (HttpCall call, out string consumerKey, out string error)
        {
            OAuth1App app;
            consumerKey = null;
            var oauth = Verify (call, token => {
                lock (sync) {
                    OAuth1Token known;
                    return oauth1_tokens.TryGetValue (token, out known) ? known.Secret : null;
                }
            }, out app, out error);
            if (oauth == null) {
                return null;
            }
            string token_key;
            oauth.TryGetValue ("oauth_token", out token_key);
            lock (sync) {
                OAuth1Token known;
                if (token_key == null || !oauth1_tokens.TryGetValue (token_key, out known) || known.ConsumerKey != app.ConsumerKey) {
                    error = "An access token is needed.";
                    return null;
                }
                consumerKey = app.ConsumerKey;
                return known.UserKey;
            }
        }

        #endregion
    }
}
