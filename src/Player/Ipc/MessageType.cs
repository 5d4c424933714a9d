namespace Selbevio.Player.Ipc
{
    /// <summary>
    /// The type number of each player message (Message.Type), written on the bus; registered by MessageTypes.
    /// </summary>
    public enum MessageType
    {
        /// <summary>
        /// These numbers travel on the bus, so both ends must agree on them; give new types new
        /// numbers.
        /// </summary>
        DownloadProgress = 1,
        NativeError = 2,
        PlayerStatus = 3,
        SequencerAdvanced = 4,
        SequencerResequenced = 5,
        SourceLoadRequest = 6,
        TrackPlaybackError = 7,
        UriDecryptionFailure = 8,
        PlayingElsewhere = 9,
        PositionProgress = 10,
        PlayerCommand = 11,
        SettingChanged = 12,
        PlayerWidgetRefresh = 13,
        SyncedTracksChanged = 14,
        PlaybackMode = 15,
        SavePlayerState = 16
    }
}
