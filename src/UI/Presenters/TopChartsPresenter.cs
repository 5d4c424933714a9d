/*
 * Shows a paged top-charts list with a scope switcher over albums, tracks, artists and playlists.
 * The current scope is turned into a type string and sent with each web request, together with the
 * page start index and a fixed page size.
 */
using System.Collections.Generic;

using Vernacular;

using Selbevio.Data;
using Selbevio.Data.Models;
using Selbevio.Localization;
using Selbevio.Net;
using Selbevio.UI.Views;

namespace Selbevio.UI.Presenters
{
    public class TopChartsPresenter : ListModelScopePresenter<ObjectModel, ITopChartsView>
    {
        /// <summary>
        /// Page size sent with every request, 10 unless given.
        /// </summary>
        protected readonly int count;
        
        public TopChartsPresenter(ITopChartsView view, int count = 10) : base(view, false)
        {
            view.HeaderView.Title = Catalog.GetString("Top Charts");
            this.count = count;
            // Sets the scope before loading, so the first request already has a current scope to
            // map.
            InitScope(ScopeAction.Albums);
            Load();
        }
        
        protected override ListModel<ObjectModel> Load(SelbevioResultCallback<ListModel<ObjectModel>> callback, 
                                                   int index = 0, bool useCache = false)
        {
            return Session.WebService.GetTopCharts(callback, GetScopeString(), index, count);
        }
        
        protected override void view_ItemActivated(object sender, int index, ObjectModel item)
        {
            NavigationManager.Navigate (item);
        }
        
        protected override void view_ItemActionActivated(object sender, int index, ObjectModel item, object userData)
        {
            // Items that are not a Source reach the menu as null.
            view.ShowMenu (item as Source, userData);
        }
        
        protected override bool SupportsScrollLoad {
            get { return true; }
        }

        protected override IList<ScopeAction> Scopes {
            get { return new List<ScopeAction> { ScopeAction.Albums, ScopeAction.Tracks, ScopeAction.Artists, ScopeAction.Playlists }; }
        }
        
        private string GetScopeString()
        {
            switch(view.HeaderView.CurrentScope)
            {
            case ScopeAction.Artists:
                return "Artist";
            case ScopeAction.Tracks:
                return "Track";
            case ScopeAction.Playlists:
                return "Playlist";
            // Albums and any unlisted scope both map to Album.
            default:
                return "Album";
            }
        }
    }
}
