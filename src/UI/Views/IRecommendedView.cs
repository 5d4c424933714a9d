using Selbevio.Data;

namespace Selbevio.UI.Views
{
	// The list of recommended albums.
	public interface IRecommendedView : IListModelView<RecommendedAlbum>, IHeaderedView, IContextMenuView
	{
	}
}
