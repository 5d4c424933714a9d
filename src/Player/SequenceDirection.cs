namespace Selbevio.Player
{
	// The way Sequencer.Advance moves from the current track
	public enum SequenceDirection
	{
		/// <summary>
		/// GetNextIndexWithDirection returns the current index unchanged for None and Current.
		/// </summary>
		None = 0,
		Next = 1,
		Previous = 2,
		Current = 3
	}
}
