/*
 * Works out whether offline syncing can run now (SyncPossible: service reachable, offline models
 * and image store available, storage not full) and whether it is allowed (SyncPermitted: playback,
 * manual override, auto-sync setting), plus one SyncPreventedReason. Session, storage and player
 * events all funnel into UpdateState, which runs on the main thread and hands its result to
 * SetState. SetState raises Updated only when one of the three values actually changes. When
 * playback stops, the recomputation waits 30 seconds; other triggers recompute at once.
 */
using System;
using System.Threading;

using Selbevio.Net.Secret;
using Selbevio.Player;
using Hyena;

namespace Selbevio.Local
{
    public class OfflineSyncController
    {
        const string TAG = "OfflineSyncCoordinator";
        const int UPDATE_DEFERRAL_TIME = 30 * 1000;  // 30 seconds

        /// <summary>
        /// When set, manual_allow_sync overrides the auto-sync setting. It is cleared by
        /// ClearManualSyncMode, or by UpdateState whenever blocking playback is detected.
        /// </summary>
        bool manual_mode;
        bool manual_allow_sync;

        Timer deferred_update_timer;

        public event Action Updated;

        public OfflineSyncController ()
        {
            // Seeds the reason before the first UpdateState. A first result of
            // false/false/NotReady therefore matches the current state and raises no Updated.
            SyncPreventedReason = SyncPreventedReason.NotReady;

            deferred_update_timer = new Timer (OnDeferredUpdate);

            // Hookup to state changes that trigger a state update
            Session.SessionStatusChanged += OnSessionStatusChanged;
            Session.ConnectionStatusChanged += OnConnectionStatusChanged;
            Session.ObjectModels.OfflineStateChanged += (o, e) => UpdateState ();
            Session.Images.StoreStateChanged += UpdateState;
            FileStorage.OutOfSpace += UpdateState;
            FileStorage.LowSpace += UpdateState;
            // Declared as null first so the lambda can refer to itself and unsubscribe. Player
            // status is then hooked exactly once, after the frontend implementation becomes ready.
            Action player_ready_handle = null;
            player_ready_handle = () => {
                ImplementationContainer<ISelbevioPlayerFrontend>.ImplementationReady -= player_ready_handle;

                SelbevioPlayerFrontend.StatusChanged += OnPlayerStateChanged;
            };
            ImplementationContainer<ISelbevioPlayerFrontend>.ImplementationReady += player_ready_handle;

            // Initalize to current state
            UpdateState ();
        }

        #region State
        public bool SyncPermitted { get; private set; }

        public bool SyncPossible { get; private set; }

        public SyncPreventedReason SyncPreventedReason { get; private set; }
        #endregion

        #region Modes
        public void SetManualSyncMode (bool shouldSync)
        {
            manual_mode = true;
            manual_allow_sync = shouldSync;

            // Stops playback that would block syncing. Otherwise the playing check in UpdateState
            // would clear the manual mode just set.
            if (SelbevioPlayerFrontend.IsPlaying && !Session.CanSyncWhilePlaying) {
                SelbevioPlayerFrontend.Stop ();
            }

            UpdateState ();
        }

        public void ClearManualSyncMode ()
        {
            if (manual_mode) {
                manual_mode = false;
                UpdateState ();
            }
        }

        public AutoSyncSetting AutoSync {
            get {
                return Session.EnableAutoSyncing;
            }
            set {
                // Stores the setting in Session, then recomputes so listeners see the new
                // permission right away.
                Session.EnableAutoSyncing = value;
                UpdateState ();
            }
        }
        #endregion

        void UpdateState ()
        {
            // Timer and storage events can fire on other threads. Rerunning on the main thread
            // keeps the state and Updated calls there.
            if (!ThreadAssist.InMainThread) {
                ThreadAssist.ProxyToMain (UpdateState);
                return;
            }

            bool permitted = false;
            bool possible = false;
            SyncPreventedReason reason = SyncPreventedReason.None;

            if (!Session.IsSelbevioServiceAccessible) {
                reason = SyncPreventedReason.NotConnected;
                possible = false;
            } else if (!Session.ObjectModels.OfflineAvailable && Session.Images.StoreAvailable) {
                reason = SyncPreventedReason.NotReady;
                possible = false;
            } else if (!Session.ObjectModels.OfflineAvailable && !Session.Images.StoreAvailable) {
                reason = SyncPreventedReason.NoStorage;
                possible = false;
            } else if (FileStorage.IsOutOfSpace) {
                reason = SyncPreventedReason.StorageFull;
                possible = false;
            } else {
                possible = true;
            }

            AutoSyncSetting auto_set = Session.EnableAutoSyncing;

            // Check if we're playing, as we can't sync when playing
            if (SelbevioPlayerFrontend.IsPlaying && !Session.CanSyncWhilePlaying) {
                // Playback cancels any manual choice, so the auto-sync setting governs once
                // playback ends.
                manual_mode = false;
                permitted = false;
                if (reason == SyncPreventedReason.None) {
                    reason = SyncPreventedReason.Playing;
                }
            } else if (manual_mode) {
                if (manual_allow_sync) {
                    permitted = true;
                } else {
                    permitted = false;
                    if (reason == SyncPreventedReason.None) {
                        reason = SyncPreventedReason.Paused;
                    }
                }
            } else if (auto_set == AutoSyncSetting.Disabled) {
                permitted = false;
                if (reason == SyncPreventedReason.None) {
                    reason = SyncPreventedReason.Disabled;
                }
            } else if (auto_set == AutoSyncSetting.WifiOnly) {
                permitted = Session.IsWifiConnectionAvailable;
                if (!permitted && reason == SyncPreventedReason.None) {
                    reason = SyncPreventedReason.NeedsWiFi;
                }
            } else if (auto_set == AutoSyncSetting.Always) {
                permitted = true;
            }

            SetState (possible, permitted, reason);
        }

        // Some state updates, like checking if a song is playing,
        // need to be defered until that state has settled.
        void DeferUpdateState ()
        {
            Log.Info (TAG, "Deferring state update");
            // One-shot timer because of the infinite period. Each call restarts the 30-second
            // countdown, so several stops in a row cause a single update.
            deferred_update_timer.Change (UPDATE_DEFERRAL_TIME, Timeout.Infinite);
        }

        void OnDeferredUpdate (object state)
        {
            UpdateState ();
        }

        void SetState (bool possible, bool permitted, SyncPreventedReason reason)
        {
            if (SyncPossible != possible || SyncPermitted != permitted || SyncPreventedReason != reason) {
                SyncPossible = possible;
                SyncPermitted = permitted;
                SyncPreventedReason = reason;
                Log.Info (TAG, "Permitted: {0}, Possible: {1}, Reason:{2}",
                    SyncPermitted, SyncPossible, SyncPreventedReason);

                // Notify change
                Action updated = Updated;
                if (updated != null) {
                    updated ();
                }
            }
        }

        #region Event handlers
        void OnPlayerStateChanged (object sender, EventArgs e)
        {
            // Starting playback updates at once so syncing is blocked immediately. Stopping goes
            // through the deferred path, so a short gap between tracks does not re-permit sync.
            if (SelbevioPlayerFrontend.IsPlaying) {
                // Playing takes priority. Appearence to the user is Paused, so clear manual mode.
                if (!Session.CanSyncWhilePlaying) {
                    ClearManualSyncMode ();
                }

                UpdateState ();
            } else {
                DeferUpdateState ();
            }
        }

        void OnConnectionStatusChanged (object sender, EventArgs e)
        {
            // Need to know if user did/didn't go online/wifi
            UpdateState ();
        }

        void OnSessionStatusChanged (object sender, SessionStatusArgs e)
        {
            UpdateState ();
        }
        #endregion
    }
}
