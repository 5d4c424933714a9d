/*
 * How a list load was started: by dragging, by scrolling to the end, or by a refresh.
 */
namespace Selbevio.UI.Views
{
	public enum ListLoadType
	{
		DragLoad,
		ScrollLoad,
		Refresh
	}
}
