using Selbevio.Data;

namespace Selbevio.UI.Views
{
	// The list of paged search results of one type.
	public interface ISearchResultListView : IListModelView<ObjectModel>, IHeaderedView, IContextMenuView
	{
	}
}
