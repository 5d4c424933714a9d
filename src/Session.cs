/*
 * Exposes the app session as a static facade over one SessionImplementationBase that is registered
 * once. Registering runs the implementation's own setup, then signals ImplementationReady on the
 * main thread. Every other member forwards straight to the registered implementation with no
 * caching or checks, so callers must wait for that signal before using them. Only
 * CreateCollectionForUser handles a missing implementation, by returning null.
 */
#define LOGGING

using System;

using Hyena;
using Hyena.Json;

using Selbevio.UI;
using Selbevio.Data;
using Selbevio.Local;
using Selbevio.Player;
using Selbevio.Net;
using Selbevio.Net.Secret;

namespace Selbevio {
    public static class Session {
        public static SessionImplementationBase Implementation {
            get { return implementation; }
            // Only the first assignment is accepted; a second one throws instead of replacing the
            // live session. The first one calls InitializeSession before any ready handler is
            // scheduled.
            set {
                if (implementation != null) {
                    throw new InvalidOperationException ("Session SetImplementation called with a session already in place");
                }

                implementation = value;

                // Setup any internal state
                implementation.InitializeSession();

                // Handlers are scheduled here only if some are registered at this moment; the add
                // accessor below covers those that subscribe later.
                if (implementation_ready != null) {
                    ThreadAssist.ProxyToMain (() => {
                        // The handler list is read again inside the main-thread callback, so
                        // removals made in between are honoured, and a list emptied meanwhile is
                        // skipped.
                        var ready = implementation_ready;
                        if(ready != null) ready();
                    });
                }
            }
        }
        /// <summary>
        /// Stays null until the setter's first assignment; the ready logic and
        /// CreateCollectionForUser test for that null.
        /// </summary>
        private static SessionImplementationBase implementation;

        private static event Action implementation_ready;
        public static event Action ImplementationReady {
            add {
                implementation_ready += value;
                // A subscriber added after registration is queued to the main thread at once, so
                // it still gets a ready call even though the setter's notification has already
                // gone out.
                if(Implementation != null) {
                    ThreadAssist.ProxyToMain (value);
                }
            }
            remove {
                implementation_ready -= value;
            }
        }

        // Public App Events
        public static event EventHandler<SessionStatusArgs> SessionStatusChanged {
            // Subscriptions go directly onto the implementation's event, so the implementation
            // must be set first, and handlers see whatever sender the implementation passes.
            add { implementation.SessionStatusChanged += value; }
            remove { implementation.SessionStatusChanged -= value; }
        }

        public static event EventHandler<ConnectionStatusArgs> ConnectionStatusChanged{
            add { implementation.ConnectionStatusChanged += value; }
            remove { implementation.ConnectionStatusChanged -= value; }
        }

#region Public API
        /// <summary>
        /// From here on, every member reads or writes the implementation on each access and nothing
        /// is stored in this class, so values reflect the implementation's current state.
        /// </summary>
        public static ISettings Settings { get { return implementation.Settings; } }

        public static SubscriptionMonitor SubscriptionMonitor { get { return implementation.SubscriptionMonitor; } }
        public static UpdateMonitor UpdateMonitor { get { return implementation.UpdateMonitor; } }

        public static ObjectModels ObjectModels { get { return implementation.ObjectModels; } }
        public static SelbevioSecretService WebService { get { return implementation.WebService; } }
        public static Images Images { get { return implementation.Images; } }
        public static OfflineSync OfflineSync { get { return implementation.OfflineSync; } }

        public static bool HasBackgroundProcess {  get { return implementation.HasBackgroundProcess; } }
        public static bool IsInBackgroundProcess { get { return implementation.IsInBackgroundProcess; } }

        public static Collection CreateCollectionForUser(User user) {
            // Unlike the other members, this checks for a missing implementation and returns null
            // instead of throwing.
            return implementation == null ? null : implementation.CreateCollectionForUser(user);
        }

        // These APIs come explicitly from our implementations
        public static string AppId { get { return implementation.AppId; } }
        public static string AppVersion { get { return implementation.AppVersion; } }
        public static string AppBrand { get { return implementation.AppBrand; } }

        public static string SystemModel { get { return implementation.SystemModel; } }
        public static string SystemVersion { get { return implementation.SystemVersion; } }
        public static JsonObject SystemExtendedInfo { get { return implementation.SystemExtendedInfo; } }
        public static SelbevioDeviceType DeviceType { get { return implementation.DeviceType; } }
        public static string DeviceId { get { return implementation.DeviceId; } }

        /// <summary>
        /// These setters write through to the implementation, which decides what a change triggers.
        /// </summary>
        public static bool IsDebugOverlayVisible { get { return implementation.IsDebugOverlayVisible; } set { implementation.IsDebugOverlayVisible = value; } }
        public static bool UseDevServer { get { return implementation.UseDevServer; } set { implementation.UseDevServer = value; } }
        public static string LocalDevServerBaseUri { get { return implementation.LocalDevServerBaseUri; } set { implementation.LocalDevServerBaseUri = value; } }
        public static HighQualityStreamSetting EnableHighQualityStreams { get { return implementation.EnableHighQualityStreams; } set { implementation.EnableHighQualityStreams = value; } }
        /// <summary>
        /// This is read-only, next to the settable EnableHighQualityStreams; the implementation
        /// decides how that setting turns into this flag.
        /// </summary>
        public static bool UseHighQualityStreams { get { return implementation.UseHighQualityStreams; } }
        public static AutoSyncSetting EnableAutoSyncing { get { return implementation.EnableAutoSyncing; } set { implementation.EnableAutoSyncing = value; } }

        // Auth/User APIs
        public static string Email { get { return implementation.Email; } set { implementation.Email = value; } }
        public static User CurrentUser { get { return implementation.CurrentUser; } }
        /// <summary>
        /// Password and UserKey return whatever the implementation holds; this facade adds no
        /// copying or masking.
        /// </summary>
        public static string Password { get { return implementation.Password; } }
        public static byte [] UserKey { get { return implementation.UserKey; } }
        public static long LastSyncTimestamp { get { return implementation.LastSyncTimestamp; } set { implementation.LastSyncTimestamp = value; } }
        public static long LastSyncCheckTimestamp { get { return implementation.LastSyncCheckTimestamp; } set { implementation.LastSyncCheckTimestamp = value; } }
        public static bool CanSyncWhilePlaying { get { return implementation.CanSyncWhilePlaying; } }
        public static ScopeAction CollectionScopeState { get { return implementation.CollectionScopeState; } set { implementation.CollectionScopeState = value; } }
        public static ScopeAction PlaylistsScopeState { get { return implementation.PlaylistsScopeState; } set { implementation.PlaylistsScopeState = value; } }

        public static SessionStatus PreviousSessionStatus { get { return implementation.PreviousSessionStatus; } }
        public static SessionStatus CurrentSessionStatus { get { return implementation.CurrentSessionStatus; } }
        public static void ClearPreviousSessionState () { implementation.ClearPreviousSessionState (); }

        public static bool IsAuthenticatedOffline { get { return implementation.IsAuthenticatedOffline; } }
        public static bool IsAuthenticated { get { return implementation.IsAuthenticated; } }
        public static bool AcceptedEula { get { return implementation.AcceptedEula; } set { implementation.AcceptedEula = value; } }
        public static void Authenticate (string email, string password) { implementation.Authenticate (email, password); }
        public static DeauthenticationReason LastDeauthenticationReason { get { return implementation.LastDeauthenticationReason; } }
        /// <summary>
        /// fullDeauthenticate defaults to false here, and the reason is passed through unchanged.
        /// </summary>
        public static void Deauthenticate (DeauthenticationReason reason, bool fullDeauthenticate = false) { implementation.Deauthenticate (reason, fullDeauthenticate); }
        /// <summary>
        /// The callback is handed to the implementation, which decides when and on which thread it
        /// runs.
        /// </summary>
        public static void ReloadCurrentUser (Action<User> callback) { implementation.ReloadCurrentUser (callback); }

        public static ConnectionStatus PreviousConnectionStatus { get { return implementation.PreviousConnectionStatus; } }
        public static ConnectionStatus CurrentConnectionStatus { get { return implementation.CurrentConnectionStatus; } }

        public static bool IsSelbevioServiceAccessible { get { return implementation.IsSelbevioServiceAccessible; } }
        public static bool IsNetworkConnectionAvailable { get { return implementation.IsNetworkConnectionAvailable; } }
        public static bool IsWifiConnectionAvailable { get { return implementation.IsWifiConnectionAvailable; } }
        public static MaintenanceMode SelbevioServiceMaintenanceMode { get { return implementation.SelbevioServiceMaintenanceMode; } }
        /// <summary>
        /// IsManuallyOffline can be set, while IsManuallyOfflineAndCanGoOnline is read-only and
        /// derived by the implementation.
        /// </summary>
        public static bool IsManuallyOffline { get { return implementation.IsManuallyOffline; } set { implementation.IsManuallyOffline = value; } }
        public static bool IsManuallyOfflineAndCanGoOnline { get { return implementation.IsManuallyOfflineAndCanGoOnline; } }

        public static bool SupportsSyrafenBilling { get { return implementation.SupportsSyrafenBilling; } }

        /// <summary>
        /// Exiting is left entirely to the implementation.
        /// </summary>
        public static void ExitApplication () { implementation.ExitApplication (); }
#endregion
    }
}
