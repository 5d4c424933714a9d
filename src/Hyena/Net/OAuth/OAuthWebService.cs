/*
 * Adds OAuth 1.0a and OAuth 2.0 sign-in to an HTTP client and authorizes API calls with the
 * resulting credentials. Authenticate resets Credentials, records the method and calls
 * RequestToken, which branches. The callback-URL flow opens the login page and waits on an
 * OAuthCallbackListener, the out-of-band flow reads a PIN, and the password flow goes straight to
 * AccessToken; the flows end in OnOAuthAuthenticationComplete or a direct status change. Requests
 * under ApiBaseUri are authorized before sending, and a 401 or 403 response triggers one OAuth 2.0
 * token refresh and resend. Status changes update two properties and raise
 * AuthenticationStatusChanged through ThreadAssist.ProxyToMain.
 */
using System;
using System.Threading;
using System.Net;
using System.Diagnostics;
using Hyena.Web;

namespace Hyena.Net.OAuth
{
    public abstract class OAuthWebService : HttpClient
    {
        private const string TAG = "OAuthWebService";
        
        /// <summary>
        /// Guards is_refreshing and is the monitor that callers arriving during a refresh wait on.
        /// </summary>
        private object refresh_monitor = new object ();
        private bool is_refreshing;
        /// <summary>
        /// Records which request states were already resent after a refresh. Weak keys let an entry
        /// disappear along with its request, and the stored value is unused.
        /// </summary>
        private System.Runtime.CompilerServices.ConditionalWeakTable<HttpRequestState, object> resent_requests =
            new System.Runtime.CompilerServices.ConditionalWeakTable<HttpRequestState, object> ();
        
        protected OAuthWebService () : base ()
        {
        }

        public event EventHandler<AuthenticationStatusChangedArgs> AuthenticationStatusChanged;

        /// <summary>
        /// With the default null, no request counts as an API request, so none is authorized here.
        /// </summary>
        protected virtual Uri ApiBaseUri {
            get { return null; }
        }

        /// <summary>
        /// Null makes RequestCallbackUriToken throw.
        /// </summary>
        protected virtual Uri OAuthRequestTokenUri {
            get { return null; }
        }

        /// <summary>
        /// Null makes AccessToken throw.
        /// </summary>
        protected virtual Uri OAuthAccessTokenUri {
            get { return null; }
        }

        protected virtual Uri OAuthRefreshTokenUri {
            get { return null; }
        }

        /// <summary>
        /// Set by Authenticate, read by RequestToken and AccessToken, and set back to None on
        /// completion.
        /// </summary>
        protected AuthenticationMethod AuthenticationMethod { get; private set; }

        /// <summary>
        /// Must be set before authenticating or sending API requests; the authentication methods
        /// and request hooks use it without a null check.
        /// </summary>
        public IOAuthCredentials Credentials { get; set; }

        public AuthenticationStatus PreviousAuthenticationStatus { get; private set; }
        public AuthenticationStatus CurrentAuthenticationStatus { get; private set; }

        private bool IsOAuthApiRequest (HttpRequestState requestState)
        {
            // IsBaseOf accepts the base URI itself and any URI beneath it.
            return ApiBaseUri != null && ApiBaseUri.IsBaseOf (requestState.RequestUri);
        }

        /// <summary>
        /// Credentials are applied before the base hook runs, so the base sees the authorized
        /// request; the WithRequest variant below does the same.
        /// </summary>
        protected override void OnBeforePerformHttp (HttpRequestState requestState)
        {
            if (IsOAuthApiRequest (requestState)) {
                Credentials.AuthorizeHttpRequestState (requestState);
            }

            base.OnBeforePerformHttp (requestState);
        }

        protected override void OnBeforePerformHttpWithRequest (HttpRequestState requestState)
        {
            if (IsOAuthApiRequest (requestState)) {
                Credentials.AuthorizeHttpRequestState (requestState);
            }
            
            base.OnBeforePerformHttpWithRequest (requestState);
        }

        protected override void OnAfterPerformHttp (HttpRequestState requestState)
        {
            // A request is re-sent once after a refresh; rejected again, it fails to its caller
            if ((requestState.ResponseStatusCode == HttpStatusCode.Unauthorized ||
                requestState.ResponseStatusCode == HttpStatusCode.Forbidden) && resent_requests.TryAdd (requestState, null)) {

                // Only the first rejection of a given request state reaches here, because TryAdd
                // fails for a state that is already recorded.
                Log.Error (TAG, "{0} {1} for endpoint {2}", requestState.RequestMethod,
                    requestState.ResponseStatusCode, requestState.RequestUri.AbsoluteUri);
                
                // If credentials rejected, let's try and reset the oauth state and reauthorize
                RefreshToken (delegate (bool success) {
                    // The resend goes through PerformHttp again, so its response comes back into
                    // this method, where TryAdd now fails and the rejection goes to the base hook.
                    if (success) {
                        PerformHttp (requestState);
                    } else {
                        // With credentials other than OAuth 2.0, RefreshToken reports false at
                        // once, so their rejections end here without a retry.
                        OnRequestNotAuthorized (requestState);
                        base.OnAfterPerformHttp (requestState);
                    }
                });
            } else {
                base.OnAfterPerformHttp (requestState);
            }
        }

        /// <summary>
        /// By default this hands the rejected request state to DispatchRequestCompleteCallback;
        /// override it to react to an unauthorized request.
        /// </summary>
        protected virtual void OnRequestNotAuthorized (HttpRequestState requestState)
        {
            DispatchRequestCompleteCallback (requestState);
        }

        /// <summary>
        /// The properties are updated at once on the calling thread. The event is raised later
        /// through ThreadAssist.ProxyToMain with the captured old and new values, so handlers see
        /// this transition even if the properties have changed again by then. The handler field is
        /// read inside the proxied delegate, so handlers attached before it runs are included.
        /// </summary>
        protected virtual void OnAuthenticationStatusChanged (AuthenticationStatus oldStatus, 
            AuthenticationStatus newStatus)
        {
            PreviousAuthenticationStatus = oldStatus;
            CurrentAuthenticationStatus = newStatus;
                        
            ThreadAssist.ProxyToMain (() => {
                var handler = AuthenticationStatusChanged;
                if (handler != null) {
                    handler (this, new AuthenticationStatusChangedArgs () {
                        OldStatus = oldStatus,
                        NewStatus = newStatus
                    });
                }
            });
        }

        /// <summary>
        /// Makes Previous equal to Current, so code comparing the two no longer sees a transition.
        /// </summary>
        public void ClearPreviousAuthenticationState ()
        {
            PreviousAuthenticationStatus = CurrentAuthenticationStatus;
        }

        /// <summary>
        /// Only OAuth2_Password accepts a username and password, and a null or empty value for
        /// either throws. Both are kept until OnOAuthAuthenticationComplete clears them.
        /// </summary>
        public void Authenticate (AuthenticationMethod authMethod, string username, string password)
        {
            if (authMethod != AuthenticationMethod.OAuth2_Password) {
                throw new ArgumentException (
                    "Username/password based authentication only supported for AuthenticationMethod.OAuth2Password", 
                    "authMethod");
            } else if (String.IsNullOrEmpty (username)) {
                throw new ArgumentNullException ("username");
            } else if (String.IsNullOrEmpty (password)) {
                throw new ArgumentNullException ("password");
            }
            
            this.oauth2_username = username;
            this.oauth2_password = password;
            Authenticate (AuthenticationMethod.OAuth2_Password);
        }

        /// <summary>
        /// Any earlier authorization is reset first; the method is then recorded for RequestToken
        /// and AccessToken to read.
        /// </summary>
        public void Authenticate (AuthenticationMethod authMethod)
        {
            Credentials.ResetAuthorization ();
            AuthenticationMethod = authMethod;
            RequestToken ();
        }
        
        /// <summary>
        /// Always reports NotAuthenticated -&gt; Authenticating first, whatever the previous status
        /// was. None or any other method not listed throws NotImplementedException.
        /// </summary>
        protected virtual void RequestToken ()
        {
            OnAuthenticationStatusChanged (AuthenticationStatus.NotAuthenticated, 
                AuthenticationStatus.Authenticating);
            
            switch (AuthenticationMethod) {
                case AuthenticationMethod.OAuth1a_CallbackUrl:
                    RequestCallbackUriToken ();
                    break;
                case AuthenticationMethod.OAuth1a_OutOfBand:
                    RequestOutOfBandToken ();
                    break;
                case AuthenticationMethod.OAuth2_Password:
                    AccessToken ();
                    break;
                default:
                    throw new NotImplementedException (AuthenticationMethod.ToString ());
            }
        }

        #region OAuth 1.0a

        /// <summary>
        /// Bind runs before the request so that the listener's URL can be sent as oauth_callback.
        /// After the response, the credentials are prepared, the login page is opened and the
        /// listener waits. On success the verifier is copied and AccessToken continues the flow. On
        /// failure or timeout the credentials are reset and Authenticating -&gt; NotAuthenticated
        /// is reported directly, without OnOAuthAuthenticationComplete, so AuthenticationMethod
        /// stays set.
        /// </summary>
        protected virtual void RequestCallbackUriToken ()
        {
            if (OAuthRequestTokenUri == null) {
                throw new NullReferenceException ("RequestTokenUri is null");
            }

            var listener = new OAuthCallbackListener ();
            
            PerformHttp (OAuthRequestTokenUri, QP (
                "oauth_callback", listener.Bind ()
            ), delegate (HttpRequestState response) {
                Credentials.PrepareAuthorization (response);
                PresentLoginUriToUser (Credentials.CallbackUri);
                
                // This delegate runs on a listener socket thread or on the timer thread.
                listener.WaitForAuthentication (delegate (bool success, QueryParameters auth_params) {
                    if (success) {
                        Credentials.CallbackVerifier = auth_params["oauth_verifier"];
                        AccessToken ();
                    } else {
                        Credentials.ResetAuthorization ();
                        OnAuthenticationStatusChanged (AuthenticationStatus.Authenticating, 
                            AuthenticationStatus.NotAuthenticated);
                    }
                });
            });
        }

        /// <summary>
        /// Shell execution hands the escaped URL to the operating system, which opens it with its
        /// registered handler.
        /// </summary>
        protected virtual void PresentLoginUriToUser (Uri loginUri)
        {
            ProcessStartInfo start_info = new ProcessStartInfo (Uri.EscapeUriString (loginUri.AbsoluteUri));
            start_info.UseShellExecute = true;
            Process.Start (start_info);
        }

        /// <summary>
        /// "oob" as oauth_callback asks for a PIN-based flow. The PIN is read synchronously inside
        /// the response callback, which blocks that thread until the user answers. A null or empty
        /// PIN resets the credentials and goes through OnOAuthAuthenticationComplete.
        /// </summary>
        protected virtual void RequestOutOfBandToken ()
        {
            PerformHttp (OAuthRequestTokenUri, QP (
                "oauth_callback", "oob"
            ), delegate (HttpRequestState response) {
                Credentials.PrepareAuthorization (response);
                
                PresentLoginUriToUser (Credentials.CallbackUri);
                string pin_from_user = PresentOutOfBandRequestToUser ();

                if (!String.IsNullOrEmpty (pin_from_user)) {
                    Credentials.CallbackVerifier = pin_from_user;
                    AccessToken ();
                } else {
                    Credentials.ResetAuthorization ();
                    OnOAuthAuthenticationComplete ();
                }
            });
        }

        /// <summary>
        /// Console.ReadLine returns null at the end of input, which the caller treats like an empty
        /// PIN.
        /// </summary>
        protected virtual string PresentOutOfBandRequestToUser ()
        {
            Console.Write ("Enter PIN: ");
            return Console.ReadLine ();
        }

        #endregion
        
        #region OAuth 2.0

        /// <summary>
        /// Held only between Authenticate(method, username, password) and the completion of that
        /// attempt.
        /// </summary>
        private string oauth2_username;
        private string oauth2_password;

        /// <summary>
        /// Validates the endpoint and credential type; OAuth 2.0 credentials are accepted only with
        /// the password method. The response goes to FinishAuthorization, then to
        /// OnOAuthAuthenticationComplete, which picks the final status from IsAuthorized.
        /// </summary>
        protected virtual void AccessToken ()
        {
            OAuth1aCredentials oauth1a_creds = Credentials as OAuth1aCredentials;
            OAuth2Credentials oauth2_creds = Credentials as OAuth2Credentials;
            
            if (OAuthAccessTokenUri == null) {
                throw new NullReferenceException ("AccessTokenUri is null");
            } else if (oauth1a_creds == null && oauth2_creds == null) {
                throw new NotImplementedException ("Unsupported IOAuthCredentials");
            } else if (oauth2_creds != null && AuthenticationMethod != AuthenticationMethod.OAuth2_Password) {
                throw new NotImplementedException (String.Format ("Unsupported OAuth 2.0 AuthenticationMethod: {0}", 
                    AuthenticationMethod));
            }

            // Arguments alternate name and value. An OAuth 1.0a exchange passes no extra
            // parameters here, while OAuth 2.0 sends the password grant with the client, scope and
            // user fields.
            var query_params = oauth2_creds == null ? QP () :
                QP (true,
                    "client_id", Credentials.ClientId,
                    "client_secret", Credentials.ClientSecret,
                    "grant_type", "password",
                    "scope", oauth2_creds.Scope,
                    "username", oauth2_username,
                    "password", oauth2_password
                );
            
            PerformHttp (OAuthAccessTokenUri, query_params, delegate (HttpRequestState response) {
                Credentials.FinishAuthorization (response);
                OnOAuthAuthenticationComplete ();
            });
        }
        
        /// <summary>
        /// Only OAuth 2.0 credentials can be refreshed; others report false immediately. The first
        /// caller marks a refresh as in progress and sends a refresh_token grant. Callers arriving
        /// meanwhile block until it finishes, then report IsAuthorized without sending a request of
        /// their own. For example, when two requests get a 401 together, the first refreshes, the
        /// second waits, and both resend if the credentials then report authorized.
        /// </summary>
        protected virtual void RefreshToken (Action<bool> refreshAction)
        {
            bool is_processing = false;
            var oauth2_creds = Credentials as OAuth2Credentials;
            if (oauth2_creds == null) {
                refreshAction (false);
                return;
            }
            
            lock (refresh_monitor) {
                if (is_refreshing) {
                    is_processing = false;
                    // Wait releases the lock while the calling thread is blocked; only the
                    // PulseAll below releases the waiters.
                    Monitor.Wait (refresh_monitor);
                } else {
                    is_processing = true;
                    is_refreshing = true;
                }
            }

            if (is_processing) {
                QueryParameters query_params = QP (true,
                    "client_id", oauth2_creds.ClientId,
                    "client_secret", oauth2_creds.ClientSecret,
                    "grant_type", "refresh_token",
                    "refresh_token", oauth2_creds.RefreshToken
                );
                
                PerformHttp (OAuthRefreshTokenUri, query_params, delegate (HttpRequestState response) {
                    Credentials.FinishAuthorization (response);

                    // Clearing the flag and pulsing under the lock wakes every waiter, and each
                    // then reads the credentials just finished.
                    lock (refresh_monitor) {
                        is_refreshing = false;
                        Monitor.PulseAll (refresh_monitor);
                    }
                    
                    // Success is whatever IsAuthorized reports after FinishAuthorization.
                    refreshAction (oauth2_creds.IsAuthorized);
                });
            } else {
                refreshAction (oauth2_creds.IsAuthorized);
            }
        }
        
        #endregion

        /// <summary>
        /// Clears the method and the stored username and password. It then reports Authenticated,
        /// or resets the credentials and reports NotAuthenticated, according to
        /// Credentials.IsAuthorized; both transitions start from Authenticating.
        /// </summary>
        protected virtual void OnOAuthAuthenticationComplete ()
        {
            AuthenticationMethod = AuthenticationMethod.None;
            this.oauth2_username = null;
            this.oauth2_password = null;
            
            if (Credentials.IsAuthorized) {
                OnAuthenticationStatusChanged (AuthenticationStatus.Authenticating, 
                    AuthenticationStatus.Authenticated);
            } else {
                Credentials.ResetAuthorization ();
                OnAuthenticationStatusChanged (AuthenticationStatus.Authenticating, 
                    AuthenticationStatus.NotAuthenticated);
            }
        }
        
        #region Temporary Application Authorization

        /// <summary>
        /// These helpers build QueryParameters from alternating name and value arguments, e.g. QP
        /// ("oauth_callback", "oob"); this overload also passes the boolean flag through.
        /// </summary>
        protected QueryParameters QP (bool omitEmpty, params object [] query)
        {
            return new QueryParameters (omitEmpty, query);
        }
        
        protected QueryParameters QP (params object [] query)
        {
            return new QueryParameters (query);
        }
        
        /// <summary>
        /// Runs a client_credentials grant using only the client id and secret, on a separate
        /// OAuth2Credentials instance. The only change to the main credentials is
        /// TemporaryClientAccessToken. The callback runs after the token is stored, without
        /// checking whether one was obtained.
        /// </summary>
        public void TemporaryApplicationAuthenticate (Action callback)
        {
            var main_credentials = Credentials as OAuth2Credentials;
            if (callback == null) {
                throw new ArgumentNullException ("callback");
            } else if (main_credentials == null) {
                throw new InvalidOperationException ("TemporaryApplicationAuthenticate is only supported for OAuth2");
            }
            
            var temp_credentials = new OAuth2Credentials () {
                ClientId = main_credentials.ClientId,
                ClientSecret = main_credentials.ClientSecret
            };
            
            Log.Info (TAG, "TemporaryApplicationAuthenticate: performing client-level authentication");
            
            PerformHttp (OAuthAccessTokenUri, QP (true, 
                "client_id", temp_credentials.ClientId,
                "client_secret", temp_credentials.ClientSecret,
                "grant_type", "client_credentials"
            ) , delegate (HttpRequestState response) {
                temp_credentials.FinishAuthorization (response);
                // Only the access token is copied across; the temporary credentials are not kept
                // after this delegate.
                main_credentials.TemporaryClientAccessToken = temp_credentials.AccessToken;
                Log.Info (TAG, "TemporaryApplicationAuthenticate: client is authenticated");
                callback ();
            });
        }
        
        #endregion
    }
}
