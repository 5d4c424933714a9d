// Replacement for part of the Hyena library (Banshee's utility library), written from the callers in src/.
// Future: timers. Schedule runs its handler on a timer (thread-pool) thread after the delay, then again after the
// TimeSpan the handler returns, until that is zero or negative or Cancel () is called. ScheduleOnce runs an Action
// once, on the timer thread or through a proxy such as ThreadAssist.ProxyToMain. Exceptions are logged (and stop a
// repeating future).
using System;
using System.Collections.Generic;
using System.Threading;

namespace Hyena
{
    public interface ICancelable
    {
        void Cancel ();
    }

    public delegate TimeSpan FutureHandler<T> (T future);

    public class Future : ICancelable
    {
        private const string TAG = "Future";
        private static readonly TimeSpan max_delay = TimeSpan.FromMilliseconds (UInt32.MaxValue - 1.0);

        // Pending futures, so that their timers are not collected while the callers drop the Future.
        private static readonly HashSet<Future> pending = new HashSet<Future> ();

        private readonly object sync = new object ();
        private Func<TimeSpan> tick;
        private Action<Action> proxy;
        private Timer timer;
        private bool cancelled;

        private Future ()
        {
        }

        // The handler receives this Future and returns the delay until its next run (<= zero: no more runs).
        public static Future Schedule (TimeSpan delay, FutureHandler<Future> handler)
        {
            var future = new Future ();
            future.Start (delay, () => handler (future), null);
            return future;
        }

        // As Schedule, for a handler typed on a base of Future (e.g. FutureHandler<object>); it receives this Future.
        public static Future Schedule<T> (TimeSpan delay, FutureHandler<T> handler) where T : class
        {
            var future = new Future ();
            future.Start (delay, () => handler (future as T), null);
            return future;
        }

        public static ICancelable ScheduleOnce (TimeSpan delay, Action handler)
        {
            return ScheduleOnce (delay, handler, null);
        }

        // proxy (when not null) is given the work to run, e.g. ThreadAssist.ProxyToMain; a Cancel () made before the
        // proxied work runs still stops it.
        public static ICancelable ScheduleOnce (TimeSpan delay, Action handler, Action<Action> proxy)
        {
            var future = new Future ();
            future.Start (delay, () => { handler (); return TimeSpan.Zero; }, proxy);
            return future;
        }

        public void Cancel ()
        {
            lock (sync) {
                cancelled = true;
                Finish ();
            }
        }

        private void Start (TimeSpan delay, Func<TimeSpan> tick, Action<Action> proxy)
        {
            this.tick = tick;
            this.proxy = proxy;
            lock (sync) {
                lock (pending) {
                    pending.Add (this);
                }
                timer = new Timer (state => OnTimer (), null, Timeout.Infinite, Timeout.Infinite);
                timer.Change (Clamp (delay), Timeout.InfiniteTimeSpan);
            }
        }

        private void OnTimer ()
        {
            lock (sync) {
                if (cancelled) {
                    return;
                }
            }

            if (proxy == null) {
                Run ();
                return;
            }

            try {
                proxy (() => {
                    lock (sync) {
                        if (cancelled) {
                            return;
                        }
                    }
                    Run ();
                });
            } catch (Exception e) {
                Log.Error (TAG, e, "Exception proxying a scheduled future");
                Cancel ();
            }
        }

        private void Run ()
        {
            TimeSpan next;
            try {
                next = tick ();
            } catch (Exception e) {
                Log.Error (TAG, e, "Exception in a scheduled future; it will not run again");
                next = TimeSpan.Zero;
            }

            lock (sync) {
                if (cancelled || next <= TimeSpan.Zero) {
                    cancelled = true;
                    Finish ();
                } else {
                    timer.Change (Clamp (next), Timeout.InfiniteTimeSpan);
                }
            }
        }

        // Called under sync.
        private void Finish ()
        {
            if (timer != null) {
                timer.Dispose ();
                timer = null;
            }
            lock (pending) {
                pending.Remove (this);
            }
        }

        private static TimeSpan Clamp (TimeSpan delay)
        {
            if (delay < TimeSpan.Zero) {
                return TimeSpan.Zero;
            }
            return delay > max_delay ? max_delay : delay;
        }
    }
}
