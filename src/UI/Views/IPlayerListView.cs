namespace Selbevio.UI.Views
{
	// The play queue of the now-playing screen: the tracks of the source being played.
	public interface IPlayerListView : ISourceListView
	{
		/// <summary>
		/// Whether the list draws its own header above the tracks.
		/// </summary>
		void SetShowHeader (bool show);
		void OnPlayerTrackChanged ();
		void OnPlayerStatusChanged ();
	}
}
