/*
 * Lets a user in an unsupported region leave an email address to be told when the service becomes
 * available. Each edit of the email field is checked locally, and the result goes back to the
 * view. Submission checks that the service is reachable and the address is non-empty. Then, on a
 * worker thread, it clears manual offline mode, authenticates the app temporarily and sends the
 * address. The answer is handled on the main thread, which either moves on to the confirmation
 * screen or shows an error dialog.
 */
using System;
using System.Threading;

using Selbevio.UI;
using Selbevio.UI.Views;
using Selbevio.Util;
using Selbevio.Localization;

namespace Selbevio.UI.Presenters
{
    public class InvalidRegionPresenter : Presenter<IInvalidRegionView>
    {
        public InvalidRegionPresenter (IInvalidRegionView view) : base (view)
        {
            view.SubmitEmailVerificationActivated += OnSubmitEmailVerificationActivated;
            view.EmailTextFieldChanged += OnEmailTextFieldChanged;
        }

        public override void Dispose()
        {
            view.SubmitEmailVerificationActivated -= OnSubmitEmailVerificationActivated;
            view.EmailTextFieldChanged -= OnEmailTextFieldChanged;

            base.Dispose();
        }

        void OnSubmitEmailVerificationActivated(object sender, EventArgs e)
        {
            // Read once here, so the address that is checked is the same one sent later, even if
            // the field changes during the request.
            string email = view.Email;

            if (!Session.IsSelbevioServiceAccessible) {
                DialogManager.Show(SelbevioCatalog.NoNetworkConnection, SelbevioCatalog.SignUpInNetworkConnectionMessage, true);
            } else if (!String.IsNullOrEmpty(email)) {
                // Both outcomes of the response end in OnVerificationFinished, unless the
                // presenter is disposed first.
                view.OnVerificationStarted();

                ThreadPool.QueueUserWorkItem((_) => {
                    if (Disposed)
                        return;

                    // This ensures that we aren't stuck in offline mode if somehow the switch is wrong here
                    Session.IsManuallyOffline = false;

                    Session.WebService.TemporaryApplicationAuthenticate(() =>
                        {
                            if (Disposed)
                                return;

                            Session.WebService.LetMeKnowWhenSelbevioIsAvailable((response) =>
                                {
                                    if (Disposed)
                                        return;

                                    Action action = () =>
                                        {
                                            if (response.Result) {
                                                view.OnVerificationFinished(true);
                                                NavigationManager.Navigate(typeof(IInvalidRegionEmailSubmittedView));
                                            } else {
                                                // The server's own user-facing message is used when
                                                // present; when it is null or empty, a generic
                                                // catalog message asking to re-enter the address is
                                                // shown.
                                                var error = !String.IsNullOrEmpty(response.UserFriendlyErrorMessage)
                                                    ? response.UserFriendlyErrorMessage
                                                    :
                                                    Vernacular.Catalog.GetString("An error occurred while submitting. Please re-enter your email address.");

                                                view.OnVerificationFinished(false);
                                                DialogManager.Show(SelbevioCatalog.ErrorString, error, true);
                                            }
                                        };

                                    // View updates are posted to the main thread, and Disposed is
                                    // checked again there because the presenter can be disposed
                                    // between the callback and the posted call.
                                    Hyena.ThreadAssist.ProxyToMain(() =>
                                        {
                                            if (!Disposed)
                                                action();
                                        });
                                }, email);

                        });
                });
            } else {
                DialogManager.Show(SelbevioCatalog.ErrorString, SelbevioCatalog.SignUpFormEmptyMessage, true);
            }
        }

        void OnEmailTextFieldChanged(object sender, EventArgs e)
        {
            bool isValid = EmailValidation.IsValid (view.Email);
            view.OnLocalEmailValidationFinished(isValid);
        }
    }
}
