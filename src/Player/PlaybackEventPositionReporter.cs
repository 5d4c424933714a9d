/*
 * Drives one shared half-second timer for two consumers, the inherited event ticks and the public
 * PositionTick event. Each start call sets its flag and creates the timer if none exists; each
 * stop call clears its flag and cancels the timer only once both flags are off. Each tick raises
 * whichever notifications are enabled, and Dispose cancels the timer regardless of the flags.
 */
using System;

using Selbevio.Player.Ipc;

using Hyena;
using Timer = System.Timers.Timer;

namespace Selbevio.Player
{

    public class PlaybackEventPositionReporter : PlaybackEventReporter, IDisposable
    {

        private const string TAG = "PlaybackEventPositionReporter";

        readonly TimeSpan TIMER_INTERVAL = TimeSpan.FromSeconds (0.5);
        private bool event_tick_enabled;
        private bool position_tick_enabled;

        /// <summary>
        /// Guards creation and cancellation of the timer so concurrent start and stop calls cannot
        /// create two timers or cancel one another's.
        /// </summary>
        private object monitor = new object ();

        private volatile bool disposed;

        private Future timer;

        public PlaybackEventPositionReporter ()
        {

        }

        public event EventHandler PositionTick;







        public void Dispose ()
        {
            Dispose (true);
        }

        protected virtual void Dispose(bool disposing)
        {
            // Calls after the first do nothing, and so does a call with disposing set to false.
            if (disposed || !disposing) return;

            disposed = true;

            // Finalize timer
            StopTimer (force: true);
        }

        /*
         * Timer state
         */

        protected override void StartEventTimer ()
        {
            event_tick_enabled = true;
            StartTimer ();
        }

        protected override void StopEventTimer ()
        {
            event_tick_enabled = false;
            StopTimer ();
        }

        public void StartPositionTimer ()
        {
            position_tick_enabled = true;
            StartTimer ();
        }

        public void StopPositionTimer ()
        {
            position_tick_enabled = false;
            StopTimer ();
        }

        private void StartTimer ()
        {
            lock (monitor) {
                // Starting a second consumer while the timer runs reuses it, since the flags are
                // read at every tick.
                if (timer == null) {
                    timer = Future.Schedule (TIMER_INTERVAL, delegate {
                        try {
                            if (event_tick_enabled) {
                                NotifyEventTimerTick ();
                            }
                            if (position_tick_enabled) {
                                NotifyPositionTick ();
                            }
                        } catch (Exception e) {
                            Log.Error(TAG, e, "Exception in timer tick");
                        }
                        // Return the interval as the next interval
                        return TIMER_INTERVAL;
                    });
                }
            }
        }
            
        private void StopTimer (bool force = false)
        {
            lock (monitor) {
                // force lets Dispose cancel while a flag is still set; otherwise, stopping the
                // position timer while event ticks are on keeps the timer running.
                bool stop_timer = force || (!position_tick_enabled && !event_tick_enabled);
                if (stop_timer && timer != null) {
                    timer.Cancel ();
                    timer = null;
                }
            }
        }

        private void NotifyPositionTick ()
        {
            // Copying to a local keeps the null check and the call on the same handler if the last
            // subscriber leaves in between.
            var handler = PositionTick;
            if (handler != null) {
                handler (this, EventArgs.Empty);
            }
        }

    }
}
