// Stand-in for the phone (its screens) for running Selbevio in a terminal; not the product's code.
// Typed words made into values: tokens, values of a given type, and the arguments of a view event.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text;

using Selbevio.Data;

namespace Selbevio.Host
{
    // A word of a command line; Quoted when any part of it was in quotes ("two words", key="a b").
    internal sealed class Token
    {
        public Token (string text, bool quoted)
        {
            Text = text;
            Quoted = quoted;
        }

        public string Text { get; private set; }
        public bool Quoted { get; private set; }

        public override string ToString ()
        {
            return Quoted ? Formatting.Quote (Text) : Text;
        }

        // Splits at white space; "double" or 'single' quotes group words (\" and \\ inside double quotes).
        public static List<Token> Split (string line)
        {
            var tokens = new List<Token> ();
            if (line == null) {
                return tokens;
            }
            var text = new StringBuilder ();
            bool in_token = false, quoted = false;
            char quote = '\0';
            for (int i = 0; i < line.Length; i++) {
                char c = line[i];
                if (quote != '\0') {
                    if (c == quote) {
                        quote = '\0';
                    } else if (c == '\\' && quote == '"' && i + 1 < line.Length && (line[i + 1] == '"' || line[i + 1] == '\\')) {
                        text.Append (line[++i]);
                    } else {
                        text.Append (c);
                    }
                } else if (Char.IsWhiteSpace (c)) {
                    if (in_token) {
                        tokens.Add (new Token (text.ToString (), quoted));
                        text.Clear ();
                        in_token = quoted = false;
                    }
                } else if (c == '"' || c == '\'') {
                    quote = c;
                    in_token = quoted = true;
                } else {
                    text.Append (c);
                    in_token = true;
                }
            }
            if (in_token) {
                tokens.Add (new Token (text.ToString (), quoted));
            }
            return tokens;
        }
    }

    // Parses a typed word as a value of a given type.
    internal sealed class ValueParser
    {
        static Dictionary<string, List<Type>> types_by_name;
        static readonly object types_sync = new object ();

        readonly ConsoleHost host;
        readonly GenericViewProxy view;

        public ValueParser (ConsoleHost host, GenericViewProxy view)
        {
            this.host = host;
            this.view = view;
        }

        // listNumber: N when the value is item N of the last list shown (#N, or an item's key), else 0.
        public bool TryParse (Token token, Type type, out object value, out int listNumber, out string error)
        {
            value = null;
            listNumber = 0;
            error = null;
            var text = token.Text;

            var underlying = Nullable.GetUnderlyingType (type);
            if (!token.Quoted && text == "null" && (!type.IsValueType || underlying != null)) {
                return true;
            }
            if (underlying != null) {
                type = underlying;
            }

            if (!token.Quoted && text.Length > 1 && text[0] == '#' && Char.IsDigit (text[1]) && !IsNumber (type)) {
                return TryListItem (text, type, out value, out listNumber, out error);
            }

            if (type == typeof (string) || type == typeof (object)) {
                value = text;
                return true;
            }
            if (type == typeof (bool)) {
                switch (text.ToLowerInvariant ()) {
                case "true": case "yes": case "on":
                    value = true;
                    return true;
                case "false": case "no": case "off":
                    value = false;
                    return true;
                }
                error = String.Format ("'{0}' is not a boolean (true / false)", text);
                return false;
            }
            if (type.IsEnum) {
                object parsed;
                if (Enum.TryParse (type, text, true, out parsed) && (Enum.IsDefined (type, parsed) || type.IsDefined (typeof (FlagsAttribute), false))) {
                    value = parsed;
                    return true;
                }
                error = String.Format ("'{0}' is not a {1} ({2})", text, type.Name, String.Join (", ", Enum.GetNames (type)));
                return false;
            }
            if (IsNumber (type)) {
                try {
                    if (type == typeof (float) || type == typeof (double) || type == typeof (decimal)) {
                        value = Convert.ChangeType (Double.Parse (text, NumberStyles.Float, CultureInfo.InvariantCulture), type, CultureInfo.InvariantCulture);
                    } else {
                        value = Convert.ChangeType (Int64.Parse (text, NumberStyles.Integer, CultureInfo.InvariantCulture), type, CultureInfo.InvariantCulture);
                    }
                    return true;
                } catch (Exception) {
                    error = String.Format ("'{0}' is not a number ({1})", text, type.Name);
                    return false;
                }
            }
            if (type == typeof (char)) {
                if (text.Length == 1) {
                    value = text[0];
                    return true;
                }
                error = String.Format ("'{0}' is not one character", text);
                return false;
            }
            if (type == typeof (Type)) {
                var found = FindType (text);
                if (found != null) {
                    value = found;
                    return true;
                }
                error = String.Format ("no type named '{0}'", text);
                return false;
            }
            if (type == typeof (DateTime)) {
                DateTime date;
                if (DateTime.TryParse (text, CultureInfo.InvariantCulture, DateTimeStyles.None, out date)) {
                    value = date;
                    return true;
                }
                error = String.Format ("'{0}' is not a date (yyyy-mm-dd)", text);
                return false;
            }
            if (type == typeof (TimeSpan)) {
                TimeSpan span;
                double seconds;
                if (TimeSpan.TryParse (text, CultureInfo.InvariantCulture, out span)) {
                    value = span;
                    return true;
                }
                if (Double.TryParse (text, NumberStyles.Float, CultureInfo.InvariantCulture, out seconds)) {
                    value = TimeSpan.FromSeconds (seconds);
                    return true;
                }
                error = String.Format ("'{0}' is not a time span", text);
                return false;
            }
            if (type == typeof (Uri)) {
                Uri uri;
                if (Uri.TryCreate (text, UriKind.Absolute, out uri)) {
                    value = uri;
                    return true;
                }
                error = String.Format ("'{0}' is not an absolute address", text);
                return false;
            }
            if (typeof (ObjectModel).IsAssignableFrom (type) || !IsPlainValue (type)) {
                // An item of the last list (or of the view's list) by its key
                var lists = new[] { host.LastList, view == null ? new List<object> () : view.ShownItems };
                for (int l = 0; l < lists.Length; l++) {
                    var items = lists[l];
                    for (int i = 0; i < items.Count; i++) {
                        var model = items[i] as ObjectModel;
                        if (model != null && (string)model.ObjectKey == text && type.IsInstanceOfType (model)) {
                            value = model;
                            listNumber = l == 0 ? i + 1 : 0;
                            return true;
                        }
                    }
                }
            }
            var ctor = type.GetConstructor (new[] { typeof (string) });
            if (ctor != null && type.IsValueType) {
                // ObjectKey and other small values made from a string
                value = ctor.Invoke (new object[] { text });
                return true;
            }
            error = String.Format ("cannot make a {0} of '{1}'", Formatting.TypeName (type), text);
            return false;
        }

        bool TryListItem (string text, Type type, out object value, out int listNumber, out string error)
        {
            value = null;
            listNumber = 0;
            error = null;
            int n;
            if (!Int32.TryParse (text.Substring (1), NumberStyles.None, CultureInfo.InvariantCulture, out n)) {
                error = String.Format ("'{0}' is not an item number", text);
                return false;
            }
            object item;
            if (!host.TryGetListItem (n, out item, out error)) {
                return false;
            }
            if (!type.IsInstanceOfType (item)) {
                error = String.Format ("item {0} is a {1}, not a {2}", n, item is Type ? "Type" : item.GetType ().Name, Formatting.TypeName (type));
                return false;
            }
            value = item;
            listNumber = n;
            return true;
        }

        internal static bool IsNumber (Type type)
        {
            type = Nullable.GetUnderlyingType (type) ?? type;
            return type == typeof (int) || type == typeof (long) || type == typeof (short) || type == typeof (byte) ||
                type == typeof (uint) || type == typeof (ulong) || type == typeof (ushort) || type == typeof (sbyte) ||
                type == typeof (float) || type == typeof (double) || type == typeof (decimal);
        }

        static bool IsPlainValue (Type type)
        {
            return type.IsPrimitive || type.IsEnum || type == typeof (string) || type == typeof (decimal) ||
                type == typeof (DateTime) || type == typeof (TimeSpan) || type == typeof (Uri) || type == typeof (Type);
        }

        // A type by name: view interfaces (ISignInView) first, then the data types (Album), then any other type of
        // the application; full names work too.
        public static Type FindType (string name)
        {
            lock (types_sync) {
                if (types_by_name == null) {
                    types_by_name = new Dictionary<string, List<Type>> (StringComparer.OrdinalIgnoreCase);
                    foreach (var assembly in new[] { typeof (ObjectModel).Assembly, typeof (ValueParser).Assembly }) {
                        Type[] types;
                        try {
                            types = assembly.GetTypes ();
                        } catch (ReflectionTypeLoadException e) {
                            types = e.Types.Where (t => t != null).ToArray ();
                        }
                        foreach (var type in types) {
                            if (!type.IsPublic || type.IsGenericTypeDefinition) {
                                continue;
                            }
                            foreach (var key in new[] { type.Name, type.FullName }) {
                                List<Type> list;
                                if (!types_by_name.TryGetValue (key, out list)) {
                                    types_by_name[key] = list = new List<Type> ();
                                }
                                list.Add (type);
                            }
                        }
                    }
                }
                List<Type> found;
                if (!types_by_name.TryGetValue (name, out found)) {
                    return null;
                }
                return found.OrderBy (t => t.Name == name || t.FullName == name ? 0 : 1)
                    .ThenBy (t => Rank (t.Namespace)).First ();
            }
        }

        static int Rank (string ns)
        {
            if (ns == "Selbevio.UI.Views") {
                return 0;
            }
            if (ns == "Selbevio.Data") {
                return 1;
            }
            if (ns != null && ns.StartsWith ("Selbevio.Data", StringComparison.Ordinal)) {
                return 2;
            }
            return 3;
        }
    }

    // The arguments of a view event from the words a user typed, with the ones not typed filled in.
    internal static class Arguments
    {
        enum Source { None, Sender, EventArgs, Given, Missing, FromList, Remembered, Filled }

        // " (1, Song (t1))": the arguments but the sender and EventArgs.Empty; "" when none is left.
        public static string Describe (object view, object[] args)
        {
            if (args == null) {
                return "";
            }
            var parts = new List<string> ();
            for (int i = 0; i < args.Length; i++) {
                if (i == 0 && args[i] is IGenericView) {
                    continue;
                }
                if (args[i] != null && args[i].GetType () == typeof (EventArgs)) {
                    continue;
                }
                parts.Add (Formatting.Value (args[i]));
            }
            return parts.Count == 0 ? "" : " (" + String.Join (", ", parts) + ")";
        }

        // "(object, int, Track)"
        public static string Signature (Type delegateType)
        {
            var ps = delegateType.GetMethod ("Invoke").GetParameters ();
            return "(" + String.Join (", ", ps.Select (p => Formatting.TypeName (p.ParameterType) +
                (p.Name != null && !p.Name.StartsWith ("arg", StringComparison.Ordinal) && p.Name != "obj" ? " " + p.Name : ""))) + ")";
        }

        // Whether a parameter is an item of a list (an ObjectModel, an Update, a Type...), not a plain value.
        static bool IsItemType (Type type)
        {
            if (type == typeof (Type)) {
                return true;
            }
            return type.IsClass && type != typeof (string) && type != typeof (object) &&
                !typeof (Delegate).IsAssignableFrom (type) && !typeof (EventArgs).IsAssignableFrom (type) &&
                !typeof (IEnumerable).IsAssignableFrom (type);
        }

        public static object[] Fill (ConsoleHost host, GenericViewProxy view, EventInfo ev, List<Token> tokens, out string error)
        {
            error = null;
            var ps = ev.EventHandlerType.GetMethod ("Invoke").GetParameters ();
            int n = ps.Length;
            var values = new object[n];
            var sources = new Source[n];
            var numbers = new int[n];       // item number (1-based) of a value from the last list
            var companions = new int?[n];   // the index handed to the view with a remembered value
            var parser = new ValueParser (host, view);
            string first_error = null;

            // Match the typed words to the parameters in order; a parameter may be skipped (filled below); a text
            // parameter may take several unquoted words.
            Func<int, int, bool> match = null;
            match = (i, t) => {
                if (i == n) {
                    return t == tokens.Count;
                }
                var type = ps[i].ParameterType;
                if (i == 0 && type == typeof (object)) {
                    sources[i] = Source.Sender;
                    values[i] = view;
                    return match (i + 1, t);
                }
                if (typeof (EventArgs).IsAssignableFrom (type)) {
                    sources[i] = Source.EventArgs;
                    values[i] = type == typeof (EventArgs) ? EventArgs.Empty : null;
                    return match (i + 1, t);
                }
                if (t < tokens.Count) {
                    object value;
                    int number;
                    string parse_error;
                    if (parser.TryParse (tokens[t], type, out value, out number, out parse_error)) {
                        values[i] = value;
                        numbers[i] = number;
                        sources[i] = Source.Given;
                        if (match (i + 1, t + 1)) {
                            return true;
                        }
                        if (type == typeof (string) && !tokens[t].Quoted) {
                            for (int end = t + 2; end <= tokens.Count; end++) {
                                values[i] = String.Join (" ", tokens.Skip (t).Take (end - t).Select (k => k.Text));
                                numbers[i] = 0;
                                sources[i] = Source.Given;
                                if (match (i + 1, end)) {
                                    return true;
                                }
                            }
                        }
                    } else if (first_error == null) {
                        first_error = parse_error;
                    }
                }
                values[i] = null;
                numbers[i] = 0;
                sources[i] = Source.Missing;
                return match (i + 1, t);
            };

            if (!match (0, 0)) {
                error = String.Format ("{0}{1} does not take {2}{3}", ev.Name, Signature (ev.EventHandlerType),
                    String.Join (" ", tokens), first_error == null ? "" : " (" + first_error + ")");
                return null;
            }

            // An int next to an item parameter is the item's number in the list shown (1-based, as printed): the
            // presenter gets the 0-based index.
            var is_number = new bool[n];
            for (int i = 0; i < n; i++) {
                if (ps[i].ParameterType != typeof (int)) {
                    continue;
                }
                is_number[i] = (i + 1 < n && IsItemType (ps[i + 1].ParameterType)) ||
                    (i > 0 && sources[i - 1] != Source.Sender && IsItemType (ps[i - 1].ParameterType)) ||
                    ps[i].Name == "index";
                if (is_number[i] && sources[i] == Source.Given) {
                    var number = (int)values[i];
                    if (number < 1) {
                        error = "item numbers start at 1";
                        return null;
                    }
                    numbers[i] = number;
                    values[i] = number - 1;
                }
            }

            // The item after a given item number: that item of the last list
            for (int i = 1; i < n; i++) {
                if (sources[i] == Source.Missing && is_number[i - 1] && sources[i - 1] == Source.Given && IsItemType (ps[i].ParameterType)) {
                    object item;
                    if (!host.TryGetListItem (numbers[i - 1], out item, out error)) {
                        return null;
                    }
                    if (!ps[i].ParameterType.IsInstanceOfType (item)) {
                        error = String.Format ("item {0} is a {1}, not a {2}", numbers[i - 1], item is Type ? "Type" : item.GetType ().Name,
                            Formatting.TypeName (ps[i].ParameterType));
                        return null;
                    }
                    values[i] = item;
                    numbers[i] = numbers[i - 1];
                    sources[i] = Source.FromList;
                }
            }

            // Other objects not given: the newest one of that type the presenter handed to the view (the source of a
            // menu, the list shown...)
            for (int i = 0; i < n; i++) {
                var type = ps[i].ParameterType;
                if (sources[i] != Source.Missing || !GenericViewProxy.IsRememberable (type) && !type.IsInterface) {
                    continue;
                }
                if (i > 0 && is_number[i - 1] && sources[i - 1] == Source.Missing && IsItemType (type)) {
                    error = String.Format ("give the item number: do {0} N (N as numbered in the list)", ev.Name);
                    return null;
                }
                object value;
                int? index;
                if (ListAdapter.IsListModelType (type) && (value = view.FirstShownList) != null && type.IsInstanceOfType (value)) {
                    // The list the view shows (CollectionChanged)
                    values[i] = value;
                    sources[i] = Source.Remembered;
                    continue;
                }
                // Not an object of a more specific type that another parameter takes (the Source of a track's
                // menu is not the track)
                var narrower = ps.Where ((p, k) => k != i && p.ParameterType != type && type.IsAssignableFrom (p.ParameterType))
                    .Select (p => p.ParameterType).ToList ();
                var used = values.Where ((v, k) => k != i && v != null && sources[k] != Source.Sender).ToList ();
                if (view.TryGetRemembered (type, v => !narrower.Any (t => t.IsInstanceOfType (v)) && !used.Any (u => ReferenceEquals (u, v)), out value, out index) ||
                    view.TryGetRemembered (type, v => !used.Any (u => ReferenceEquals (u, v)), out value, out index)) {
                    values[i] = value;
                    companions[i] = index;
                    sources[i] = Source.Remembered;
                }
            }

            // An item number not given: from the item given (#N) or remembered beside it; a list index: the last
            // item shown
            for (int i = 0; i < n; i++) {
                if (!is_number[i] || sources[i] != Source.Missing) {
                    continue;
                }
                int best = -1;
                for (int d = 1; d < n && best < 0; d++) {
                    foreach (var j in new[] { i + d, i - d }) {
                        if (j >= 0 && j < n && numbers[j] > 0 && best < 0) {
                            best = j;
                        }
                    }
                }
                if (best >= 0) {
                    values[i] = numbers[best] - 1;
                    sources[i] = Source.Filled;
                    continue;
                }
                for (int d = 1; d < n && best < 0; d++) {
                    foreach (var j in new[] { i + d, i - d }) {
                        if (j >= 0 && j < n && companions[j] != null && best < 0) {
                            best = j;
                        }
                    }
                }
                if (best >= 0) {
                    values[i] = companions[best].Value;
                    sources[i] = Source.Filled;
                    continue;
                }
                if (ps[i].Name == "index") {
                    values[i] = view.ShownItems.Count - 1;
                    sources[i] = Source.Filled;
                    continue;
                }
                error = String.Format ("give the item number: do {0} N (N as numbered in the list)", ev.Name);
                return null;
            }

            // The rest: false, null for an object (user data); anything else must be typed
            var missing = new List<string> ();
            for (int i = 0; i < n; i++) {
                if (sources[i] != Source.Missing) {
                    continue;
                }
                var type = ps[i].ParameterType;
                if (type == typeof (bool)) {
                    values[i] = false;
                } else if (type == typeof (object) || Nullable.GetUnderlyingType (type) != null) {
                    values[i] = null;
                } else {
                    missing.Add (Formatting.TypeName (type));
                }
            }
            if (missing.Count > 0) {
                error = String.Format ("{0}{1}: give the {2}{3}", ev.Name, Signature (ev.EventHandlerType),
                    String.Join (", ", missing), first_error == null ? "" : " (" + first_error + ")");
                return null;
            }
            return values;
        }
    }
}
