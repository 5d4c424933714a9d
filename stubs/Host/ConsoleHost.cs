// Stand-in for the phone (its screens) for running Selbevio in a terminal; not the product's code.
// The terminal host: a stack of screens (generic views with their presenters), the dialogs, and typed commands.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;

using Hyena;

using Selbevio.Data;
using Selbevio.UI;
using Selbevio.UI.Views;

namespace Selbevio.Host
{
    // One screen on the stack: its view, the presenter the app's table made for it, and its parts.
    public sealed class Screen
    {
        readonly List<object> other_presenters = new List<object> ();
        readonly List<Screen> parts = new List<Screen> ();

        internal Screen (Type viewType, object view, IDictionary<string, string> extras, ObjectModel item)
        {
            ViewType = viewType;
            View = view;
            Extras = extras;
            Item = item;
        }

        public Type ViewType { get; private set; }
        public object View { get; private set; }
        public object Presenter { get; internal set; }
        // Presenters made for interfaces the view also implements (SourceContextPresenter for IContextMenuView).
        public IList<object> OtherPresenters {
            get {
                lock (other_presenters) {
                    return new List<object> (other_presenters);
                }
            }
        }

        // Views shown inside the screen, each with its presenter (the play queue of the now-playing screen...).
        public IList<Screen> Parts {
            get {
                lock (parts) {
                    return new List<Screen> (parts);
                }
            }
        }

        internal void AddPresenter (object presenter)
        {
            lock (other_presenters) {
                other_presenters.Add (presenter);
            }
        }

        internal void AddPart (Screen part)
        {
            lock (parts) {
                parts.Add (part);
            }
        }
        public IDictionary<string, string> Extras { get; private set; }
        public ObjectModel Item { get; private set; }

        internal GenericViewProxy GenericView { get { return (GenericViewProxy)View; } }

        public override string ToString ()
        {
            return ViewType.Name + Formatting.Extras (Extras);
        }
    }

    public partial class ConsoleHost
    {
        const string TAG = "ConsoleHost";

        readonly object sync = new object ();
        readonly object output_sync = new object ();
        readonly TextWriter output;
        readonly Func<Type, object, IDictionary<string, string>, ObjectModel, object> presenter_factory;
        readonly List<Screen> stack = new List<Screen> ();
        readonly Dictionary<Type, List<Type>> screen_parts = new Dictionary<Type, List<Type>> ();
        readonly List<Type> shared_parts = new List<Type> { typeof (IContextMenuView) };
        List<object> last_list = new List<object> ();
        int list_version;

        // output: where everything is printed. presenterFactory: the app's table; given the view interface, the view
        // object, the extras and the item, it makes and returns the presenter (null for an unknown screen).
        public ConsoleHost (TextWriter output, Func<Type, object, IDictionary<string, string>, ObjectModel, object> presenterFactory)
        {
            if (output == null) {
                throw new ArgumentNullException ("output");
            }
            this.output = output;
            this.presenter_factory = presenterFactory;
            Dialogs = new HostDialogManager (this);
            Navigation = new HostNavigationManager (this);
            HomeScreen = typeof (ISpringboardView);
            SetParts (typeof (IPlayerView), typeof (IPlayerListView));
            SetParts (typeof (ISpringboardView), typeof (INavigationView), typeof (IConnectionStatusView), typeof (INowPlayingFooterView));
        }

        public HostDialogManager Dialogs { get; private set; }
        public HostNavigationManager Navigation { get; private set; }

        // The screen a view's DoInitialNavigation goes to (after sign-in / sign-up), clearing the stack.
        public Type HomeScreen { get; set; }

        // Called after a generic view has printed a call or property set (on the thread of the call).
        public event Action<IGenericView, ViewCall> ViewCalled;

        // Sets DialogManager.Implementation and NavigationManager.Implementation to this host's.
        public void Install ()
        {
            DialogManager.Implementation = Dialogs;
            NavigationManager.Implementation = Navigation;
        }

        #region Parts of screens

        // The views shown inside every screen of screenType, each made with its own presenter from the factory
        // (defaults: IPlayerView holds IPlayerListView; ISpringboardView holds INavigationView,
        // IConnectionStatusView and INowPlayingFooterView). No part types: none.
        public void SetParts (Type screenType, params Type[] partTypes)
        {
            lock (sync) {
                screen_parts[screenType] = new List<Type> (partTypes ?? new Type[0]);
            }
        }

        public IList<Type> GetParts (Type screenType)
        {
            lock (sync) {
                List<Type> parts;
                return screen_parts.TryGetValue (screenType, out parts) ? new List<Type> (parts) : new List<Type> ();
            }
        }

        // Interfaces that get a presenter of their own on the same view when the screen's view implements them
        // (default: IContextMenuView, so that the menus of a source list act).
        public IList<Type> SharedParts {
            get { return shared_parts; }
        }

        #endregion

        #region State

        public IList<Screen> Screens {
            get {
                lock (sync) {
                    return new List<Screen> (stack);
                }
            }
        }

        public Screen CurrentScreen {
            get {
                lock (sync) {
                    return stack.Count == 0 ? null : stack[stack.Count - 1];
                }
            }
        }

        public object CurrentView {
            get {
                var screen = CurrentScreen;
                return screen == null ? null : screen.View;
            }
        }

        public Type CurrentViewType {
            get {
                var screen = CurrentScreen;
                return screen == null ? null : screen.ViewType;
            }
        }

        public DialogInfo CurrentDialog {
            get { return Dialogs.CurrentDialogInfo; }
        }

        // The last list printed (item N is LastList[N - 1]), what #N names.
        public IList<object> LastList {
            get {
                lock (sync) {
                    return new List<object> (last_list);
                }
            }
        }

        // Counts the lists printed (a test may wait for it to change).
        public int ListVersion {
            get {
                lock (sync) {
                    return list_version;
                }
            }
        }

        internal bool TryGetListItem (int number, out object item, out string error)
        {
            item = null;
            error = null;
            lock (sync) {
                if (number < 1 || number > last_list.Count) {
                    error = last_list.Count == 0 ? "no list has been shown" :
                        String.Format ("no item {0}: the last list has {1} item{2}", number, last_list.Count, last_list.Count == 1 ? "" : "s");
                    return false;
                }
                item = last_list[number - 1];
            }
            if (item is Slot) {
                error = String.Format ("item {0} ({1}) has not loaded yet", number, ((Slot)item).Key);
                item = null;
                return false;
            }
            return true;
        }

        // Whether root is the view of a screen on the stack (top: of the top screen only) or of one of its parts.
        bool IsOnStack (GenericViewProxy root, bool top)
        {
            var screens = Screens;
            foreach (var screen in top ? screens.Skip (screens.Count - 1) : screens) {
                if (ReferenceEquals (screen.View, root)) {
                    return true;
                }
                foreach (var part in screen.Parts) {
                    if (ReferenceEquals (part.View, root)) {
                        return true;
                    }
                }
            }
            return false;
        }

        Screen FindScreen (GenericViewProxy view)
        {
            lock (sync) {
                foreach (var screen in stack) {
                    if (ReferenceEquals (screen.View, view)) {
                        return screen;
                    }
                }
            }
            return null;
        }

        #endregion

        #region Printing

        // Prints one or more lines at once (safe from any thread).
        public void Print (string text)
        {
            lock (output_sync) {
                KeepOutput (text);
                output.WriteLine (text);
                output.Flush ();
            }
        }

        internal void PrintError (Exception e, string what)
        {
            Print (String.Format ("! {0}: {1}: {2}", what, e.GetType ().Name, e.Message));
            Log.Error (TAG, e, "{0}", what);
        }

        // Prints a call that shows a list, then the items numbered from first + 1 (sections: null prints the line
        // only), and makes the list the one #N names when the view is on top.
        internal void PrintList (GenericViewProxy view, string line, List<SectionSnapshot> sections, int first, List<object> all)
        {
            var text = new StringBuilder (line);
            // A view on no screen (made by a test) counts as shown
            bool on_top = IsOnStack (view.Root, true) || !IsOnStack (view.Root, false) && !view.Root.IsDetached;
            if (sections != null && on_top) {
                int number = first;
                bool titled = sections.Count > 1 || sections.Any (s => s.Title != null);
                if (sections.Count == 0) {
                    text.Append ("\n  (nothing)");
                }
                foreach (var section in sections) {
                    if (titled && section.Title != null) {
                        text.Append ("\n  [").Append (section.Title).Append (']');
                    }
                    foreach (var item in section.Items) {
                        text.Append ("\n  ").Append (++number).Append (". ").Append (Formatting.Item (item));
                    }
                    if (!section.IsLoaded) {
                        text.Append ("\n  (loading)");
                    } else if (section.HasErrors) {
                        text.Append ("\n  (failed to load)");
                    } else if (section.Items.Count == 0) {
                        text.Append ("\n  (empty)");
                    }
                }
            } else if (sections != null) {
                text.Append ("  (not on top: ").Append (all.Count).Append (" item").Append (all.Count == 1 ? "" : "s").Append (')');
            }
            if (on_top) {
                lock (sync) {
                    last_list = new List<object> (all);
                    list_version++;
                }
            }
            Print (text.ToString ());
        }

        void PrintLastList ()
        {
            var items = LastList;
            var text = new StringBuilder ();
            text.Append ("last list: ").Append (items.Count).Append (" item").Append (items.Count == 1 ? "" : "s");
            for (int i = 0; i < items.Count; i++) {
                text.Append ("\n  ").Append (i + 1).Append (". ").Append (Formatting.Item (items[i]));
            }
            Print (text.ToString ());
        }

        internal void OnViewCalled (GenericViewProxy view, ViewCall call)
        {
            var handler = ViewCalled;
            if (handler != null) {
                try {
                    handler (view, call);
                } catch (Exception e) {
                    PrintError (e, "ViewCalled");
                }
            }
        }

        #endregion

        #region Screens

        // Shows a screen (the first one, or any): as NavigationManager.Navigate does, on the main thread.
        public void Open (Type viewType, IDictionary<string, string> extras = null)
        {
            if (viewType == null) {
                throw new ArgumentNullException ("viewType");
            }
            var all = extras == null ? new Dictionary<string, string> () : new Dictionary<string, string> (extras);
            ThreadAssist.ProxyToMain (() => ShowScreen (viewType, null, all, null));
        }

        // Pushes a screen: its generic view, the presenter the factory makes for it, its parts. Main thread.
        internal void ShowScreen (Type viewType, ObjectModel item, IDictionary<string, string> extras, string note)
        {
            if (viewType == null || !viewType.IsInterface) {
                Print ("! cannot show " + (viewType == null ? "null" : viewType.Name) + ": not a view interface");
                return;
            }
            extras = extras ?? new Dictionary<string, string> ();
            var view = GenericView.Create (viewType, this);
            var screen = new Screen (viewType, view, extras, item);
            lock (sync) {
                stack.Add (screen);
            }
            Print ("== " + viewType.Name + Formatting.Extras (extras) + (note == null ? "" : "  (" + note + ")"));

            screen.Presenter = CreatePresenter (viewType, view, extras, item, true);
            AddSharedPresenters (screen, extras, item);
            foreach (var part_type in GetParts (viewType)) {
                if (!part_type.IsInterface) {
                    continue;
                }
                var part_view = GenericView.Create (part_type, this);
                var part = new Screen (part_type, part_view, extras, item);
                screen.AddPart (part);
                part.Presenter = CreatePresenter (part_type, part_view, extras, item, false);
                AddSharedPresenters (part, extras, item);
            }
        }

        void AddSharedPresenters (Screen screen, IDictionary<string, string> extras, ObjectModel item)
        {
            foreach (var shared in SharedParts.ToArray ()) {
                if (shared != screen.ViewType && shared.IsAssignableFrom (screen.ViewType)) {
                    var presenter = CreatePresenter (shared, screen.View, extras, item, false);
                    if (presenter != null) {
                        screen.AddPresenter (presenter);
                    }
                }
            }
        }

        object CreatePresenter (Type viewType, object view, IDictionary<string, string> extras, ObjectModel item, bool sayWhenNone)
        {
            if (presenter_factory == null) {
                return null;
            }
            try {
                var presenter = presenter_factory (viewType, view, extras, item);
                if (presenter == null && sayWhenNone) {
                    Print ("   (no presenter for " + viewType.Name + ")");
                }
                return presenter;
            } catch (Exception e) {
                PrintError (e, "the presenter for " + viewType.Name);
                return null;
            }
        }

        // Takes a screen off the stack (the top one when null): its views stop, its presenters are disposed.
        internal bool PopScreen (Screen screen)
        {
            lock (sync) {
                if (screen == null) {
                    if (stack.Count == 0) {
                        return false;
                    }
                    screen = stack[stack.Count - 1];
                }
                if (!stack.Remove (screen)) {
                    return false;
                }
            }
            foreach (var part in screen.Parts) {
                part.GenericView.Detach ();
            }
            screen.GenericView.Detach ();
            foreach (var part in screen.Parts.Reverse ()) {
                foreach (var presenter in part.OtherPresenters.Reverse ()) {
                    DisposePresenter (presenter, part.ViewType);
                }
                DisposePresenter (part.Presenter, part.ViewType);
            }
            foreach (var presenter in screen.OtherPresenters.Reverse ()) {
                DisposePresenter (presenter, screen.ViewType);
            }
            DisposePresenter (screen.Presenter, screen.ViewType);
            return true;
        }

        void DisposePresenter (object presenter, Type viewType)
        {
            var disposable = presenter as IDisposable;
            if (disposable == null) {
                return;
            }
            try {
                disposable.Dispose ();
            } catch (Exception e) {
                PrintError (e, "disposing the presenter of " + viewType.Name);
            }
        }

        // After a pop: says which screen is shown again, and makes its list the one #N names.
        void ShowRevealed (string note)
        {
            var screen = CurrentScreen;
            if (screen == null) {
                Print ("== (no screen)");
                return;
            }
            var items = screen.GenericView.ShownItems;
            var text = "== " + screen.ViewType.Name + Formatting.Extras (screen.Extras) + "  (" + note + ")";
            if (items.Count > 0) {
                text += String.Format ("\n  (its list: {0} item{1}; `list` prints it)", items.Count, items.Count == 1 ? "" : "s");
                lock (sync) {
                    last_list = new List<object> (items);
                    list_version++;
                }
            }
            Print (text);
        }

        // A screen's view closed itself (IPlayerView.Close, IAddToPlaylistView.Close): after the current work, the
        // screen is taken off the stack as the phone would.
        internal void RequestClose (GenericViewProxy view)
        {
            ThreadAssist.ProxyToMainAlways (() => {
                var screen = FindScreen (view);
                if (screen == null) {
                    return;
                }
                bool was_top = ReferenceEquals (screen, CurrentScreen);
                PopScreen (screen);
                if (was_top) {
                    ShowRevealed (screen.ViewType.Name + " closed");
                } else {
                    Print ("<< " + screen.ViewType.Name + " closed");
                }
            });
        }

        // A screen's view did its initial navigation (signed in): after the current work, the stack is cleared and
        // the home screen shown with the extras given, as the phone starts its main screen.
        internal void RequestInitialNavigation (GenericViewProxy view, IDictionary<string, string> extras)
        {
            var copy = extras == null ? new Dictionary<string, string> () : new Dictionary<string, string> (extras);
            ThreadAssist.ProxyToMainAlways (() => {
                if (FindScreen (view) == null || HomeScreen == null) {
                    return;
                }
                while (PopScreen (null)) {
                }
                ShowScreen (HomeScreen, null, copy, "initial navigation");
            });
        }

        internal void OpenExternal (Uri uri)
        {
            Print ("open " + uri);
        }

        #endregion
    }
}
