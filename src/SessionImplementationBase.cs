/*
 * Holds one application session: it builds the web service and helper objects, keeps login, user
 * and connection state, and stores that state in the platform's ISettings so it lasts between
 * runs. InitializeSession must run first, because it creates the objects the rest of the class
 * uses. Login moves in this order: Authenticate hands the credentials to the web service,
 * OnServiceAuthenticationStatusChanged reacts when that status changes,
 * OnOAuthAuthenticationComplete loads the user and registers a user key, and UpdateSessionStatus
 * raises the status event. Network, manual-offline and maintenance changes all go through
 * UpdateConnectionStatus, which also opens or closes the pub/sub connection according to the
 * player state.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Threading;

using Hyena;
using Hyena.Net;
using Hyena.Net.OAuth;

using Selbevio.Data;
using Selbevio.Local;
using Selbevio.Net;
using Selbevio.Net.Secret;
using Selbevio.Player;
using Selbevio.UI;

namespace Selbevio
{
    public abstract class SessionImplementationBase
    {
        /// <summary>
        /// Log tag used by every log call in this class.
        /// </summary>
        private const string TAG = "Session";

        /// <summary>
        /// Secure settings key under which UserKey stores its bytes.
        /// </summary>
        private const string SETTINGS_USERKEY = "eb1486870b7a2adff926a6c2a9401e2e95f6064a26525d4b5eb3ccd4160eee93";
        /// <summary>
        /// MigrateSettings compares this with the stored "SettingsVersion" value and runs the
        /// step-by-step upgrade whenever the two differ.
        /// </summary>
        private const int SETTINGS_VERSION = 1; // Increment this when making schema changes to ISettings storage

        /// <summary>
        /// In-memory cache for CurrentUser, so the stored bytes are deserialized at most once until
        /// the user is set again.
        /// </summary>
        private User current_user;

        /// <summary>
        /// Each instance gets its own Guid, which InitializeSession logs next to the device id so
        /// that separate session objects can be told apart in the logs.
        /// </summary>
        public SessionImplementationBase()
        {
            this.Guid = Guid.NewGuid();
        }

        #region Events

        public event EventHandler<SessionStatusArgs> SessionStatusChanged;
        public event EventHandler<ConnectionStatusArgs> ConnectionStatusChanged;

        #endregion

        public Guid Guid { get; private set; }

        /// <summary>
        /// Factories called once, in order, by InitializeSession. They may return null: WebService
        /// is null-checked in several places, and a null OfflineSync makes IsInBackgroundProcess
        /// true.
        /// </summary>
        protected abstract SelbevioSecretService CreateWebService();
        protected abstract ObjectModels CreateObjectModels();
        protected abstract Images CreateImages();
        protected abstract SubscriptionMonitor CreateSubscriptionMonitor();
        protected abstract UpdateMonitor CreateUpdateMonitor();
        protected abstract OfflineSync CreateOfflineSync();
        public abstract Collection CreateCollectionForUser(User user);

        /// <summary>
        /// Identity values: AppId and AppVersion build the user agent string in
        /// ConfigureWebService, and AppVersion and DeviceId also appear in the startup log line.
        /// </summary>
        public abstract string AppId { get; }
        public abstract string AppVersion { get; }
        public abstract string SystemModel { get; }
        public abstract string SystemVersion { get; }
        public abstract SelbevioDeviceType DeviceType { get; }
        public abstract string DeviceId { get; }

        protected abstract string OAuthClientId { get; }
        protected abstract string OAuthClientSecret { get; }

        /// <summary>
        /// Persistent store behind almost every property below. PropertyChanged on it is watched so
        /// that manual-offline changes update the connection status.
        /// </summary>
        public abstract ISettings Settings { get; }
        public abstract void ExitApplication();

        /// <summary>
        /// Must run once before the session is used. The order matters: settings are migrated
        /// before anything reads them, and the web service is created and configured before the
        /// status calls that need it.
        /// </summary>
        public virtual void InitializeSession()
        {
            Log.Info(TAG, "Session initializing. Version {0}, Device ID {1} ({2})", AppVersion, DeviceId, Guid);

            if (ShouldMigrateSettings) {
                MigrateSettings();
            }

            Settings.PropertyChanged += OnSettingsPropertyChanged;

            // Both status values start as Uninitialized, so the first UpdateSessionStatus reports
            // a change away from that state.
            CurrentSessionStatus = SessionStatus.Uninitialized;
            PreviousSessionStatus = SessionStatus.Uninitialized;
            // The backing field already defaults to false, so this assignment does not fire
            // UpdateConnectionStatus. That matters here, because UpdateConnectionStatus writes to
            // WebService, which does not exist yet at this point.
            IsNetworkConnectionAvailable = false;

            WebService = CreateWebService();
            ConfigureWebService();
            ObjectModels = CreateObjectModels();
            Images = CreateImages();

            SubscriptionMonitor = CreateSubscriptionMonitor();
            UpdateMonitor = CreateUpdateMonitor();

            OfflineSync = CreateOfflineSync();

            // Sets the service's starting authentication status from the state stored for the
            // session. Reading IsAuthenticated can itself mark the service as Authenticated.
            if (WebService != null) {
                WebService.SetAuthenticationStatus(AuthenticationStatus.NotAuthenticated,
                    !IsAuthenticated ? AuthenticationStatus.NotAuthenticated : AuthenticationStatus.Authenticated);
            }

            // Only the foreground process reports device info. Each track change calls
            // UpdateDeviceInfo, which limits itself to once per 24 hours; a first call is made
            // right away if no device update has ever been recorded.
            if (!IsInBackgroundProcess) {
                ImplementationContainer<ISelbevioPlayerFrontend>.ImplementationReady += () => {
                    SelbevioPlayerFrontend.CurrentTrackChanged += (o, e) => UpdateDeviceInfo();

                    if (LastDeviceUpdateTimestamp == 0 && IsAuthenticated) {
                        UpdateDeviceInfo();
                    }
                };
            }

            // Pub/sub handlers are attached only in the process that manages pub/sub (see
            // IsManagingPubSub), so a foreground and a background process do not both drive the
            // connection.
            if (IsManagingPubSub) {
                PubSubConnection.Instance.PubSubStateChanged += OnPubSubStateChanged;
                ImplementationContainer<SelbevioPlayerBackend>.ImplementationReady += OnPlayerBackendReady;
            }

            Log.Info(TAG, "Session is initialized.");
        }

        public SubscriptionMonitor SubscriptionMonitor { get; private set; }
        public UpdateMonitor UpdateMonitor { get; private set; }
        public ObjectModels ObjectModels { get; private set; }
        public IObjectDatabase ObjectDatabase { get; private set; }
        public Images Images { get; private set; }
        public OfflineSync OfflineSync { get; private set; }

        public SelbevioSecretService WebService { get; private set; }

        /// <summary>
        /// Builds OAuth2 credentials from the client id and secret plus the authorization string
        /// saved earlier. This lets a stored token be reused after a restart without logging in
        /// again.
        /// </summary>
        protected virtual void ConfigureWebService()
        {
            var credentials = new OAuth2Credentials() {
                ClientId    = OAuthClientId,
                ClientSecret= OAuthClientSecret,
                Scope       = "trusted"
            };

            credentials.SetAuthorizationString(OAuthAuthorizationString);


            // With no web service, the credentials are built but never attached, and no events are
            // wired.
            if (WebService == null) {
                return;
            }

            WebService.Credentials          = credentials;
            // For example, AppId "app" and AppVersion "2.0" produce "Selbevio.Net; app/2.0", and
            // the brand suffix is then appended to that.
            WebService.UserAgent            = string.Format("Selbevio.Net; {0}/{1}", AppId, AppVersion);

            const string brand = "brand:partnerco";
            if (!String.IsNullOrEmpty(brand)) {
                WebService.UserAgent += "; " + brand;
            }

            // Sends the current culture's two-letter language code, for example "en", with each
            // request.
            WebService.AcceptLanguage       = CultureInfo.CurrentCulture.TwoLetterISOLanguageName;
            // These two subscriptions connect the service's authentication and maintenance events
            // to the session's status logic.
            WebService.AuthenticationStatusChanged += OnServiceAuthenticationStatusChanged;
            WebService.MaintenanceModeChanged += OnSelbevioServiceMaintenanceModeChanged;
        }

        public virtual string AppBrand
        {
            get {
                return "Partnerco";
            }
        }

        /// <summary>
        /// Returns no extra system information by default; subclasses may supply a JSON object.
        /// </summary>
        public virtual Hyena.Json.JsonObject SystemExtendedInfo {
            get { return null; }
        }

        /// <summary>
        /// Set by a subclass before InitializeSession is called; when it is false, the stored
        /// settings are never upgraded.
        /// </summary>
        protected bool ShouldMigrateSettings { get; set; }
        /// <summary>
        /// The new version is written only if the migration step reports success, so a failed
        /// migration is tried again on the next start.
        /// </summary>
        private void MigrateSettings()
        {
            int current_version = this.Settings.Get<int>("SettingsVersion", 0);
            if (current_version != SETTINGS_VERSION) {
                Log.Info(TAG, "Migrating settings from version {0} to {1}", current_version, SETTINGS_VERSION);

                if (MigrateSettings(current_version, SETTINGS_VERSION)) {
                    this.Settings["SettingsVersion"] = SETTINGS_VERSION;
                }
            }
        }

        /// <summary>
        /// Upgrades are keyed by the old version. From version 0, the lowercase "email" and
        /// "password" keys are renamed to "Email" and "Password", and the old OAuth token keys are
        /// dropped. The method always returns true.
        /// </summary>
        protected virtual bool MigrateSettings(int oldVersion, int newVersion)
        {
            if (oldVersion < 1) {
                object tmp;
                if (this.Settings.TryGetValue<object>("email", out tmp)) {
                    this.Settings.Remove("email");
                    this.Settings["Email"] = tmp;
                }

                if (this.Settings.TryGetValue<object>("password", out tmp)) {
                    this.Settings.Remove("password");
                    this.Settings["Password"] = tmp;
                }

                this.Settings.Remove("oauth_token");
                this.Settings.Remove("oauth_token_secret");
            }

            return true;
        }

        /// <summary>
        /// Maps a settings key to an action code. Only "ManualOffline" is listed, and code 0 means
        /// the connection status must be recomputed.
        /// </summary>
        private static Dictionary<string, int> connection_changers = new Dictionary<string, int>(1) {
            { "ManualOffline", 0 }
        };

        /// <summary>
        /// Whenever Settings reports a change to "ManualOffline", for example through the
        /// IsManuallyOffline setter, UpdateConnectionStatus runs. Events with a null property name,
        /// or any other key, are ignored.
        /// </summary>
        private void OnSettingsPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName != null) {
                int state;
                if (connection_changers.TryGetValue(e.PropertyName, out state)) {
                    switch (state) {
                        case 0: UpdateConnectionStatus(); break;
                    }
                }
            }
        }

        public bool IsDebugOverlayVisible {
            get { return Settings.Get<bool>("IsDebugOverlayVisible", true); }
            set { Settings.Set<bool>("IsDebugOverlayVisible", value); }
        }

        public virtual bool UseDevServer {
            get { return Settings.Get<bool>("UseDevServer", false); }
            set { Settings.Set<bool>("UseDevServer", value); }
        }

        public virtual string LocalDevServerBaseUri {
            get { return Settings.Get<string>("LocalDevServerBaseUri", null); }
            set { Settings.Set<string>("LocalDevServerBaseUri", value); }
        }

        public bool AcceptedEula {
            get { return Settings.Get<bool>("AcceptedEula", false); }
            set { Settings.Set<bool>("AcceptedEula", value); }
        }

        public HighQualityStreamSetting EnableHighQualityStreams {
            get { return Settings.Get<HighQualityStreamSetting>("EnableHighQualityStreams", HighQualityStreamSetting.WifiOnly); }
            set { Settings.Set<HighQualityStreamSetting>("EnableHighQualityStreams", value); }
        }

        /// <summary>
        /// True when the setting is Always, or when it is WifiOnly and Wi-Fi is up. With Never, or
        /// with WifiOnly on mobile data, it is false.
        /// </summary>
        public bool UseHighQualityStreams {
            get {
                var setting = EnableHighQualityStreams;
                return
                    setting == HighQualityStreamSetting.Always ||
                    (IsWifiConnectionAvailable && setting == HighQualityStreamSetting.WifiOnly);
            }
        }

        public AutoSyncSetting EnableAutoSyncing {
            get { return Settings.Get<AutoSyncSetting>("EnableAutoSyncing", AutoSyncSetting.WifiOnly); }
            set { Settings.Set<AutoSyncSetting>("EnableAutoSyncing", value); }
        }

        public long LastSyncTimestamp {
            get { return Settings.Get<long>("LastSyncTimestamp", 0); }
            set { Settings["LastSyncTimestamp"] = value; }
        }

        public long LastSyncCheckTimestamp {
            get { return Settings.Get<long>("LastSyncCheckTimestamp", 0); }
            set { Settings["LastSyncCheckTimestamp"] = value; }
        }

        /// <summary>
        /// Time of the last successful device update, in seconds since the epoch. 0 means no update
        /// has been made; Deauthenticate resets it to 0 so the next login reports the device again.
        /// </summary>
        private long LastDeviceUpdateTimestamp {
            get { return Settings.Get<long>("LastDeviceUpdateTimestamp", 0); }
            set { Settings["LastDeviceUpdateTimestamp"] = value; }
        }

        public string Email {
            get { return Settings.Get<string>("Email", null); }
            set { Settings["Email"] = value; }
        }

        /// <summary>
        /// Kept in secure storage, unlike Email, which uses plain settings.
        /// </summary>
        public string Password {
            get { return Settings.SecureGetString("Password", null); }
            set { Settings.SecureSet("Password", value); }
        }

        /// <summary>
        /// Saved after every service authentication change and read back by ConfigureWebService
        /// when the session starts.
        /// </summary>
        protected string OAuthAuthorizationString {
            get { return Settings.SecureGetString("OAuthAuthorizationString", null); }
            private set { Settings.SecureSet("OAuthAuthorizationString", value); }
        }

        /// <summary>
        /// The key is registered with the server by CreateUserKey. IsAuthenticated requires it, so
        /// a user with no registered key is never treated as logged in.
        /// </summary>
        public byte [] UserKey {
            get { return Settings.SecureGetBytes(SETTINGS_USERKEY); }
            private set { Settings.SecureSet(SETTINGS_USERKEY, value); }
        }

        public virtual bool CanSyncWhilePlaying {
            get { return false; }
        }

        public ScopeAction CollectionScopeState {
            get { return Settings.Get<ScopeAction>("CollectionScopeState", ScopeAction.AllSongs); }
            set { Settings["CollectionScopeState"] = value; }
        }

        public ScopeAction PlaylistsScopeState {
            get { return Settings.Get<ScopeAction>("PlaylistsScopeState", ScopeAction.AllPlaylists); }
            set { Settings["PlaylistsScopeState"] = value; }
        }

        /// <summary>
        /// Lazy load: on first access the user is deserialized from the byte array stored under
        /// "CurrentUser" and then cached. If nothing is stored, the getter returns null.
        /// </summary>
        public User CurrentUser {
            get {
                if (current_user != null) {
                    return current_user;
                }

                object user_bytes;
                if (Settings.TryGetValue<object>("CurrentUser", out user_bytes)) {
                    using (var r = new BinaryReader(new MemoryStream((byte [])user_bytes))) {
                        r.BaseStream.Position = 0;
                        current_user = new ObjectModelSerializer().Deserialize(r) as User;
                    }
                }

                return current_user;
            }

            // Setting null removes the stored copy. Any other value is serialized to bytes and
            // stored, so it can be loaded again after a restart.
            private set {
                this.current_user = value;
                if (current_user == null) {
                    Settings.Remove("CurrentUser");
                } else {
                    var stream = new MemoryStream();
                    using (var w = new BinaryWriter(stream)) {
                        new ObjectModelSerializer().Serialize(current_user, w);
                        Settings["CurrentUser"] = stream.ToArray();
                    }
                }
            }
        }

        public SessionStatus PreviousSessionStatus { get; private set; }
        public SessionStatus CurrentSessionStatus { get; private set; }

        public DeauthenticationReason LastDeauthenticationReason {
            get { return Settings.Get<DeauthenticationReason>("LastDeauthenticationReason", DeauthenticationReason.None); }
            set { Settings["LastDeauthenticationReason"] = value; }
        }

        /// <summary>
        /// Makes the previous status equal to the current one and clears the last deauthentication
        /// reason, so later code sees no pending transition. It also clears the service's previous
        /// authentication state.
        /// </summary>
        public virtual void ClearPreviousSessionState()
        {
            PreviousSessionStatus = CurrentSessionStatus;
            LastDeauthenticationReason = DeauthenticationReason.None;

            WebService.ClearPreviousAuthenticationState();
        }

        /// <summary>
        /// The status properties change at once on the calling thread. The event is raised later on
        /// the main thread, with the old and new values captured at the time of the call.
        /// </summary>
        protected virtual void OnSessionStatusChanged(SessionStatus oldStatus, SessionStatus newStatus)
        {
            PreviousSessionStatus = oldStatus;
            CurrentSessionStatus = newStatus;

            ThreadAssist.ProxyToMain(() => {
                var handler = SessionStatusChanged;
                if (handler != null) {
                    handler(this, new SessionStatusArgs() { OldStatus = oldStatus, NewStatus = newStatus });
                }
            });
        }

        /// <summary>
        /// True only when the last Authenticate call found the service unreachable but a stored
        /// login was still valid.
        /// </summary>
        public bool IsAuthenticatedOffline { get; private set; }

        /// <summary>
        /// Requires a user key, a web service, authorized credentials and a current user. Reading
        /// it can also move the service's status to Authenticated when those all hold but the
        /// service says otherwise.
        /// </summary>
        public virtual bool IsAuthenticated {
            get {
                bool is_authenticated = UserKey != null &&
                    WebService != null &&
                    WebService.Credentials != null &&
                    WebService.Credentials.IsAuthorized &&
                    CurrentUser != null;

                if (is_authenticated && WebService.CurrentAuthenticationStatus != AuthenticationStatus.Authenticated)
                    WebService.SetAuthenticationStatus(AuthenticationStatus.NotAuthenticated, AuthenticationStatus.Authenticated);

                return is_authenticated;
            }
        }

        /// <summary>
        /// When the service is unreachable, a stored login still counts as signed in (offline) and
        /// no network call is made. A login with no stored credentials is rejected. Only when
        /// online are the email and password saved and sent to the service.
        /// </summary>
        public void Authenticate(string email, string password)
        {
            IsAuthenticatedOffline = false;

            if (!IsSelbevioServiceAccessible) {
                if (IsAuthenticated) {
                    Log.Info(TAG, "Found existing server auth cookie, setting Session LoggedIn even though Session is offline");
                    IsAuthenticatedOffline = true;
                    WebService.SetAuthenticationStatus(AuthenticationStatus.NotAuthenticated, AuthenticationStatus.Authenticated);
                } else {
                    Log.Warning(TAG, "Can't login when session is offline and no existing auth cookie");
                    WebService.SetAuthenticationStatus(AuthenticationStatus.NotAuthenticated, AuthenticationStatus.NotAuthenticated);
                }
                return;
            }

            Email = email;
            Password = password;
            WebService.Authenticate(email, password);
        }

        /// <summary>
        /// Writes a settings summary to the log with the token hidden, then clears the per-user
        /// state. When fullDeauthenticate is true it also removes the stored user key, credentials,
        /// token and all file storage. The service is signed out before the subclass hook runs.
        /// </summary>
        public void Deauthenticate(DeauthenticationReason reason, bool fullDeauthenticate = false)
        {
            // These values are read before CurrentUser is cleared below, so the log can still name
            // the user.
            var currentUserKey = CurrentUser != null ? CurrentUser.ObjectKey : ObjectKey.Empty;
            var currentUserDisplayName = CurrentUser != null ? CurrentUser.DisplayName : null;

            var settingsDict = new Dictionary<string, object> {
                {"AcceptedEula", AcceptedEula},
                {"IsManuallyOfflineAndCanGoOnline", IsManuallyOfflineAndCanGoOnline},
                {"CurrentUserDisplayName", currentUserDisplayName},
                {"Email", Email},
                {"OAuthAuthorizationString", OAuthAuthorizationString != null ? "<redacted>" : null},
                {"LastDeviceUpdateTimestamp", LastDeviceUpdateTimestamp},
                {"LastCheckForUpdates", Settings.Get<long>("LastCheckForUpdates", 0)},
                {"CurrentUser", currentUserKey},
                {"LastSyncCheckTimestamp", LastSyncCheckTimestamp},
                {"EnableAutoSyncing", EnableAutoSyncing},
                {"EnableHighQualityStreams", EnableHighQualityStreams},
                {"LastDeauthenticationReason", LastDeauthenticationReason }
            };

            var sb = new System.Text.StringBuilder("Settings Dump:\n");

            foreach (var kv in settingsDict)
            {
                sb.AppendFormat("Key: {0} Value:{1}", kv.Key, kv.Value).AppendLine();
            }

            Log.Error(TAG, sb.ToString());
            Log.Wtf(TAG, (Exception)null, "User is being deauthed!", "User: {0}, Reason: {1}, Full Deauthenticate: {2}", currentUserKey, reason, fullDeauthenticate);

            // Clearing CurrentUser alone is enough to make IsAuthenticated false, while the email,
            // password and user key are kept for a later login.
            CurrentUser = null;
            LastDeauthenticationReason = reason;
            IsManuallyOffline = false;
            LastSyncTimestamp = 0;
            LastDeviceUpdateTimestamp = 0;
            CollectionScopeState = ScopeAction.AllSongs;
            PlaylistsScopeState = ScopeAction.AllPlaylists;

            if (fullDeauthenticate) {
                UserKey = null;
                Email = null;
                Password = null;
                OAuthAuthorizationString = null;
                FileStorage.ClearAll();
            }

            WebService.Deauthenticate();

            OnDeauthenticated(reason, fullDeauthenticate);
        }

        protected virtual void OnDeauthenticated(DeauthenticationReason reason, bool fullDeauthenticate)  {}

        /// <summary>
        /// Saves the current authorization string on every status change, so token refreshes and
        /// sign-outs are persisted too. Only a move from Authenticating to Authenticated starts the
        /// user-loading step; every other change just recomputes the session status.
        /// </summary>
        private void OnServiceAuthenticationStatusChanged(object sender, AuthenticationStatusChangedArgs e)
        {
            OAuthAuthorizationString = WebService.Credentials.GetAuthorizationString();

            if (e.OldStatus == AuthenticationStatus.Authenticating && e.NewStatus == AuthenticationStatus.Authenticated) {
                OnOAuthAuthenticationComplete();
            } else {
                UpdateSessionStatus();
            }
        }

        /// <summary>
        /// Loads the signed-in user from the service. If this device has no user key yet, one is
        /// registered before the status is updated. Every path, failures included, ends in
        /// UpdateSessionStatus.
        /// </summary>
        protected virtual void OnOAuthAuthenticationComplete()
        {
            if (!WebService.Credentials.IsAuthorized) {
                UpdateSessionStatus();
                return;
            }

            WebService.GetCurrentUser(response => {
                if (!response.Success || response.Result == null) {
                    Log.Warning(TAG, response.Exception, "Failed to get the authenticated user from GetCurrentUser call");
                    UpdateSessionStatus();
                    return;
                }

                CurrentUser = response.Result;

                Log.Info(TAG, "Loaded CurrentUser: {0} ({1})", CurrentUser.Name, CurrentUser.ObjectKey);

                if (LastDeauthenticationReason != DeauthenticationReason.None) {
                    Log.Info(TAG, "User was previously Deauthenticated for reason: {0}", LastDeauthenticationReason);
                }

                if (UserKey != null) {
                    Log.Info(TAG, "Existing user key found, authentication is complete");
                    UpdateSessionStatus();
                    return;
                }

                // UpdateSessionStatus runs whether registration succeeds or fails. On failure
                // UserKey stays null, so the session does not become Ready.
                CreateUserKey(success => UpdateSessionStatus());
            });
        }

        /// <summary>
        /// Status order: authenticated gives Ready; otherwise an authentication in progress gives
        /// Connecting; otherwise a session that was Connecting becomes NotReady, meaning the
        /// attempt failed; anything else gives Uninitialized. The update check and pub/sub are
        /// refreshed before the event is raised.
        /// </summary>
        protected virtual void UpdateSessionStatus()
        {
            SessionStatus newSessionStatus;

            if (IsAuthenticated) {
                newSessionStatus = SessionStatus.Ready;
                LastDeauthenticationReason = DeauthenticationReason.None;
            } else if (WebService.CurrentAuthenticationStatus == AuthenticationStatus.Authenticating) {
                newSessionStatus = SessionStatus.Connecting;
            } else if (CurrentSessionStatus == SessionStatus.Connecting) {
                newSessionStatus = SessionStatus.NotReady;
            } else {
                newSessionStatus = SessionStatus.Uninitialized;
            }

            UpdateMonitorCheck();
            UpdatePubSubConnection();

            OnSessionStatusChanged(CurrentSessionStatus, newSessionStatus);
        }

        /// <summary>
        /// Checks for updates only when the network is up, in the foreground process, and when an
        /// update monitor exists.
        /// </summary>
        private void UpdateMonitorCheck()
        {
            if (IsNetworkConnectionAvailable && !IsInBackgroundProcess && UpdateMonitor != null) {
                UpdateMonitor.CheckForUpdate();
            }
        }

        /// <summary>
        /// On failure this only logs; the callback is never called in that case, so callers must
        /// not wait on it.
        /// </summary>
        public void ReloadCurrentUser(Action<User> callback)
        {
            WebService.GetCurrentUser(response => {
                if (!response.Success || response.Result == null) {
                    Log.Error(TAG, response.Exception, "Failed to reload current user");
                    return;
                }

                CurrentUser = response.Result;

                if (callback != null) {
                    callback(CurrentUser);
                }
            });
        }

        /// <summary>
        /// Reports device info at most once per 24 hours unless force is set. Example: with the
        /// last update 10 hours ago, the gap is below 24 hours and the call returns; a stored 0
        /// gives a gap far larger than that. The timestamp moves forward only when the server
        /// reports success.
        /// </summary>
        protected void UpdateDeviceInfo(bool force = false)
        {
            if (!IsAuthenticated || IsInBackgroundProcess || !IsSelbevioServiceAccessible) {
                return;
            }

            DateTime last = LastDeviceUpdateTimestamp.FromSecondsSinceEpoch ();
            DateTime now = DateTime.UtcNow;
            TimeSpan diff = now - last;

            if (!force && diff < TimeSpan.FromHours (24)) {
                return;
            }

            WebService.UpdateDevice (
                response => {
                    if (response.Success && response.Result) {
                        LastDeviceUpdateTimestamp = now.ToSecondsSinceEpoch();
                    }
                }
            );
        }

        /// <summary>
        /// Builds a flag set from each condition. For example, Wi-Fi up with manual offline on
        /// gives NetworkConnectionAvailable, WifiConnectionAvailable and ManuallyOffline, but not
        /// SelbevioServiceAccessible.
        /// </summary>
        private ConnectionStatus GetCurrentConnectionStatus()
        {
            var status = ConnectionStatus.None;
            if (IsNetworkConnectionAvailable) {
                status |= ConnectionStatus.NetworkConnectionAvailable;
            }

            if (IsWifiConnectionAvailable) {
                status |= ConnectionStatus.WifiConnectionAvailable;
            }

            if (SelbevioServiceMaintenanceMode.Type != MaintenanceModeType.None) {
                status |= ConnectionStatus.SelbevioServiceMaintenanceMode;
            }

            if (IsManuallyOffline) {
                status |= ConnectionStatus.ManuallyOffline;
            }

            if (IsSelbevioServiceAccessible) {
                status |= ConnectionStatus.SelbevioServiceAccessible;
            }

            return status;
        }

        protected virtual void OnConnectionStatusChanged()
        {
            ThreadAssist.ProxyToMainIfNotNull(ConnectionStatusChanged, handler =>
                handler(this, new ConnectionStatusArgs(PreviousConnectionStatus, CurrentConnectionStatus)));
        }

        /// <summary>
        /// Shifts the current status into Previous before recomputing it, so listeners get both
        /// values. It also tells the web service whether a network is present and re-checks updates
        /// and pub/sub.
        /// </summary>
        private void UpdateConnectionStatus()
        {
            PreviousConnectionStatus = CurrentConnectionStatus;
            CurrentConnectionStatus = GetCurrentConnectionStatus();
            WebService.IsConnectionAvailable = IsNetworkConnectionAvailable;
            UpdateMonitorCheck();
            UpdatePubSubConnection();
            Log.Info(TAG, "Connection Status Changed: [{0}] -> [{1}]", PreviousConnectionStatus, CurrentConnectionStatus);
            OnConnectionStatusChanged();
        }

        public ConnectionStatus PreviousConnectionStatus { get; private set; }
        public ConnectionStatus CurrentConnectionStatus { get; private set; }

        /// <summary>
        /// Reachable only with a network, manual offline turned off, and no maintenance mode
        /// reported.
        /// </summary>
        public bool IsSelbevioServiceAccessible {
            get {
                return IsNetworkConnectionAvailable &&
                    !IsManuallyOffline &&
                    SelbevioServiceMaintenanceMode.Type == MaintenanceModeType.None;
            }
        }

        bool is_network_connection_available;
        /// <summary>
        /// The setter acts only on a real change, so repeated reports of the same network state do
        /// not raise connection events.
        /// </summary>
        public bool IsNetworkConnectionAvailable {
            get { return is_network_connection_available; }
            protected set {
                if (is_network_connection_available != value) {
                    is_network_connection_available = value;
                    UpdateConnectionStatus();
                }
            }
        }

        bool is_wifi_connection_available;
        public bool IsWifiConnectionAvailable {
            get { return is_wifi_connection_available; }
            protected set {
                if (is_wifi_connection_available != value) {
                    is_wifi_connection_available = value;
                    UpdateConnectionStatus();
                }
            }
        }

        public bool IsManuallyOffline {
            get { return Settings.Get<bool>("ManualOffline", false); }
            set { Settings["ManualOffline"] = value; }
        }

        /// <summary>
        /// True when the user chose to go offline even though the network and service would allow
        /// going online.
        /// </summary>
        public bool IsManuallyOfflineAndCanGoOnline {
            get {
                return IsManuallyOffline &&
                    IsNetworkConnectionAvailable &&
                    SelbevioServiceMaintenanceMode.Type == MaintenanceModeType.None;
            }
        }

        public MaintenanceMode SelbevioServiceMaintenanceMode {
            get { return WebService != null ? WebService.MaintenanceMode : MaintenanceMode.Empty; }
        }

        /// <summary>
        /// Timer that re-checks maintenance mode; it is non-null while a check is scheduled.
        /// </summary>
        Future maintenance_mode_refresh_future;
        /// <summary>
        /// When maintenance ends, any scheduled re-check is cancelled. While maintenance is on, at
        /// most one re-check is scheduled, and it reloads the current user so the service can
        /// report the mode again.
        /// </summary>
        void OnSelbevioServiceMaintenanceModeChanged(object o, EventArgs e)
        {
            UpdateConnectionStatus();
            var info = SelbevioServiceMaintenanceMode;
            if (info.Type == MaintenanceModeType.None) {
                if (maintenance_mode_refresh_future != null) {
                    maintenance_mode_refresh_future.Cancel();
                    maintenance_mode_refresh_future = null;
                }
                return;
            }

            if (maintenance_mode_refresh_future != null) {
                return;
            }

            var min_refresh_time = TimeSpan.FromMinutes(1);
            var max_refresh_time = TimeSpan.FromMinutes(30);
            // The delay is the distance between now and the expected completion, kept between 1
            // and 30 minutes. Examples: completion in 10 minutes gives 10 minutes, completion in 2
            // hours gives 30 minutes, and completion 20 seconds ago gives 1 minute.
            var refresh_time = TimeSpan.FromTicks(Math.Abs((DateTime.UtcNow - SelbevioServiceMaintenanceMode.ExpectedCompletion).Ticks));

            if (refresh_time < min_refresh_time) {
                refresh_time = min_refresh_time;
            } else if (refresh_time > max_refresh_time) {
                refresh_time = max_refresh_time;
            }

            maintenance_mode_refresh_future = Future.Schedule(refresh_time, future => {
                Log.Info(TAG, "Trying to reload current user to check for maintenance mode");
                ReloadCurrentUser(null);
                return refresh_time;
            });
        }

        public virtual bool HasBackgroundProcess
        {
            get { return false; }
        }

        /// <summary>
        /// Tied to OfflineSync: a subclass that returns no OfflineSync makes this process count as
        /// the background one.
        /// </summary>
        public virtual bool IsInBackgroundProcess
        {
            get { return OfflineSync == null; }
        }

        public virtual bool SupportsSyrafenBilling
        {
            get { return false; }
        }

        /// <summary>
        /// The old key is cleared before the request, and the new key is stored only after the
        /// server accepts it. IsAuthenticated therefore stays false until registration succeeds,
        /// and a successful registration also forces a device update.
        /// </summary>
        private void CreateUserKey(Action<bool> callback)
        {
            if (CurrentUser == null) {
                Log.Error(TAG, "CurrentUser is null; cannot create user key");
                return;
            }

            UserKey = null;
            byte[] new_user_key = CryptoHelper.MakeKey();

            Log.Info(TAG, "Registering new user key for user '{0}'", CurrentUser.ObjectKey);

            WebService.RegisterDevice(result => {
                if (!result.Success) {
                    Log.Error(TAG, result.Exception, "Failed to register user key");
                    if (callback != null) {
                        callback(false);
                    }

                    return;
                }

                Log.Info(TAG, "User key successfully registered");

                UserKey = new_user_key;
                if (callback != null) {
                    callback(true);
                }

                UpdateDeviceInfo(true);
            }, CurrentUser, new_user_key);
        }

        private bool CreateUserKey()
        {
            bool ret = false;
            var wait = new ManualResetEvent(false);
            CreateUserKey(success => {
                ret = success;
                wait.Set();
            });

            wait.WaitOne();
            return ret;
        }

        /// <summary>
        /// For example, with a separate background process, only that background process manages
        /// pub/sub; with no background process, this process does.
        /// </summary>
        public bool IsManagingPubSub {
            get {
                return !HasBackgroundProcess || IsInBackgroundProcess;
            }
        }

        /// <summary>
        /// Connect only while playing, signed in and online, and only from the Disconnected state,
        /// so an existing connection is never opened twice.
        /// </summary>
        bool ShouldConnectPubSub {
            get {
                if (ImplementationContainer<SelbevioPlayerBackend>.Implementation == null) {
                    return false;
                }

                return IsSelbevioServiceAccessible
                    && IsAuthenticated
                    && ImplementationContainer<SelbevioPlayerBackend>.Implementation.IsPlaying
                    && PubSubConnection.Instance.CurrentState == PubSubState.Disconnected;
            }
        }

        /// <summary>
        /// Disconnect only once the player has fully stopped and the connection is not already
        /// Disconnected.
        /// </summary>
        bool ShouldDisconnectPubSub {
            get {
                if (ImplementationContainer<SelbevioPlayerBackend>.Implementation == null) {
                    return false;
                }

                return ImplementationContainer<SelbevioPlayerBackend>.Implementation.CurrentStatus == PlayerStatus.Stopped
                    && PubSubConnection.Instance.CurrentState != PubSubState.Disconnected;
            }
        }

        /// <summary>
        /// On each new connection, subscribes to the user's topic again.
        /// </summary>
        private void OnPubSubStateChanged(PubSubState oldState, PubSubState newState)
        {
            if (newState == PubSubState.Connected) {
                PubSubConnection.Instance.SubscribeToTopic (PubSubConnection.Instance.UserTopic);
            }
        }

        ICancelable update_pubsub_future;
        /// <summary>
        /// A stop waits 5 seconds before pub/sub is re-checked; any other status change cancels
        /// that wait and re-checks at once. So a stop followed by play within 5 seconds never
        /// disconnects.
        /// </summary>
        private void OnPlayerStatusChanged(object sender, EventArgs e)
        {
            if (update_pubsub_future != null) {
                update_pubsub_future.Cancel();
                update_pubsub_future = null;
            }

            if (ImplementationContainer<SelbevioPlayerBackend>.Implementation.CurrentStatus == PlayerStatus.Stopped) {
                update_pubsub_future = Future.ScheduleOnce(TimeSpan.FromSeconds(5), UpdatePubSubConnection);
            } else {
                UpdatePubSubConnection();
            }
        }

        /// <summary>
        /// Removes itself after the first call, so the status handler is attached to the player
        /// only once.
        /// </summary>
        private void OnPlayerBackendReady()
        {
            ImplementationContainer<SelbevioPlayerBackend>.ImplementationReady -= OnPlayerBackendReady;
            ImplementationContainer<SelbevioPlayerBackend>.Implementation.StatusChanged += OnPlayerStatusChanged;
        }

        /// <summary>
        /// Always runs on the main thread; calls from other threads are passed to the main thread
        /// and return at once.
        /// </summary>
        private void UpdatePubSubConnection()
        {
            if (!ThreadAssist.InMainThread) {
                ThreadAssist.ProxyToMain(UpdatePubSubConnection);
                return;
            }

            if (IsManagingPubSub) {
                if (ShouldConnectPubSub) {
                    PubSubConnection.Instance.Connect();
                } else if (ShouldDisconnectPubSub) {
                    PubSubConnection.Instance.Disconnect();
                }
            }
        }
    }
}
