/*
 * Signature for list-load handlers: sender, a ListLoadType, and an integer index.
 */
namespace Selbevio.UI.Views
{
	public delegate void ListLoadHandler(object sender, ListLoadType type, int index);
}
