using System;
using System.Collections.Generic;

using Hyena;

using Selbevio.Data;
using Selbevio.Data.Models;
using Selbevio.Host;
using Selbevio.Net.Secret;
using Selbevio.UI;
using Selbevio.UI.Presenters;
using Selbevio.UI.Views;

namespace Selbevio.App
{
    // Which presenter each screen (view interface) creates, and from what: the navigation extras
    // (NavigationManager.EXTRAS_*) and the item navigated to, as the phone's screens would. Parts of a screen
    // (footer, connection status, navigation bar, context menu, play queue) have a row for their own view too.
    public static class Screens
    {
        private const string TAG = "Screens";

        /// <summary>
        /// Each view type may have one row only. CreateIndex adds rows with Dictionary.Add, which
        /// throws on a duplicate while the class initializes, so every later use of Screens then
        /// fails with TypeInitializationException.
        /// </summary>
        private static readonly Row [] table = {
            // Intro, sign-in and sign-up
            Row.Of<IIntroView> ((view, args) => new IntroPresenter (view)),
            // The phone's sign-in screen goes on at once when the session is already signed in (a restart)
            Row.Of<ISignInView> ((view, args) => {
                // Only a Ready session triggers the initial navigation. It is handed to the main
                // thread through ThreadAssist rather than called here.
                var presenter = new SignInPresenter (view);
                if (Session.CurrentSessionStatus == SessionStatus.Ready) {
                    ThreadAssist.ProxyToMainAlways (view.DoInitialNavigation);
                }
                return presenter;
            }),
            Row.Of<ISignUpView> ((view, args) => new SignUpPresenter (view)),
            // The confirmation link of the invitation e-mail opens the registration with its code ("code")
            Row.Of<ISignUpRegistrationView> ((view, args) => {
                // An empty code counts as missing (Args.Get), so the view's ConfirmationCode is
                // left as it was.
                if (args.Get ("code") != null) {
                    view.ConfirmationCode = args.Get ("code");
                }
                return new SignUpRegistrationPresenter (view);
            }),
            Row.Of<IInvalidRegionView> ((view, args) => new InvalidRegionPresenter (view)),
            Row.Of<IEmailSentView> (null),
            Row.Of<IInvalidRegionEmailSubmittedView> (null),
            // A third-party application asks for the grant with its key and secret ("consumer_key", "consumer_secret")
            Row.Of<IOAuthAuthorizationView> ((view, args) => {
                // Only a view that also implements IGenericView receives the credentials. The
                // secret is set whenever the key is present, and it is null if consumer_secret is
                // missing or empty.
                var generic = view as IGenericView;
                if (generic != null && args.Get ("consumer_key") != null) {
                    generic.Set ("AppKey", args.Get ("consumer_key"));
                    generic.Set ("AppSecret", args.Get ("consumer_secret"));
                }
                return new OAuthAuthorizationPresenter (view);
            }),

            // Settings and log
            Row.Of<ISettingsView> ((view, args) => new SettingsPresenter (view)),
            Row.Of<ISubmitLogView> ((view, args) => new SubmitLogPresenter (view)),

            // Home screen and the parts every screen holds
            Row.Of<ISpringboardView> ((view, args) => new SpringboardPresenter (view)),
            Row.Of<INavigationView> ((view, args) => new NavigationPresenter (view)),
            Row.Of<IConnectionStatusView> ((view, args) => new ConnectionStatusPresenter (view)),
            Row.Of<INowPlayingFooterView> ((view, args) => new NowPlayingFooterPresenter (view)),
            Row.Of<IContextMenuView> ((view, args) => new SourceContextPresenter (view)),

            // Search: EXTRAS_QUERY; the list of one type: EXTRAS_TYPE (CLR type name) and EXTRAS_QUERY
            Row.Of<ISearchResultsView> ((view, args) => new SearchResultsPresenter (args.Get (NavigationManager.EXTRAS_QUERY), false, view)),
            Row.Of<ISearchResultListView> ((view, args) => new SearchResultListPresenter (view,
                args.TypeName, args.Get (NavigationManager.EXTRAS_QUERY))),

            // An album / playlist / station / track: EXTRAS_TYPE (object type code) and EXTRAS_KEY of the item
            Row.Of<ISourceListView> ((view, args) => new SourceListPresenter (args.TypeCode, args.Key,
                args.Flag (NavigationManager.EXTRAS_SYNCED_ONLY, !Session.IsSelbevioServiceAccessible),
                args.Flag (NavigationManager.EXTRAS_DISABLE_MORE_BY_ARTIST, false), view)),
            Row.Of<IAddToPlaylistView> ((view, args) => new AddToPlaylistPresenter (args.Cached<Track> (args.Key), view)),

            // Artist page (EXTRAS_KEY: the artist) and its albums / songs (EXTRAS_TYPE: "Album" or "Track")
            Row.Of<IArtistView> ((view, args) => new ArtistPresenter (args.Key, view)),
            Row.Of<IMoreSourcesView> ((view, args) => new MoreSourcesPresenter (view, args.Key, args.TypeName)),

            // Browse (EXTRAS_KEY: the user, none for the signed-in user)
            Row.Of<INewReleasesView> ((view, args) => new NewReleasesPresenter (view)),
            Row.Of<ITopChartsView> ((view, args) => new TopChartsPresenter (view)),
            // heavy rotation keeps each scope's first page (the service's request cache) until pulled to refresh
            Row.Of<IHeavyRotationView> ((view, args) => new HeavyRotationPresenter (args.Key, view, enableCaching: true)),
            Row.Of<IRecommendedView> ((view, args) => new RecommendationsPresenter (args.Cached<User> (args.Key), view)),
            Row.Of<IHistoryView> ((view, args) => new HistoryPresenter (args.Key, view)),
            Row.Of<IActivityStreamView> ((view, args) => new ActivityStreamPresenter (args.Key, view)),
            Row.Of<IQueueView> ((view, args) => new QueuePresenter (args.Cached<User> (args.Key), view)),

            // Collection (EXTRAS_KEY: the user) and an artist's albums in it (EXTRAS_KEY: the artist,
            // EXTRAS_USER_KEY: the user, EXTRAS_SYNCED_ONLY)
            Row.Of<ICollectionView> ((view, args) => new CollectionPresenter (args.Key, view)),
            Row.Of<IAlbumsInCollectionListView> ((view, args) => new AlbumListPresenter (args.Key,
                args.Get (NavigationManager.EXTRAS_USER_KEY),
                args.Flag (NavigationManager.EXTRAS_SYNCED_ONLY, !Session.IsSelbevioServiceAccessible), view)),

            // Playlists (EXTRAS_KEY: the user)
            Row.Of<IPlaylistsView> ((view, args) => new PlaylistsPresenter (args.Key, view)),
            Row.Of<IPlaylistsOrderedView> ((view, args) => new PlaylistsOrderedListPresenter (view)),

            // Users: a profile (EXTRAS_KEY), followers / following (EXTRAS_KEY, EXTRAS_LIST_TYPE)
            Row.Of<IUserView> ((view, args) => new UserPresenter (args.Key ?? CurrentUserKey, view)),
            Row.Of<IUsersView> ((view, args) => new UsersPresenter (args.Cached<User> (args.Key ?? CurrentUserKey),
                args.Get (NavigationManager.EXTRAS_LIST_TYPE), view)),

            // Player: the now-playing screen, its play queue, playing elsewhere
            Row.Of<IPlayerView> ((view, args) => new PlayerPresenter (view)),
            Row.Of<IPlayerListView> ((view, args) => new PlayerListPresenter (view)),
            Row.Of<IPlayingElsewhereView> ((view, args) => new PlayingElsewherePresenter (view)),

            // Offline sync
            Row.Of<ISyncManagerView> ((view, args) => new SyncManagerPresenter (view)),
        };

        /// <summary>
        /// Static initializers run in textual order, so this must stay below table; placed above
        /// it, CreateIndex would read a null table.
        /// </summary>
        private static readonly Dictionary<Type, Row> rows = CreateIndex ();

        // The presenter that the screen of viewType creates for view from the navigation extras and item, or null
        // (with a warning) for a view type that no screen shows or a view that is not one; null too for the
        // screens that have no presenter (IEmailSentView, IInvalidRegionEmailSubmittedView).
        public static object CreatePresenter (Type viewType, object view, IDictionary<string, string> extras, ObjectModel item)
        {
            // viewType is the only argument that throws; a null or mismatched view only logs and
            // returns null.
            if (viewType == null) {
                throw new ArgumentNullException ("viewType");
            }

            Row row;
            if (!rows.TryGetValue (viewType, out row)) {
                Log.Warning (TAG, "No screen creates a presenter for {0}", viewType.Name);
                return null;
            }

            // A row registered with a null factory lands here: it returns null without the warning
            // for unknown types, even for a null view.
            if (row.Create == null) {
                return null;
            }

            // Without this check the cast inside the Row.Of wrapper would throw
            // InvalidCastException; a mismatched view yields a warning and null instead.
            if (view == null || !viewType.IsInstanceOfType (view)) {
                Log.Warning (TAG, "CreatePresenter: the view for {0} is {1}", viewType.Name,
                    view == null ? "null" : view.GetType ().Name);
                return null;
            }

            // Each call reads the extras through a new Args, so nothing carries over between
            // navigations.
            return row.Create (view, new Args (extras, item));
        }

        private static Dictionary<Type, Row> CreateIndex ()
        {
            var index = new Dictionary<Type, Row> ();
            foreach (var row in table) {
                index.Add (row.ViewType, row);
            }
            return index;
        }

        private static string CurrentUserKey {
            get {
                // Null when nobody is signed in, so IUserView and IUsersView then get a null key.
                var user = Session.CurrentUser;
                return user == null ? null : (string)user.ObjectKey;
            }
        }

        private sealed class Row
        {
            public Type ViewType;
            public Func<object, Args, object> Create;

            public static Row Of<TView> (Func<TView, Args, object> create) where TView : IView
            {
                // The wrapper casts to TView, which the instance check in CreatePresenter makes
                // succeed. A null factory stays null rather than being wrapped.
                return new Row {
                    ViewType = typeof (TView),
                    Create = create == null ? null : (Func<object, Args, object>)((view, args) => create ((TView)view, args))
                };
            }
        }

        // The extras and item of one navigation, read as the presenters take them.
        private sealed class Args
        {
            // The object types that an EXTRAS_TYPE may name, by code ("a", "p"...) or by CLR name ("Album"...).
            private static readonly Type [] object_types = {
                typeof (Album), typeof (Artist), typeof (Track), typeof (Playlist), typeof (User), typeof (Radio),
                typeof (AlbumFromCollection), typeof (ArtistFromCollection)
            };

            private readonly IDictionary<string, string> extras;
            private readonly ObjectModel item;

            public Args (IDictionary<string, string> extras, ObjectModel item)
            {
                // Missing extras behave like an empty dictionary: every Get returns null, and Key
                // and RawType fall back to the item.
                this.extras = extras ?? new Dictionary<string, string> ();
                this.item = item;
            }

            // An extra, or null when it is missing or empty.
            public string Get (string name)
            {
                string value;
                // Empty values count as missing, so callers only test for null and Flag treats ""
                // as absent.
                return extras.TryGetValue (name, out value) && !String.IsNullOrEmpty (value) ? value : null;
            }

            // "True" / "False" (any case); fallback when missing or not a boolean.
            public bool Flag (string name, bool fallback)
            {
                bool value;
                // Boolean.TryParse accepts "true" or "false" in any case, with surrounding white
                // space. Anything else, null included, gives fallback. For EXTRAS_SYNCED_ONLY the
                // fallback is !IsSelbevioServiceAccessible, read when the presenter is created.
                return Boolean.TryParse (Get (name), out value) ? value : fallback;
            }

            // EXTRAS_KEY, else the item's key; null when neither is given.
            public string Key {
                get {
                    var key = Get (NavigationManager.EXTRAS_KEY);
                    if (key == null && item != null) {
                        key = item.ObjectKey;
                    }
                    return String.IsNullOrEmpty (key) ? null : key;
                }
            }

            // EXTRAS_TYPE (else the item's type) as an ObjectType code, for loading the object by key.
            public string TypeCode {
                get {
                    var type = RawType;
                    // A CLR name such as "Album" becomes that type's code. A value matching no
                    // listed name, such as a code already, is returned unchanged.
                    foreach (var t in object_types) {
                        if (t.Name == type) {
                            return ObjectType.FromRealType (t);
                        }
                    }
                    return type;
                }
            }

            // EXTRAS_TYPE (else the item's type) as a CLR type name, for the lists of one type.
            public string TypeName {
                get {
                    var type = RawType;
                    foreach (var t in object_types) {
                        // The reverse of TypeCode: a listed type's code becomes its CLR name, and
                        // anything else, a CLR name included, passes through unchanged.
                        if (type != null && type == (string)ObjectType.FromRealType (t)) {
                            return t.Name;
                        }
                    }
                    return type;
                }
            }

            private string RawType {
                get {
                    var type = Get (NavigationManager.EXTRAS_TYPE);
                    if (type == null && item != null) {
                        // An item whose Type is Empty falls back to the code derived from its CLR
                        // type.
                        type = item.Type == ObjectType.Empty ? (string)ObjectType.FromRealType (item.GetType ()) : (string)item.Type;
                    }
                    return String.IsNullOrEmpty (type) ? null : type;
                }
            }

            // The key of an object that the presenter takes from the model cache (ModelFactory.GetInstance):
            // the item when it is that object, else the live instance, else one loaded now (filled offline then
            // online) so that the presenter finds it.
            public string Cached<T> (string key) where T : ObjectModel
            {
                if (key == null) {
                    return null;
                }

                // When the navigated item is that object, its key is returned without consulting
                // ModelFactory.
                if (item is T && item.ObjectKey == (ObjectKey)key) {
                    return key;
                }

                var live = ModelFactory.GetInstance<ObjectModel> (key);
                // Nothing is cached under this key, so a load of T is started.
                if (live == null) {
                    ModelFactory.Load<T> (ObjectType.FromRealType (typeof (T)), key);
                } else if (!(live is T)) {
                    // A cached object of another type is only logged; the key is still returned.
                    Log.Warning (TAG, "{0} is a {1}, not a {2}", key, live.GetType ().Name, typeof (T).Name);
                }
                return key;
            }
        }
    }
}
