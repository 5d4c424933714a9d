/*
 * Walks through sign-up in the shared running app: the region check and invitation mail, the
 * registration form's checks, account creation, and failures reported back to the screen. Commands
 * are typed as text and output is awaited after a saved output position. Invitation codes and the
 * waitlist are read from the test server. Tests that sign out or refuse invitations restore
 * invitations and the signed-in account in a finally block, so later tests in the "App" collection
 * start from the same state.
 */
using System;

using Xunit;

using Selbevio.App;
using Selbevio.Net.Secret;
using Selbevio.UI.Views;

namespace Selbevio.Tests
{
    // Signing up (region check, invitation, registration), typed as a user would into the running app.
    [Collection ("App")]
    public class SignUpJobTests
    {
        readonly AppFixture app;

        public SignUpJobTests (AppFixture app)
        {
            this.app = app;
        }

        [Fact]
        public void SignUpChecksTheRegionThenMailsAnInvitationOrKeepsTheAddress ()
        {
            try {
                // the intro screen of a user who has not signed in on this device
                app.SignOut ();
                int mark = app.Open (typeof (IIntroView));
                app.Type ("do LaunchSignUp");
                app.WaitFor ("== ISignUpView", mark);
                app.Type ("set Email \"\"");
                // An empty address is refused with a dialog before any request is made; the next
                // press closes it.
                Assert.Contains ("You must enter your email address", app.Type ("do SignUpVerificationActivated"));
                app.Type ("press ok");
                // An address without a domain fails local validation as soon as it is typed.
                Assert.Contains ("OnLocalEmailValidationFinished (False)", app.Type ("set Email newcomer"));

                mark = app.Output.Length;
                app.Type ("set Email newcomer@example.com");
                app.Type ("do SignUpVerificationActivated");
                app.WaitFor ("== IEmailSentView", mark);
                // The server keeps the code it mailed, which Invite also reads.
                Assert.NotNull (app.Server.GetInviteCode ("newcomer@example.com"));

                // Once the server refuses invitations, launching sign-up leads to the
                // invalid-region screen instead.
                app.Server.SetInviteAllowed (false);
                // Steps back twice before launching sign-up again.
                app.Type ("back");
                app.Type ("back");
                mark = app.Output.Length;
                app.Type ("do LaunchSignUp");
                app.WaitFor ("== IInvalidRegionView", mark);
                app.Type ("set Email later@example.com");
                app.Type ("do SubmitEmailVerificationActivated");
                app.WaitFor ("== IInvalidRegionEmailSubmittedView", mark);
                Assert.Contains ("later@example.com", app.Server.Waitlist);
            } finally {
                app.Server.SetInviteAllowed (true);
                app.SignIn ();
            }
        }

        [Fact]
        public void SignUpRegistrationChecksCodeFieldsPasswordsAndTerms ()
        {
            // Clearing AcceptedEula makes the form ask for the terms before creating an account.
            app.OnMain (() => Session.AcceptedEula = false);
            // Opened without a code, so the view reports an invalid confirmation code straight
            // away.
            int mark = app.Open (typeof (ISignUpRegistrationView));
            app.WaitFor ("Invalid confirmation code", mark);
            Assert.Contains ("OnInvalidRegistrationCode ()", app.Type ("press OK"));

            // Gender is still unset and the password has only three characters, so the checks fail
            // one at a time as each field is fixed.
            Fill ("123456", "nova", "abc");
            Assert.Contains ("You must fill out all of the form fields.", app.Type ("do SignUpUserProfileActivated"));
            app.Type ("press ok");
            Assert.Contains ("UpdateSaveButtonState (True)", app.Type ("set Gender f"));
            Assert.Contains ("The password you entered is too short.", app.Type ("do SignUpUserProfileActivated"));
            app.Type ("press ok");
            // Password now has six characters but Confirm still holds the old value, so the
            // passwords differ.
            app.Type ("set Password abcdef");
            Assert.Contains ("The passwords you entered did not match.", app.Type ("do SignUpUserProfileActivated"));
            app.Type ("press ok");
            app.Type ("set Confirm abcdef");
            Assert.Contains ("web page: Terms of Service", app.Type ("do SignUpUserProfileActivated"));
            // Cancelling the terms page refuses the account and leaves AcceptedEula false.
            Assert.Contains ("You must accept the terms of service", app.Type ("press Cancel"));
            app.Type ("press ok");
            Assert.False (app.OnMain (() => Session.AcceptedEula));
            app.Type ("back");
        }

        [Fact]
        public void SignUpRegistrationCreatesTheAccountAndSignsIn ()
        {
            try {
                app.SignOut ();
                // A real invitation code from the server, handed to the registration view as it
                // opens.
                var code = Invite ("newuser@example.com");
                app.OnMain (() => Session.AcceptedEula = false);
                int mark = app.Output.Length;
                app.Type ("open ISignUpRegistrationView code=" + code);
                // Null skips the code field, since the view was opened with the code.
                Fill (null, "nova", "new-secret-4");
                app.Type ("set Gender m");
                app.Type ("do SignUpUserProfileActivated");
                app.Type ("press Accept");
                app.WaitFor ("ISignUpRegistrationView.OnAuthenticationFinished (True)", mark);
                app.WaitFor ("== ISpringboardView", mark);
                Assert.Equal (SessionStatus.Ready, app.OnMain (() => Session.CurrentSessionStatus));
                // The account name is the first and last name fields joined by a space.
                Assert.Equal ("Nova Newman", app.OnMain (() => Session.CurrentUser.Name));
            } finally {
                app.SignOut ();
                app.SignIn ();
            }
        }

        [Fact]
        public void FailedSignUpReachesTheScreen ()
        {
            try {
                app.SignOut ();
                var code = Invite ("unlucky@example.com");
                // The terms are already accepted, so no terms page appears here.
                app.OnMain (() => Session.AcceptedEula = true);
                int mark = app.Output.Length;
                // A wrong code makes the server refuse the account, and the screen shows the
                // error.
                app.Type ("open ISignUpRegistrationView code=000000");
                Fill (null, "unlucky", "unlucky-5");
                app.Type ("set Gender f");
                app.Type ("do SignUpUserProfileActivated");
                app.WaitFor ("The confirmation code is not valid.", mark);
                Assert.Contains ("OnAuthenticationFinished (False)", app.Output.Since (mark));
                app.Type ("press ok");

                // the account is made, then signing in with it fails (the password was changed meanwhile)
                app.Type ("set ConfirmationCode " + code);
                mark = app.Output.Length;
                // Both commands run in one main-thread call, the second only if the first returned
                // true, so nothing runs between submitting the form and changing the password
                // field.
                app.OnMain (() => app.Host.Execute ("do SignUpUserProfileActivated") && app.Host.Execute ("set Password other-6"));
                app.WaitFor ("Login failed", mark);
                Assert.Contains ("OnAuthenticationFinished (False)", app.Output.Since (mark));
                app.Type ("press ok");
            } finally {
                app.SignOut ();
                app.SignIn ();
            }
        }

        // The confirmation code the server mails for an invitation asked on the sign-up screen.
        string Invite (string email)
        {
            int mark = app.Open (typeof (ISignUpView));
            app.Type ("set Email " + email);
            app.Type ("do SignUpVerificationActivated");
            app.WaitFor ("== IEmailSentView", mark);
            return app.Server.GetInviteCode (email);
        }

        void Fill (string code, string userName, string password)
        {
            // Null leaves the confirmation code as the view already has it.
            if (code != null) {
                app.Type ("set ConfirmationCode " + code);
            }
            // The password goes into both Password and Confirm so the two match.
            foreach (var field in new [] { "FirstName Nova", "LastName Newman", "Location Oslo", "Birthdate 1990-05-04",
                "UserName " + userName, "Password " + password, "Confirm " + password }) {
                app.Type ("set " + field);
            }
        }
    }
}
