using Selbevio.Data;

namespace Selbevio.UI.Views
{
	// The list of the user's queue.
	public interface IQueueView : IListModelView<ObjectModel>, IHeaderedView, IContextMenuView
	{
	}
}
