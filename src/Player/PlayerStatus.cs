namespace Selbevio.Player
{
	// Sent as a number between the player backend and frontend (PlayerStatusMessage)
	public enum PlayerStatus
	{
		// The backend starts stopped
		Stopped = 0,
		/// <summary>
		/// The backend counts these three states as both playing and buffering.
		/// </summary>
		Contacting = 1,
		BufferingStarted = 2,
		BufferingStopped = 3,
		Playing = 4,
		Paused = 5
	}
}
