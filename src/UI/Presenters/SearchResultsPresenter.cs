/*
 * Shows search results grouped by type (artists, albums, tracks, playlists and users) for a query
 * that the view can replace at any time. Each query change stores the query and the play-on-load
 * flag, reloads, and retitles the header. Load renders whatever SplitSearch returns at once, and
 * renders again when the service callback arrives, unless the presenter has been disposed by then.
 * When the results load and play-on-load was asked for, the first non-user result is opened
 * directly or its tracks are fetched. The "more" action for a type opens the single-type list
 * view, passing the type name and the query as navigation extras.
 */
using System;
using System.Collections.Generic;
using Selbevio.Data;
using System.Collections;
using Selbevio.Net;
using Selbevio.UI.Views;
using Selbevio.Localization;

namespace Selbevio.UI.Presenters
{
    public class SearchResultsPresenter : AggregateListPresenter<ObjectModel, ISearchResultsView>
    {
        string query;
        bool play_on_load;

        /// <summary>
        /// UpdateQuery is subscribed to the view before it is called directly, so the first load
        /// goes through the same path as every later query change.
        /// </summary>
        public SearchResultsPresenter (string query, bool playOnLoad, ISearchResultsView view) : base (view)
        {
            string empty, empty_links;
            SelbevioCatalog.GetSearchResultsEmptyText (Session.CurrentUser.LanguageGender, out empty, out empty_links);
            view.SetEmptyText (empty, empty_links);
            view.MoreActivated += view_MoreActivated;
            view.UpdatedQuery += UpdateQuery;
            UpdateQuery (query, playOnLoad);
        }

        public override void Dispose ()
        {
            view.MoreActivated -= view_MoreActivated;
            view.UpdatedQuery -= UpdateQuery;
            base.Dispose ();
        }

        void UpdateQuery (string query, bool playOnLoad)
        {
            this.query = query;
            play_on_load = playOnLoad;
            Load ();
            view.HeaderView.Title = SelbevioCatalog.GetSearchResultsTitle (query);
        }

        protected override void Load ()
        {
            // SplitSearch both returns a value and calls back, so SetResult can run twice for one
            // query. The Disposed check stops a late callback from writing to a torn-down view.
            var result = Session.WebService.SplitSearch (response => {
                if (!Disposed) {
                    SetResult (response.Result);
                }
            }, query);

            SetResult (result);
        }

        /// <summary>
        /// A null result or null Groups counts as LoadingFailed. Otherwise the base class derives
        /// the state from the group values. Results go to the view, and autoplay is considered,
        /// only in the Loaded state. The view's State is assigned last in every case.
        /// </summary>
        void SetResult (SplitSearchResult result)
        {
            var state = result != null && result.Groups != null ? GetState (result.Groups.Values) : ListViewState.LoadingFailed;
            if (state == ListViewState.Loaded) {
                var types = GetTypes (result);
                view.SetResults (types, result);
                if (play_on_load) {
                    PlayFirstResult (result);
                }
            }

            view.State = state;
        }

        /// <summary>
        /// Returns the five fixed types with result.Top moved to the front. For example, with Top =
        /// Album the order becomes Album, Artist, Track, Playlist, User. If Top is null or not one
        /// of the five, Remove returns false and the default order stays.
        /// </summary>
        IList<Type> GetTypes (SplitSearchResult result)
        {
            var types = new List<Type> () {
                typeof (Artist),
                typeof (Album),
                typeof (Track),
                typeof (Playlist),
                typeof (User)
            };

            // Move the top one to the front
            if (types.Remove (result.Top)) {
                types.Insert (0, result.Top);
            }

            return types;
        }

        protected override void view_ItemActivated (object sender, int index, ObjectModel item)
        {
            NavigationManager.Navigate (item);
        }

        protected override void view_ItemActionActivated (object sender, int index, ObjectModel item, object userData)
        {
            view.ShowMenu (item as Source, userData);
        }

        /// <summary>
        /// The type's simple name (for example "Track") and the current query are keyed by
        /// NavigationManager's EXTRAS_TYPE and EXTRAS_QUERY constants for the list view.
        /// </summary>
        void view_MoreActivated (object sender, Type type)
        {
            var args = new Dictionary<string, string> {
                { NavigationManager.EXTRAS_TYPE , type.Name },
                { NavigationManager.EXTRAS_QUERY, query }
            };

            NavigationManager.Navigate (typeof (ISearchResultListView), args);
        }

        /// <summary>
        /// Walks the types in display order, skips User, and picks the first type whose group is
        /// non-empty. The indexer requires every listed type to have an entry in result.Groups. If
        /// no type qualifies, nothing plays.
        /// </summary>
        void PlayFirstResult (SplitSearchResult result)
        {
            // Find the top result type other than User
            Type type = null;
            foreach (var candidate in GetTypes (result)) {
                if (candidate != typeof (User) && result.Groups[candidate].Count > 0) {
                    type = candidate;
                    break;
                }
            }

            if (type == null) {
                return;
            }

            var item = result.Groups[type][0];
            var source = item as Source;

            // A track is navigated to directly. An artist contributes its top-songs key only when
            // it has one, and any other source contributes its own key. The "tracks" request then
            // opens the first source returned. With no key, no request is made.
            if (source is Track) {
                NavigationManager.Navigate (source);
            } else {
                var keys = new List<ObjectKey> (1);
                var artist = source as Artist;
                if (artist != null) {
                    if (!string.IsNullOrEmpty (artist.TopSongsKey)) {
                        keys.Add (artist.TopSongsKey);
                    }
                } else {
                    keys.Add (source.ObjectKey);
                }

                if (keys.Count > 0) {
                    Session.WebService.Get<Source> (keys, "tracks", response => {
                        // The request is dropped silently if the presenter was disposed or if the
                        // service returned nothing.
                        if (Disposed || response.Result == null || response.Result.Count == 0) {
                            return;
                        }
                        NavigationManager.Navigate (response.Result[0]);
                    });
                }
            }
        }
    }
}
