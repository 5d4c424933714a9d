using Selbevio.Data;

namespace Selbevio.UI.Views
{
	// The list of new releases.
	public interface INewReleasesView : IListModelView<Album>, IHeaderedView, IContextMenuView
	{
	}
}
