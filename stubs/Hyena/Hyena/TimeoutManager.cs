// Replacement for part of the Hyena library (Banshee's utility library), written from the callers in src/.
// TimeoutManager.Wait: calls back on a thread-pool thread once the handle is signalled (timedOut false) or the
// timeout has passed (timedOut true). The callback's state argument is null.
using System;
using System.Threading;

namespace Hyena
{
    public static class TimeoutManager
    {
        public static void Wait (WaitHandle handle, Action<object, bool> callback, TimeSpan timeout)
        {
            if (handle == null) {
                throw new ArgumentNullException ("handle");
            }
            if (callback == null) {
                throw new ArgumentNullException ("callback");
            }
            ThreadPool.RegisterWaitForSingleObject (handle, (state, timedOut) => {
                try {
                    callback (state, timedOut);
                } catch (Exception e) {
                    Log.Error ("TimeoutManager", e, "Exception in wait callback");
                }
            }, null, timeout, true);
        }
    }
}
