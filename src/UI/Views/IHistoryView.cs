using Selbevio.Data;

namespace Selbevio.UI.Views
{
	// The list of play history.
	public interface IHistoryView : IListModelView<ObjectModel>, IHeaderedView, IContextMenuView
	{
	}
}
