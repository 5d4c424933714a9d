// Stand-in for the phone (its screens) for running Selbevio in a terminal; not the product's code.
// How values and lists look when the terminal host prints them.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.Reflection;
using System.Text;

using Selbevio.Data;
using Selbevio.Data.Models;
using Selbevio.Data.Updates;

namespace Selbevio.Host
{
    // One line of text for a value: "quoted" strings, True / False, enum names, type names, "Name (key)" for an
    // item, "ListModel<Track>: 3 items" for a list, [a, b] for other sequences, {k=v} for dictionaries.
    public static class Formatting
    {
        const int MaxInlineItems = 10;

        public static string Value (object value)
        {
            if (value == null) {
                return "null";
            }
            if (value is string) {
                return Quote ((string)value);
            }
            if (value is IGenericView) {
                return ((IGenericView)value).Name;
            }
            if (value is Type) {
                return ((Type)value).Name;
            }
            if (value is bool || value is Enum) {
                return value.ToString ();
            }
            if (value is EventArgs && value.GetType () == typeof (EventArgs)) {
                return "EventArgs.Empty";
            }
            if (value is DateTime) {
                return ((DateTime)value).ToString ("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
            }
            if (value is IFormattable) {
                return ((IFormattable)value).ToString (null, CultureInfo.InvariantCulture);
            }
            if (value is ObjectModel || value is Update) {
                return Item (value);
            }
            if (value is Uri) {
                return value.ToString ();
            }
            var list = ListAdapter.For (value);
            if (list != null) {
                return list.Describe ();
            }
            if (value is SplitSearchResult) {
                return "SplitSearchResult";
            }
            if (value is UpdateSet) {
                var updates = ((UpdateSet)value).Updates;
                return String.Format ("UpdateSet: {0} updates", updates == null ? 0 : updates.Length);
            }
            if (value is PlaylistGroup) {
                var group = (PlaylistGroup)value;
                return String.Format ("{0}: {1}", group.Involvement, Value (group.Playlists));
            }
            if (value is IDictionary) {
                var text = new StringBuilder ("{");
                bool first = true;
                foreach (DictionaryEntry entry in (IDictionary)value) {
                    text.Append (first ? "" : ", ").Append (entry.Key).Append ('=').Append (Plain (entry.Value));
                    first = false;
                }
                return text.Append ('}').ToString ();
            }
            if (value is IEnumerable) {
                var text = new StringBuilder ("[");
                int count = 0;
                foreach (var item in (IEnumerable)value) {
                    if (count == MaxInlineItems) {
                        text.Append (", ...");
                        break;
                    }
                    text.Append (count == 0 ? "" : ", ").Append (Value (item));
                    count++;
                }
                return text.Append (']').ToString ();
            }
            return value.ToString ();
        }

        // A value in an extras line (type=a, key=a1): strings without quotes.
        public static string Plain (object value)
        {
            return value is string ? (string)value : Value (value);
        }

        public static string Quote (string text)
        {
            return "\"" + text.Replace ("\\", "\\\\").Replace ("\"", "\\\"").Replace ("\n", "\\n") + "\"";
        }

        // An item of a numbered list: "Name (key)" for an item, "(loading) (key)" for a slot not yet loaded.
        public static string Item (object item)
        {
            var recommended = item as RecommendedAlbum;
            if (recommended != null && recommended.Album != null) {
                // a recommendation: its album, and the artist it is like
                return Item (recommended.Album) + (recommended.SimilarToArtist == null ? "" : " like " + recommended.SimilarToArtist.Name);
            }
            var model = item as ObjectModel;
            if (model != null) {
                string name = null;
                try {
                    name = model.Name;
                } catch (Exception) {
                }
                var key = (string)model.ObjectKey;
                return String.IsNullOrEmpty (name) ? String.Format ("({0})", key) : String.Format ("{0} ({1})", name, key);
            }
            var update = item as Update;
            if (update != null) {
                var text = new StringBuilder (update.GetType ().Name);
                if (update.Owner != null) {
                    text.Append (" by ").Append (update.Owner.Name);
                }
                if (update.Date != default (DateTime)) {
                    text.Append (" on ").Append (update.Date.ToString ("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture));
                }
                var review = update as ReviewedItemUpdate;
                if (review != null) {
                    text.Append (": ").Append (review.Item == null ? "null" : Item (review.Item)).Append (' ').Append (Value (review.Comment));
                }
                return text.ToString ();
            }
            if (item is Type) {
                return ((Type)item).Name;
            }
            if (item is Slot) {
                return String.Format ("(loading) ({0})", ((Slot)item).Key);
            }
            return Value (item);
        }

        public static string Extras (IDictionary<string, string> extras)
        {
            if (extras == null || extras.Count == 0) {
                return "";
            }
            var text = new StringBuilder (" (");
            bool first = true;
            foreach (var extra in extras) {
                text.Append (first ? "" : ", ").Append (extra.Key).Append ('=').Append (extra.Value);
                first = false;
            }
            return text.Append (')').ToString ();
        }

        public static string TypeName (Type type)
        {
            if (type == null) {
                return "null";
            }
            if (!type.IsGenericType) {
                return type.Name;
            }
            var name = type.Name;
            var tick = name.IndexOf ('`');
            if (tick > 0) {
                name = name.Substring (0, tick);
            }
            var args = new List<string> ();
            foreach (var arg in type.GetGenericArguments ()) {
                args.Add (TypeName (arg));
            }
            return name + "<" + String.Join (", ", args) + ">";
        }
    }

    // A list slot whose item has not loaded yet: only its key is known.
    public sealed class Slot
    {
        public Slot (ObjectKey key)
        {
            Key = key;
        }

        public string Key { get; private set; }

        public override string ToString ()
        {
            return Formatting.Item (this);
        }
    }

    // A ListModel<T> seen without knowing T.
    internal abstract class ListAdapter
    {
        public abstract object List { get; }
        public abstract Type ItemType { get; }
        public abstract bool IsLoaded { get; }
        public abstract bool HasErrors { get; }
        public abstract int Count { get; }

        // The items in order; a slot whose item has not loaded is a Slot.
        public abstract IList<object> Snapshot ();

        // Calls onLoaded (main thread) when the list has loaded and onChanged (main thread) when items are added or
        // removed; dispose the result to stop.
        public abstract IDisposable Watch (Action onLoaded, Action onChanged);

        public string Describe ()
        {
            var name = Formatting.TypeName (List.GetType ());
            if (!IsLoaded) {
                return name + ": loading";
            }
            if (HasErrors) {
                return name + ": failed";
            }
            return String.Format ("{0}: {1} item{2}", name, Count, Count == 1 ? "" : "s");
        }

        // An adapter for a ListModel<T> (or any ListModelBase<T>), else null.
        public static ListAdapter For (object value)
        {
            if (value == null) {
                return null;
            }
            for (var type = value.GetType (); type != null; type = type.BaseType) {
                if (type.IsGenericType && type.GetGenericTypeDefinition () == typeof (ListModelBase<>)) {
                    var adapter_type = typeof (ListModelAdapter<>).MakeGenericType (type.GetGenericArguments ()[0]);
                    return (ListAdapter)Activator.CreateInstance (adapter_type, value);
                }
            }
            return null;
        }

        public static bool IsListModelType (Type type)
        {
            for (; type != null; type = type.BaseType) {
                if (type.IsGenericType && type.GetGenericTypeDefinition () == typeof (ListModelBase<>)) {
                    return true;
                }
            }
            return false;
        }
    }

    internal sealed class ListModelAdapter<T> : ListAdapter where T : ObjectModel
    {
        readonly ListModelBase<T> list;

        public ListModelAdapter (ListModelBase<T> list)
        {
            this.list = list;
        }

        public override object List { get { return list; } }
        public override Type ItemType { get { return typeof (T); } }

        public override bool IsLoaded {
            get {
                var model = list as ListModel<T>;
                return model == null || model.IsLoaded;
            }
        }

        public override bool HasErrors {
            get {
                var model = list as ListModel<T>;
                return model != null && model.HasErrors;
            }
        }

        public override int Count { get { return list.Count; } }

        public override IList<object> Snapshot ()
        {
            var items = new List<object> ();
            var keys = new List<ObjectKey> (list.Keys);
            for (int i = 0; i < keys.Count; i++) {
                T value = null;
                try {
                    value = list[i];
                } catch (ArgumentOutOfRangeException) {
                    break;
                }
                items.Add (value != null ? (object)value : new Slot (keys[i]));
            }
            return items;
        }

        public override IDisposable Watch (Action onLoaded, Action onChanged)
        {
            var model = list as ListModel<T>;
            EventHandler<ModelLoadedEventArgs> loaded = null;
            if (model != null && !model.IsLoaded && onLoaded != null) {
                loaded = (sender, args) => onLoaded ();
                model.Loaded += loaded;
            }
            NotifyCollectionChangedEventHandler changed = (sender, args) => {
                // A replaced item is a slot that has loaded: the list has the same items
                if (args.Action != NotifyCollectionChangedAction.Replace && args.Action != NotifyCollectionChangedAction.Move) {
                    onChanged ();
                }
            };
            if (onChanged != null) {
                list.CollectionChanged += changed;
            }
            return new Unwatch (() => {
                if (loaded != null) {
                    model.Loaded -= loaded;
                }
                if (onChanged != null) {
                    list.CollectionChanged -= changed;
                }
            });
        }

        sealed class Unwatch : IDisposable
        {
            Action action;

            public Unwatch (Action action)
            {
                this.action = action;
            }

            public void Dispose ()
            {
                var a = action;
                action = null;
                if (a != null) {
                    a ();
                }
            }
        }
    }

    // A part of what a view shows as one numbered list: a ListModel, or a fixed sequence of items; with a title
    // when the view shows several (search results by type, playlists by group, an artist's albums and songs).
    internal sealed class ListSection
    {
        public ListSection (string title, object source)
        {
            Title = title;
            Source = source;
            Adapter = ListAdapter.For (source);
        }

        public string Title { get; private set; }
        public object Source { get; private set; }
        public ListAdapter Adapter { get; private set; }

        public bool IsLoaded { get { return Adapter == null || Adapter.IsLoaded; } }
        public bool HasErrors { get { return Adapter != null && Adapter.HasErrors; } }

        public IList<object> Snapshot ()
        {
            if (Adapter != null) {
                return Adapter.Snapshot ();
            }
            var items = new List<object> ();
            foreach (var item in (IEnumerable)Source) {
                items.Add (item);
            }
            return items;
        }

        // The sections that the arguments of one call (or one property value) show; empty when they show no list.
        public static List<ListSection> FromArguments (ParameterInfo[] parameters, object[] args)
        {
            var sections = new List<ListSection> ();
            IList<Type> order = null;
            SplitSearchResult split = null;
            int list_args = 0;
            for (int i = 0; i < args.Length; i++) {
                if (args[i] is SplitSearchResult) {
                    split = (SplitSearchResult)args[i];
                } else if (IsListArgument (args[i])) {
                    list_args++;
                }
            }
            for (int i = 0; i < args.Length; i++) {
                if (split != null && args[i] is IList<Type>) {
                    order = (IList<Type>)args[i];
                }
            }
            if (split != null) {
                var types = order ?? (IEnumerable<Type>)split.Groups.Keys;
                foreach (var type in types) {
                    ListModel<ObjectModel> group;
                    if (split.Groups.TryGetValue (type, out group) && group != null) {
                        sections.Add (new ListSection (type.Name, group));
                    }
                }
                return sections;
            }
            for (int i = 0; i < args.Length; i++) {
                var arg = args[i];
                var name = parameters != null && i < parameters.Length ? parameters[i].Name : null;
                if (arg is UpdateSet) {
                    sections.Add (new ListSection (null, ((UpdateSet)arg).Updates ?? new Update[0]));
                } else if (arg is IEnumerable<PlaylistGroup>) {
                    foreach (var group in (IEnumerable<PlaylistGroup>)arg) {
                        if (group != null && group.Playlists != null) {
                            sections.Add (new ListSection (group.Involvement.ToString (), group.Playlists));
                        }
                    }
                } else if (IsListArgument (arg)) {
                    sections.Add (new ListSection (list_args > 1 ? name : null, arg));
                }
            }
            return sections;
        }

        // A list of items a user picks from: a ListModel, or a sequence of items, updates or types.
        static bool IsListArgument (object arg)
        {
            if (arg == null || arg is string || arg is IDictionary) {
                return false;
            }
            if (ListAdapter.For (arg) != null) {
                return true;
            }
            if (arg is IEnumerable<ObjectModel> || arg is IEnumerable<Update> || arg is IEnumerable<Type>) {
                return true;
            }
            return false;
        }

        // Whether a call shows a list (used when the call gives null for it: "nothing to show").
        public static bool IsListParameterType (Type type)
        {
            return ListAdapter.IsListModelType (type) || typeof (IEnumerable<ObjectModel>).IsAssignableFrom (type) ||
                typeof (IEnumerable<PlaylistGroup>).IsAssignableFrom (type) || type == typeof (UpdateSet) ||
                type == typeof (SplitSearchResult);
        }
    }
}

namespace Selbevio.Host
{
    // One section of a list as printed.
    internal sealed class SectionSnapshot
    {
        public string Title;
        public bool IsLoaded;
        public bool HasErrors;
        public System.Collections.Generic.IList<object> Items;
    }
}
