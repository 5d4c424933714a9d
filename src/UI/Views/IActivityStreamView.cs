using Selbevio.Data.Updates;

namespace Selbevio.UI.Views
{
	// The activity stream: SetUpdateSet shows the first page, AddRangeToUpdateSet appends the next one.
	public interface IActivityStreamView : IListView<Update>, IHeaderedView
	{
		/// <summary>
		/// Replaces any updates shown before, unlike AddRangeToUpdateSet.
		/// </summary>
		void SetUpdateSet (UpdateSet updateSet);
		void AddRangeToUpdateSet (UpdateSet updateSet);
	}
}
