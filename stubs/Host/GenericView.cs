// Stand-in for the phone (its screens) for running Selbevio in a terminal; not the product's code.
// One generic view for any view interface (System.Reflection.DispatchProxy): properties are kept, event handlers
// are kept, every call and property set is printed as one line, lists handed to the view are printed numbered.
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Text;
using System.Threading;

using Hyena;

using Selbevio.Data;

namespace Selbevio.Host
{
    // What every generic view implements besides its view interface (cast the view object to it).
    public interface IGenericView
    {
        // The view interface (ISignInView...), and the name printed: "ISignInView", "ISignInView.HeaderView".
        Type ViewType { get; }
        string Name { get; }
        ConsoleHost Host { get; }
        // The view this one is a property of (HeaderView), or null.
        IGenericView Parent { get; }

        // A property's value: what was set last, else a generic view for a property of a view-like interface type
        // (HeaderView), else the type's default value.
        object Get (string property);
        // Sets a property as the user does (`set`): the value is kept and printed, and the view's events that
        // report an edit of it are raised (EmailTextFieldChanged, FieldEdited, ScopeChanged for CurrentScope).
        void Set (string property, object value);
        // The properties set so far (name -> value).
        IDictionary<string, object> Properties { get; }

        // The view's events, and how many handlers each has.
        IList<string> EventNames { get; }
        int HandlerCount (string eventName);
        // Raises an event with exactly these arguments on the calling thread; a handler's exception is thrown.
        void Raise (string eventName, params object[] args);

        // Every method call and property set made on the view, oldest first (a copy).
        IList<ViewCall> Calls { get; }
        // The last call of a method, or set of a property, of that name; null when none.
        ViewCall LastCall (string member);

        // The items the view shows as one numbered list (item N is ShownItems[N - 1]); a slot not loaded yet is a
        // Slot. Empty when the view shows no list.
        IList<object> ShownItems { get; }

        // The generic view of a property (HeaderView), created when first asked for.
        IGenericView Nested (string property);
        IList<IGenericView> NestedViews { get; }
    }

    // One method call or property set on a generic view.
    public sealed class ViewCall
    {
        public IGenericView View { get; internal set; }
        public string Member { get; internal set; }
        public object[] Arguments { get; internal set; }
        public bool IsPropertySet { get; internal set; }
        // The line printed: ISignInView.OnAuthenticationFinished (False), ISignInView.Email = "a@b.c"
        public string Text { get; internal set; }

        public override string ToString ()
        {
            return Text;
        }
    }

    public static class GenericView
    {
        // A new view object that implements viewInterface and IGenericView, printing through host.
        public static object Create (Type viewInterface, ConsoleHost host)
        {
            return Create (viewInterface, host, null, null);
        }

        internal static object Create (Type viewInterface, ConsoleHost host, GenericViewProxy parent, string name)
        {
            if (viewInterface == null) {
                throw new ArgumentNullException ("viewInterface");
            }
            if (!viewInterface.IsInterface) {
                throw new ArgumentException (viewInterface.FullName + " is not an interface", "viewInterface");
            }
            var view = DispatchProxy.Create (viewInterface, typeof (GenericViewProxy));
            ((GenericViewProxy)view).Initialize (viewInterface, host, parent, name ?? viewInterface.Name);
            return view;
        }

        // Whether a property of this type is shown as a view of its own (IHeaderView), not as a value.
        internal static bool IsViewLike (Type type)
        {
            return type.IsInterface && !typeof (IEnumerable).IsAssignableFrom (type) && type.Namespace != null &&
                type.Namespace.StartsWith ("Selbevio.UI", StringComparison.Ordinal);
        }
    }

    // The members of one view interface and of the interfaces it extends.
    internal sealed class ViewShape
    {
        static readonly ConcurrentDictionary<Type, ViewShape> shapes = new ConcurrentDictionary<Type, ViewShape> ();

        internal enum Kind { Get, Set, Add, Remove, Call }

        internal sealed class Member
        {
            public Kind Kind;
            public string Name;
            public Type Type;
            public MethodInfo Method;
            public ParameterInfo[] Parameters;
        }

        public readonly Dictionary<MethodInfo, Member> Members = new Dictionary<MethodInfo, Member> ();
        public readonly Dictionary<string, PropertyInfo> Properties = new Dictionary<string, PropertyInfo> ();
        public readonly Dictionary<string, EventInfo> Events = new Dictionary<string, EventInfo> ();
        public readonly List<string> PropertyOrder = new List<string> ();
        public readonly List<string> EventOrder = new List<string> ();

        public static ViewShape For (Type type)
        {
            return shapes.GetOrAdd (type, t => new ViewShape (t));
        }

        ViewShape (Type type)
        {
            var interfaces = new List<Type> { type };
            interfaces.AddRange (type.GetInterfaces ());
            foreach (var iface in interfaces) {
                foreach (var property in iface.GetProperties ()) {
                    if (!Properties.ContainsKey (property.Name)) {
                        Properties[property.Name] = property;
                        PropertyOrder.Add (property.Name);
                    }
                    if (property.GetGetMethod () != null) {
                        Add (property.GetGetMethod (), Kind.Get, property.Name, property.PropertyType);
                    }
                    if (property.GetSetMethod () != null) {
                        Add (property.GetSetMethod (), Kind.Set, property.Name, property.PropertyType);
                    }
                }
                foreach (var ev in iface.GetEvents ()) {
                    if (!Events.ContainsKey (ev.Name)) {
                        Events[ev.Name] = ev;
                        EventOrder.Add (ev.Name);
                    }
                    Add (ev.GetAddMethod (), Kind.Add, ev.Name, ev.EventHandlerType);
                    Add (ev.GetRemoveMethod (), Kind.Remove, ev.Name, ev.EventHandlerType);
                }
                foreach (var method in iface.GetMethods ()) {
                    if (!Members.ContainsKey (method)) {
                        Add (method, Kind.Call, method.Name, method.ReturnType);
                    }
                }
            }
        }

        void Add (MethodInfo method, Kind kind, string name, Type type)
        {
            if (method != null) {
                Members[method] = new Member {
                    Kind = kind, Name = name, Type = type, Method = method, Parameters = method.GetParameters ()
                };
            }
        }

        // The member of members (Properties or Events) called name, else one whose name differs only in case; null if none.
        public static T Find<T> (Dictionary<string, T> members, string name) where T : class
        {
            T member;
            if (members.TryGetValue (name, out member)) {
                return member;
            }
            foreach (var pair in members) {
                if (String.Equals (pair.Key, name, StringComparison.OrdinalIgnoreCase)) {
                    return pair.Value;
                }
            }
            return null;
        }
    }

    // The object behind every generic view (DispatchProxy makes a subclass that implements the view interface).
    // Public only because DispatchProxy needs it; use IGenericView.
    public class GenericViewProxy : DispatchProxy, IGenericView
    {
        const string TAG = "GenericView";
        const int MaxCalls = 5000;
        const int MaxRemembered = 64;

        readonly object sync = new object ();
        readonly Dictionary<string, object> values = new Dictionary<string, object> ();
        readonly Dictionary<string, Delegate> handlers = new Dictionary<string, Delegate> ();
        readonly Dictionary<string, GenericViewProxy> nested = new Dictionary<string, GenericViewProxy> ();
        readonly List<ViewCall> calls = new List<ViewCall> ();
        // Objects the presenter handed to the view, newest last, with the index handed with each (ShowMenu (track,
        // index, ...)): used to fill event arguments the user does not give.
        readonly List<KeyValuePair<object, int?>> remembered = new List<KeyValuePair<object, int?>> ();

        // The list shown
        readonly List<ListSection> sections = new List<ListSection> ();
        readonly List<IDisposable> watches = new List<IDisposable> ();
        List<object> shown_items = new List<object> ();
        string printed_signature;
        bool printed_all_loaded = true;
        int reprint_pending;
        volatile bool detached;

        ViewShape shape;

        // For DispatchProxy only.
        public GenericViewProxy ()
        {
        }

        internal void Initialize (Type viewType, ConsoleHost host, GenericViewProxy parent, string name)
        {
            ViewType = viewType;
            Host = host;
            ParentView = parent;
            Name = name;
            shape = ViewShape.For (viewType);
        }

        public Type ViewType { get; private set; }
        public string Name { get; private set; }
        public ConsoleHost Host { get; private set; }
        internal GenericViewProxy ParentView { get; private set; }
        public IGenericView Parent { get { return ParentView; } }
        internal ViewShape Shape { get { return shape; } }

        internal GenericViewProxy Root {
            get {
                var view = this;
                while (view.ParentView != null) {
                    view = view.ParentView;
                }
                return view;
            }
        }

        public override string ToString ()
        {
            return Name;
        }

        #region DispatchProxy

        protected override object Invoke (MethodInfo method, object[] args)
        {
            ViewShape.Member member;
            if (!shape.Members.TryGetValue (method, out member)) {
                // Not expected: a member of an interface the shape did not list
                member = new ViewShape.Member {
                    Kind = ViewShape.Kind.Call, Name = method.Name, Type = method.ReturnType, Method = method,
                    Parameters = method.GetParameters ()
                };
            }
            args = args ?? new object[0];

            switch (member.Kind) {
            case ViewShape.Kind.Get:
                return GetValue (member.Name, member.Type);
            case ViewShape.Kind.Set:
                SetValue (member.Name, member.Type, args[0], false);
                return null;
            case ViewShape.Kind.Add:
                lock (sync) {
                    Delegate current;
                    handlers.TryGetValue (member.Name, out current);
                    handlers[member.Name] = Delegate.Combine (current, (Delegate)args[0]);
                }
                return null;
            case ViewShape.Kind.Remove:
                lock (sync) {
                    Delegate current;
                    if (handlers.TryGetValue (member.Name, out current)) {
                        handlers[member.Name] = Delegate.Remove (current, (Delegate)args[0]);
                    }
                }
                return null;
            default:
                Call (member, args);
                return DefaultValue (member.Type);
            }
        }

        #endregion

        #region Properties

        object GetValue (string name, Type type)
        {
            lock (sync) {
                object value;
                if (values.TryGetValue (name, out value)) {
                    return value;
                }
            }
            if (GenericView.IsViewLike (type)) {
                return GetNested (name, type);
            }
            return DefaultValue (type);
        }

        GenericViewProxy GetNested (string name, Type type)
        {
            lock (sync) {
                GenericViewProxy view;
                if (!nested.TryGetValue (name, out view)) {
                    view = (GenericViewProxy)GenericView.Create (type, Host, this, Name + "." + name);
                    nested[name] = view;
                }
                return view;
            }
        }

        public object Get (string property)
        {
            var info = FindProperty (property);
            if (info == null) {
                throw new ArgumentException (Name + " has no property " + property);
            }
            return GetValue (info.Name, info.PropertyType);
        }

        public void Set (string property, object value)
        {
            var info = FindProperty (property);
            if (info == null) {
                throw new ArgumentException (Name + " has no property " + property);
            }
            SetValue (info.Name, info.PropertyType, value, true);
        }

        // Keeps and prints the value; a new value raises the Changed event that carries it (ScopeChanged for
        // CurrentScope); a user's edit also raises the events that report editing the field.
        void SetValue (string name, Type type, object value, bool byUser, bool raiseEvents = true)
        {
            object old;
            bool had;
            lock (sync) {
                had = values.TryGetValue (name, out old);
                values[name] = value;
            }

            var line = String.Format ("{0}.{1} = {2}", Name, name, Formatting.Value (value));
            var call = Record (name, new[] { value }, true, line);
            Remember (new[] { value }, null);

            var shown = ListSection.FromArguments (null, new[] { value });
            if (shown.Count > 0) {
                ShowSections (line, shown, false);
            } else {
                Host.Print (line);
            }
            Host.OnViewCalled (this, call);

            if (!raiseEvents) {
                return;
            }
            var changed = !had ? !Equals (value, DefaultValue (type)) : !Equals (old, value);
            var raise = new List<EventInfo> ();
            if (changed) {
                foreach (var ev in ValueChangedEvents (type)) {
                    raise.Add (ev);
                }
            }
            if (byUser) {
                foreach (var ev in EditEvents (name)) {
                    if (!raise.Contains (ev)) {
                        raise.Add (ev);
                    }
                }
            }
            foreach (var ev in raise) {
                RaiseFromHost (ev, ev == null ? null : EditArguments (ev, value));
            }
        }

        // A user's pick that raises an Action<T> *Changed event (do ScopeChanged You) also sets the one property of
        // type T (CurrentScope), as the phone's control shows the pick; printed, no event raised.
        internal void SetFromChangedEvent (EventInfo ev, object[] args)
        {
            var ps = ev.EventHandlerType.GetMethod ("Invoke").GetParameters ();
            if (ps.Length != 1 || !ev.Name.EndsWith ("Changed", StringComparison.Ordinal)) {
                return;
            }
            var matches = shape.PropertyOrder.Where (p => shape.Properties[p].PropertyType == ps[0].ParameterType).ToList ();
            if (matches.Count == 1) {
                SetValue (matches[0], ps[0].ParameterType, args[0], true, false);
            }
        }

        // Action<T> events named *Changed that carry a value of the property's type.
        IEnumerable<EventInfo> ValueChangedEvents (Type type)
        {
            foreach (var name in shape.EventOrder) {
                var ev = shape.Events[name];
                if (!name.EndsWith ("Changed", StringComparison.Ordinal)) {
                    continue;
                }
                var ps = ev.EventHandlerType.GetMethod ("Invoke").GetParameters ();
                if (ps.Length == 1 && ps[0].ParameterType == type) {
                    yield return ev;
                }
            }
        }

        // The events a user's edit of the property raises: PropertyChanged, PropertyTextFieldChanged..., FieldEdited.
        IEnumerable<EventInfo> EditEvents (string property)
        {
            foreach (var name in shape.EventOrder) {
                if ((name.StartsWith (property, StringComparison.Ordinal) && name.EndsWith ("Changed", StringComparison.Ordinal)) ||
                    name == "FieldEdited") {
                    var ev = shape.Events[name];
                    var ps = ev.EventHandlerType.GetMethod ("Invoke").GetParameters ();
                    if (ps.Length == 2 && ps[0].ParameterType == typeof (object) && typeof (EventArgs).IsAssignableFrom (ps[1].ParameterType)) {
                        yield return ev;
                    }
                }
            }
        }

        object[] EditArguments (EventInfo ev, object value)
        {
            var ps = ev.EventHandlerType.GetMethod ("Invoke").GetParameters ();
            if (ps.Length == 1) {
                return new[] { value };
            }
            return new object[] { this, EventArgs.Empty };
        }

        void RaiseFromHost (EventInfo ev, object[] args)
        {
            Host.Print ("raise " + Name + "." + ev.Name + Arguments.Describe (this, args));
            try {
                RaiseEvent (ev.Name, args);
            } catch (Exception e) {
                Host.PrintError (e, Name + "." + ev.Name);
            }
        }

        public IDictionary<string, object> Properties {
            get {
                lock (sync) {
                    return new Dictionary<string, object> (values);
                }
            }
        }

        public IGenericView Nested (string property)
        {
            var info = FindProperty (property);
            if (info == null || !GenericView.IsViewLike (info.PropertyType)) {
                return null;
            }
            return GetNested (info.Name, info.PropertyType);
        }

        // The nested views of view-like properties that are not set to something else (created on demand).
        public IList<IGenericView> NestedViews {
            get {
                var list = new List<IGenericView> ();
                foreach (var name in shape.PropertyOrder) {
                    var info = shape.Properties[name];
                    if (GenericView.IsViewLike (info.PropertyType)) {
                        var value = GetValue (name, info.PropertyType);
                        if (value is IGenericView) {
                            list.Add ((IGenericView)value);
                        }
                    }
                }
                return list;
            }
        }

        #endregion

        #region Events

        public IList<string> EventNames {
            get { return new List<string> (shape.EventOrder); }
        }

        public int HandlerCount (string eventName)
        {
            var ev = FindEvent (eventName);
            if (ev == null) {
                return 0;
            }
            lock (sync) {
                Delegate handler;
                return handlers.TryGetValue (ev.Name, out handler) && handler != null ? handler.GetInvocationList ().Length : 0;
            }
        }

        public void Raise (string eventName, params object[] args)
        {
            var ev = FindEvent (eventName);
            if (ev == null) {
                throw new ArgumentException (Name + " has no event " + eventName);
            }
            RaiseEvent (ev.Name, args);
        }

        internal void RaiseEvent (string name, object[] args)
        {
            Delegate handler;
            lock (sync) {
                handlers.TryGetValue (name, out handler);
            }
            if (handler == null) {
                return;
            }
            try {
                handler.DynamicInvoke (args);
            } catch (TargetInvocationException e) {
                ExceptionDispatchInfo.Capture (e.InnerException ?? e).Throw ();
            }
        }

        internal EventInfo FindEvent (string name)
        {
            return ViewShape.Find (shape.Events, name);
        }

        internal PropertyInfo FindProperty (string name)
        {
            return ViewShape.Find (shape.Properties, name);
        }

        #endregion

        #region Calls

        void Call (ViewShape.Member member, object[] args)
        {
            var text = new StringBuilder (Name).Append ('.').Append (member.Name).Append (" (");
            for (int i = 0; i < args.Length; i++) {
                text.Append (i == 0 ? "" : ", ").Append (Formatting.Value (args[i]));
            }
            var line = text.Append (')').ToString ();
            var call = Record (member.Name, args, false, line);
            Remember (args, member.Parameters);

            // RegisterScopeButton (scopes, current) also sets CurrentScope (without raising ScopeChanged)
            for (int i = 0; i < member.Parameters.Length; i++) {
                if (member.Parameters[i].Name == "current") {
                    foreach (var name in shape.PropertyOrder) {
                        if (name.StartsWith ("Current", StringComparison.Ordinal) &&
                            shape.Properties[name].PropertyType == member.Parameters[i].ParameterType) {
                            lock (sync) {
                                values[name] = args[i];
                            }
                        }
                    }
                }
            }

            var shown = ListSection.FromArguments (member.Parameters, args);
            bool append = member.Name.StartsWith ("AddRange", StringComparison.Ordinal);
            if (shown.Count > 0) {
                ShowSections (line, shown, append);
            } else if (!append && GivesNoList (member, args)) {
                ShowSections (line, shown, false);
            } else {
                Host.Print (line);
            }
            Host.OnViewCalled (this, call);

            // What a phone's screen does by itself
            if (member.Name == "Close" && args.Length == 0 && ParentView == null) {
                Host.RequestClose (this);
            } else if (member.Name == "DoInitialNavigation" && ParentView == null) {
                IDictionary<string, string> extras = null;
                foreach (var arg in args) {
                    if (arg is IDictionary<string, string>) {
                        extras = (IDictionary<string, string>)arg;
                    }
                }
                Host.RequestInitialNavigation (this, extras);
            }
        }

        // SetList (null) and the like: the view shows no list now.
        static bool GivesNoList (ViewShape.Member member, object[] args)
        {
            bool list_param = false;
            for (int i = 0; i < member.Parameters.Length; i++) {
                if (ListSection.IsListParameterType (member.Parameters[i].ParameterType)) {
                    if (args[i] != null) {
                        return false;
                    }
                    list_param = true;
                }
            }
            return list_param;
        }

        ViewCall Record (string member, object[] args, bool isSet, string line)
        {
            var call = new ViewCall {
                View = this, Member = member, Arguments = (object[])args.Clone (), IsPropertySet = isSet, Text = line
            };
            lock (sync) {
                if (calls.Count >= MaxCalls) {
                    calls.RemoveRange (0, MaxCalls / 2);
                }
                calls.Add (call);
            }
            return call;
        }

        void Remember (object[] args, ParameterInfo[] parameters)
        {
            lock (sync) {
                for (int i = 0; i < args.Length; i++) {
                    var arg = args[i];
                    if (arg == null || !IsRememberable (arg.GetType ())) {
                        continue;
                    }
                    int? index = null;
                    if (i + 1 < args.Length && args[i + 1] is int) {
                        index = (int)args[i + 1];
                    } else if (i > 0 && args[i - 1] is int) {
                        index = (int)args[i - 1];
                    }
                    remembered.RemoveAll (pair => ReferenceEquals (pair.Key, arg));
                    remembered.Add (new KeyValuePair<object, int?> (arg, index));
                }
                if (remembered.Count > MaxRemembered) {
                    remembered.RemoveRange (0, remembered.Count - MaxRemembered);
                }
            }
        }

        internal static bool IsRememberable (Type type)
        {
            return type.IsClass && type != typeof (string) && type != typeof (object) && !typeof (Type).IsAssignableFrom (type) &&
                !typeof (Delegate).IsAssignableFrom (type) && !typeof (IGenericView).IsAssignableFrom (type) &&
                !typeof (EventArgs).IsAssignableFrom (type);
        }

        // The newest object of that type handed to the view (and the index handed with it), or false.
        internal bool TryGetRemembered (Type type, Func<object, bool> accept, out object value, out int? index)
        {
            lock (sync) {
                for (int i = remembered.Count - 1; i >= 0; i--) {
                    if (type.IsInstanceOfType (remembered[i].Key) && (accept == null || accept (remembered[i].Key))) {
                        value = remembered[i].Key;
                        index = remembered[i].Value;
                        return true;
                    }
                }
            }
            value = null;
            index = null;
            return false;
        }

        public IList<ViewCall> Calls {
            get {
                lock (sync) {
                    return new List<ViewCall> (calls);
                }
            }
        }

        public ViewCall LastCall (string member)
        {
            lock (sync) {
                for (int i = calls.Count - 1; i >= 0; i--) {
                    if (calls[i].Member == member) {
                        return calls[i];
                    }
                }
            }
            return null;
        }

        #endregion

        #region The list shown

        // The ListModel of the first section the view shows (what SetList gave), or null.
        internal object FirstShownList {
            get {
                lock (sync) {
                    return sections.Count > 0 && sections[0].Adapter != null ? sections[0].Source : null;
                }
            }
        }

        public IList<object> ShownItems {
            get {
                lock (sync) {
                    return new List<object> (shown_items);
                }
            }
        }

        // Shows the list of a call: replaces what the view shows, or appends to it (AddRangeToList...). A section
        // still loading is printed again when it has loaded; the list is printed again when items are added or
        // removed.
        void ShowSections (string line, List<ListSection> added, bool append)
        {
            int first;
            List<SectionSnapshot> snapshots;
            List<object> items;
            string signature;
            bool all_loaded, same;
            lock (sync) {
                if (!append) {
                    foreach (var watch in watches) {
                        watch.Dispose ();
                    }
                    watches.Clear ();
                    sections.Clear ();
                }
                first = append ? shown_items.Count : 0;
                sections.AddRange (added);
                if (!detached) {
                    foreach (var section in added) {
                        if (section.Adapter != null) {
                            watches.Add (section.Adapter.Watch (OnListLoaded, OnListChanged));
                        }
                    }
                }
                snapshots = Snapshot (sections, out items, out signature, out all_loaded);
                same = !append && signature == printed_signature && items.Count > 0;
                shown_items = items;
                printed_signature = signature;
                printed_all_loaded = all_loaded;
                if (append) {
                    snapshots = snapshots.GetRange (snapshots.Count - added.Count, added.Count);
                }
            }
            if (same) {
                Host.PrintList (this, line + "  (as shown)", null, 0, items);
            } else {
                Host.PrintList (this, line, snapshots, first, items);
            }
        }

        void OnListLoaded ()
        {
            ScheduleReprint ();
        }

        void OnListChanged ()
        {
            ScheduleReprint ();
        }

        // Called from a list's events, possibly while the list holds its lock: takes no lock of the view.
        void ScheduleReprint ()
        {
            if (detached || Interlocked.CompareExchange (ref reprint_pending, 1, 0) != 0) {
                return;
            }
            ThreadAssist.ProxyToMainAlways (Reprint);
        }

        void Reprint ()
        {
            List<object> items;
            List<SectionSnapshot> snapshots;
            string signature;
            bool all_loaded, was_loaded, failed = false;
            Interlocked.Exchange (ref reprint_pending, 0);
            lock (sync) {
                if (detached) {
                    return;
                }
                snapshots = Snapshot (sections, out items, out signature, out all_loaded);
                if (signature == printed_signature) {
                    return;
                }
                was_loaded = printed_all_loaded;
                shown_items = items;
                printed_signature = signature;
                printed_all_loaded = all_loaded;
                foreach (var section in snapshots) {
                    failed |= section.HasErrors;
                }
            }
            string what = failed ? "failed to load" : !was_loaded && all_loaded ? "loaded" : "changed";
            var line = String.Format ("{0} list {1}: {2} item{3}", Name, what, items.Count, items.Count == 1 ? "" : "s");
            Host.PrintList (this, line, snapshots, 0, items);
        }

        static List<SectionSnapshot> Snapshot (List<ListSection> sections, out List<object> items, out string signature, out bool allLoaded)
        {
            var snapshots = new List<SectionSnapshot> ();
            items = new List<object> ();
            var text = new StringBuilder ();
            allLoaded = true;
            foreach (var section in sections) {
                var snapshot = new SectionSnapshot {
                    Title = section.Title, IsLoaded = section.IsLoaded, HasErrors = section.HasErrors,
                    Items = section.Snapshot ()
                };
                snapshots.Add (snapshot);
                allLoaded &= snapshot.IsLoaded;
                text.Append (section.Title).Append (snapshot.IsLoaded ? (snapshot.HasErrors ? "!" : "+") : "-").Append ('[');
                foreach (var item in snapshot.Items) {
                    items.Add (item);
                    text.Append (KeyOf (item)).Append (item is Slot ? "?" : "").Append (',');
                }
                text.Append (']');
            }
            signature = text.ToString ();
            return snapshots;
        }

        static string KeyOf (object item)
        {
            if (item is ObjectModel) {
                return ((ObjectModel)item).ObjectKey;
            }
            if (item is Slot) {
                return ((Slot)item).Key;
            }
            return item == null ? "null" : item.GetHashCode ().ToString ();
        }

        // The screen is gone: stop watching lists.
        internal void Detach ()
        {
            List<GenericViewProxy> children;
            lock (sync) {
                detached = true;
                foreach (var watch in watches) {
                    watch.Dispose ();
                }
                watches.Clear ();
                children = new List<GenericViewProxy> (nested.Values);
            }
            foreach (var child in children) {
                child.Detach ();
            }
        }

        internal bool IsDetached {
            get { return detached; }
        }

        #endregion

        internal static object DefaultValue (Type type)
        {
            if (type == null || type == typeof (void) || !type.IsValueType) {
                return null;
            }
            return Activator.CreateInstance (type);
        }
    }
}
