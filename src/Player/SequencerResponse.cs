namespace Selbevio.Player
{
	// Sent as a number from the player backend (SequencerAdvancedMessage); a message whose Response
	// was not set carries Advanced
	public enum SequencerResponse
	{
		Advanced = 0,
		NoChange = 1,
		EndOfSource = 2,
		/// <summary>
		/// Returned by Advance (int) for an index outside the track list.
		/// </summary>
		Undisptachable = 3
	}
}
