/*
 * Shows an artist page that combines the artist's albums and tracks, loaded through two parallel
 * web-service requests. Load swaps in fresh album and track lists and hooks their Loaded events.
 * Every completion funnels into SetResults, which derives one view state from both lists. The
 * artist model loads separately and fills the header title and radio button when it arrives. The
 * view's radio and More events either start an artist station in the player or navigate to a full
 * list of one result type.
 */
using System;
using System.Collections.Generic;
using Selbevio.Data;
using Selbevio.Data.Models;
using Selbevio.Localization;
using Selbevio.Net;
using Selbevio.Net.Secret;
using Selbevio.Player;
using Selbevio.UI.Views;

namespace Selbevio.UI.Presenters
{
    public class ArtistPresenter : AggregateListPresenter<ObjectModel, IArtistView>
    {
        private readonly Artist artist;
        private ListModel<Album> albums;
        private ListModel<Track> tracks;

        public ArtistPresenter (string artist_key, IArtistView view) : base (view)
        {
            TypedObjectKey tok = new TypedObjectKey() {
                Type = ObjectType.FromRealType(typeof (Artist)),
                Key = (ObjectKey) artist_key
            };

            // UpdateArtist runs when the artist model is ready and sets the title and whether
            // artist radio is offered.
            artist = ModelFactory.Load<Artist> (tok, UpdateArtist);

            Load ();

            view.ArtistRadioActivated += OnArtistRadioActivated;
            view.MoreActivated += OnMoreActivated;
        }

        public override void Dispose ()
        {
            RemoveModelLoadedEventHandlers ();

            view.ArtistRadioActivated -= OnArtistRadioActivated;
            view.MoreActivated -= OnMoreActivated;

            base.Dispose ();
        }

        protected override void Load ()
        {
            // Handlers on the previous lists are removed first so a late completion of a replaced
            // list cannot push stale results.
            RemoveModelLoadedEventHandlers ();

            string state;
            SelbevioCatalog.GetArtistEmptyText (out state);
            view.SetEmptyText (state, string.Empty);

            // firing off two asynchronous requests:
            albums = Session.WebService.GetAlbumsForArtist ((SelbevioResult<ListModel<Album>> response) => {
                                                              }, (ObjectKey) artist);
            tracks = Session.WebService.GetTracksForArtist ((SelbevioResult<ListModel<Track>> response) => {
                                                            }, (ObjectKey) artist);

            albums.Loaded += OnModelLoaded;
            tracks.Loaded += OnModelLoaded;

            // Called once immediately so the view shows the loading state before either request
            // finishes.
            SetResults (albums, tracks);
        }

        private void OnModelLoaded (object sender, ModelLoadedEventArgs args)
        {
            SetResults (albums, tracks);
        }

        void UpdateArtist (Artist artist)
        {
            // The artist can arrive after the view has gone, in which case nothing is updated.
            if (view == null) {
                return;
            }

            view.HeaderView.Title = artist.Name;
            view.SetArtistRadioEnabled (artist.HasRadio);
        }

        protected override void view_ItemActivated (object sender, int index, Data.ObjectModel item)
        {
            var extras = new System.Collections.Generic.Dictionary<string,string> () { { NavigationManager.EXTRAS_DISABLE_MORE_BY_ARTIST, Convert.ToString (true) } };
            NavigationManager.Navigate (item, extras);
        }

        protected override void view_ItemActionActivated (object sender, int index, ObjectModel item, object userData)
        {
            // Items that are not a Source reach the menu as null.
            view.ShowMenu (item as Source, userData);
        }

        void OnArtistRadioActivated (object sender, EventArgs e)
        {
            view.SetArtistRadioLoading (true);
            // Requests a station of 25 tracks for the artist's radio key. The loading indicator is
            // cleared on any reply that arrives before disposal, and the player only starts on a
            // successful, non-null result.
            Session.WebService.StationForKey (artist.RadioKey, 25, ((response) => {
                                                              if (Disposed) {
                                                                  return;
                                                              }

                                                              view.SetArtistRadioLoading (false);
                                                              if ( response.Success && response.Result != null ) {
                                                                  SelbevioPlayerFrontend.Load(response.Result, response.Result.Tracks);
                                                                  NavigationManager.NavigateToNowPlaying ();
                                                              }
                                                          }));
        }

        void OnMoreActivated (object sender, Type type)
        {
            // The target view receives the result type name, which comes from the view event, and
            // the artist key, so it can page through that type alone.
            var extras = new Dictionary<string,string> () {
                { NavigationManager.EXTRAS_TYPE, type.Name },
                { NavigationManager.EXTRAS_KEY, (string) artist.ObjectKey }
            };

            NavigationManager.Navigate (typeof (IMoreSourcesView), extras);
        }

        void SetResults (ListModel<Album> albums, ListModel<Track> tracks)
        {
            var state = GetState (albums, tracks);

            // While either list is still loading only the state changes; data is pushed once both
            // lists have finished, failed or been emptied.
            if (state != ListViewState.Loading) {
                view.SetResults (albums, tracks, artist.Length);
            }

            view.State = state;
        }

        ListViewState GetState (ListModel<Album> albums, ListModel<Track> tracks)
        {
            // Errors win over loading, and loading wins over emptiness. For example, albums
            // failing while tracks still load gives Error. Zero albums with tracks still loading
            // gives Loading. Zero of each once both finish gives Empty.
            if (albums.HasErrors || tracks.HasErrors) {
                return ListViewState.Error;
            } else if (albums.IsLoading || tracks.IsLoading) {
                return ListViewState.Loading;
            } else if (albums.Count + tracks.Count <= 0) {
                return ListViewState.Empty;
            } else {
                return ListViewState.Loaded;
            }
        }

        private void RemoveModelLoadedEventHandlers ()
        {
            if (albums != null) {
                albums.Loaded -= OnModelLoaded;
            }
            if (tracks != null) {
                tracks.Loaded -= OnModelLoaded;
            }
        }
    }
}
