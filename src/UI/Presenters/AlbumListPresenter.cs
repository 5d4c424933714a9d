/*
 * Shows the albums one artist has in a user's collection, either the signed-in user's local
 * collection or another user's collection fetched from the web service. The constructor resolves
 * the user, subscribes to collection and connection events only for the signed-in user, loads the
 * artist asynchronously for the header title, and then calls the base Load. Load fills the cached
 * Albums list, which SetList receives and filters. The Albums setter records whether the service
 * was reachable at load time. Load and OnConnectionStatusChanged use that flag to decide whether
 * to fall back to offline-playable albums or refetch.
 */
using System;
using Selbevio.Data;
using Selbevio.Data.Models;
using Selbevio.Localization;
using Selbevio.Net;
using Selbevio.Net.Secret;
using Selbevio.Player;
using Selbevio.UI.Views;
using Hyena;

namespace Selbevio.UI.Presenters
{
    public class AlbumListPresenter : ListModelPresenter<Album, IAlbumsInCollectionListView>
    {
        /// <summary>
        /// Parsed once from the string key and reused for every album query and for the artist
        /// load.
        /// </summary>
        private readonly ObjectKey artist_key;
        private readonly bool synced_only;

        /// <summary>
        /// True when Albums was last assigned while the service was reachable, so an online-loaded
        /// list can be narrowed to offline-playable items after the connection drops.
        /// </summary>
        private bool albums_loaded_online;

        private User user;
        private Artist artist;

        private Data.Models.ListModel<Album> albums;
        /// <summary>
        /// Every assignment goes through this setter so albums_loaded_online always matches the
        /// moment the list was fetched.
        /// </summary>
        private Data.Models.ListModel<Album> Albums {
            get { return albums; }

            set {
                albums = value;
                albums_loaded_online = Session.IsSelbevioServiceAccessible;
            }
        }

        public AlbumListPresenter (string artistKeyString, string userKeyString, bool syncedOnly, IAlbumsInCollectionListView view) : base (view, false)
        {
            artist_key = new ObjectKey (artistKeyString);
            synced_only = syncedOnly;

            // An empty or null key means the signed-in user's own collection; anything else is
            // treated as another user's key.
            if (string.IsNullOrEmpty (userKeyString)) {
                user = Session.CurrentUser;
            } else {
                user = ModelFactory.Load<User> (new TypedObjectKey() {
                        Type = ObjectType.FromRealType (typeof (User)),
                        Key = (ObjectKey) userKeyString
                    });
            }

            view.MoreFromArtistActivated += ListMoreFromArtist;

            // Only the signed-in user's local collection raises change events worth reloading for;
            // Dispose repeats this same test so the handlers are removed exactly when they were
            // added.
            if (user == Session.CurrentUser) {
                Session.CurrentUser.Collection.CollectionChanged += OnCollectionChanged;
                Session.ConnectionStatusChanged += OnConnectionStatusChanged;
            }

            this.artist = ModelFactory.Load<Artist> (new TypedObjectKey() {
                                Type = ObjectType.FromRealType(typeof (Artist)),
                                Key = artist_key
                            }, (artist) => {
                                // The artist load can finish after the presenter is torn down, so
                                // the view is left alone in that case.
                                if (Disposed) {
                                    return;
                                }
                                view.HeaderView.Title = GetTitle (artist);
                            });

            Load ();
        }

        public override void Dispose ()
        {
            view.MoreFromArtistActivated -= ListMoreFromArtist;

            // This test has to run before user is set to null below, otherwise the handlers would
            // never be detached.
            if (user == Session.CurrentUser) {
                Session.CurrentUser.Collection.CollectionChanged -= OnCollectionChanged;
                Session.ConnectionStatusChanged -= OnConnectionStatusChanged;
            }

            user = null;
            artist = null;

            base.Dispose ();
        }

        protected override void SetList (Data.Models.ListModel<Album> list, Source headerSource = null)
        {
            // In synced-only mode, anything not playable offline is dropped before the base class
            // sees the list.
            if (synced_only && list != null) {
                list = list.Filter (x => x.IsOfflinePlayable);
            }

            base.SetList (list, headerSource);

            // The header and the More button come from the first album. For a compilation the
            // title is "Compilations" and the button is disabled. The button is also disabled
            // while the service is unreachable. An empty or null list disables the button with an
            // empty label.
            if (view != null && list != null && list.Count > 0 && list[0] != null) {
                view.HeaderView.Title = GetTitle (list[0]);
                bool enabled =  ! list[0].IsCompilation && Session.IsSelbevioServiceAccessible;
                string buttonName = Vernacular.Catalog.Format (Vernacular.Catalog.GetString ("More {0}", "More by artist button. Parameter is artist name."), list[0].ArtistName);
                view.SetMoreButton (enabled, buttonName);
            } else {
                view.SetMoreButton (false, String.Empty);
            }
        }

        protected override void view_ItemActivated (object sender, int index, Album item)
        {
            // The album view is told whether to stay synced-only and to hide its own
            // more-by-artist entry.
            var extras = new System.Collections.Generic.Dictionary<string,string> () { { NavigationManager.EXTRAS_SYNCED_ONLY, Convert.ToString (synced_only) }, { NavigationManager.EXTRAS_DISABLE_MORE_BY_ARTIST, Convert.ToString (true) } };
            NavigationManager.Navigate (typeof (ISourceListView), item, extras);
        }

        protected override void view_ItemActionActivated (object sender, int index, Album item, object userData)
        {
            view.ShowMenu (item, userData);
        }

        protected override Data.Models.ListModel<Album> Load (SelbevioResultCallback<Data.Models.ListModel<Album>> callback, int index = 0, bool useCache = false)
        {
            // Returns null before the artist model exists or after disposal.
            if (Disposed || artist == null) {
                return null;
            }

            // The cached list is refetched only when there is none yet or the last fetch failed;
            // event handlers clear the cache by assigning a fresh list.
            if (Albums == null || Albums.HasErrors) {
                if (Session.CurrentUser == user) {
                    Albums = Session.CurrentUser.Collection.GetAlbumsForArtist (artist_key);
                } else {
                    Albums = Session.WebService.GetAlbumsForArtistInCollection (callback, artist_key, (ObjectKey) user, GetAlbumsForArtistInCollection_Sort.Name);
                }
            }

            // Filtering applies in synced-only mode, or when the list came from an online fetch
            // but the service is now unreachable. For example, if the list was loaded online and
            // the connection is then lost, only offline-playable albums are returned.
            if ((Albums != null && synced_only) || (albums_loaded_online && ! Session.IsSelbevioServiceAccessible)) {
                return Albums.Filter (x => x.IsOfflinePlayable);
            } else {
                return Albums;
            }
        }

        void ListMoreFromArtist (object sender, EventArgs e)
        {
            NavigationManager.Navigate (typeof (IArtistView), artist);
        }

        private void OnConnectionStatusChanged (object sender, ConnectionStatusArgs e)
        {
            if (user == Session.CurrentUser) {
                // A list fetched while offline is refetched once the service becomes reachable;
                // Load then runs in either case so the filtering in Load reflects the new status.
                if (!albums_loaded_online && Session.IsSelbevioServiceAccessible) {
                    Albums = Session.CurrentUser.Collection.GetAlbumsForArtist (artist_key);
                }

                Load ();
            }
        }

        private void OnCollectionChanged (object sender, EventArgs e)
        {
            // The list is replaced on every collection change before Load runs, because Load would
            // otherwise keep the cached list.
            Albums = Session.CurrentUser.Collection.GetAlbumsForArtist (artist_key);
            Load ();
        }

        string GetTitle (Artist artist)
        {
            return artist.IsCompilationArtist ? Vernacular.Catalog.GetString ("Compilations") : artist.Name;
        }

        string GetTitle (Album album)
        {
            return album.IsCompilation ? Vernacular.Catalog.GetString ("Compilations") : album.ArtistName;
        }
    }
}
