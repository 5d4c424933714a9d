using Selbevio.Data;

namespace Selbevio.UI.Views
{
	// The list of all albums or all songs of an artist.
	public interface IMoreSourcesView : IListModelView<Source>, IHeaderedView, IContextMenuView
	{
	}
}
