using Selbevio.Data;

namespace Selbevio.UI.Views
{
	// The list of heavy rotation.
	public interface IHeavyRotationView : IListModelView<ObjectModel>, IHeaderedView, IContextMenuView
	{
	}
}
