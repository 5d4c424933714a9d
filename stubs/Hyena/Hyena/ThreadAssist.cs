// Replacement for part of the Hyena library (Banshee's utility library), written from the callers in src/.
// ThreadAssist: one "main" (UI) thread with a work queue that the main thread itself runs.
//
// The program's main thread calls InitializeMainThread () and then RunMainLoop (), which runs queued work until
// QuitMainLoop () is called; RunMainLoopUntil (condition, timeout) runs it until a condition holds.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Threading;

namespace Hyena
{
    public static class ThreadAssist
    {
        private const string TAG = "ThreadAssist";

        private static readonly object sync = new object ();
        private static readonly Queue<Action> main_queue = new Queue<Action> ();
        private static readonly HashSet<string> warned_sites = new HashSet<string> ();
        private static Thread main_thread;
        private static bool quit_requested;

        // Makes the calling thread the main thread (calling it again from another thread moves the role there).
        public static void InitializeMainThread ()
        {
            lock (sync) {
                main_thread = Thread.CurrentThread;
            }
        }

        public static bool InMainThread {
            get {
                var thread = main_thread;
                return thread != null && thread == Thread.CurrentThread;
            }
        }

        // Both asserts only log a warning, once per calling method.
        [MethodImpl (MethodImplOptions.NoInlining)]
        public static void AssertInMainThread ()
        {
            if (!InMainThread) {
                WarnOnce ("should be called on the main thread");
            }
        }

        [MethodImpl (MethodImplOptions.NoInlining)]
        public static void AssertNotInMainThread ()
        {
            if (InMainThread) {
                WarnOnce ("should not be called on the main thread");
            }
        }

        // Runs the handler now when already on the main thread, otherwise queues it for the main thread.
        public static void ProxyToMain (Action handler)
        {
            if (handler == null) {
                return;
            }
            if (InMainThread) {
                handler ();
            } else {
                Enqueue (handler);
            }
        }

        // Always queues the handler, even from the main thread (it runs after the current work item).
        public static void ProxyToMainAlways (Action handler)
        {
            if (handler != null) {
                Enqueue (handler);
            }
        }

        // For event fields: when the delegate is not null, proxies invoker (handler) to the main thread.
        public static void ProxyToMainIfNotNull<T> (T handler, Action<T> invoker) where T : class
        {
            if (handler != null) {
                ProxyToMain (() => invoker (handler));
            }
        }

        // Runs the handler on a thread-pool thread; an exception it throws is logged.
        public static void SpawnThreadPool (Action handler)
        {
            ThreadPool.QueueUserWorkItem (state => {
                try {
                    handler ();
                } catch (Exception e) {
                    Log.Error (TAG, e, "Unhandled exception in thread-pool work");
                }
            });
        }

        // Runs queued work on the main thread until QuitMainLoop () is called. An exception thrown by a work item is
        // logged and the loop goes on. A QuitMainLoop () made while no loop runs stops the next one at once.
        public static void RunMainLoop ()
        {
            EnsureMainThread ();
            try {
                while (true) {
                    Action work;
                    lock (sync) {
                        while (!quit_requested && main_queue.Count == 0) {
                            Monitor.Wait (sync);
                        }
                        if (quit_requested) {
                            return;
                        }
                        work = main_queue.Dequeue ();
                    }
                    try {
                        work ();
                    } catch (Exception e) {
                        Log.Error (TAG, e, "Unhandled exception in main-thread work");
                    }
                }
            } finally {
                lock (sync) {
                    quit_requested = false;
                }
            }
        }

        // Makes RunMainLoop () return after its current work item; callable from any thread.
        public static void QuitMainLoop ()
        {
            lock (sync) {
                quit_requested = true;
                Monitor.PulseAll (sync);
            }
        }

        // Runs queued work on the main thread (waiting for more) until condition () is true or the timeout
        // has passed. Returns the last value of condition (). Exceptions of work items propagate to the caller.
        public static bool RunMainLoopUntil (Func<bool> condition, TimeSpan timeout)
        {
            EnsureMainThread ();
            var watch = Stopwatch.StartNew ();
            while (!condition ()) {
                var left = timeout - watch.Elapsed;
                if (left <= TimeSpan.Zero) {
                    return condition ();
                }
                TryRunOne (left < TimeSpan.FromMilliseconds (50) ? left : TimeSpan.FromMilliseconds (50));
            }
            return true;
        }

        private static bool TryRunOne (TimeSpan wait)
        {
            Action work;
            lock (sync) {
                if (main_queue.Count == 0 && wait > TimeSpan.Zero) {
                    Monitor.Wait (sync, wait);
                }
                if (main_queue.Count == 0) {
                    return false;
                }
                work = main_queue.Dequeue ();
            }
            work ();
            return true;
        }

        private static void Enqueue (Action handler)
        {
            lock (sync) {
                main_queue.Enqueue (handler);
                Monitor.PulseAll (sync);
            }
        }

        private static void EnsureMainThread ()
        {
            lock (sync) {
                if (main_thread == null) {
                    main_thread = Thread.CurrentThread;
                } else if (main_thread != Thread.CurrentThread) {
                    throw new InvalidOperationException ("The main-thread queue must be run on the main thread");
                }
            }
        }

        [MethodImpl (MethodImplOptions.NoInlining)]
        private static void WarnOnce (string problem)
        {
            var method = new StackFrame (2, false).GetMethod ();
            var site = method == null ? "(unknown)" : method.DeclaringType + "." + method.Name;
            lock (warned_sites) {
                if (!warned_sites.Add (site + problem)) {
                    return;
                }
            }
            Log.Warning (TAG, "{0} {1} (thread {2}; further warnings for it are not shown)",
                site, problem, Thread.CurrentThread.ManagedThreadId);
        }
    }
}
