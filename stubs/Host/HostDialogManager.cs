// Stand-in for the phone (its screens) for running Selbevio in a terminal; not the product's code.
// The phone's dialogs, printed: one dialog open at a time, answered with `press`.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

using Selbevio.UI;

namespace Selbevio.Host
{
    public class HostDialogManager : DialogManagerImplementationBase
    {
        readonly ConsoleHost host;
        readonly object sync = new object ();
        DialogInfo current;
        string last_progress;

        public HostDialogManager (ConsoleHost host)
        {
            this.host = host;
        }

        public override DialogInfo CurrentDialogInfo {
            get {
                lock (sync) {
                    return current;
                }
            }
        }

        public override void Show (string title, string message, IDictionary<DialogButtonType, DialogButtonAttributes> buttons, IList<DialogInputField> inputFields, bool canCancel)
        {
            Open (new DialogInfo (DialogType.Alert, title, message,
                buttons ?? new Dictionary<DialogButtonType, DialogButtonAttributes> (),
                inputFields ?? new List<DialogInputField> (), canCancel));
        }

        public override void ShowProgress (string title)
        {
            ShowProgress (title, -1);
        }

        public override void ShowProgress (string title, int progress)
        {
            var message = progress < 0 ? null : progress + "%";
            var dialog = new DialogInfo (DialogType.Progress, title, message,
                new Dictionary<DialogButtonType, DialogButtonAttributes> (), new List<DialogInputField> (), false);
            var text = Describe (dialog);
            lock (sync) {
                current = dialog;
                if (text == last_progress) {
                    return;
                }
                last_progress = text;
            }
            host.Print (text);
        }

        public override void ShowWebAlert (string title, string url, IDictionary<DialogButtonType, DialogButtonAttributes> buttons, bool canCancel)
        {
            Open (new DialogInfo (DialogType.WebAlert, title, url,
                buttons ?? new Dictionary<DialogButtonType, DialogButtonAttributes> (), new List<DialogInputField> (), canCancel));
        }

        public override void ShowToast (ToastType type, string message)
        {
            host.Print (String.Format ("** toast ({0}): {1}", type, message));
        }

        public override void Cancel ()
        {
            Close ("cancelled");
        }

        public override void Hide ()
        {
            Close ("hidden");
        }

        public override void Purge ()
        {
            Close ("purged");
        }

        public override void Redisplay ()
        {
            var dialog = CurrentDialogInfo;
            if (dialog != null) {
                host.Print (Describe (dialog));
            }
        }

        void Open (DialogInfo dialog)
        {
            lock (sync) {
                current = dialog;
                last_progress = null;
            }
            host.Print (Describe (dialog));
        }

        // Closes the open dialog (nothing when none is open); how: "cancelled", "hidden"...
        public void Close (string how)
        {
            DialogInfo closed;
            lock (sync) {
                closed = current;
                current = null;
                last_progress = null;
            }
            if (closed != null) {
                host.Print (String.Format ("** dialog {0}{1}", how, closed.Title == null ? "" : ": " + closed.Title));
            }
        }

        // Presses a button of the open dialog (its DialogButtonType name or its title, any case) with the input fields
        // filled from fields (name -> value; a field not given keeps its value): the dialog closes and the button's
        // Activated handler is called with DialogButtonEventArgs, as on a phone. A dialog without the button closes
        // on "cancel" when it can be cancelled, and a dialog without buttons on "ok" / "close" too.
        public bool Press (string button, IDictionary<string, string> fields, out string error)
        {
            error = null;
            var dialog = CurrentDialogInfo;
            if (dialog == null) {
                error = "no dialog is open";
                return false;
            }

            var data = new Dictionary<string, string> ();
            foreach (var field in dialog.InputFields ?? new List<DialogInputField> ()) {
                if (field.Name != null) {
                    data[field.Name] = field.Value ?? "";
                }
            }
            if (fields != null) {
                foreach (var given in fields) {
                    var name = data.Keys.FirstOrDefault (k => String.Equals (k, given.Key, StringComparison.OrdinalIgnoreCase));
                    if (name == null) {
                        error = String.Format ("the dialog has no field '{0}'{1}", given.Key,
                            data.Count == 0 ? "" : " (fields: " + String.Join (", ", data.Keys) + ")");
                        return false;
                    }
                    data[name] = given.Value;
                }
            }

            DialogButtonType type = default (DialogButtonType);
            DialogButtonAttributes attributes = null;
            bool found = false;
            var buttons = dialog.Buttons ?? new Dictionary<DialogButtonType, DialogButtonAttributes> ();
            foreach (var pair in buttons) {
                if (String.Equals (pair.Key.ToString (), button, StringComparison.OrdinalIgnoreCase) ||
                    (pair.Value != null && String.Equals (pair.Value.Title, button, StringComparison.OrdinalIgnoreCase))) {
                    type = pair.Key;
                    attributes = pair.Value;
                    found = true;
                    break;
                }
            }

            if (!found) {
                var word = (button ?? "").ToLowerInvariant ();
                if ((word == "cancel" && dialog.CanCancel) || (buttons.Count == 0 && (word == "ok" || word == "close" || word == "cancel"))) {
                    lock (sync) {
                        if (ReferenceEquals (current, dialog)) {
                            current = null;
                        }
                    }
                    host.Print (String.Format ("** dialog {0}{1}", word == "cancel" ? "cancelled" : "closed",
                        dialog.Title == null ? "" : ": " + dialog.Title));
                    return true;
                }
                error = String.Format ("the dialog has no button '{0}'{1}", button, buttons.Count == 0 ? " (it has none)" :
                    " (buttons: " + String.Join (", ", buttons.Select (b => b.Key + (b.Value == null || b.Value.Title == null ? "" : " \"" + b.Value.Title + "\""))) + ")");
                return false;
            }

            lock (sync) {
                if (ReferenceEquals (current, dialog)) {
                    current = null;
                }
            }
            var title = attributes == null ? null : attributes.Title;
            var text = new StringBuilder ("** pressed ").Append (type);
            if (title != null) {
                text.Append (" \"").Append (title).Append ('"');
            }
            foreach (var field in data) {
                text.Append (' ').Append (field.Key).Append ('=').Append (Formatting.Quote (field.Value));
            }
            host.Print (text.ToString ());

            if (attributes != null && attributes.Activated != null) {
                attributes.Activated (dialog, new DialogButtonEventArgs ((int)type, data));
            }
            return true;
        }

        // The dialog as printed when shown.
        public static string Describe (DialogInfo dialog)
        {
            var text = new StringBuilder ();
            switch (dialog.DialogType) {
            case DialogType.Progress:
                text.Append ("** progress: ").Append (dialog.Title);
                if (dialog.Message != null) {
                    text.Append (' ').Append (dialog.Message);
                }
                return text.ToString ();
            case DialogType.WebAlert:
                text.Append ("** web page: ").Append (dialog.Title);
                text.Append ("\n   ").Append (dialog.Message);
                break;
            default:
                text.Append ("** dialog: ").Append (dialog.Title ?? dialog.Message);
                if (dialog.Title != null && dialog.Message != null) {
                    text.Append ("\n   ").Append (dialog.Message.Replace ("\n", "\n   "));
                }
                break;
            }
            foreach (var field in dialog.InputFields ?? new List<DialogInputField> ()) {
                text.Append ("\n   field ").Append (field.Name).Append (" = ").Append (Formatting.Quote (field.Value ?? ""));
                if (!String.IsNullOrEmpty (field.Hint)) {
                    text.Append ("  (").Append (field.Hint).Append (')');
                }
            }
            var buttons = dialog.Buttons ?? new Dictionary<DialogButtonType, DialogButtonAttributes> ();
            foreach (var button in buttons) {
                text.Append ("\n   button ").Append (button.Key);
                if (button.Value != null && button.Value.Title != null) {
                    text.Append (": ").Append (button.Value.Title);
                }
            }
            if (buttons.Count == 0) {
                text.Append ("\n   (press ok to close it)");
            }
            if (!dialog.CanCancel) {
                text.Append ("\n   (cannot be cancelled)");
            }
            return text.ToString ();
        }
    }
}
