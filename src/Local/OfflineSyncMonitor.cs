#define LOGGING

using System;
using System.Collections.Generic;

using Hyena;
using Hyena.Json;

using Selbevio.Data;
using Selbevio.Net;

namespace Selbevio.Local
{
    public class OfflineSyncMonitor
    {
        private const string TAG = "OfflineSyncMonitor";

        public delegate void SyncMonitorHandler (
            IEnumerable<ObjectKey> added,
            IEnumerable<ObjectKey> removed,
            IEnumerable<ObjectKey> changed);
            
        static readonly TimeSpan CHECK_DEFERRAL_TIME = TimeSpan.FromSeconds (30);
        
        private Action<Action<IEnumerable<ObjectKey>>> get_already_synced;
        private long last_sync_timestamp;
        private DateTime last_sync_check_time;
        private ICancelable deferred_check_timer;
        private List<Action<bool>> deferred_check_callbacks;

        public OfflineSyncMonitor (Action<Action<IEnumerable<ObjectKey>>> getAlreadySyncedKeys)
        {
            get_already_synced = getAlreadySyncedKeys;
            last_sync_timestamp = Session.LastSyncTimestamp;
            last_sync_check_time = Session.LastSyncCheckTimestamp.FromSecondsSinceEpoch ().ToLocalTime ();
            deferred_check_callbacks = new List<Action<bool>> ();
        }
 
        public event SyncMonitorHandler SyncStateChanged;

        public DateTime LastSyncTime { get { return last_sync_check_time; } }
        public long LastSyncServerTimestamp { get { return last_sync_timestamp; } }
        
        public void OnCollectionChanged ()
        {
        }

        public void DeferCheck (Action<bool> completeCallback = null)
        {
            if (deferred_check_timer != null) {
                deferred_check_timer.Cancel ();
            }

            if (completeCallback != null) {
                deferred_check_callbacks.Add (completeCallback);
            }

            deferred_check_timer = Future.ScheduleOnce(CHECK_DEFERRAL_TIME, 
                () => Check (OnDeferredCheckCallback), ThreadAssist.ProxyToMain);
        }

        private void OnDeferredCheckCallback (bool state)
        {
            foreach (var callback in deferred_check_callbacks) {
                callback (state);
            }
            deferred_check_callbacks.Clear ();
            deferred_check_timer = null;
        }

        // Server call starts here
        public void Check (Action<bool> completeCallback = null)
        {
            Session.WebService.GetOfflineKeysForSync (result => {
                var data = result.Result;

                if (data != null) {
                    // Call back out to get the already synced keys
                    get_already_synced (already_synced_keys => {

                            var alreadySynced = new HashSet<ObjectKey> (already_synced_keys);
                            var actuallyOffline = new HashSet<ObjectKey> ();
                            foreach (string id in (JsonArray)data["offline"]) {
                                actuallyOffline.Add (new ObjectKey (id));
                            }
                                                        
                            var print = new HashSet<ObjectKey> (alreadySynced);
                            print.ExceptWith (actuallyOffline);
                            
                            actuallyOffline.ExceptWith (alreadySynced);
                            
                            var changed = new List<ObjectKey> ();
                            foreach (string id in (JsonArray)data["changed"]) {
                                changed.Add (new ObjectKey (id));
                            }
                            
                            SetLastSynced (data.GetValueOrFallback<long> (0, "timestamp"));
                            OnSyncStateChanged (actuallyOffline, print, changed);
                            if (completeCallback != null) {
                                ThreadAssist.ProxyToMain (() => {
                                    completeCallback (true);
                                });
                            }
                    });
                } else {
                    #if LOGGING
                    Log.Warning (TAG, "Failed to get offline sync keys");
                    #endif

                    if (completeCallback != null) {
                        ThreadAssist.ProxyToMain (() => {
                            completeCallback (false);
                        });
                    }
                }
            }, last_sync_timestamp);
        }
        
        private void SetLastSynced (long timestamp)
        {
            if (!ThreadAssist.InMainThread) {
                ThreadAssist.ProxyToMain (() => SetLastSynced (timestamp));
                return;
            }
            
            last_sync_timestamp = timestamp;
            last_sync_check_time = DateTime.Now;
            Session.LastSyncCheckTimestamp = last_sync_check_time.ToSecondsSinceEpoch ();
        }

        void OnSyncStateChanged (IEnumerable<ObjectKey> added, IEnumerable<ObjectKey> removed, IEnumerable<ObjectKey> changed)
        {
            if (!ThreadAssist.InMainThread) {
                ThreadAssist.ProxyToMain (() => OnSyncStateChanged (added, removed, changed));
                return;
            }
            SyncMonitorHandler handler = SyncStateChanged;
            if (handler != null)
                handler (added, removed, changed);
        }
    }
}
