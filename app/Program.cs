/*
 * Parses the two options, starts the app on the main thread with the console as input and output,
 * runs the main loop until it is quit, then stops the player.
 */
using System;

using Hyena;

namespace Selbevio.App
{
    // selbevio [--data DIR] [--server HOST:PORT]: the app in the terminal; `help` lists the commands.
    public static class Program
    {
        public static int Main (string [] args)
        {
            string data = null, server = null;
            for (int i = 0; i < args.Length; i++) {
                // A flag with no value after it, or any other word, prints the usage and returns
                // 2.
                if (args [i] == "--data" && i + 1 < args.Length) {
                    data = args [++i];
                } else if (args [i] == "--server" && i + 1 < args.Length) {
                    server = args [++i];
                } else {
                    Console.Error.WriteLine ("usage: Selbevio.App [--data DIR] [--server HOST:PORT]");
                    return 2;
                }
            }

            ThreadAssist.InitializeMainThread ();
            var host = AppStart.Start (data, server, Console.Out);
            host.StartReading (Console.In, ThreadAssist.QuitMainLoop);
            ThreadAssist.RunMainLoop ();
            AppPlayer.Stop ();
            return 0;
        }
    }
}
