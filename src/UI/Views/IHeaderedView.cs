/*
 * A view that has a title bar, reached through HeaderView.
 */
namespace Selbevio.UI.Views
{
	public interface IHeaderedView
	{
		IHeaderView HeaderView { get; }
	}
}
