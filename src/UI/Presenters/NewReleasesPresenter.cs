/*
 * Lists new album releases for one of three weekly scopes, starting at this week. Each request
 * sends the scope string read from the header, plus the page index and the page size count, which
 * defaults to 10. A scope change reloads the list through the base class. Tapping an album opens
 * it in a source list view.
 */
using System.Collections.Generic;
using Selbevio.Data;
using Selbevio.Data.Models;
using Selbevio.UI.Views;
using Selbevio.Net;
using Vernacular;

namespace Selbevio.UI.Presenters
{
    public class NewReleasesPresenter : ListModelScopePresenter<Album, INewReleasesView>
    {
        protected readonly int count;

        public NewReleasesPresenter (INewReleasesView view, int count = 10) : base (view)
        {
            this.count = count;
            view.HeaderView.Title = Catalog.GetString ("New Releases");
            // Registered before the first Load, so the header's scopes are set up when
            // GetScopeString reads CurrentScope.
            InitScope (ScopeAction.ThisWeek);
            Load ();
        }
        
        protected override ListModel<Album> Load(SelbevioResultCallback<ListModel<Album>> callback, int index = 0, bool useCache = false)
        {
            var scope = GetScopeString ();
            return Session.WebService.GetNewReleases (callback, scope, index, count);
        }

        protected override void view_ItemActivated(object sender, int index, Album item)
        {
            NavigationManager.Navigate (typeof (ISourceListView), item);
        }

        protected override void view_ItemActionActivated(object sender, int index, Album item, object userData)
        {
            view.ShowMenu(item, userData);
        }

        protected override bool SupportsScrollLoad { get { return true; } }

        protected override IList<ScopeAction> Scopes
        {
            get
            {
                // A new list is built on each read, in the order handed to the header's scope
                // buttons.
                var scopes = new List<ScopeAction>();
                scopes.Add(ScopeAction.ThisWeek);
                scopes.Add(ScopeAction.LastWeek);
                scopes.Add(ScopeAction.TwoWeeksAgo);
                return scopes;
            }
        }

        string GetScopeString ()
        {
                // Maps the header's scope to the request value; any unlisted scope falls through
                // the default case to "thisweek".
                switch (view.HeaderView.CurrentScope) {
                    case ScopeAction.LastWeek:
                        return "lastweek";
                    case ScopeAction.TwoWeeksAgo:
                        return "twoweeks";
                    default:                    
                    case ScopeAction.ThisWeek:
                        return "thisweek";
                }
        }
    }
}
