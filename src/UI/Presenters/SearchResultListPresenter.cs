/*
 * Shows one list of search results limited to a single result type, loading `count` items at a
 * time and loading more as the user scrolls, since SupportsScrollLoad is true. The constructor
 * stores type, query and count before it calls Load, because the Load override reads them.
 * Activating an item navigates to it, and its action button opens the view's menu for it.
 */
using Selbevio.Data;
using Selbevio.Net;
using Selbevio.UI.Views;
using Selbevio.Data.Models;

namespace Selbevio.UI.Presenters
{
    public class SearchResultListPresenter : ListModelPresenter<ObjectModel, ISearchResultListView>
    {
        string type;
        string query;
        int count;

        public SearchResultListPresenter (ISearchResultListView view, string type, string query, int count = 10) : base (view)
        {
            this.type = type;
            this.query = query;
            this.count = count;

            view.HeaderView.Title = Vernacular.Catalog.Format ("Results for \"{0}\"", query);
            Load ();
        }

        /// <summary>
        /// useCache is not passed on. The one stored type goes to the service as a single-element
        /// type filter, and the request asks for count items starting at index.
        /// </summary>
        protected override Selbevio.Data.Models.ListModel<ObjectModel> Load (SelbevioResultCallback<Selbevio.Data.Models.ListModel<ObjectModel>> callback, int index = 0, bool useCache = false)
        {
            return Session.WebService.Search (callback, query, new string[] { type }, null, index, count);
        }

        protected override void view_ItemActivated (object sender, int index, ObjectModel item)
        {
            NavigationManager.Navigate (item);
        }

        protected override void view_ItemActionActivated (object sender, int index, ObjectModel item, object userData)
        {
            view.ShowMenu (item as Source, userData);
        }

        protected override bool SupportsScrollLoad {
            get {
                return true;
            }
        }
    }
}
