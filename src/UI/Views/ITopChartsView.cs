using Selbevio.Data;

namespace Selbevio.UI.Views
{
	// The list of top charts.
	public interface ITopChartsView : IListModelView<ObjectModel>, IHeaderedView, IContextMenuView
	{
	}
}
