// Stand-in for the phone (its screens) for running Selbevio in a terminal; not the product's code.
// The typed commands of the terminal host: what a user's fingers do on the phone.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;

using Hyena;

namespace Selbevio.Host
{
    public partial class ConsoleHost
    {
        const double DefaultWaitSeconds = 10;

        bool? echo_input;
        readonly List<KeyValuePair<long, string>> recent_output = new List<KeyValuePair<long, string>> ();
        long output_count;

        // Whether StartReading prints each line read ("> line"); by default when the input is not a terminal.
        public bool EchoInput {
            get { return echo_input ?? false; }
            set { echo_input = value; }
        }

        public const string HelpText =
@"commands (on the screen shown; VIEW.NAME picks a part or HeaderView: do HeaderView.ScopeChanged You):
  set PROPERTY VALUE           type into the screen: sets a property, raises its edit event (EmailTextFieldChanged...)
  do EVENT [ARGS...]           raise an event of the screen; ARGS: numbers, ""text"", true/false, enum names,
                               view or type names (ISignInView, Album), #N (item N of the last list), null.
                               Not given: sender = the view, EventArgs.Empty, the item after an item number
                               (do ItemActivated 2 = item 2), the object the screen was handed last (its menu's
                               source...), false, null for user data
  press BUTTON [FIELD=VALUE...] press a button of the open dialog (its type or title), its fields filled
  back                         cancel the open dialog (if it can be), else go back one screen
  dismiss                      close the open dialog, whatever it is
  show | screens               the screen's properties, events and parts; the stack; the dialog
  list                         print the last list again
  open IVIEW [KEY=VALUE...]    show a screen with these navigation extras (type=a key=a1)
  wait [SECONDS]               let the app work (for scripts); wait dialog|list [S], wait screen IVIEW [S],
                               wait text WORDS [S]: until it happens (at most S seconds, default 10)
  help                         this text
  quit                         leave";

        // Runs one typed command on the calling (main) thread; errors are printed, never thrown. False after quit.
        public bool Execute (string commandLine)
        {
            try {
                return Run (commandLine);
            } catch (Exception e) {
                PrintError (e, "command");
                return true;
            }
        }

        // Reads lines on a background thread and runs each on the main thread (ThreadAssist.ProxyToMain), one after
        // the other; `wait` lines wait on the reading thread while the main thread works. onQuit is called (on the
        // main thread) at `quit` or at the end of the input.
        public Thread StartReading (TextReader input, Action onQuit)
        {
            if (input == null) {
                throw new ArgumentNullException ("input");
            }
            if (echo_input == null) {
                echo_input = !ReferenceEquals (input, Console.In) || Console.IsInputRedirected;
            }
            var thread = new Thread (() => ReadLoop (input, onQuit)) {
                IsBackground = true,
                Name = "ConsoleHost input"
            };
            thread.Start ();
            return thread;
        }

        void ReadLoop (TextReader input, Action onQuit)
        {
            while (true) {
                string line;
                try {
                    line = input.ReadLine ();
                } catch (Exception e) {
                    Log.Warning (TAG, "Reading the input: {0}", e.Message);
                    line = null;
                }
                if (line == null) {
                    ThreadAssist.ProxyToMain (() => {
                        if (onQuit != null) {
                            onQuit ();
                        }
                    });
                    return;
                }
                if (EchoInput) {
                    Print ("> " + line);
                }

                var tokens = Token.Split (line);
                if (tokens.Count > 0 && tokens[0].Text.ToLowerInvariant () == "wait") {
                    Wait (tokens.Skip (1).ToList ());
                    continue;
                }

                bool go_on = true;
                using (var done = new ManualResetEventSlim (false)) {
                    ThreadAssist.ProxyToMain (() => {
                        try {
                            go_on = Execute (line);
                            if (!go_on && onQuit != null) {
                                onQuit ();
                            }
                        } finally {
                            done.Set ();
                        }
                    });
                    done.Wait ();
                }
                if (!go_on) {
                    return;
                }
            }
        }

        bool Run (string line)
        {
            var tokens = Token.Split (line);
            var trimmed = (line ?? "").TrimStart ();
            if (tokens.Count == 0 || trimmed.StartsWith ("//", StringComparison.Ordinal) ||
                (trimmed.StartsWith ("#", StringComparison.Ordinal) && !tokens[0].Quoted)) {
                return true;
            }
            var command = tokens[0].Text.ToLowerInvariant ();
            var args = tokens.Skip (1).ToList ();
            switch (command) {
            case "quit":
            case "exit":
                return false;
            case "help":
            case "?":
                Print (HelpText);
                break;
            case "set":
                SetCommand (args);
                break;
            case "do":
                DoCommand (args);
                break;
            case "press":
                PressCommand (args);
                break;
            case "back":
                BackCommand ();
                break;
            case "dismiss":
                if (CurrentDialog == null) {
                    Fail ("no dialog is open");
                } else {
                    Dialogs.Close ("dismissed");
                }
                break;
            case "show":
            case "screens":
                ShowCommand ();
                break;
            case "list":
                PrintLastList ();
                break;
            case "open":
                OpenCommand (args);
                break;
            case "wait":
                Wait (args);
                break;
            default:
                Fail (String.Format ("unknown command '{0}' (help lists the commands)", tokens[0].Text));
                break;
            }
            return true;
        }

        void Fail (string message)
        {
            Print ("! " + message);
        }

        #region set, do

        // The views a command acts on: the screen's view, the views nested in it (HeaderView), its parts.
        List<GenericViewProxy> TargetViews ()
        {
            var views = new List<GenericViewProxy> ();
            var screen = CurrentScreen;
            if (screen == null) {
                return views;
            }
            Action<GenericViewProxy> add = null;
            add = view => {
                views.Add (view);
                foreach (GenericViewProxy child in view.NestedViews) {
                    add (child);
                }
            };
            add (screen.GenericView);
            foreach (var part in screen.Parts) {
                add (part.GenericView);
            }
            return views;
        }

        // VIEW.NAME or NAME: the first target view that has the member.
        GenericViewProxy FindTarget (string spec, Func<GenericViewProxy, string, bool> has, out string member)
        {
            member = spec;
            var views = TargetViews ();
            var dot = spec.LastIndexOf ('.');
            if (dot > 0) {
                var prefix = spec.Substring (0, dot);
                member = spec.Substring (dot + 1);
                views = views.Where (v => String.Equals (v.Name, prefix, StringComparison.OrdinalIgnoreCase) ||
                    v.Name.EndsWith ("." + prefix, StringComparison.OrdinalIgnoreCase) ||
                    String.Equals (v.ViewType.Name, prefix, StringComparison.OrdinalIgnoreCase)).ToList ();
            }
            var name = member;
            return views.FirstOrDefault (v => has (v, name));
        }

        void SetCommand (List<Token> args)
        {
            if (CurrentScreen == null) {
                Fail ("no screen is shown");
                return;
            }
            if (args.Count < 2) {
                Fail ("set PROPERTY VALUE");
                return;
            }
            string name;
            var view = FindTarget (args[0].Text, (v, n) => v.FindProperty (n) != null, out name);
            if (view == null) {
                Fail (String.Format ("{0} has no property {1} (properties: {2})", CurrentScreen.ViewType.Name, args[0].Text,
                    String.Join (", ", TargetViews ().SelectMany (v => v.Shape.PropertyOrder.Select (p => Prefix (v) + p)))));
                return;
            }
            var property = view.FindProperty (name);
            if (GenericView.IsViewLike (property.PropertyType)) {
                Fail (String.Format ("{0} is a view: set {0}.PROPERTY VALUE", property.Name));
                return;
            }
            var words = args.Skip (1).ToList ();
            object value;
            if (property.PropertyType == typeof (string)) {
                value = words.Count == 1 && words[0].Text == "null" && !words[0].Quoted ? null :
                    String.Join (" ", words.Select (w => w.Text));
            } else if (words.Count == 1) {
                int number;
                string error;
                if (!new ValueParser (this, view).TryParse (words[0], property.PropertyType, out value, out number, out error)) {
                    Fail (error);
                    return;
                }
            } else {
                Fail (String.Format ("{0} is a {1}: give one value", property.Name, Formatting.TypeName (property.PropertyType)));
                return;
            }
            view.Set (property.Name, value);
        }

        // How a command names a member of this view: "" on the screen's view, "HeaderView." on a view nested in it,
        // "IPlayerListView." on a part.
        string Prefix (GenericViewProxy view)
        {
            var screen = CurrentScreen;
            if (screen != null && ReferenceEquals (view, screen.View)) {
                return "";
            }
            if (screen != null && ReferenceEquals (view.Root, screen.View)) {
                return view.Name.Substring (view.Name.IndexOf ('.') + 1) + ".";
            }
            return view.Name + ".";
        }

        void DoCommand (List<Token> args)
        {
            if (CurrentScreen == null) {
                Fail ("no screen is shown");
                return;
            }
            if (args.Count < 1) {
                Fail ("do EVENT [ARGS...]");
                return;
            }
            string name;
            var view = FindTarget (args[0].Text, (v, n) => v.FindEvent (n) != null, out name);
            if (view == null) {
                var events = TargetViews ().SelectMany (v => v.Shape.EventOrder.Select (e => Prefix (v) + e));
                Fail (String.Format ("{0} has no event {1} (events: {2})", CurrentScreen.ViewType.Name, args[0].Text, String.Join (", ", events)));
                return;
            }
            var ev = view.FindEvent (name);
            string error;
            var values = Arguments.Fill (this, view, ev, args.Skip (1).ToList (), out error);
            if (values == null) {
                Fail (error);
                return;
            }
            view.SetFromChangedEvent (ev, values);
            var line = "raise " + view.Name + "." + ev.Name + Arguments.Describe (view, values);
            if (view.HandlerCount (ev.Name) == 0) {
                Print (line + "  (nothing listens)");
                return;
            }
            Print (line);
            try {
                view.RaiseEvent (ev.Name, values);
            } catch (Exception e) {
                PrintError (e, view.Name + "." + ev.Name);
            }
        }

        #endregion

        #region press, back, open

        void PressCommand (List<Token> args)
        {
            if (CurrentDialog == null) {
                Fail ("no dialog is open");
                return;
            }
            var words = new List<string> ();
            var fields = new Dictionary<string, string> ();
            foreach (var arg in args) {
                var eq = arg.Text.IndexOf ('=');
                if (eq > 0 && arg.Text.Substring (0, eq).IndexOf (' ') < 0) {
                    fields[arg.Text.Substring (0, eq)] = arg.Text.Substring (eq + 1);
                } else {
                    words.Add (arg.Text);
                }
            }
            string button;
            if (words.Count == 0) {
                var buttons = CurrentDialog.Buttons;
                if (buttons != null && buttons.Count == 1) {
                    button = buttons.Keys.First ().ToString ();
                } else {
                    Fail ("press BUTTON [FIELD=VALUE...]");
                    return;
                }
            } else {
                button = String.Join (" ", words);
            }
            string error;
            try {
                if (!Dialogs.Press (button, fields, out error)) {
                    Fail (error);
                }
            } catch (Exception e) {
                PrintError (e, "the button " + button);
            }
        }

        void BackCommand ()
        {
            var dialog = CurrentDialog;
            if (dialog != null) {
                if (dialog.CanCancel) {
                    Dialogs.Close ("cancelled");
                } else {
                    Fail ("the dialog cannot be cancelled (dismiss closes it)");
                }
                return;
            }
            var screen = CurrentScreen;
            if (screen == null || Screens.Count < 2) {
                Fail ("no screen to go back to");
                return;
            }
            PopScreen (screen);
            ShowRevealed ("back from " + screen.ViewType.Name);
        }

        void OpenCommand (List<Token> args)
        {
            if (args.Count < 1) {
                Fail ("open IVIEW [KEY=VALUE...]");
                return;
            }
            var type = ValueParser.FindType (args[0].Text);
            if (type == null || !type.IsInterface) {
                Fail (String.Format ("no view interface named {0}", args[0].Text));
                return;
            }
            var extras = new Dictionary<string, string> ();
            foreach (var arg in args.Skip (1)) {
                var eq = arg.Text.IndexOf ('=');
                if (eq <= 0) {
                    Fail (String.Format ("'{0}' is not KEY=VALUE", arg.Text));
                    return;
                }
                extras[arg.Text.Substring (0, eq)] = arg.Text.Substring (eq + 1);
            }
            ShowScreen (type, null, extras, null);
        }

        #endregion

        #region show

        void ShowCommand ()
        {
            var text = new StringBuilder ();
            var screen = CurrentScreen;
            if (screen == null) {
                text.Append ("no screen is shown");
            } else {
                DescribeScreen (text, screen, "screen ");
                foreach (var part in screen.Parts) {
                    DescribeScreen (text, part, "part ");
                }
            }
            var screens = Screens;
            text.Append ("\nstack: ").Append (screens.Count == 0 ? "(empty)" : String.Join (" > ", screens.Select (s => s.ToString ())));
            var dialog = CurrentDialog;
            text.Append ("\ndialog: ").Append (dialog == null ? "none" : HostDialogManager.Describe (dialog).Replace ("\n", "\n  "));
            Print (text.ToString ());
        }

        static void DescribeScreen (StringBuilder text, Screen screen, string what)
        {
            if (text.Length > 0) {
                text.Append ('\n');
            }
            text.Append (what).Append (screen.ToString ());
            text.Append ("  (presenter: ").Append (screen.Presenter == null ? "none" : screen.Presenter.GetType ().Name);
            foreach (var other in screen.OtherPresenters) {
                text.Append (", ").Append (other.GetType ().Name);
            }
            text.Append (')');
            DescribeView (text, screen.GenericView, "");
        }

        static void DescribeView (StringBuilder text, GenericViewProxy view, string prefix)
        {
            foreach (var name in view.Shape.PropertyOrder) {
                var property = view.Shape.Properties[name];
                if (GenericView.IsViewLike (property.PropertyType)) {
                    var nested = view.Get (name) as GenericViewProxy;
                    if (nested != null) {
                        DescribeView (text, nested, prefix + name + ".");
                    }
                    continue;
                }
                text.Append ("\n  ").Append (prefix).Append (name).Append (" = ").Append (Formatting.Value (view.Get (name)));
            }
            var events = view.Shape.EventOrder;
            if (events.Count > 0) {
                text.Append ("\n  ").Append (prefix).Append ("events: ").Append (String.Join (", ", events.Select (e => {
                    var count = view.HandlerCount (e);
                    return count == 0 ? e : e + " (" + count + ")";
                })));
            }
            var items = view.ShownItems;
            if (items.Count > 0) {
                text.Append ("\n  ").Append (prefix).Append ("list: ").Append (items.Count).Append (" item").Append (items.Count == 1 ? "" : "s");
            }
        }

        #endregion

        #region wait

        // wait [S] | wait dialog [S] | wait list [S] | wait screen IVIEW [S] | wait text WORDS [S]: lets the main
        // thread work until it happens or S seconds (default 10) have passed.
        void Wait (List<Token> args)
        {
            double seconds = DefaultWaitSeconds;
            Func<bool> condition = null;
            string what = null;
            var words = args.Select (a => a.Text).ToList ();
            double parsed;
            if (words.Count > 1 && Double.TryParse (words[words.Count - 1], NumberStyles.Float, CultureInfo.InvariantCulture, out parsed)) {
                seconds = parsed;
                words.RemoveAt (words.Count - 1);
            }

            if (words.Count == 0) {
                condition = () => false;
            } else if (words.Count == 1 && Double.TryParse (words[0], NumberStyles.Float, CultureInfo.InvariantCulture, out parsed)) {
                seconds = parsed;
                condition = () => false;
            } else {
                switch (words[0].ToLowerInvariant ()) {
                case "dialog":
                    what = "a dialog";
                    condition = () => CurrentDialog != null;
                    break;
                case "list":
                    var version = ListVersion;
                    what = "a list";
                    condition = () => ListVersion != version;
                    break;
                case "screen":
                    if (words.Count < 2) {
                        Fail ("wait screen IVIEW [SECONDS]");
                        return;
                    }
                    var name = words[1];
                    what = name;
                    condition = () => {
                        var type = CurrentViewType;
                        return type != null && String.Equals (type.Name, name, StringComparison.OrdinalIgnoreCase);
                    };
                    break;
                case "text":
                    if (words.Count < 2) {
                        Fail ("wait text WORDS [SECONDS]");
                        return;
                    }
                    var wanted = String.Join (" ", words.Skip (1));
                    long start;
                    lock (output_sync) {
                        start = output_count;
                    }
                    what = Formatting.Quote (wanted);
                    condition = () => PrintedSince (start, wanted);
                    break;
                default:
                    Fail ("wait [SECONDS] | wait dialog|list [SECONDS] | wait screen IVIEW [SECONDS] | wait text WORDS [SECONDS]");
                    return;
                }
            }

            var timeout = TimeSpan.FromSeconds (Math.Max (0, seconds));
            bool happened;
            try {
                if (ThreadAssist.InMainThread) {
                    happened = ThreadAssist.RunMainLoopUntil (condition, timeout);
                } else {
                    var watch = System.Diagnostics.Stopwatch.StartNew ();
                    while (!(happened = condition ()) && watch.Elapsed < timeout) {
                        Thread.Sleep (20);
                    }
                }
            } catch (Exception e) {
                PrintError (e, "wait");
                return;
            }
            if (!happened && what != null) {
                Fail (String.Format ("waited {0} s for {1}: it did not happen", seconds.ToString (CultureInfo.InvariantCulture), what));
            }
        }

        bool PrintedSince (long start, string wanted)
        {
            lock (output_sync) {
                foreach (var entry in recent_output) {
                    if (entry.Key > start && entry.Value.IndexOf (wanted, StringComparison.OrdinalIgnoreCase) >= 0) {
                        return true;
                    }
                }
            }
            return false;
        }

        // Keeps the recent output for `wait text` (under output_sync).
        void KeepOutput (string text)
        {
            output_count++;
            recent_output.Add (new KeyValuePair<long, string> (output_count, text));
            if (recent_output.Count > 2000) {
                recent_output.RemoveRange (0, 1000);
            }
        }

        #endregion
    }
}
