namespace Selbevio.Player.Ipc
{
    /// <summary>
    /// What a <see cref="PlayerCommandMessage"/> asks the backend to do (sent as a number).
    /// </summary>
    public enum PlayerCommand
    {
        /// <summary>
        /// Sent as this int, so renumbering breaks the receiving end.
        /// </summary>
        Play = 0,
        Pause = 1,
        Stop = 2,
        SkipNext = 3,
        SkipPrevious = 4,
        SkipToTrackIndex = 5,
        SeekTo = 6,
        SetShuffle = 7,
        SetRepeatMode = 8
    }
}
