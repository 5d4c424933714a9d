/*
 * The display state that a list view is set to through IListView.State.
 */
namespace Selbevio.UI.Views
{
	public enum ListViewState
	{
		Loading,
		Loaded,
		Empty,
		Error,
		LoadingFailed
	}
}
