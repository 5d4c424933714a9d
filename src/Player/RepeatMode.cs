namespace Selbevio.Player
{
	// Sent as a number between the player frontend and backend (PlayerCommand.SetRepeatMode, PlayerPlaybackModeMessage)
	// and saved with the player state; the player starts with None
	public enum RepeatMode
	{
		/// <summary>
		/// The backend casts a sent int to this enum without range checks.
		/// </summary>
		None = 0,
		All = 1,
		One = 2
	}
}
