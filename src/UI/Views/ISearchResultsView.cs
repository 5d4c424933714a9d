using System;
using System.Collections.Generic;

using Selbevio.Data;

namespace Selbevio.UI.Views
{
	// Search results split by type (the types in the order to show them); UpdatedQuery (query, playOnLoad).
	public interface ISearchResultsView : IListView<ObjectModel>, IHeaderedView, IContextMenuView
	{
		/// <summary>
		/// The Type is the result type whose full list to open.
		/// </summary>
		event Action<object, Type> MoreActivated;
		event Action<string, bool> UpdatedQuery;

		/// <summary>
		/// types sets the order of the sections, and result holds the items of each type.
		/// </summary>
		void SetResults (IList<Type> types, SplitSearchResult result);
	}
}
