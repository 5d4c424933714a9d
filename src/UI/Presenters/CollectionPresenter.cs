/*
 * Lists the artists in a user's collection with an All songs or Synced only scope, and builds a
 * collection radio station. For the signed-in user, artists come from the local collection and are
 * refreshed on collection, connection and offline-state events. For another user they are fetched
 * from the web service on each Load and no scope is chosen. Like the album list, the Artists
 * setter records whether the service was reachable, so an online-loaded list can be narrowed to
 * offline-playable artists when the connection drops. The radio uses a server station when online
 * and not synced-only; otherwise it is built locally on a worker thread.
 */
using System;
using System.Linq;
using System.Threading;
using Hyena;
using Selbevio.Data;
using Selbevio.Data.Models;
using Selbevio.Localization;
using Selbevio.Net;
using Selbevio.Net.Secret;
using Selbevio.Player;
using Selbevio.UI.Views;

namespace Selbevio.UI.Presenters
{
    public class CollectionPresenter : ListModelScopePresenter<Artist, ICollectionView>
    {
        /// <summary>
        /// Track count for both the server station request and the locally built offline station.
        /// </summary>
        private const int COLLECTION_STATION_COUNT = 100;

        private readonly User user;
        private readonly Data.Collection collection;

        /// <summary>
        /// Set through the Artists setter so Load can tell an online-loaded list from one fetched
        /// while offline.
        /// </summary>
        private bool artists_loaded_online;

        private Data.Models.ListModel<Artist> artists;
        private Data.Models.ListModel<Artist> Artists {
            get { return artists; }

            set {
                artists = value;
                artists_loaded_online = Session.IsSelbevioServiceAccessible;
            }
        }

        public CollectionPresenter (string user_key, ICollectionView view) : base (view, false)
        {
            // The remembered scope is used only while the service is reachable; offline, no scope
            // is selected.
            ScopeAction current = Session.IsSelbevioServiceAccessible ? Session.CollectionScopeState : ScopeAction.None;

            if (string.IsNullOrEmpty (user_key)) {
                user = Session.CurrentUser;
                collection = user.Collection;

                // These subscriptions are made only for the signed-in user. Dispose keys its
                // removal on collection being non-null, which holds only in this branch.
                collection.CollectionChanged += OnCollectionChanged;
                Session.ConnectionStatusChanged += OnSessionConnectionStatusChanged;
                UpdateHeader (user);
            } else {
                TypedObjectKey tok = new TypedObjectKey() {
                    Type = ObjectType.FromRealType(typeof (User)),
                    Key = (ObjectKey) user_key
                };

                user = ModelFactory.Load<User> (tok, UpdateHeader);
                // Another user's collection always starts with no scope selected.
                current = ScopeAction.None;
            }

            InitScope (current);

            Load ();
            view.CollectionRadioActivated += OnCollectionRadioActivated;

            Session.ObjectModels.OfflineStateChanged += store_OfflineStateChanged;
        }

        protected override void Load ()
        {
            base.Load ();
            // The radio button depends on the list state, so it is rechecked after each load.
            UpdateCollectionRadioEnabled ();
        }

        public override void Dispose ()
        {
            if (collection != null) {
                collection.CollectionChanged -= OnCollectionChanged;
                Session.ConnectionStatusChanged -= OnSessionConnectionStatusChanged;
            }
            view.CollectionRadioActivated -= OnCollectionRadioActivated;
            Session.ObjectModels.OfflineStateChanged -= store_OfflineStateChanged;

            base.Dispose ();
        }

        protected override Data.Models.ListModel<Artist> Load (Net.SelbevioResultCallback<Data.Models.ListModel<Artist>> callback, int index = 0, bool useCache = false)
        {
            string state;
            string help;
            // Empty-state text depends on whose collection this is and on whether the synced-only
            // scope is active.
            SelbevioCatalog.GetCollectionEmptyText (user.Name, user == Session.CurrentUser, user.LanguageGender, view.HeaderView.CurrentScope != ScopeAction.SyncedOnly, out state, out help);
            view.SetEmptyText (state, help);

            if (collection != null) {
                // The local list is refetched only when missing or failed; event handlers force a
                // refresh by assigning Artists first.
                if (Artists == null || Artists.HasErrors) {
                    Artists = collection.GetArtists ();
                }
            } else {
                // Another user's artists are refetched on every call, with the result passed
                // through the given callback.
                Artists = Session.WebService.GetArtistsInCollection (callback, (ObjectKey) user, null, null, null, null, "albumCount");
            }

            // Synced-only mode, or an online-loaded list after the connection is lost, narrows the
            // result to offline-playable artists.
            if (view.HeaderView.CurrentScope == ScopeAction.SyncedOnly || ( artists_loaded_online && ! Session.IsSelbevioServiceAccessible ) ) {
                return Artists.Filter (x => x.IsOfflinePlayable);
            } else {
                return Artists;
            }
        }

        protected override void view_ItemActivated (object sender, int index, Artist item)
        {
            // Another user's albums are never limited to synced items. For the signed-in user, the
            // stored scope decides while online, and offline always means synced only.
            string syncedOnly = bool.FalseString;
            if (user == Session.CurrentUser) {
                if (Session.IsSelbevioServiceAccessible) {
                    syncedOnly = Convert.ToString (Session.CollectionScopeState == ScopeAction.SyncedOnly);
                } else {
                    syncedOnly = bool.TrueString;
                }
            }

            var extras = new System.Collections.Generic.Dictionary<string,string> () { { NavigationManager.EXTRAS_USER_KEY, (string) user.ObjectKey }, { NavigationManager.EXTRAS_SYNCED_ONLY, syncedOnly } };
            NavigationManager.Navigate (typeof (IAlbumsInCollectionListView), item, extras);
        }

        protected override void view_ItemActionActivated (object sender, int index, Artist item, object userData)
        {
        }

        protected override System.Collections.Generic.IList<ScopeAction> Scopes {
            get {
                return new System.Collections.Generic.List<ScopeAction> () {
                    ScopeAction.AllSongs,
                    ScopeAction.SyncedOnly
                };
            }
        }

        protected override void view_ScopeChanged (ScopeAction scope)
        {
            // A None scope is not stored, so the user's last real choice survives going offline.
            if (scope != ScopeAction.None) {
                Session.CollectionScopeState = scope;
            }

            base.view_ScopeChanged (scope);
        }

        private void UpdateHeader (User user)
        {
            if (view == null) {
                return;
            }

            view.HeaderView.Title = SelbevioCatalog.GetCollectionTitle(user.Name, user == Session.CurrentUser, user.LanguageGender);
        }

        private void OnSessionConnectionStatusChanged (object sender, ConnectionStatusArgs args)
        {
            if (collection == null) {
                return;
            }

            // A list loaded while offline is replaced once the service is back. The header then
            // shows the stored scope online and no scope offline.
            if (!artists_loaded_online && Session.IsSelbevioServiceAccessible) {
                Artists = collection.GetArtists ();
            }

            if (Session.IsSelbevioServiceAccessible) {
                view.HeaderView.CurrentScope = Session.CollectionScopeState;
            } else {
                view.HeaderView.CurrentScope = ScopeAction.None;
            }
        }

        void OnCollectionChanged (object sender, EventArgs e)
        {
            if (collection == null) {
                return;
            }

            Artists = collection.GetArtists ();
            Load ();
        }

        protected override void SetList (Data.Models.ListModel<Artist> list, Source headerSource = null)
        {
            base.SetList (list, headerSource);
            UpdateCollectionRadioEnabled();
        }

        void OnCollectionRadioActivated (object sender, EventArgs e)
        {
            CollectionRadioActivatedInternal ();
        }

        void CollectionRadioActivatedInternal ()
        {
            ObjectKey collection_key = user.CollectionRadioKey;
 
            view.SetCollectionRadioLoading (true);

            // The server station is used only when it is reachable and the full collection is in
            // scope. Otherwise the station is built from local offline-playable tracks.
            if (Session.IsSelbevioServiceAccessible && view.HeaderView.CurrentScope != ScopeAction.SyncedOnly) {
                Session.WebService.StationForKey (collection_key, COLLECTION_STATION_COUNT, response => {
                    if (Disposed) {
                        return;
                    }

                    view.SetCollectionRadioLoading (false);
                    if ( response.Success && response.Result != null ) {
                        SelbevioPlayerFrontend.Load(response.Result, response.Result.Tracks);
                        NavigationManager.NavigateToNowPlaying ();
                    }
                });
            } else {
                // Shuffling and loading run off the main thread; the view work is sent back
                // through ProxyToMain and skipped if the presenter was disposed meanwhile.
                ThreadPool.QueueUserWorkItem(delegate {
                    if (Disposed) {
                        return;
                    }
                    var collectionTrackKeys = Session.CurrentUser.Collection.GetOfflinePlayableTrackKeys()
                                              .ToList().KnuthShuffle();
                    
                    // Takes at most COLLECTION_STATION_COUNT keys from the shuffled list. For
                    // example, 40 keys gives a 40-track station, and 250 keys gives the first 100
                    // after shuffling.
                    int trackCount=Math.Min(collectionTrackKeys.Count,COLLECTION_STATION_COUNT);
                    var trackKeys = collectionTrackKeys.GetRange(0, trackCount);

                    // The local radio reuses the collection radio key, with its name, icons and
                    // track keys filled in here.
                    var radio = ModelFactory.Load<Radio> (ObjectType.FromRealType (typeof (Radio)), collection_key);
                    radio.Name = Vernacular.Catalog.GetString ("Your Collection Station");
                    radio.BaseIconUri = Session.CurrentUser.BaseIconUri;
                    radio.BigIcon = Session.CurrentUser.BigIcon;
                    radio.TrackKeys = trackKeys.ToArray();

                    ThreadAssist.ProxyToMain (() => {
                        if (!Disposed) {
                            view.SetCollectionRadioLoading (false);
                            NavigationManager.Navigate (radio);
                        }
                    });
                });
            }
        }

        void store_OfflineStateChanged (object sender, EventArgs e)
        {
            if (Disposed || collection == null) {
                return;
            }

            Artists = collection.GetArtists ();
            Load ();
        }

        void UpdateCollectionRadioEnabled ()
        {
            // Enabled only when the list has loaded and the user has a non-empty collection radio
            // key.
            bool enabled = view.State == ListViewState.Loaded && user.CollectionRadioKey != ObjectKey.Empty;
            view.SetCollectionRadioEnabled (enabled);
        }
    }
}
