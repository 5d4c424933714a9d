/*
 * Lists a user's playlists grouped by involvement (owned, collaborated, subscribed). For the
 * current user they come from the local collection, filtered by an all or synced-only scope; for
 * any other user they come from the web service. LoadWithCallback replaces the groups and hooks
 * each group's Loaded event while counting the events still pending. When that count reaches zero,
 * RefreshView posts to the main thread, works out an overall state and passes either empty text or
 * the display groups to the view. Scope changes, collection and synced-playlist changes and
 * drag-to-refresh all reload, and the header scope follows the connection status.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Selbevio.Data;
using Selbevio.Data.Models;
using Selbevio.Localization;
using Selbevio.Net.Secret;
using Selbevio.UI.Views;

using Vernacular;

namespace Selbevio.UI.Presenters
{
    public class PlaylistsPresenter : AggregateListPresenter<Playlist, IPlaylistsView>
    {
        private readonly User user;
        /// <summary>
        /// None when the service is unreachable at construction or the playlists belong to another
        /// user; otherwise the saved session scope.
        /// </summary>
        private ScopeAction scope;
        private List<PlaylistGroup> groups;
        /// <summary>
        /// Number of groups from the latest load whose Loaded event has not yet fired; RefreshView
        /// runs when it reaches zero.
        /// </summary>
        private int pending_loaded_events;
        
        public PlaylistsPresenter(string user_key, IPlaylistsView view) : base(view)
        {
            this.scope = !Session.IsSelbevioServiceAccessible ? ScopeAction.None : Session.PlaylistsScopeState;

            if (string.IsNullOrEmpty(user_key)) {
                this.user = Session.CurrentUser;

                Session.ConnectionStatusChanged += OnSessionConnectionStatusChanged;
                UpdateHeader(user);
            } else {
                // The user model may finish loading later, and UpdateHeader runs as its callback;
                // that is why UpdateHeader checks for a null view.
                user = ModelFactory.Load<User>(new TypedObjectKey {
                        Type = ObjectType.FromRealType(typeof(User)),
                        Key = user_key
                    },
                    UpdateHeader);
                scope = ScopeAction.None; // scopes/syncing can only happen for current user's playlists
            }

            view.State = ListViewState.Loading;

            RefreshPlaylists();

            Load();

            // Offers only AllPlaylists and SyncedOnly, starting from this.scope, which may be
            // None.
            view.HeaderView.RegisterScopeButton(new List<ScopeAction> { ScopeAction.AllPlaylists, ScopeAction.SyncedOnly}, this.scope);
            view.HeaderView.ScopeChanged += view_ScopeChanged;

            // Synced-playlist changes only matter for the current user's own playlists; any
            // exception while subscribing is swallowed so construction continues.
            if (Session.CurrentUser == user) {
                try {
                    Session.ObjectModels.Offline.Queries.SyncedPlaylistsChanged += syncedPlaylistsChanged;
                } catch {
                }
            }

            Session.CurrentUser.Collection.CollectionChanged += this.collection_CollectionChanged;
        }

        private void ReloadAndRefresh()
        {
            // For the current user the callback runs synchronously inside LoadWithCallback, before
            // the new Loaded handlers are attached, so RefreshView sees the newly fetched groups
            // straight away. For another user it runs when the web request calls back.
            LoadWithCallback(() => {
                if (!Disposed) {
                    RefreshView();
                }
            });
        }
        
        private void collection_CollectionChanged(object sender, EventArgs e)
        {
            if (!Disposed) {
                ReloadAndRefresh();
            }
        }

        private void syncedPlaylistsChanged(object sender, System.EventArgs eventArgs)
        {
            if (!Disposed) {
                ReloadAndRefresh();
            }
        }

        public override void Dispose()
        {
            Session.ConnectionStatusChanged -= OnSessionConnectionStatusChanged;
            view.HeaderView.ScopeChanged -= view_ScopeChanged;
            view.HeaderView.ResetScopeButton();

            RemoveModelLoadedEventHandlers();
            groups = null;

            Session.ObjectModels.Offline.Queries.SyncedPlaylistsChanged -= syncedPlaylistsChanged;
            Session.CurrentUser.Collection.CollectionChanged -= this.collection_CollectionChanged;

            base.Dispose();
        }

        protected override void Load()
        {
            LoadWithCallback(null);
        }
        
        protected void LoadWithCallback(Action callback)
        {
            // Detaching from the previous groups first stops their late Loaded events from
            // decrementing the counter that belongs to the new groups.
            RemoveModelLoadedEventHandlers();
            if (Session.CurrentUser != user) {
                groups = Session.WebService.GetPlaylists(cb => {
                    if (!Disposed) {
                        callback?.Invoke();
                    }
                }, user);
            }
            else {
                groups = user.Collection.GetPlaylists(scope == ScopeAction.SyncedOnly, null);
                callback?.Invoke();
            }

            // The counter starts at one per group: with three groups it is 3, each Loaded event
            // lowers it by one, and only the third triggers RefreshView. With no groups it stays
            // 0, and this path never refreshes.
            pending_loaded_events = 0;
            foreach (var group in groups) {
                pending_loaded_events++;
                group.Playlists.Loaded += playlist_Loaded;
            }
        }

        protected override void view_ItemActivated(object sender, int index, Playlist item)
        {
            // Tells the next screen whether to show only synced tracks: always False for another
            // user; for the current user True when offline, otherwise True only when the saved
            // scope is SyncedOnly.
            string syncedOnly = bool.FalseString;

            if (user == Session.CurrentUser) {
                if (Session.IsSelbevioServiceAccessible) {
                    syncedOnly = Convert.ToString(Session.PlaylistsScopeState == ScopeAction.SyncedOnly);
                } else {
                    syncedOnly = bool.TrueString;
                }
            }

            var extras = new Dictionary<string, string> {
                { NavigationManager.EXTRAS_SYNCED_ONLY, syncedOnly }
            };

            NavigationManager.Navigate(typeof(ISourceListView), item, extras);
        }

        protected override void view_ItemActionActivated(object sender, int index, Playlist item, object userData)
        {
            view.ShowMenu(item, userData);
        }

        protected override bool SupportsDragLoad {
            get { return true; }
        }

        protected override void view_LoadActivated(object sender, ListLoadType type, int index)
        {
            switch (type) {
            case ListLoadType.DragLoad:
                // RefreshView hides this indicator again once a reload ends in the Loaded state.
                view.ShowDragLoadingIndicator = true;
                this.Load ();
                break;

            default:
                base.view_LoadActivated(sender, type, index);
                break;
            }
        }

        private void UpdateHeader (User user)
        {
            if (view == null) {
                return;
            }

            view.HeaderView.Title = SelbevioCatalog.GetPlaylistsTitle(user.Name, user == Session.CurrentUser, user.LanguageGender);
        }

        private void OnSessionConnectionStatusChanged(object sender, ConnectionStatusArgs args)
        {
            // Only the current user's playlists have a scope; while offline the header shows None
            // instead of the saved scope.
            if (Session.CurrentUser != user) {
                return;
            }

            if (Session.IsSelbevioServiceAccessible) {
                view.HeaderView.CurrentScope = Session.PlaylistsScopeState;
            } else {
                view.HeaderView.CurrentScope = ScopeAction.None;
            }
        }

        private void playlist_Loaded(object sender, ModelLoadedEventArgs args)
        {
            // Posted to the main thread because Loaded may arrive on another thread; Disposed is
            // checked again inside since the posted work can run after teardown.
            pending_loaded_events--;
            if (pending_loaded_events == 0) {
                Hyena.ThreadAssist.ProxyToMain(() => {
                    if (!Disposed) {
                        RefreshView();
                    }
                });
            }
        }
        
        private void RefreshView()
        {
            // GetState combines the states of every group's list. Loaded stamps the refresh time,
            // hides the drag indicator and shows the groups, and Empty shows the empty text; any
            // other state leaves the view as it is.
            var state = GetState(groups.Select(g => g.Playlists).ToList());
            if (state == ListViewState.Loaded) {
                view.SetDragRefreshUpdateTime(DateTime.Now);
                if (view.ShowDragLoadingIndicator) {
                    this.view.ShowDragLoadingIndicator = false;
                }

                this.view.State = ListViewState.Loaded;

                RefreshPlaylists();
            } else if (state == ListViewState.Empty) {
                this.view.State = ListViewState.Empty;
                RefreshPlaylists();
            }
        }
        
        private void view_ScopeChanged(ScopeAction scope)
        {
            this.scope = scope;
            // None is not written back, so the saved session scope keeps the user's last real
            // choice.
            if(scope != ScopeAction.None)
                Session.PlaylistsScopeState = scope;
            view.State = ListViewState.Loading;
            Load();
        }
        
        private void RefreshPlaylists()
        {
            switch (view.State) {
            case ListViewState.Empty:
                string emptyTitle, emptySubtitle;
                SelbevioCatalog.GetPlaylistsEmptyText(user.Name, user == Session.CurrentUser, user.LanguageGender, Session.IsSelbevioServiceAccessible, out emptyTitle, out emptySubtitle);
                view.SetEmptyText(emptyTitle, emptySubtitle);
                break;

            case ListViewState.Loaded:
                string headerTitle = SelbevioCatalog.GetOwnedPlaylistsTitle(user.FirstName, user == Session.CurrentUser, user.LanguageGender);
                view.SetPlaylists(GetDisplayGroups(), headerTitle);
                break;
            }
        }

        /// <summary>
        /// Keeps the first non-empty group for each of the three involvements, skips empty groups,
        /// repeats and any other involvement, then sorts them into Owned, Collaborated, Subscribed
        /// order. Example: Subscribed(2), Owned(0), Owned(5), Collaborated(1) becomes Owned(5),
        /// Collaborated(1), Subscribed(2).
        /// </summary>
        private IList<PlaylistGroup> GetDisplayGroups()
        {
            var involvement_order = new List<PlaylistInvolvement> {
                PlaylistInvolvement.Owned, PlaylistInvolvement.Collaborated, PlaylistInvolvement.Subscribed
            };

            List<PlaylistInvolvement> remaining_involvements = involvement_order.ToList();
            List<PlaylistGroup> displaying = new List<PlaylistGroup>();

            for (int i = 0; i < groups.Count; i++) {
                if (groups[i].Playlists.Count > 0 && remaining_involvements.IndexOf(groups[i].Involvement) != -1) {
                    displaying.Add(groups[i]);
                    remaining_involvements.Remove(groups[i].Involvement);
                }
            }

            displaying.Sort((x, y) => involvement_order.IndexOf(x.Involvement) - involvement_order.IndexOf(y.Involvement));
            return displaying;
        }

        private void RemoveModelLoadedEventHandlers()
        {
            // groups is null before the first load and after Dispose.
            if (groups == null) {
                return;
            }

            foreach (var group in groups) {
                group.Playlists.Loaded -= playlist_Loaded;
            }
        }
    }
}
