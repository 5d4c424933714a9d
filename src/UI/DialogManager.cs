/*
 * Describes a dialog request as plain data and routes every display call through a static facade
 * to a swappable implementation. Callers build DialogButtonAttributes keyed by DialogButtonType
 * and optional DialogInputField entries, then call a DialogManager method. Each overload fills in
 * nulls for the parts it omits and forwards to the matching abstract method on the Implementation
 * object. When a button fires, its Activated handler receives DialogButtonEventArgs whose
 * FieldData carries the entered text, which callers read back under the field's Name.
 * DialogManagerImplementationBase is the contract a platform implementation fulfils, including the
 * CurrentDialogInfo snapshot of what is showing.
 */
using System;
using System.Collections.Generic;

using Hyena;

namespace Selbevio.UI
{
    public class DialogButtonAttributes
    {
        public string Title { get; set; }
        /// <summary>
        /// May be left null, as the log submission presenter does for its cancel button.
        /// </summary>
        public EventHandler<DialogButtonEventArgs> Activated { get; set; }
    }
    
    /// <summary>
    /// A struct, so an entry read out of a list is a copy; setting Value on that copy does not
    /// change the entry stored in the list.
    /// </summary>
    public struct DialogInputField
    {
        public string Name { get; set; }
        public string Hint { get; set; }
        public string Value { get; set; }
    }
    
    public class DialogButtonEventArgs : EventArgs
    {
        /// <summary>
        /// Which and FieldData are fixed here and read-only afterwards; the dictionary is stored by
        /// reference, not copied.
        /// </summary>
        public DialogButtonEventArgs(int which, IDictionary<string, string> field_data)
        {
            Which = which;
            FieldData = field_data;
        }
        
        public int Which { get; private set; }
        public IDictionary<string, string> FieldData { get; private set; }
    }

    public class DialogInfo
    {
        /// <summary>
        /// Keeps the given button and field collections by reference, so later changes to them are
        /// visible through this object.
        /// </summary>
        public DialogInfo(DialogType dialogType, string title, string message, IDictionary<DialogButtonType, DialogButtonAttributes> buttons, IList<DialogInputField> inputFields, bool canCancel)
        {
            Title = title;
            Message = message;
            Buttons = buttons;
            InputFields = inputFields;
            DialogType = dialogType;
            CanCancel = canCancel;
        }

        public string Title { get; private set; }
        public string Message { get; private set; }
        public IDictionary<DialogButtonType, DialogButtonAttributes> Buttons { get; private set; }
        public DialogType DialogType { get; private set; }
        public bool CanCancel { get; private set; }
        public IList<DialogInputField> InputFields { get; private set; }
    }

    public sealed class DialogManager : ImplementationContainer<DialogManagerImplementationBase>
    {
        public static DialogInfo CurrentDialogInfo
        {
            get { return Implementation.CurrentDialogInfo; }
        }
        
        public static void Show(string message, bool canCancel = true)
        {
            // The single text goes in the title argument and the message argument is null; no
            // buttons or input fields are supplied.
            Implementation.Show(message, null, null, null, canCancel);
        }
        
        public static void Show(string title, string message, bool canCancel = true)
        {
            Implementation.Show(title, message, null, null, canCancel);
        }
        
        public static void Show(string title, string message, IDictionary<DialogButtonType, DialogButtonAttributes> buttons, bool canCancel = true)
        {
            Implementation.Show(title, message, buttons, null, canCancel);
        }
        
        public static void Show(string title, string message, IDictionary<DialogButtonType, DialogButtonAttributes> buttons, IList<DialogInputField> input_fields, bool canCancel = true)
        {
            Implementation.Show(title, message, buttons, input_fields, canCancel);
        }
        
        public static void ShowProgress(string title)
        {
            Implementation.ShowProgress(title);
        }
        
        public static void ShowProgress(string title, int progress)
        {
            Implementation.ShowProgress(title, progress);
        }
        
        public static void ShowWebAlert(string url, bool canCancel = true)
        {
            // With no separate title, the URL is passed as both the title and the address.
            Implementation.ShowWebAlert(url, url, null, canCancel);
        }
        
        public static void ShowWebAlert(string title, string url, bool canCancel = true)
        {
            Implementation.ShowWebAlert(title, url, null, canCancel);
        }
        
        public static void ShowWebAlert(string title, string url, IDictionary<DialogButtonType, DialogButtonAttributes> buttons, bool canCancel = true)
        {
            Implementation.ShowWebAlert(title, url, buttons, canCancel);
        }
        
        public static void ShowToast(ToastType type, string message)
        {
            Implementation.ShowToast(type, message);
        }

        public static void Cancel()
        {
            Implementation.Cancel();
        }

        public static void Hide()
        {
            Implementation.Hide();
        }

        public static void Purge()
        {
            Implementation.Purge();
        }

        public static void Redisplay()
        {
            Implementation.Redisplay();
        }
    }

    public abstract class DialogManagerImplementationBase
    {
        protected const string TAG = "DialogManager";

        public abstract DialogInfo CurrentDialogInfo { get; }

        public abstract void Show(string title, string message, IDictionary<DialogButtonType, DialogButtonAttributes> buttons, IList<DialogInputField> inputFields, bool canCancel);
        
        public abstract void ShowProgress(string title);
        
        public abstract void ShowProgress(string title, int progress);
        
        public abstract void ShowWebAlert(string title, string url, IDictionary<DialogButtonType, DialogButtonAttributes> buttons, bool canCancel);
        
        public abstract void ShowToast(ToastType type, string message);
        
        public abstract void Cancel();

        public abstract void Hide();

        public abstract void Purge();

        public abstract void Redisplay();
    }
}
