namespace Selbevio.Local
{
    // Why OfflineSyncController does not let offline sync run (shown by SyncManagerPresenter)
    public enum SyncPreventedReason
    {
        /// <summary>
        /// Nothing prevents offline sync; every other value names the one thing that does.
        /// </summary>
        None,
        // the user paused the sync (manual mode)
        Paused,
        // AutoSyncSetting.WifiOnly without a wifi connection
        NeedsWiFi,
        // the service is not accessible
        NotConnected,
        // AutoSyncSetting.Disabled
        Disabled,
        // no file storage available
        NoStorage,
        // FileStorage.IsOutOfSpace
        StorageFull,
        // the offline stores are not ready yet
        NotReady,
        // music is playing and syncing while playing is not allowed
        Playing
    }
}
