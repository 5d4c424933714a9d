using System;
using System.Diagnostics;
using System.IO;
using System.Threading;

using Hyena;
using Xunit;

using Selbevio.App;
using Selbevio.Host;
using Selbevio.Net.Secret;
using Selbevio.Server;
using Selbevio.UI;
using Selbevio.UI.Views;

[assembly: CollectionBehavior (DisableTestParallelization = true)]

namespace Selbevio.Tests
{
    // The running program as a user has it: the server replacement in-process on a free port, and the app
    // (AppStart: session, doors, terminal host) over a fresh data folder, its main thread running ThreadAssist's
    // queue. A process has one session, so every job test shares this one app.
    public sealed class AppFixture : IDisposable
    {
        readonly Thread main;
        readonly string root = Path.Combine (Path.GetTempPath (), "selbevio-app-" + Guid.NewGuid ().ToString ("N"));

        public AppFixture ()
        {
            Directory.CreateDirectory (root);
            // DesktopFileStorageProvider keeps the user's files under the application data folder
            Environment.SetEnvironmentVariable ("XDG_CONFIG_HOME", root);

            Server = new MusicServer (null, 0);
            Server.Log = null;
            Server.Start ();

            Output = new SharedWriter ();
            // The event is set in the finally block, so the constructor never waits forever when
            // AppStart throws. The failure is then rethrown on the test's thread.
            var started = new ManualResetEventSlim ();
            Exception failure = null;
            main = new Thread (() => {
                try {
                    ThreadAssist.InitializeMainThread ();
                    Host = AppStart.Start (Path.Combine (root, "data"), "localhost:" + Server.Port, Output);
                } catch (Exception e) {
                    failure = e;
                } finally {
                    started.Set ();
                }
                // The main loop runs only after a clean start. Otherwise the thread ends.
                if (failure == null) {
                    ThreadAssist.RunMainLoop ();
                }
            }) { IsBackground = true, Name = "main" };
            main.Start ();
            started.Wait ();
            if (failure != null) {
                throw failure;
            }

            // The user's file storages bind to the first user signed in on the device: make that ada in every run, as an
            // Unlimited subscriber (the server starts every user unpaid), so that she may play and sync
            Server.SetSubscription ("ada@example.com", 1);
            SignIn ();
        }

        public MusicServer Server { get; private set; }
        public ConsoleHost Host { get; private set; }
        public SharedWriter Output { get; private set; }

        // Runs on the app's main thread and waits for it (other tests may have claimed ThreadAssist's main thread).
        public T OnMain<T> (Func<T> func)
        {
            var done = new ManualResetEventSlim ();
            T result = default (T);
            Exception failure = null;
            ThreadAssist.ProxyToMainAlways (() => {
                // ThreadAssist is pointed back at this thread, because a test such as
                // BrowseRuleTests may have made its own thread the main one.
                ThreadAssist.InitializeMainThread ();
                try {
                    result = func ();
                } catch (Exception e) {
                    failure = e;
                } finally {
                    done.Set ();
                }
            });
            // An app that never answers fails the test after 20 seconds instead of hanging the
            // run.
            Assert.True (done.Wait (TimeSpan.FromSeconds (20)), "the main thread did not answer");
            if (failure != null) {
                // An exception thrown on the main thread is rethrown to the caller, so the assert
                // or error shows in the test.
                throw failure;
            }
            return result;
        }

        // Types one command, as the user would, and returns what the app printed from then until it settles.
        public string Type (string command)
        {
            int mark = Output.Length;
            OnMain (() => Host.Execute (command));
            // The text printed before the command is left out by starting from the mark.
            return Output.Since (mark);
        }

        // Waits until the app has printed text matching the condition (from the given mark on).
        public string WaitFor (Func<string, bool> condition, int mark = 0, int seconds = 20)
        {
            // The output is polled every 50 ms. On timeout, everything printed since the mark goes
            // into the message.
            var deadline = DateTime.UtcNow.AddSeconds (seconds);
            while (DateTime.UtcNow < deadline) {
                var text = Output.Since (mark);
                if (condition (text)) {
                    return text;
                }
                Thread.Sleep (50);
            }
            throw new TimeoutException ("the app did not print what was expected; it printed:\n" + Output.Since (mark));
        }

        public string WaitFor (string text, int mark = 0, int seconds = 20)
        {
            return WaitFor (printed => printed.Contains (text), mark, seconds);
        }

        public string Root { get { return root; } }
        public string DataPath { get { return Path.Combine (root, "data"); } }

        // Opens a screen as NavigationManager would and returns the output's mark before it.
        public int Open (Type viewType)
        {
            int mark = Output.Length;
            OnMain (() => { NavigationManager.Navigate (viewType); return true; });
            // The "== " line with the view's name is printed when the screen has opened.
            WaitFor ("== " + viewType.Name, mark);
            return mark;
        }

        // Signs in as a user of the server's catalogue through the sign-in screen, unless already signed in.
        public void SignIn (string email = "ada@example.com", string password = "ada-secret-1")
        {
            // When a different user is signed in, the sign-in screen is opened without signing out
            // first.
            if (OnMain (() => Session.CurrentSessionStatus == SessionStatus.Ready && Session.Email == email)) {
                return;
            }
            int mark = Open (typeof (ISignInView));
            Type ("set Email " + email);
            Type ("set Password " + password);
            Type ("do SignInActivated");
            // Sign-in is done when the home screen opens.
            WaitFor ("== ISpringboardView", mark);
        }

        public void Dispose ()
        {
            // The player is stopped and the main loop quit before the server goes, so the app
            // makes no calls to a server that is gone.
            AppPlayer.Stop ();
            ThreadAssist.QuitMainLoop ();
            Server.Dispose ();
        }

        public sealed class SharedWriter : StringWriter
        {
            public int Length {
                // This takes the same lock as the Write overrides, so a length is never read in
                // the middle of a write. Marks passed to Since must come from here; a mark past
                // the end makes ToString throw.
                get { lock (this) { return GetStringBuilder ().Length; } }
            }

            public string Since (int mark)
            {
                lock (this) {
                    return GetStringBuilder ().ToString (mark, GetStringBuilder ().Length - mark);
                }
            }

            public override void Write (char value) { lock (this) { base.Write (value); } }
            public override void Write (string value) { lock (this) { base.Write (value); } }
            public override void WriteLine (string value) { lock (this) { base.WriteLine (value); } }
        }

        // Starts the program again as its own process over ROOT/data (XDG_CONFIG_HOME = ROOT), as the user would run it
        // again, types the commands, waits up to exitSeconds for it to quit and returns what it printed.
        public string RunProgram (string root, string timeZone, int exitSeconds, params string [] commands)
        {
            var start = new ProcessStartInfo ("dotnet") {
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false
            };
            start.ArgumentList.Add (typeof (AppStart).Assembly.Location);
            start.ArgumentList.Add ("--data");
            start.ArgumentList.Add (Path.Combine (root, "data"));
            start.ArgumentList.Add ("--server");
            start.ArgumentList.Add ("localhost:" + Server.Port);
            start.Environment ["XDG_CONFIG_HOME"] = root;
            if (timeZone != null) {
                start.Environment ["TZ"] = timeZone;
            }
            using (var process = Process.Start (start)) {
                // Redirected stderr is read and discarded, so that a full pipe cannot block the
                // child process.
                process.ErrorDataReceived += (o, e) => { };
                process.BeginErrorReadLine ();
                foreach (var command in commands) {
                    process.StandardInput.WriteLine (command);
                }
                // "quit" comes last so the program exits. Only then does ReadToEnd return.
                process.StandardInput.WriteLine ("quit");
                // Standard output is read to its end before waiting for the exit, so that a full
                // output pipe cannot stop the child before it quits.
                var output = process.StandardOutput.ReadToEnd ();
                Assert.True (process.WaitForExit (exitSeconds * 1000));
                return output;
            }
        }

        // Signs out fully (user key, e-mail, password and the user's files forgotten), as before another user signs
        // in or up on the device: the intro and sign-in screens then stay.
        public void SignOut ()
        {
            OnMain (() => { Session.Deauthenticate (DeauthenticationReason.None, true); return true; });
        }

        // The player's message bus queue is in isolated storage, which .NET keys on the program (testhost, the same
        // for every test run on the machine): each test process keeps its own, so that runs at the same time do not
        // read each other's player messages.
        [System.Runtime.CompilerServices.ModuleInitializer]
        internal static void KeepIsolatedStorageToThisProcess ()
        {
            // A module initializer runs before any test code in this assembly, so the variable is
            // set before the player first touches isolated storage.
            Environment.SetEnvironmentVariable ("XDG_DATA_HOME",
                Path.Combine (Path.GetTempPath (), "selbevio-tests-" + Environment.ProcessId));
        }
    }

    /// <summary>
    /// Test classes that name this collection share one AppFixture. With parallelization disabled,
    /// they run one after another.
    /// </summary>
    [CollectionDefinition ("App")]
    public class AppCollection : ICollectionFixture<AppFixture>
    {
    }
}
