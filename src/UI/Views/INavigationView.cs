/*
 * A navigation view that shows the connection state with a text.
 */
namespace Selbevio.UI.Views
{
	public interface INavigationView : IView
	{
		void SetConnectionStatus (bool connected, string text);
	}
}
