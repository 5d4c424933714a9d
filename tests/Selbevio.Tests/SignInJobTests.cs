/*
 * Runs the intro and sign-in screens in the shared running app through typed commands. It checks
 * output text, Session values read on the main thread and what the test server recorded. Open and
 * Output.Length give an output position that is then passed to WaitFor, so each wait only looks at
 * output after that point. The last test starts a second program over the same data folder.
 */
using System;

using Xunit;

using Selbevio.Net.Secret;
using Selbevio.UI.Views;

namespace Selbevio.Tests
{
    // The intro screen and signing in, typed as a user would into the running app.
    [Collection ("App")]
    public class SignInJobTests
    {
        readonly AppFixture app;

        public SignInJobTests (AppFixture app)
        {
            this.app = app;
        }

        [Fact]
        public void IntroChoosesTheServerThenOpensSignIn ()
        {
            // Signs out first, so the intro screen behaves as it would for a new user.
            app.SignOut ();
            app.Open (typeof (IIntroView));
            app.Type ("do ChooseServerActivated");
            Assert.Contains ("Using Server: localhost:8000", app.Type ("press Localhost"));
            Assert.Equal ("localhost:8000", app.OnMain (() => Session.LocalDevServerBaseUri));

            app.Type ("do ChooseServerActivated");
            app.Type ("press Custom");
            // Points the app at the fixture's own server on its port, so the sign-in below reaches
            // it.
            var server = "localhost:" + app.Server.Port;
            Assert.Contains ("Using Server: " + server, app.Type ("press OK ip_address=" + server));
            Assert.True (app.OnMain (() => Session.UseDevServer));

            Assert.Contains ("== ISignInView", app.Type ("do SignInActivated"));
        }

        [Fact]
        public void SignInRefusesEmptyFieldsAndWrongPasswordThenSignsIn ()
        {
            app.SignOut ();
            int mark = app.Open (typeof (ISignInView));
            app.Type ("set Email ada@example.com");
            app.Type ("set Password \"\"");
            Assert.Contains ("You must enter your email address and password.", app.Type ("do SignInActivated"));
            app.Type ("press ok");

            app.Type ("set Password wrong-password");
            app.Type ("do SignInActivated");
            app.WaitFor ("ISignInView.OnAuthenticationFinished (False)", mark);
            app.WaitFor ("Login failed", mark);
            Assert.NotEqual (SessionStatus.Ready, app.OnMain (() => Session.CurrentSessionStatus));
            app.Type ("press ok");

            // A new mark makes the waits below match only output of the third attempt, not the
            // failed one.
            mark = app.Output.Length;
            app.Type ("set Password ada-secret-1");
            app.Type ("do SignInActivated");
            app.WaitFor ("ISignInView.OnAuthenticationFinished (True)", mark);
            app.WaitFor ("== ISpringboardView", mark);
            Assert.Equal (SessionStatus.Ready, app.OnMain (() => Session.CurrentSessionStatus));
            // A successful sign-in leaves a registered device for the account on the server.
            Assert.NotEmpty (app.Server.GetRegisteredDevices ("ada@example.com"));
        }

        [Fact]
        public void StaysSignedInAcrossARestart ()
        {
            app.SignIn ();

            // a second start of the program over the same data folder, as the user would run it again
            var output = app.RunProgram (app.Root, null, 30, "wait screen ISpringboardView 20");
            Assert.Contains ("== ISpringboardView", output);
            // No authentication starts in the second run, so the stored session was reused.
            Assert.DoesNotContain ("OnAuthenticationStarted", output);
        }
    }
}
