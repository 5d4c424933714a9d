// Replacement of the Selbevio music service's servers, written from the client's calls (src/): not the
// service's code. This file: the console program. It serves http://localhost:8000/ (and pubsub on 8001)
// until it is stopped (Ctrl+C or a signal).
//   dotnet run --project stubs/Server [-- --port 8000] [--catalogue path/to/catalogue.json] [--quiet]
using System;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;

namespace Selbevio.Server
{
    public static class Program
    {
        static int Usage (string error)
        {
            if (error != null) {
                Console.Error.WriteLine (error);
            }
            Console.Error.WriteLine ("usage: Selbevio.Server [--port PORT] [--catalogue FILE] [--quiet]");
            return error == null ? 0 : 2;
        }

        public static int Main (string [] args)
        {
            int port = MusicServer.DefaultPort;
            string catalogue = null;
            bool quiet = false;

            for (int i = 0; i < args.Length; i++) {
                var arg = args[i];
                string value = null;
                int eq = arg.IndexOf ('=');
                if (arg.StartsWith ("--") && eq > 0) {
                    value = arg.Substring (eq + 1);
                    arg = arg.Substring (0, eq);
                }
                switch (arg) {
                case "--port": case "-p":
                    value = value ?? (i + 1 < args.Length ? args[++i] : null);
                    if (!Int32.TryParse (value, NumberStyles.None, CultureInfo.InvariantCulture, out port) || port < 1 || port > 65534) {
                        return Usage ("--port needs a number from 1 to 65534");
                    }
                    break;
                case "--catalogue": case "--catalog":
                    catalogue = value ?? (i + 1 < args.Length ? args[++i] : null);
                    if (catalogue == null) {
                        return Usage ("--catalogue needs a file");
                    }
                    break;
                case "--quiet": case "-q":
                    quiet = true;
                    break;
                case "--help": case "-h":
                    return Usage (null);
                default:
                    return Usage ("unknown option " + args[i]);
                }
            }

            MusicServer server;
            try {
                server = new MusicServer (catalogue, port);
                server.Log = quiet ? null : Console.Out;
                server.Start ();
            } catch (Exception e) {
                Console.Error.WriteLine ("Cannot start: " + e.Message);
                return 1;
            }

            Console.WriteLine ("Selbevio server replacement on {0} (pubsub 127.0.0.1:{1})", server.BaseUri, server.PubSubPort);
            lock (server.Api.Lock) {
                Console.WriteLine ("App client id / secret: {0} / {1}", server.Data.App.ClientId, server.Data.App.ClientSecret);
                foreach (var user in server.Data.UserOrder.Select (k => server.Data.Users[k])) {
                    Console.WriteLine ("User {0} {1} / {2} ({3})", user.Key, user.Email, user.Password,
                        new [] { "no subscription", "Unlimited", "Family plan", "Web" }[user.ActualSubscriptionType] +
                        (user.CanGetMobileTrial ? ", may start a trial" : ""));
                }
            }
            Console.WriteLine ("Sign-up confirmation codes are printed here as \"mail to\" lines. Ctrl+C stops.");

            var stop = new ManualResetEventSlim ();
            Console.CancelKeyPress += (sender, e) => {
                e.Cancel = true;
                stop.Set ();
            };
            using (PosixSignalRegistration.Create (PosixSignal.SIGTERM, context => {
                context.Cancel = true;
                stop.Set ();
            })) {
                stop.Wait ();
            }
            server.Stop ();
            return 0;
        }
    }
}
