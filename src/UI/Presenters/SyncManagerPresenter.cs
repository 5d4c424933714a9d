/*
 * Drives the offline sync screen from the shared OfflineSyncCoordinator. The presenter turns the
 * coordinator's state, track counts, progress and sync-prevented reason into two status lines, a
 * progress bar and one button whose label and action follow the state. UpdateSyncState rebuilds
 * all of this. It runs on load, on a SyncState property change, on every controller update and
 * after a manual sync check, while Progress changes refresh only the bar. The button handler reads
 * the same state to pause, resume or start a check, and each subscription made in the constructor
 * is removed in Dispose.
 */
using System;
using System.ComponentModel;

using Hyena;
using Vernacular;

using Selbevio.Data;
using Selbevio.Data.Models;
using Selbevio.Local;
using Selbevio.Localization;
using Selbevio.Net;
using Selbevio.Net.Secret;
using Selbevio.UI.Views;

namespace Selbevio.UI.Presenters
{
    public class SyncManagerPresenter : ListModelPresenter<Source, ISyncManagerView>
    {
        private const string TAG = "SyncPresenter";
        
        private readonly OfflineSyncCoordinator sync_coordinator;
        /// <summary>
        /// Last known percentage, kept between calls so a paused sync keeps showing where it
        /// stopped instead of rereading the coordinator.
        /// </summary>
        private int progress;
        
        public SyncManagerPresenter (ISyncManagerView view) : base (view, false)
        {
            sync_coordinator = Session.OfflineSync.Coordinator;
            
            view.HeaderView.Title = SelbevioCatalog.Sync;
            view.SetEmptyText(String.Empty, String.Empty);
            Load ();
            
            sync_coordinator.PropertyChanged += OnSyncCoordinatorPropertyChanged;
            sync_coordinator.Controller.Updated += OnSyncControllerUpdated;
            
            view.SyncButtonActivated += OnSyncButtonActivated;
            
            Session.ConnectionStatusChanged += ConnectionChangeHandler;
            // The footer is shown only while the service is reachable, and it is re-evaluated on
            // each connection change.
            view.SetFooterHidden (!Session.IsSelbevioServiceAccessible);
        }

        void ConnectionChangeHandler(object sender, EventArgs e)
        {
            view.SetFooterHidden (!Session.IsSelbevioServiceAccessible);
        }
        
        public override void Dispose ()
        {
            sync_coordinator.PropertyChanged -= OnSyncCoordinatorPropertyChanged;
            sync_coordinator.Controller.Updated -= OnSyncControllerUpdated;
            
            view.SyncButtonActivated -= OnSyncButtonActivated;

            Session.ConnectionStatusChanged -= ConnectionChangeHandler;
            
            base.Dispose ();
        }
        
        private void OnSyncButtonActivated (object sender, EventArgs e)
        {
            // Button actions mirror the labels UpdateSyncState sets. Idle (Check Now) starts a
            // sync-needed check, Waiting (Begin or Resume) turns manual sync mode on, and
            // GettingMetadata or Syncing (Pause) turns it off. Unavailable does nothing, and its
            // button is disabled anyway.
            switch (sync_coordinator.State) {
            case OfflineSyncCoordinator.SyncState.Unavailable:
                // Do nothing
                break;
            case OfflineSyncCoordinator.SyncState.Idle:
                view.SetPrimaryStatusText (SelbevioCatalog.CheckingForSongs);
                // The status is refreshed when the check completes, whatever its outcome, unless
                // the presenter was disposed in the meantime.
                Session.OfflineSync.CheckSyncNeeded (success => { if(!Disposed) UpdateSyncState (); });
                break;
            case OfflineSyncCoordinator.SyncState.Waiting:
                sync_coordinator.Controller.SetManualSyncMode(true);
                break;
            case OfflineSyncCoordinator.SyncState.GettingMetadata:
            case OfflineSyncCoordinator.SyncState.Syncing:
                sync_coordinator.Controller.SetManualSyncMode(false);
                break;
            default:
                Log.Warning(TAG, "Sync button activated with unknown state: {0}", sync_coordinator.State);
                break;
            }
        }
        
        private void UpdateSyncState ()
        {
            OfflineSyncCoordinator.SyncState state = sync_coordinator.State;
            int total_tracks_to_sync = sync_coordinator.TotalTracksToSync;
            int total_tracks_synced = sync_coordinator.TotalTracksSynced;
            
            string primary_text = null;
            string secondary_text;
            string button_text = null;
            
            switch (state) {
            case OfflineSyncCoordinator.SyncState.Unavailable:
                // Songs left over: 12 to sync and 9 synced gives 3, which selects the
                // unable-to-sync text for 3 songs. A negative value, with more synced than to
                // sync, falls to the last branch.
                int unsynced_count = total_tracks_to_sync - total_tracks_synced;
                
                if (unsynced_count == 0) {
                    primary_text = SelbevioCatalog.SyncComplete;
                    button_text = SelbevioCatalog.CheckNow;
                    secondary_text = SelbevioCatalog.GetSyncedCountSongs (total_tracks_synced);
                    view.SetSecondaryStatusText (secondary_text);
                } else if (unsynced_count > 0) {
                    primary_text = SelbevioCatalog.GetUnableToSyncCountSongs (unsynced_count);
                    if (sync_coordinator.CanResume)
                        button_text = SelbevioCatalog.ResumeSync;
                    else
                        button_text = total_tracks_to_sync <= 0 ? SelbevioCatalog.CheckNow : SelbevioCatalog.BeginSync;
                    secondary_text = GetSyncPreventedReasonText ();
                    view.SetSecondaryStatusText (secondary_text);
                } else {
                    primary_text = SelbevioCatalog.SyncComplete;
                    button_text = SelbevioCatalog.CheckNow;
                    secondary_text = GetSyncPreventedReasonText ();
                    view.SetSecondaryStatusText (secondary_text);
                }
                break;
            case OfflineSyncCoordinator.SyncState.Idle:
                primary_text = SelbevioCatalog.SyncComplete;
                button_text = SelbevioCatalog.CheckNow;
                secondary_text = SelbevioCatalog.GetSyncedCountSongs (total_tracks_to_sync);
                view.SetSecondaryStatusText (secondary_text);
                break;
            case OfflineSyncCoordinator.SyncState.Waiting:
                // A paused wait shows the syncing count marked as paused; its secondary line is
                // left to UpdateProgress, which shows the frozen percentage.
                if (sync_coordinator.Controller.SyncPreventedReason == SyncPreventedReason.Paused) {
                    primary_text = Catalog.Format("{0} ({1})", SelbevioCatalog.GetSyncingCountSongs (total_tracks_to_sync), 
                                                  SelbevioCatalog.Paused);
                    button_text = SelbevioCatalog.ResumeSync;
                } else {
                    primary_text = SelbevioCatalog.GetWaitingToSyncCountSongs (total_tracks_to_sync);
                    button_text = SelbevioCatalog.BeginSync;
                    secondary_text = GetSyncPreventedReasonText ();
                    view.SetSecondaryStatusText (secondary_text);
                }
                break;
            case OfflineSyncCoordinator.SyncState.GettingMetadata:
                primary_text = SelbevioCatalog.StartingSync;
                button_text = SelbevioCatalog.PauseSync;
                break;
            case OfflineSyncCoordinator.SyncState.Syncing:
                primary_text = SelbevioCatalog.GetSyncingCountSongs (total_tracks_to_sync);
                button_text = SelbevioCatalog.PauseSync;
                break;
            default:
                Log.Warning (TAG, "Unknown sync state: {0}", state);
                return;
            }
            
            // Overrides both lines when no tracks are queued in Idle or Unavailable. For example,
            // Unavailable with 0 to sync and 0 synced first picks Sync Complete, then shows No
            // Songs To Sync with the last-check time.
            if (total_tracks_to_sync == 0 && (state == OfflineSyncCoordinator.SyncState.Idle || state == OfflineSyncCoordinator.SyncState.Unavailable)) {
                view.SetPrimaryStatusText (SelbevioCatalog.NoSongsToSync);
                view.SetSecondaryStatusText(GetLastSyncText ());
            } else {
                view.SetPrimaryStatusText (primary_text);
            }
            // Must come after the secondary text set above, because a visible progress bar
            // replaces that line with the percentage.
            UpdateProgress ();

            // Only Unavailable disables the button; its label is still set.
            bool button_enabled = state != OfflineSyncCoordinator.SyncState.Unavailable;
            view.SetSyncButtonEnabled (button_enabled);
            view.SetSyncButtonText (button_text);
        }
        
        private void UpdateProgress ()
        {
            // Paused while waiting is the only indeterminate case: the bar stays visible but keeps
            // the stored value.
            bool indeterminate = sync_coordinator.State == OfflineSyncCoordinator.SyncState.Waiting && 
                sync_coordinator.Controller.SyncPreventedReason == SyncPreventedReason.Paused;
            bool visible = indeterminate || sync_coordinator.State == OfflineSyncCoordinator.SyncState.GettingMetadata || sync_coordinator.State == OfflineSyncCoordinator.SyncState.Syncing;
            if (!indeterminate) {
                progress = sync_coordinator.Progress;
            }
            
            view.SetProgress (visible, progress);
            if (visible) {
                string progress_text = Catalog.Format (SelbevioCatalog.PercentDoneFormat, progress);
                view.SetSecondaryStatusText (progress_text);
            }
        }
        
        /// <summary>
        /// Maps the controller's reason to user text; an unrecognised reason is logged as an error
        /// and shown as a generic error message.
        /// </summary>
        private string GetSyncPreventedReasonText ()
        {
            SyncPreventedReason reason = sync_coordinator.Controller.SyncPreventedReason;
            
            switch (reason) {
            case SyncPreventedReason.Paused:
                return SelbevioCatalog.Paused;
            case SyncPreventedReason.NeedsWiFi:
                return SelbevioCatalog.WiFiConnectionNeeded;
            case SyncPreventedReason.NotConnected:
                return SelbevioCatalog.NoNetworkConnection;
            case SyncPreventedReason.Disabled:
                return SelbevioCatalog.AutoSyncingDisabled;
            case SyncPreventedReason.NoStorage:
                return SelbevioCatalog.NoStorageAvailable;
            case SyncPreventedReason.StorageFull:
                return SelbevioCatalog.YourDeviceIsFull;
            case SyncPreventedReason.NotReady:
                return SelbevioCatalog.Initializing;
            case SyncPreventedReason.Playing:
                return SelbevioCatalog.CantSyncWhilePlaying;
            default:
                Log.Error (TAG, "Unknown sync prevented reason: {0}", reason);
                return SelbevioCatalog.AnErrorOccurred;
            }
        }
        
        private string GetLastSyncText ()
        {
            var last_sync_time = Session.OfflineSync.LastSyncTime;
            var when = SelbevioCatalog.GetWhenString (DateTime.Now - last_sync_time);
            // A last sync time in 1970 or earlier selects the never-checked format; the
            // elapsed-time string is still computed and passed to either format.
            var to_format = last_sync_time.Year > 1970 ? SelbevioCatalog.LastCheckedFormat : SelbevioCatalog.LastCheckedNever;
            return Catalog.Format (to_format, when);
        }
        
        /// <summary>
        /// Refreshes the status lines, then returns the coordinator's own SourcesToSync model; no
        /// request is made and the callback is not invoked here.
        /// </summary>
        protected override ListModel<Source> Load (SelbevioResultCallback<ListModel<Source>> callback, int index = 0, bool useCache = false)
        {
            UpdateSyncState ();
            return sync_coordinator.SourcesToSync;
        }
        
        protected override void view_ItemActionActivated (object sender, int index, Source item, object userData)
        {
            // Action taps open the view's menu for the source, while plain taps navigate to that
            // source's list.
            view.ShowMenu (item, userData);
        }

        protected override void view_ItemActivated (object sender, int index, Source item)
        {
            NavigationManager.Navigate<ISourceListView> (item);
        }

        private void OnSyncCoordinatorPropertyChanged (object sender, PropertyChangedEventArgs e)
        {
            // Only SyncState and Progress are handled; other property names are ignored.
            switch (e.PropertyName)
            {
            case "SyncState":
                UpdateSyncState ();
                break;
            case "Progress":
                UpdateProgress ();
                break;
            }
        }
        
        private void OnSyncControllerUpdated ()
        {
            UpdateSyncState ();
        }
    }
}
