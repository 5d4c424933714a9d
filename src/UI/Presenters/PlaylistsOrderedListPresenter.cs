/*
 * Shows the current user's playlists in their stored order, with loading, empty, error and loaded
 * states. Load marks the view as loading, sets the localized empty text, takes the user's
 * OrderedPlaylists and calls RefreshView to pick the final state. Changes to synced playlists, the
 * user's collection, the playlists themselves or the connection status all rerun Load. Activating
 * an item navigates to it; the action button opens a menu only for items that are Sources.
 */
using System;
using Selbevio.Data;
using Selbevio.Data.Models;
using Selbevio.Localization;
using Selbevio.Net.Secret;
using Selbevio.UI.Views;

using Vernacular;

namespace Selbevio.UI.Presenters
{
    public class PlaylistsOrderedListPresenter : ListPresenter<Playlist, IPlaylistsOrderedView>
    {
        ListModel<Playlist> playlists;
        
        public PlaylistsOrderedListPresenter(IPlaylistsOrderedView view) : base (view)
        {
            view.State = ListViewState.Loading;
            Load();
            // Any exception while reaching the offline queries is swallowed, so the presenter is
            // still built, just without synced-playlist updates.
            try {
                Session.ObjectModels.Offline.Queries.SyncedPlaylistsChanged += model_Changed;
            } catch {
            }
            Session.ConnectionStatusChanged += OnSessionConnectionStatusChanged;
            Session.CurrentUser.Collection.CollectionChanged += model_Changed;
            Session.CurrentUser.Playlists.Changed += model_Changed;
        }

        protected override void Load()
        {
            view.State = ListViewState.Loading;

            string title, subtitle;
            string user_name = Session.CurrentUser.Name;

            // The fixed true fills the same argument that PlaylistsPresenter sets to whether the
            // user is the current user, because this list always belongs to the current user.
            SelbevioCatalog.GetPlaylistsEmptyText(user_name, true, Session.CurrentUser.LanguageGender, Session.IsSelbevioServiceAccessible, out title, out subtitle);
            view.SetEmptyText(title, subtitle);

            playlists = Session.CurrentUser.Playlists.OrderedPlaylists;
            RefreshView();
        }

        private void playlists_Loaded(object sender, ModelLoadedEventArgs args)
        {
            // The handler may run off the main thread, so the refresh is posted to it, and
            // Disposed is checked again because the presenter can be disposed before the posted
            // work runs.
            Hyena.ThreadAssist.ProxyToMain(() => {
                if (!Disposed) {
                    RefreshView();
                }
            });
        }

        private void RefreshView()
        {
            if (!Disposed) {
                // Emptiness is tested before errors, so an empty list that has errors shows Empty
                // rather than Error. The view still receives the list, which may be null here; in
                // the error branch SetPlaylists is not called and the view keeps whatever it last
                // had.
                if (playlists == null || playlists.Count == 0) {
                    view.State = ListViewState.Empty;
                    view.SetPlaylists(playlists);
                    return;
                }

                if (playlists.HasErrors) {
                    view.State = ListViewState.Error;
                } else {
                    view.State = ListViewState.Loaded;
                    view.SetPlaylists(playlists);
                }
            }
        }

        private void OnSessionConnectionStatusChanged(object sender, ConnectionStatusArgs args)
        {
            // Reloading refreshes the empty text, which depends on whether the service is
            // currently reachable.
            Load();
        }

        private void model_Changed(object sender, EventArgs e)
        {
            if (!Disposed) {
                Load();
            }
        }

        public override void Dispose()
        {
            Session.ObjectModels.Offline.Queries.SyncedPlaylistsChanged -= model_Changed;
            Session.ConnectionStatusChanged -= OnSessionConnectionStatusChanged;
            Session.CurrentUser.Collection.CollectionChanged -= model_Changed;
            Session.CurrentUser.Playlists.Changed -= model_Changed;
            base.Dispose();
        }

        protected override void view_ItemActivated(object sender, int index, Playlist item)
        {
            NavigationManager.Navigate(item, null);
        }

        protected override void view_ItemActionActivated(object sender, int index, Playlist item, object userData)
        {
            if (item is Source) {
                view.ShowMenu(item, userData);
            }
        }
    }
}
