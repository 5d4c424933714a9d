using System;
using System.Collections.Generic;

using Hyena;

using Selbevio.Data;
using Selbevio.UI.Views;

namespace Selbevio.UI
{
    // The door to the platform's screens. A screen is named by its view interface (typeof (ISourceListView)...);
    // what it shows is told by string extras, which the platform hands to the presenter it creates for the screen.
    // Navigating to an item puts the item's type code and key in EXTRAS_TYPE and EXTRAS_KEY (extras given by the
    // caller win) and picks the screen from the item's type when none is named.
    public sealed class NavigationManager : ImplementationContainer<NavigationManagerImplementationBase>
    {
        private const string TAG = "NavigationManager";

        // The item's type: an ObjectType code ("a", "p", "t", "rr"...) when set from an item; the CLR type name
        // ("Album", "Track"...) of the items to list for the more-sources and search-result-list screens.
        public const string EXTRAS_TYPE = "type";
        // The item's key (for the user screens: the user's key).
        public const string EXTRAS_KEY = "key";
        // The search query (search result list).
        public const string EXTRAS_QUERY = "query";
        // "True" / "False": no "More by artist" button on the source list.
        public const string EXTRAS_DISABLE_MORE_BY_ARTIST = "disable_more_by_artist";
        // "True" / "False": show only what is playable offline.
        public const string EXTRAS_SYNCED_ONLY = "synced_only";
        // The key of the user whose collection is shown (albums of an artist in a collection).
        public const string EXTRAS_USER_KEY = "user_key";
        // "followers" or "following" (users list).
        public const string EXTRAS_LIST_TYPE = "list_type";

        public static void Navigate (Type viewType)
        {
            Navigate (viewType, null, null);
        }

        public static void Navigate (Type viewType, IDictionary<string, string> extras)
        {
            Navigate (viewType, null, extras);
        }

        public static void Navigate (ObjectModel item, IDictionary<string, string> extras = null)
        {
            // A null item is only logged. The overloads taking a view type throw on a null
            // viewType instead.
            if (item == null) {
                Log.Warning (TAG, "Navigate: no item");
                return;
            }

            var view_type = GetViewType (item);
            if (view_type == null) {
                Log.Error (TAG, "Navigate: no screen shows a {0} ({1})", item.GetType ().Name, item.ObjectKey);
                return;
            }

            Navigate (view_type, item, extras);
        }

        public static void Navigate<TView> (ObjectModel item, IDictionary<string, string> extras = null) where TView : IView
        {
            Navigate (typeof (TView), item, extras);
        }

        public static void Navigate (Type viewType, ObjectModel item, IDictionary<string, string> extras = null)
        {
            if (viewType == null) {
                // This throws on the caller's thread before anything is posted to the main thread.
                throw new ArgumentNullException ("viewType");
            }

            var all_extras = new Dictionary<string, string> ();
            if (item != null) {
                var type = item.Type;
                // An item without a type code gets one derived from its CLR type.
                if (type == ObjectType.Empty) {
                    type = ObjectType.FromRealType (item.GetType ());
                }
                all_extras[EXTRAS_TYPE] = type;
                all_extras[EXTRAS_KEY] = item.ObjectKey;
            }
            // Extras given by the caller are copied last, so they override EXTRAS_TYPE and
            // EXTRAS_KEY taken from the item.
            if (extras != null) {
                foreach (var extra in extras) {
                    all_extras[extra.Key] = extra.Value;
                }
            }

            AssertImplementation ();
            // all_extras is a fresh copy, so the caller changing its own dictionary later does not
            // reach the screen.
            ThreadAssist.ProxyToMain (() => Implementation.Navigate (viewType, item, all_extras));
        }

        public static void NavigateToNowPlaying ()
        {
            AssertImplementation ();
            ThreadAssist.ProxyToMain (() => Implementation.NavigateToNowPlaying ());
        }

        public static void NavigateToExternalUri (Uri uri)
        {
            if (uri == null) {
                throw new ArgumentNullException ("uri");
            }

            AssertImplementation ();
            ThreadAssist.ProxyToMain (() => Implementation.NavigateToExternalUri (uri));
        }

        // The screen that shows an item: an artist's page, a user's profile, the track list of any other source.
        private static Type GetViewType (ObjectModel item)
        {
            // Tests run in this order, so an item matching more than one type gets the first
            // screen listed.
            if (item is Artist) {
                return typeof (IArtistView);
            }
            if (item is Source) {
                return typeof (ISourceListView);
            }
            if (item is User) {
                return typeof (IUserView);
            }
            // null makes Navigate (item) log an error and show nothing.
            return null;
        }
    }

    // What the platform hands in (NavigationManager.Implementation = ...). Called on the main thread.
    public abstract class NavigationManagerImplementationBase
    {
        protected const string TAG = "NavigationManager";

        // Shows the screen of viewType with a presenter created from the extras (never null; see the EXTRAS_*
        // keys). item is the object navigated to, or null; the screen may hold it so that the presenter finds
        // it (objects made on the device, such as the collection station, are known only by the model cache).
        public abstract void Navigate (Type viewType, ObjectModel item, IDictionary<string, string> extras);

        // Shows the player (IPlayerView).
        public virtual void NavigateToNowPlaying ()
        {
            // The extras are empty rather than null, as Navigate requires.
            Navigate (typeof (IPlayerView), null, new Dictionary<string, string> ());
        }

        // Opens a web page outside the application (subscription page, terms of service, privacy policy).
        public abstract void NavigateToExternalUri (Uri uri);
    }
}
