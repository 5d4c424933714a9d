/*
 * Handles the sign-up step that sends an invitation to an email address. Each edit to the email
 * field is checked locally and the verdict is shown. On request, the presenter checks connectivity
 * and a non-empty email, then on a worker thread gets a temporary application authentication and
 * asks the web service to invite the address. A successful invite stores the email in Session and
 * navigates to the email-sent view. A failure shows the server's user-friendly message, or a
 * default text when there is none. A SessionStatusChanged event reaching Ready is forwarded to the
 * view.
 */
using System;
using System.Threading;
using Hyena;
using Selbevio.Data;
using Selbevio.Net;
using Selbevio.Sleepers;
using Selbevio.UI.Views;
using Selbevio.Net.Secret;
using Selbevio.Util;
using Selbevio.Localization;

namespace Selbevio.UI.Presenters
{
    public class SignUpPresenter : Presenter<ISignUpView>
    {
        public SignUpPresenter (ISignUpView view) : base (view)
        {
            view.SignUpVerificationActivated += OnViewSignUpVerificationActivated;
            view.EmailTextFieldChanged += OnEmailTextFieldChanged;
            Session.SessionStatusChanged += OnSessionStatusChanged;

            view.Email = Session.Email;
        }

        public override void Dispose ()
        {
            view.SignUpVerificationActivated -= OnViewSignUpVerificationActivated;
            view.EmailTextFieldChanged -= OnEmailTextFieldChanged;
            Session.SessionStatusChanged -= OnSessionStatusChanged;

            base.Dispose ();
        }

        /// <summary>
        /// Only the Ready status is acted on; every other status change is ignored.
        /// </summary>
        void OnSessionStatusChanged (object sender, EventArgs e)
        {
            if (Session.CurrentSessionStatus == SessionStatus.Ready) {
                view.OnSessionReady();
            }
        }

        /// <summary>
        /// The email is read once at the start, so the same value is checked, sent to the service
        /// and stored in Session.
        /// </summary>
        void OnViewSignUpVerificationActivated(object sender, EventArgs e)
        {
            var email = view.Email;

            if (!Session.IsSelbevioServiceAccessible ) {
                DialogManager.Show (SelbevioCatalog.NoNetworkConnection, SelbevioCatalog.SignUpInNetworkConnectionMessage);
                return;
            }

            if (!String.IsNullOrEmpty(email)) {
                view.OnVerificationStarted ();
                // The work runs as a chain: thread-pool item, then the temporary-authentication
                // callback, then the invite callback, with Disposed checked at each step. Only the
                // final UI action is marshalled to the main thread.
                ThreadPool.QueueUserWorkItem (_ => {
                    if (Disposed) {
                        return;
                    }

                    Session.IsManuallyOffline = false;
                    Session.WebService.TemporaryApplicationAuthenticate (() => {
                        if (Disposed) {
                            return;
                        }

                        Session.WebService.Invite (response => {
                            if (Disposed) {
                                return;
                            }

                            Action action;

                            if (response.Result) {
                                // Session.Email is set before the main-thread action is queued, so
                                // the address is stored even if the presenter is disposed before
                                // that action runs.
                                Session.Email = email;
                                action = () => {
                                    view.OnVerificationFinished(true);
                                    NavigationManager.Navigate (typeof (IEmailSentView));
                                };
                            } else {
                                // The generic could-not-verify text is used only when the response
                                // carries no user-friendly error message.
                                action = () => {
                                    // Show dialog
                                    string msg = String.IsNullOrEmpty (response.UserFriendlyErrorMessage)? SelbevioCatalog.SignUpFormCouldNotVerifyEmailMessage : response.UserFriendlyErrorMessage;
                                    view.OnVerificationFinished(false);
                                    DialogManager.Show (SelbevioCatalog.ErrorString, msg);
                                };
                            }

                            ThreadAssist.ProxyToMain (() => {
                                if (!Disposed) {
                                    action.Invoke ();
                                }
                            });

                        }, email);
                    });
                });
            } else {
                // Show dialog
                DialogManager.Show (SelbevioCatalog.ErrorString, SelbevioCatalog.SignUpFormEmptyMessage);
            }
        }

        /// <summary>
        /// Runs on every change to the field and only reports validity to the view. Sending the
        /// invite checks only that the email is non-empty, not this validation result.
        /// </summary>
        void OnEmailTextFieldChanged(object sender, EventArgs e)
        {
            var validity = EmailValidation.IsValid (view.Email);
            view.OnLocalEmailValidationFinished(validity);
        }
    }
}
