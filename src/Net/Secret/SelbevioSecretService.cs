/*
 * Wraps the calls of a remote music service's JSON API, adding OAuth2 password sign-in, a
 * network-availability gate, carrier-proxy routing and device-registration cryptography on top of
 * SelbevioService. Most API methods follow one pattern: build a query with QP, create a
 * SelbevioResult, and call InvokeCore with two delegates. The first parses the JSON response into
 * the result, and the second hands the result to the caller's callback. Completion dispatch is
 * marshalled through ThreadAssist.ProxyToMain, and requests go out only while
 * IsConnectionAvailable is true. Shared state comes from Session (device, app and user key values)
 * and the OAuth2 Credentials, and some list methods return a model at once that is filled when the
 * response arrives.
 */
using System;
using System.IO;
using System.Text;
using System.Net;
using System.Security.Cryptography;
using System.Collections.Generic;

using Hyena;
using Hyena.Json;
using Hyena.Net;
using Hyena.Net.OAuth;

using Selbevio.Data;
using Selbevio.Data.Models;
using Selbevio.Player;

namespace Selbevio.Net.Secret
{
    /// <summary>
    /// Concrete service that binds the base class to fixed endpoint URIs and adds the request hooks
    /// and API wrappers shown here.
    /// </summary>
    public class SelbevioSecretService : SelbevioService
    {
        /// <summary>
        /// Tag passed to every Log call in this class, so its messages can be filtered together.
        /// </summary>
        private const string TAG = "SelbevioSecretService";
        
        #region Constants

        protected internal const string default_dev_server = "dev-web.720.example";

        /// <summary>
        /// One token endpoint serves both access-token and refresh-token requests, through the two
        /// properties below.
        /// </summary>
        static readonly Uri oauth_token_uri = new Uri ("https://www.musicservice.example/oauth2/token");
        static readonly Uri api_base_uri = new Uri ("https://www.musicservice.example/api/1/");
        /// <summary>
        /// Requests whose host matches this URI's host are sent through the carrier proxy in
        /// OnBeforePerformHttpWithRequest, and SetCarrierSubscription targets it for one provider.
        /// </summary>
        static readonly Uri telus_base_uri = new Uri ("https://carrier.musicservice.example/api/1");

        /// <summary>
        /// Proxy host and port used together to build the WebProxy for carrier-host requests.
        /// </summary>
        static readonly string telus_proxy_address = "203.0.113.18";
        static readonly int telus_proxy_port = 80;

        #endregion
        
        public SelbevioSecretService () : base ()
        {
        }
        
        #region Service Endpoints and Authentication
        
        /// <summary>
        /// Both the base URI and the invoke URI resolve from the same api_base_uri through
        /// ServiceHost.Follow, so they differ only if Follow treats them differently.
        /// </summary>
        protected override Uri ApiBaseUri {
            get { return ServiceHost.Follow (api_base_uri); }
        }

        protected override Uri ApiInvokeUri {
            get { return ServiceHost.Follow (api_base_uri); }
        }
        
        protected override Uri OAuthAccessTokenUri {
            get { return ServiceHost.Follow (oauth_token_uri); }
        }
        
        protected override Uri OAuthRefreshTokenUri {
            get { return ServiceHost.Follow (oauth_token_uri); }
        }
        
        /// <summary>
        /// Returns null because the OAuth2 password flow used by Authenticate has no request-token
        /// step, unlike OAuth 1.
        /// </summary>
        protected override Uri OAuthRequestTokenUri {
            get { return null; }
        }
        
        /// <summary>
        /// Hides the base property with an OAuth2-typed view; the getter uses "as", so it yields
        /// null if the base credentials are some other type, and members such as Deauthenticate
        /// rely on it being non-null.
        /// </summary>
        public new OAuth2Credentials Credentials
        {
            get { return base.Credentials as OAuth2Credentials; }
            set { base.Credentials = value; }
        }
        
        protected override string GlobalExtras {
            get { 
                return "*.MOBILE";
            }
        }
        
        /// <summary>
        /// Auto-property that starts false, so every request is refused by PerformHttp until the
        /// owner sets it to true.
        /// </summary>
        public bool IsConnectionAvailable { get; set; }
        public override void PerformHttp (HttpRequestState requestState)
        {
            // When offline, the request is not sent; it fails locally with a "Not connected"
            // exception and still completes through the normal dispatch, so callers get their
            // callback either way.
            if (!IsConnectionAvailable) {
                Log.Warning (TAG, "Discarding HTTP request - not connected to network");
                requestState.ResponseException = new Exception ("Not connected");
                DispatchRequestCompleteCallback (requestState);
                return;
            }
            
            base.PerformHttp (requestState);
        }
        
        /// <summary>
        /// All completion callbacks, including the offline failure above and the unauthorized path
        /// below, are forwarded to the base dispatch via ThreadAssist.ProxyToMain rather than run
        /// on the calling thread.
        /// </summary>
        protected override void DispatchRequestCompleteCallback (HttpRequestState requestState)
        {
            ThreadAssist.ProxyToMain (() => base.DispatchRequestCompleteCallback (requestState));
        }

        protected override void OnRequestNotAuthorized (HttpRequestState requestState)
        {
            // A 401 maps to UnauthorizedRequest; any other status that reaches this hook, for
            // example 403, is treated as ForbiddenRequest.
            DeauthenticationReason reason = requestState.ResponseStatusCode == HttpStatusCode.Unauthorized
                                          ? DeauthenticationReason.UnauthorizedRequest
                                          : DeauthenticationReason.ForbiddenRequest;

            // The session is deauthenticated first, then the request's callback is still
            // dispatched so the pending caller is not left waiting.
            Session.Deauthenticate (reason, false);

            DispatchRequestCompleteCallback (requestState);
        }

        /// <summary>
        /// Public entry point that lets outside code raise the same status-change notification the
        /// service raises itself, including the log line added by the override below.
        /// </summary>
        public void SetAuthenticationStatus (AuthenticationStatus oldStatus, AuthenticationStatus newStatus)
        {
            OnAuthenticationStatusChanged (oldStatus, newStatus);
        }
        
        /// <summary>
        /// Email and password are passed to the base Authenticate with the OAuth2 password grant
        /// method.
        /// </summary>
        public virtual void Authenticate (string email, string password)
        {
            Authenticate (AuthenticationMethod.OAuth2_Password, email, password);
        }
        
        public void Deauthenticate ()
        {
            // The old status is read before ResetAuthorization so the notification reports the
            // state as it was before the reset; reversing the order could make it always report
            // NotAuthenticated.
            var oldstatus = Credentials.IsAuthorized 
                          ? AuthenticationStatus.Authenticated 
                          : AuthenticationStatus.NotAuthenticated;
            Credentials.ResetAuthorization ();
            OnAuthenticationStatusChanged (oldstatus, AuthenticationStatus.NotAuthenticated);
        }
        
        /// <summary>
        /// Logs every transition, e.g. "Authenticated-&gt;NotAuthenticated", before the base class
        /// handles it.
        /// </summary>
        protected override void OnAuthenticationStatusChanged (AuthenticationStatus oldStatus, AuthenticationStatus newStatus)
        {
            Log.Info (TAG, "Authentication state change: {0}->{1}", oldStatus, newStatus);
            base.OnAuthenticationStatusChanged (oldStatus, newStatus);
        }
        
        #endregion
        
        #region Proxy Handling
        
        protected override void OnBeforePerformHttpWithRequest (HttpRequestState requestState)
        {
            // Base preparation runs first, so the proxy and authorization added below are applied
            // to the request as the base left it.
            base.OnBeforePerformHttpWithRequest (requestState);
            
            // Use the carrier proxy server for requests to its URI
            if (requestState.RequestUri.Host == telus_base_uri.Host) {
                Log.Info (TAG, "Using Carrier Proxy for request");
                
                // The proxy is set on the request, and the OAuth2 credentials then authorize the
                // request state again.
                requestState.Request.Proxy = new WebProxy (telus_proxy_address, telus_proxy_port);
                Credentials.AuthorizeHttpRequestState (requestState);
            }
        }
        #endregion
        
        #region API Methods and PODs
        
        /// <summary>
        /// Resolve an affiliate short_code to the object referenced.
        /// </summary>
        public void ResolveAffilateLink (SelbevioResultCallback<ObjectModel> callback, string short_code)
        {
            // The result starts empty; it is filled only if the response parses, and the
            // completion delegate passes it on either way.
            var result = new SelbevioResult<ObjectModel> ();
            InvokeCore ("resolveAffiliateLink",
                        QP (true,
                            "path", short_code,
                            "extras", GetExtras ()),
                        result, false, false,
                        o => {
                            // Any parse failure is logged with the short code and rethrown, not
                            // stored in result.Exception, so what the caller sees depends on how
                            // InvokeCore handles exceptions thrown by the populate delegate.
                            try {
                                var json = (JsonObject)o;
                                var content = json.GetValueOrDefault<JsonObject> ("content");
                                result.Result = ModelFactory.Load<ObjectModel> (content);
                            } catch(Exception e) {
                                Log.Error (TAG, e, "Failed to resolve affiliate link {0}", short_code);
                                throw;
                            }
                        },
                        unused => {
                            callback (result);
                        }
            );
        }
        
        /// <summary>
        /// Builds an encrypted registration message from the device descriptor and the user key; on
        /// success the callback gets the same userKey bytes back, not data from the server.
        /// </summary>
        public void RegisterDevice (SelbevioResultCallback<byte[]> callback, User user, byte[] userKey)
        {   
            // device descriptor
            var descriptor = new JsonObject ();
            descriptor.Add ("appID",       Session.AppId);
            descriptor.Add ("version",     Session.AppVersion);
            descriptor.Add ("deviceID",    Session.DeviceId);
            // The shared secret is derived from the device ID and the user's object key by
            // CryptoHelper.
            descriptor.Add ("secret",      CryptoHelper.GetSharedSecret(Session.DeviceId, user.ObjectKey));
            string descriptorText = descriptor.ToString ();
            
            // build key_message
            string keyMessage;
            // The 500 is only the stream's starting capacity; it grows as the two ciphertexts are
            // written.
            using (var ms = new MemoryStream(500)) {
                using (var writer = new BinaryWriter(ms)) {
                    // BinaryWriter.Write(byte[]) writes raw bytes with no length prefix, so the
                    // message is simply the user key encrypted under the server key followed by
                    // the descriptor encrypted under the user key, then Base64-encoded.
                    writer.Write (CryptoHelper.Encrypt (CryptoHelper.SERVER_AES_KEY, userKey));
                    writer.Write (CryptoHelper.Encrypt (userKey, Encoding.UTF8.GetBytes (descriptorText)));
                    keyMessage = Convert.ToBase64String (ms.ToArray());
                }
            }

            var result = new SelbevioResult<byte[]> ();
            InvokeCore ("registerDevice",
                        QP ("key_message", keyMessage),
                        result, false, false,
                        o => {
                            // json is declared outside the try so the wrapped exception can carry
                            // it; it stays null if the response is not a JsonObject.
                            JsonObject json = null;
                            try {
                                json = (JsonObject)o;
                                
                                // check response is nulls
                                var keyResponseBase64 = json.GetValueOrDefault<String> ("keyResponse");
                                // A missing keyResponse gives a null string, which makes
                                // FromBase64String throw; the catch below turns that into
                                // result.Exception.
                                var keyResponse = CryptoHelper.Decrypt (userKey, Convert.FromBase64String(keyResponseBase64));
                                int length = keyResponse.Length;
                                // Registration counts as accepted only if the last four decrypted
                                // bytes are all zero: a response ending 00 00 00 00 ORs to 0 and
                                // succeeds, while one ending 00 00 00 01 fails. A response shorter
                                // than four bytes throws an index error, which is also caught.
                                if ((keyResponse [length - 1] |
                                     keyResponse [length - 2] |
                                     keyResponse [length - 3] |
                                     keyResponse [length - 4]) == 0) {
                                    result.Result = userKey;
                                } else {
                                    // This exception only routes the failure into the catch, which
                                    // wraps it as a SelbevioServiceException for "registerDevice".
                                    throw new Exception();
                                }
                            } catch(Exception e) {
                                result.Exception = new SelbevioServiceException ("registerDevice", json, e);
                            }
                        },
                        unused => {
                            callback (result);
                        }
            );
        }
        
        public void UpdateDevice (SelbevioResultCallback<bool> callback) {
            // Extended system info is optional; when it is absent the parameter is sent as null.
            string systemExtendedJsonString = null;
            if (Session.SystemExtendedInfo != null) {
                systemExtendedJsonString = Session.SystemExtendedInfo.ToString ();
            }
            
            var result = new SelbevioResult<bool> ();
            InvokeCore ("updateDevice",
                        QP (true,
                            "device_id",        Session.DeviceId,
                            "app_id",           Session.AppId,
                            "app_version",      Session.AppVersion,
                            "brand",            Session.AppBrand,
                            "system_model",     Session.SystemModel,
                            "system_version",   Session.SystemVersion,
                            "system_extended",  systemExtendedJsonString),
                        result, false, false,
                        o => {
                            // This cast sits outside the try, so a response that is not a
                            // JsonObject throws out of the delegate instead of being wrapped
                            // below.
                            var json = (JsonObject) o;
                            try {
                                bool success;
                                // The result is the server's "success" flag; a response without
                                // that key becomes an error rather than a silent false.
                                if(json.TryGetValue<bool>("success", out success)) {
                                    result.Result = success;
                                } else {
                                    result.Exception =
                                        new SelbevioServiceException ("updateDevice",
                                                                 "'success' key not found",
                                                                 json, null);    
                                }
                            } catch (Exception e) {
                                 result.Exception =
                                        new SelbevioServiceException ("updateDevice", json, e);
                            }
                        },
                        unused => {
                            callback (result);
                        }
            );
        }
        
        /// <summary>
        ///  Get information about playback for a track by key.
        /// </summary>
        public void GetPlaybackInfo (ObjectKey trackKey, string type, bool manualPlay, SelbevioResultCallback<TrackPlaybackInfo> callback)
        {
            // The device ID is sent both as playerName and as deviceId, and manualPlay is sent as
            // the literal strings "true" or "false".
            var query = QP ("key",          trackKey,
                            "type",         type,
                            "manualPlay",   manualPlay ? "true" : "false",
                            "playerName",   Session.DeviceId,
                            "deviceId",     Session.DeviceId,
                            "extras",       GetExtras ());
            
            // The result is pre-filled with a Network error, so if the response never reaches the
            // populate delegate the caller still gets a TrackPlaybackInfo describing a network
            // failure.
            var result = new SelbevioResult<TrackPlaybackInfo>
            {
                Result = new TrackPlaybackInfo
                {
                    TrackKey = trackKey,
                    IsManualPlay = manualPlay,
                    StreamType = type,
                    Error = TrackPlaybackInfoError.Network
                }
            };
            
            InvokeCore ("getPlaybackInfo", query, result, false, true,
                o => {
                    var json = (JsonObject)o;
                    // The track model is loaded from the whole response before the stream URL is
                    // checked, but it is attached to the result only after decryption succeeds.
                    var track = ModelFactory.Load<Track> (json);

                    string serror = json.GetValueOrDefault<string> ("serror");
                    string surl   = json.GetValueOrDefault<string> ("surl");
                    
                    // Without an encrypted stream URL, the result is replaced with a Drm error and
                    // an exception is thrown. With no "serror" text the message reads "unknown
                    // error (Drm)".
                    if (surl == null) {
                        result.Result = new TrackPlaybackInfo {
                            TrackKey = trackKey,
                            IsManualPlay = manualPlay,
                            StreamType = type,
                            Error = surl == null
                                  ? TrackPlaybackInfoError.Drm
                                  : TrackPlaybackInfoError.Unknown
                        };
                        
                        throw new SelbevioServiceException ("getPlaybackInfo",
                                                        string.Format ("{0} ({1})", serror ?? "unknown error", result.Result.Error),
                                                        json, null);
                    }
                    
                    // From here on, any failure not singled out below is reported as Unknown.
                    result.Result.Error = TrackPlaybackInfoError.Unknown;
                    
                    try {
                        // decrypt the URI with the user key
                        var uri = CryptoHelper.Decrypt (Session.UserKey, Convert.FromBase64String (surl));
                        result.Result.TrackUri = new Uri (Encoding.UTF8.GetString(uri));
                        // keyVersion defaults to -1 when absent, and playbackKey is optional: it
                        // is left null when missing, otherwise Base64-decoded.
                        result.Result.PlaybackKeyVersion = json.GetValueOrFallback<long> (-1, "keyVersion");
                        
                        string playbackKeyBase64 = json.GetValueOrDefault<string> ("playbackKey");
                        result.Result.EncryptedPlaybackKey = playbackKeyBase64 == null
                                                           ? null
                                                           : Convert.FromBase64String (playbackKeyBase64);
                        result.Result.Track = track;
                    } catch (Exception e) {
                        // Only a CryptographicException is marked as a URI decryption failure; a
                        // bad Base64 string or an invalid URI keeps the Unknown error set above.
                        if (e is System.Security.Cryptography.CryptographicException) {
                            result.Result.Error = TrackPlaybackInfoError.UriDecryptionFailure;
                        }
                        
                        // strip fields that shouldn't be logged
                        var copy = JsonObject.FromString (json.ToString ());
                        copy.Remove ("key");
                        copy.Remove ("surl");
                        Log.Wtf (TAG, e, "GetPlaybackInfo Failure", "GetPlaybackInfo Failure: Json={0}", copy);                        throw new SelbevioServiceException ("getPlaybackInfo", json, e);
                    }
                    
                    // Reached only if nothing above threw, so Success is set after every field has
                    // been filled.
                    result.Result.Error = TrackPlaybackInfoError.Success;
                },
                unused => callback (result)
            );
        }
        
        public void Invite (SelbevioResultCallback<bool> callback, string email)
        {
            var result = new SelbevioResult<bool> ();
            
            InvokeCore ("selfInvite",
                        QP ("email", email),
                        result, false, false,
                        o => {
                            var json = (JsonObject)o;
                            try {
                                bool success;
                                
                                // When "success" is present, any "error" string from the response
                                // is exposed as UserFriendlyErrorMessage alongside the flag.
                                if(json.TryGetValue<bool>("success", out success)) {
                                    result.Result = success;
                                    string error;
                                    json.TryGetValue<string>("error", out error);
                                    result.UserFriendlyErrorMessage = error;
                                } else {
                                    result.Exception =
                                        new SelbevioServiceException("selfInvite",
                                                                 "'success' key not found",
                                                                 json, null);    
                                }
                            } catch (Exception e) {
                                 result.Exception =
                                        new SelbevioServiceException("selfInvite", json, e);
                            }
                        },
                        unused => {
                            callback (result);
                        }
            );
        }

        public void GetSubscriptionUrl (SelbevioResultCallback<Uri> callback)
        {
            var result = new SelbevioResult<Uri> ();
            InvokeCore ("generateMobileSubscribeLink",
                        QP ("deviceid", Session.DeviceId),
                        result, false, false,
                        delegate(object o) {
                            JsonObject json = (JsonObject)o;
                            try {
                                // The subscription link is read from the response's "url" field; a
                                // missing or bad value becomes result.Exception.
                                result.Result = json.GetUri("url");
                            } catch(Exception e) {
                                result.Exception =
                                    new SelbevioServiceException("getSubscriptionUrl", json, e);
                            }
                        }, unused => callback (result)
            );
        }
        
        public void ApplyRedemptionCode (SelbevioResultCallback<JsonObject> callback, string code)
        {
            var result = new SelbevioResult<JsonObject> ();
            // The raw response object is passed to the caller unchanged; interpreting it is left
            // to the callback.
            InvokeCore ("applyRedemptionCode",
                        QP ("code", code),
                        result, false, false,
                        o => { result.Result = (JsonObject)o; },
                        unused => { callback (result); } );
        }
        
        public void StartMobileTrial (SelbevioResultCallback<JsonObject> callback, User user)
        {   
            var result = new SelbevioResult<JsonObject> ();
            // Sends no method-specific parameters; the user argument is not part of the query.
            InvokeCore ("createMobileTrial",
                        QP (false),
                        result, false, false,
                        o => { result.Result = (JsonObject)o; },
                        unused => { callback (result); } );
        }
        
        public void SetCarrierSubscription (SelbevioResultCallback<JsonObject> callback,
                                            MobileCarrier.Subscription.SubscriptionOperation operation,
                                            IDictionary<string, object> subscriptionInfo)
        {
            var result = new SelbevioResult<JsonObject> ();
            
            // Copies the caller's dictionary into a JsonObject so it can be both inspected and
            // serialized as one JSON string parameter.
            var jsonSubscriptionInfo = new JsonObject ();
            foreach (var pair in subscriptionInfo) {
                jsonSubscriptionInfo.Add (pair.Key, pair.Value);
            }
            
            var uri = ApiInvokeUri;
            SubscriptionProvider provider;
            // When "carrier" reads as SubscriptionProvider.Syrafen, the call targets the carrier
            // base URI; its host then matches in OnBeforePerformHttpWithRequest, so the request
            // also goes through the carrier proxy.
            if (jsonSubscriptionInfo.TryGetValue<SubscriptionProvider>("carrier", out provider) &&
                    provider == SubscriptionProvider.Syrafen) {
                uri = ServiceHost.Follow (telus_base_uri);
            }
            
            // The operation enum is sent as its integer value, and the subscription info as a JSON
            // text string.
            InvokeCore (uri, "setCarrierSubscription",
                        QP ("operation", (int) operation,
                            "subscriptionInfo", jsonSubscriptionInfo.ToString()),
                        result, false, false,
                        o => { result.Result = (JsonObject)o; },
                        unused => { callback (result); } );
        }
        
        public void SignupUser (string inviteCode,
                                string firstName,
                                string lastName,
                                string birthday,
                                string gender,
                                string password1,
                                string password2,
                                bool seenTOS,
                                string vanityName,
                                string location,
                                SubscriptionProvider provider,
                                SelbevioResultCallback<JsonObject> callback)
        {
            var result = new SelbevioResult<JsonObject> ();
            // Both password fields are sent as given, and the provider enum is sent as its integer
            // value under "carrier".
            InvokeCore ("signupUser",
                        QP ("invite_code",  inviteCode,
                            "first_name",   firstName,
                            "last_name",    lastName,
                            "birthday",     birthday,
                            "gender",       gender,
                            "password1",    password1,
                            "password2",    password2,
                            "seen_terms",   seenTOS,
                            "vanity_name",  vanityName,
                            "location",     location,
                            "carrier",      (int)provider),
                        result, false, false,
                        o => { result.Result = (JsonObject)o; },
                        unused => { callback (result); } );
        }
        
        public void UploadEvents (SelbevioResultCallback<bool> callback, byte[] events)
        {
            // Event bytes are sent as Base64 text, so every 3 bytes become 4 characters, e.g. a
            // 3-byte payload becomes a 4-character string.
            var eventsData = Convert.ToBase64String (events);
            
            var result = new SelbevioResult<bool> ();
            InvokeCore ("uploadEvents",
                        QP ("deviceid",   Session.DeviceId,
                            "event_data", eventsData),
                        result, false, false,
                        o => {
                            var json = (JsonObject)o;
                            try {
                                bool success;
                                if(json.TryGetValue<bool>("success", out success)) {
                                    result.Result = success;
                                } else {
                                    result.Exception =
                                        new SelbevioServiceException("uploadEvents",
                                                                 "'success' key not found",
                                                                 json, null);    
                                }
                            } catch (Exception e) {
                                 result.Exception =
                                        new SelbevioServiceException("uploadEvents", json, e);
                            }
                        },
                        unused => { callback (result); } );
        }
        
        public void UpdateActivePlayer (SelbevioResultCallback<bool> callback, bool manualPlay)
        {
            var result = new SelbevioResult<bool> ();
            InvokeCore ("updateActivePlayer",
                        QP ("deviceid", Session.DeviceId,
                            "manual",   manualPlay),
                        result, false, false,
                        o => {
                            JsonObject json = (JsonObject)o;
                            // A response without "activePlayer" yields whatever GetValueOrDefault
                            // returns for bool, which is false for the type's default.
                            bool activePlayer = json.GetValueOrDefault<bool> ("activePlayer");
                            result.Result = activePlayer;
                        },
                        unused => { callback (result); } );
        }
        
        /// <summary>
        /// With no timestamp the parameter is null; the raw sync response is returned as-is.
        /// </summary>
        public void GetOfflineKeysForSync (SelbevioResultCallback<JsonObject> callback, long? timestamp = null)
        {
            var result = new SelbevioResult<JsonObject> ();
            InvokeCore ("sync",
                        QP (true,
                            "timestamp", timestamp),
                        result, false, false,
                        o => { result.Result = (JsonObject)o; },
                        populateInvoked => { callback (result); } );
        }
        
        public void GetKeysInCollection (SelbevioResultCallback<JsonObject> callback, int lastVersion, bool ensureCurrent)
        {
            var result = new SelbevioResult<JsonObject> ();
            InvokeCore ("getKeysInCollection",
                        QP (true,
                            "version", lastVersion,
                            "ensureCurrent", ensureCurrent),
                        result, false, false,
                        o => { result.Result = (JsonObject)o; },
                        populateInvoked => { callback (result); } );
        }
        
        /// <summary>
        /// Returns the list model at once; it is filled and marked done when the response arrives,
        /// so callers may bind to it before the callback fires.
        /// </summary>
        public ListModel<RecommendedAlbum> GetUserRecommendations (SelbevioResultCallback<ListModel<RecommendedAlbum>> callback, User user, int count, bool showCached)
        { 
            var model = new ListModel<RecommendedAlbum> ();
            var result = new SelbevioResult<ListModel<RecommendedAlbum>> ();
            InvokeCore ("getRecommendationsForUser",
                        QP (true, 
                            "user", user, "count", count, "show_cached", showCached, "extras", GetExtras ()),
                        result, false, false,
                        o => {
                            // Each array element is expected to be a JsonObject describing one
                            // recommendation.
                            foreach (JsonObject apiobj in (JsonArray)o) {
                                Album album = null;
                                Artist artist = null;
                            
                                // may not have an album... null out the result
                                object album_value;
                                // Only entries with a non-empty "album" object produce an Album;
                                // anything else, such as a track-shaped entry, is skipped by the
                                // continue below.
                                if (apiobj.TryGetValue<object>("album", out album_value)) {
                                    var album_json = album_value as JsonObject;
                                    if(album_json != null && album_json.Count > 0) {
                                        album = ModelFactory.Load<Album> (album_json);
                                    }
                                }
                                // is object really an album or could it be a track?
                                if(album == null) {
                                    continue;
                                }
                                
                                // the artist is optional (and will possibly be dispayed in the UI)
                                object artist_value;
                                // The artist is loaded only from a non-empty "artist" object;
                                // otherwise SimilarToArtist stays null.
                                if (apiobj.TryGetValue<object>("artist", out artist_value)) {
                                    var artist_json = artist_value as JsonObject;
                                    if(artist_json != null && artist_json.Count > 0) {
                                        artist = ModelFactory.Load<Artist> (artist_json);
                                    }
                                }
                                
                                // add the album result to the ListModel
                                model.Add (new RecommendedAlbum() {
                                    Album = album,
                                    SimilarToArtist = artist,
                                });
                            }
                            
                            // Completion is reported as successful only if at least one album was
                            // added, so a response where every entry was skipped marks the model
                            // done with false.
                            model.DoneLoading(model.Count > 0);
                            result.Result = model;
                        },
                        populateInvoked => {
                            // When the completion delegate's flag is false, the model is still
                            // marked done (as failed) so listeners waiting on DoneLoading are
                            // released before the callback runs.
                            if (!populateInvoked) {
                                model.DoneLoading (false);
                            }

                            callback (result);
                        }
        );

        return model;
    }
    
    /// <summary>
    /// Searching with different result groupings for tabbed displays in search view,
    /// this search is only done with a one-key defined query.
    /// </summary>
    public SplitSearchResult SplitSearch (SelbevioResultCallback<SplitSearchResult> callback, string query)
    {
    
        // As with recommendations, the SplitSearchResult is returned at once and filled by the
        // response; mark_done signals every group in Groups together.
        var result = new SelbevioResult<SplitSearchResult> ();
        var split_search_result = new SplitSearchResult ();
        Action<bool> mark_done = delegate (bool success) {
            foreach(var kvp in split_search_result.Groups) {
                kvp.Value.DoneLoading(success);
            }
        };
            
        // Requests the album count and location extras in addition to the defaults.
        var extras = GetExtras ("albumCount,location");
        InvokeCore ("splitSearch",
                    QP (true,
                        "query", query,
                        "extras", extras),
                    result, false, false,
                    o => {
                        // Each top-level key is handled independently, so keys can arrive in any
                        // order.
                        foreach (var e in (JsonObject)o) {
                            Type type;
                            var switch_key = e.Key;
                            if (switch_key != null) {
                                switch (switch_key) {
                                // For "top", only the type of the loaded object is kept in Top,
                                // not the object itself; a missing or unloadable top leaves Top
                                // unset.
                                case "top": // may or may not have a top
                                    var top_result = ModelFactory.Load<ObjectModel> (e.Value as JsonObject);
                                    if(top_result != null) {
                                        split_search_result.Top = top_result.GetType();
                                    }
                                    continue;
                                // Each count key and list key pair maps to one model type, so
                                // "albums" and "album_count" both land under typeof(Album).
                                case "artist_count" : case "artists" :
                                    type = typeof(Artist);
                                    break;

                                case "album_count" : case "albums" :
                                    type = typeof(Album);
                                    break;
    
                                case "track_count" : case "tracks" :
                                    type = typeof(Track);
                                    break;
                            
                                case "playlist_count" : case "playlists" :
                                    type = typeof(Playlist);
                                    break;

                                case "user_count" : case "users" :
                                    type = typeof(User);
                                    break;

                                // Unrecognised keys are skipped without error.
                                default:
                                    continue;
                                }
                            }
                            // Only process keys that we can act on in the above switch.
                            else {
                                continue;
                            }
                            // load counts
                            if(e.Key.EndsWith("_count")) {
                                 // A "_count" key stores its number under the mapped type, e.g.
                                 // "album_count": 12 sets Counts[typeof(Album)] to 12.
                                 split_search_result.Counts[type] = Convert.ToInt64(e.Value);
                                 
                            // load groups
                            } else {
                                // A list key must hold a JSON array of objects; each element is
                                // loaded as an ObjectModel and appended to the group for its
                                // mapped type.
                                foreach(JsonObject obj in (JsonArray)e.Value) {
                                    var loaded = ModelFactory.Load<ObjectModel> (obj);
                                    split_search_result.Groups[type].Add (loaded);
                                }
                            }
                        }
                        
                        mark_done(true);
                        result.Result = split_search_result;
                    }, populateInvoked => {
                        // On failure every group is still marked done with false before the
                        // callback runs.
                        if (!populateInvoked) { 
                            mark_done(false);
                        }                        
                        callback(result);
                    }
        );
        return split_search_result;
    }
    
    public ListModel<Playlist> GetPlaylistsFlat (SelbevioResultCallback<ListModel<Playlist>> callback, 
                                                 ObjectKey? user = null, 
                                                 bool? ordered_list = true,
                                                 string extras = null)
    {
        // Hands the query to the shared Invoke<T> helper and returns its list model; ordered_list
        // defaults to true and the extras are merged through GetExtras.
        return this.Invoke<Playlist> ("getPlaylists",
            QP (true, "user", user, "ordered_list", ordered_list, "extras", GetExtras (extras)), callback);
    }
    
    public ListModel<ObjectModel> GetQueue (SelbevioResultCallback<ListModel<ObjectModel>> callback, User user)
    {
        // Returns the queue as a generic ObjectModel list through Invoke<T>.
        return this.Invoke<ObjectModel> ("getQueue", QP (true, "user", user, "extras", GetExtras ()), callback);
    }
    
    public ListModel<ObjectModel> GetPlayHistory (SelbevioResultCallback<ListModel<ObjectModel>> callback, User user, int count, int? start = null)
    {
        // start is optional and sent as null when omitted; count limits the history size.
        return this.Invoke<ObjectModel> ("getPlayHistory", 
            QP (true, "user", user, "count", count, "start", start, "extras", GetExtras ()), callback);
    }
    
    public void GetPubSubInfo (SelbevioResultCallback<PubSubInfo> callback)
    {
        var result = new SelbevioResult<PubSubInfo> ();
        // Sends an empty query; the response is converted to PubSubInfo through an explicit cast
        // from JsonObject.
        InvokeCore ("pubsubInfo",
                    QP (),
                    result, false, true, 
                    o => result.Result = (PubSubInfo)(JsonObject)o,
                    populateInvoked => callback (result) );
    }

     public void GetApplicationMetadata (SelbevioResultCallback<JsonObject> callback, string consumerKey)
     {
        var result = new SelbevioResult<JsonObject> ();
        // Returns the raw metadata object for the given consumer key.
        InvokeCore ("applicationMetadata",
            QP (true, "consumer_key", consumerKey),
            result, false, false,
            o => { result.Result = (JsonObject)o; },
            populateInvoked => { callback (result); } );
     }
        
    /// <summary>
    /// Sends the log with a plain WebClient form POST to a fixed URI, not through InvokeCore, so it
    /// skips the connectivity gate, OAuth authorization and main-thread dispatch.
    /// </summary>
    public void SubmitAppLog (string log, string appName, bool synchronous = false, SelbevioResultCallback<bool> callback = null)
    {
        var client = new WebClient();
        var url = ServiceHost.Follow (new Uri("http://m.musicservice.example/api/json/submitAppLog/"));
        // Only the log body is URL-encoded; appName is inserted into the form string as given.
        var data = String.Format("appName={0}&log={1}", appName, HttpUtilities.UrlEncode(log));
        
        if (synchronous) {
            // In synchronous mode UploadString blocks the calling thread; any exception is
            // swallowed and reported as a false result.
            try {
                client.UploadString(url, "POST", data);
                callback(new SelbevioResult<bool>() { Result = true });
            } catch {
                if (callback != null) {
                    callback(new SelbevioResult<bool>() { Result = false });
                }
            }
        } else {
            if (callback != null) {
                UploadStringCompletedEventHandler handler = null;
                // The handler removes itself on first completion, so a reused client never fires
                // this callback twice; success means the upload finished with no Error.
                handler = (o, e) => {
                    client.UploadStringCompleted -= handler;
                    callback(new SelbevioResult<bool>() { Result = e.Error == null });
                };
                client.UploadStringCompleted += handler;
            }
            // Without a callback the asynchronous upload is fire-and-forget.
            client.UploadStringAsync(url, "POST", data);
        }
    }

    public void StationForKey (ObjectKey key, int count, SelbevioResultCallback<Radio> callback = null)
    {
        var result = new SelbevioResult<Radio> ();
        // Generates a station from the given key; the callback is optional and is skipped when
        // null.
        InvokeCore ("generateStation",
                    QP (
                        "station_key", key,
                        "count", count,
                        "extras", GetExtras ()),
                    result, false, false,
                    o => result.Result = ModelFactory.Load<Radio> ((JsonObject)o),
                    populateInvoked => {
                        if (callback != null) {
                            callback (result);
                        }
                    }
        );
    }
    
    public void CheckInviteAllowed (SelbevioResultCallback<bool> callback)
    {
        var result = new SelbevioResult<bool> ();
        // Passes a null query since the call takes no parameters; a missing "allowed" flag reads
        // as the bool default.
        InvokeCore ("checkInviteAllowed",
                    null,
                    result, false, false,
                    o => {
                            JsonObject json = (JsonObject)o;
                            bool allowed = json.GetValueOrDefault<bool> ("allowed");
                            result.Result = allowed;
                        },
                    populateInvoked => {
                        if (callback != null) {
                            callback (result);
                        }
                    }
        );
    }

    public void LetMeKnowWhenSelbevioIsAvailable (SelbevioResultCallback<bool> callback, string email)
    {
        var result = new SelbevioResult<bool> ();
        InvokeCore ("letMeKnowWhenSelbevioIsAvailable",
                    QP("email", email),
                    result, false, false,
                    o => result.Result = (bool)o,
                    populateInvoked => callback (result)
        );
    }
    #endregion
    }
}
