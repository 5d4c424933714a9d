/*
 * Base for wrappers that own one native handle: Dispose calls DisposeHandle only while the handle
 * is non-zero and then zeroes it, so a second Dispose does nothing and AssertHandle detects use
 * after disposal.
 */
using System;

namespace Sqlite {
    public abstract class SqliteDisposable : IDisposable
    {
        internal IntPtr handle;

        protected abstract void DisposeHandle ();
        
        protected SqliteDisposable ()
        {
        }
        
        internal void AssertHandle ()
        {
            if (handle == IntPtr.Zero)
                throw new ObjectDisposedException ("SqliteDisposable");
        }
        
        public void Dispose ()
        {
            if (handle != IntPtr.Zero) {
                DisposeHandle ();
                handle = IntPtr.Zero;
            }
        }
        
    }
}
