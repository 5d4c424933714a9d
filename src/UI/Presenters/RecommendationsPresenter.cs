/*
 * Shows up to limit (10 by default) recommended albums for a user, fetched from the web service. A
 * null or empty key means the current user. Activating an item opens its album in a source list,
 * and the action button opens the album's menu.
 */
using System;

using Selbevio.Data;
using Selbevio.Data.Models;
using Selbevio.UI.Views;

namespace Selbevio.UI.Presenters
{
    public class RecommendationsPresenter : ListModelPresenter<RecommendedAlbum, IRecommendedView>
    {
        private readonly User user;
        private readonly int limit;
        
        public RecommendationsPresenter(string user_key, IRecommendedView view, int limit = 10) : base (view, false)
        {
            this.limit = limit;

            view.HeaderView.Title = Vernacular.Catalog.GetString ("Recommended");

            if (string.IsNullOrEmpty(user_key)) {
                this.user = Session.CurrentUser;
            } else {
                this.user = ModelFactory.GetInstance<User>(user_key);
            }

            // The empty text below is set after Load has started, so it does not depend on the
            // load finishing.
            Load();

            Selbevio.Localization.SelbevioCatalog.GetRecommendationsEmptyText(this.user.Name, this.user == Session.CurrentUser, this.user.LanguageGender, out string title, out string subtitle);
            view.SetEmptyText(title, subtitle);
        }

        protected override ListModel<RecommendedAlbum> Load(Net.SelbevioResultCallback<ListModel<RecommendedAlbum>> callback, int index = 0, bool useCache = false)
        {
            // index and useCache are not used; limit bounds how many recommendations are
            // requested.
            return Session.WebService.GetUserRecommendations(callback, user, limit, false);
        }

        protected override void view_ItemActivated(object sender, int index, RecommendedAlbum item)
        {
            // Navigates to the wrapped Album, not to the recommendation itself, so the source list
            // shows the album's tracks.
            NavigationManager.Navigate(typeof(ISourceListView), item.Album);
        }

        protected override void view_ItemActionActivated(object sender, int index, RecommendedAlbum item, object userData)
        {
            view.ShowMenu(item.Album, userData);
        }

        private void view_RefreshActivated(object sender, EventArgs e)
        {
            Load();
        }
    }
}
