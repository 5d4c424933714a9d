/*
 * Ties each player MessageType number to the message class built for it.
 * SelbevioStreamMessageFactory calls the public Register from its constructor, so every such
 * factory knows all sixteen player message types.
 */
using Selbevio.Ipc;

namespace Selbevio.Player.Ipc
{
    public static class MessageTypes
    {
        /// <summary>
        /// Extension helper so the calls below can pass the enum directly; it casts to the int the
        /// factory registers under.
        /// </summary>
        private static void Register(this MessageFactory messageFactory, MessageType typeId, System.Type type)
        {
            messageFactory.RegisterType((int)typeId, type);
        }

        /// <summary>
        /// Enum and class names do not always match (PlaybackMode and SavePlayerState), so a new
        /// message class needs a line here using the same enum value its Type override returns.
        /// </summary>
        public static void Register(Selbevio.Ipc.MessageFactory messageFactory)
        {
            messageFactory.Register(MessageType.DownloadProgress, typeof(DownloadProgressMessage));
            messageFactory.Register(MessageType.NativeError, typeof(NativeErrorMessage));
            messageFactory.Register(MessageType.PlayerStatus, typeof(PlayerStatusMessage));
            messageFactory.Register(MessageType.SequencerAdvanced, typeof(SequencerAdvancedMessage));
            messageFactory.Register(MessageType.SequencerResequenced, typeof(SequencerResequencedMessage));
            messageFactory.Register(MessageType.SourceLoadRequest, typeof(SourceLoadRequestMessage));
            messageFactory.Register(MessageType.TrackPlaybackError, typeof(TrackPlaybackErrorMessage));
            // These subclasses of TrackPlaybackErrorMessage each get their own type number rather
            // than sharing the base's.
            messageFactory.Register(MessageType.UriDecryptionFailure, typeof(UriDecryptionFailureMessage));
            messageFactory.Register(MessageType.PlayingElsewhere, typeof(PlayingElsewhereMessage));
            messageFactory.Register(MessageType.PositionProgress, typeof(PositionProgressMessage));
            messageFactory.Register(MessageType.PlayerCommand, typeof(PlayerCommandMessage));
            messageFactory.Register(MessageType.SettingChanged, typeof(SettingChangedMessage));
            messageFactory.Register(MessageType.PlayerWidgetRefresh, typeof(PlayerWidgetRefreshMessage));
            messageFactory.Register(MessageType.SyncedTracksChanged, typeof(SyncedTracksChangedMessage));
            messageFactory.Register(MessageType.PlaybackMode, typeof(PlayerPlaybackModeMessage));
            messageFactory.Register(MessageType.SavePlayerState, typeof(PlayerStateOperationMessage));
        }
    }
}
