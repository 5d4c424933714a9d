namespace Selbevio.Local
{
    // When offline sync may run on its own (OfflineSyncController.UpdateState).
    // Stored as a number in the "EnableAutoSyncing" setting
    public enum AutoSyncSetting
    {
        /// <summary>
        /// Persisted as numbers, so existing values must keep their numbers.
        /// </summary>
        Disabled = 0,
        WifiOnly = 1,
        Always = 2
    }
}
