using System;

using Selbevio.Data;
using Selbevio.Data.Models;

namespace Selbevio.UI.Views
{
	// A list view that shows a ListModel: SetList replaces the list shown, AddRangeToList appends the next page;
	// the view raises CollectionChanged when the list it shows has changed.
	public interface IListModelView<T> : IListView<T> where T : ObjectModel
	{
		/// <summary>
		/// The ListModel is the list now shown, so the presenter can keep track of it.
		/// </summary>
		event Action<object, ListModel<T>> CollectionChanged;

		void SetList (ListModel<T> list);
		void AddRangeToList (ListModel<T> list);
	}
}
