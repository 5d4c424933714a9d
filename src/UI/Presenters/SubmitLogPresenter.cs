/*
 * Lets the user submit the app log from a view. Activation first asks for a reason in a one-field
 * dialog, and the answer re-enters the same method, which decides whether to prompt again or send.
 * Sending notifies the view, uploads through LogSubmitter, and delivers the result on the main
 * thread only while the presenter is still alive.
 */
using System;
using System.Collections.Generic;

using Hyena;
using Vernacular;

using Selbevio.Util;
using Selbevio.Data;
using Selbevio.Data.Models;
using Selbevio.UI;
using Selbevio.UI.Views;
using Selbevio.Localization;

namespace Selbevio.UI.Presenters
{
    public class SubmitLogPresenter : Presenter<ISubmitLogView>
    {
        public SubmitLogPresenter (ISubmitLogView view) : base (view)
        {
            view.SubmitLogActivated += view_SubmitLogActivated;
        }
        
        public bool AllowEmptyLogReasons { get; set; }
        
        public override void Dispose ()
        {
            view.SubmitLogActivated -= view_SubmitLogActivated;
            
            base.Dispose ();
        }
        
        private void view_SubmitLogActivated (object sender, EventArgs e)
        {
            PromptForLogSubmission ();
        }
        
        private void PromptForLogSubmission (string reason = null, bool forceSend = false)
        {
            // Loops through the dialog: OK calls back with the typed reason and with
            // AllowEmptyLogReasons as forceSend. An empty reason while empty reasons are
            // disallowed therefore shows the prompt again.
            if (String.IsNullOrEmpty (reason) && !forceSend) {
                var fields = new List<DialogInputField> { 
                    new DialogInputField { Name = "reason", Hint = SelbevioCatalog.SubmitLogHint }
                };
                var send_attributes = new DialogButtonAttributes { 
                    Title = SelbevioCatalog.Ok, 
                    Activated = (o, args) => {
                        // The key must match the Name given to the input field above.
                        PromptForLogSubmission(args.FieldData["reason"], AllowEmptyLogReasons);
                    }
                };
                var cancel_attributes = new DialogButtonAttributes { 
                    Title = SelbevioCatalog.Cancel
                };
                var buttons = new Dictionary<DialogButtonType, DialogButtonAttributes> { 
                    {DialogButtonType.Positive, send_attributes}, 
                    {DialogButtonType.Negative, cancel_attributes}
                };
                DialogManager.Show (SelbevioCatalog.SubmitLog, null, buttons, fields);
            } else {
                view.OnSubmitLogStarted ();
                string description = Catalog.Format ("{0} manually submitted log", Session.Email);
                LogSubmitter.SubmitAppLog (description, reason, result => 
                    ThreadAssist.ProxyToMain (delegate {
                        // Skips the view update if the presenter was disposed while the upload
                        // ran.
                        if (!Disposed) {
                            view.OnSubmitLogFinished (result);
                        }
                    }));
            }
        }
    }       
}
