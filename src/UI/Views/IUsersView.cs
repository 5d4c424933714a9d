using Selbevio.Data;

namespace Selbevio.UI.Views
{
	// The followers or the following of a user.
	public interface IUsersView : IListModelView<User>, IHeaderedView
	{
	}
}
