/*
 * Provides named per-user file stores on top of a pluggable storage provider, whose default is
 * IsolatedStorageProvider. Each key's ToString is escaped into a file name under
 * GlobalRootPath/userKey/Name. GetStore keeps one instance per escaped name. An instance becomes
 * usable once a current user exists, either at construction or when the session later turns Ready
 * and authenticated, and store setup and StateChanged notifications are handed to ThreadAssist for
 * the main thread. Reads and writes go through GetStream, which retries opens and wraps each
 * stream so that disposing it wakes waiting openers; write opens also run a throttled free-space
 * check that updates the static low/out-of-space flags and events. The synchronous
 * PutBytes/GetBytes must run off the main thread, while their callback overloads queue the work on
 * the thread pool and report back on the main thread.
 */
#define LOGGING

using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.IO.IsolatedStorage;
using System.Threading;
using Hyena;
using Selbevio.Data;
using Selbevio.Net.Secret;

namespace Selbevio.Local {
    public class FileStore : IEnumerable<string> {
        /// <summary>
        /// Thrown by AssertAvailable whenever no provider is assigned yet or the provider reports
        /// itself unavailable, so most data operations fail with this type until a user store
        /// exists.
        /// </summary>
        public class FileStoreUnavailableException : Exception {
            public FileStoreUnavailableException () { }
            
            public FileStoreUnavailableException (string msg)
                : base (msg) { }
            
            public FileStoreUnavailableException (string msg, Exception inner)
                : base (msg, inner) { }
        }
        
        const string TAG = "FileStore";
        
        // This is the size the default ISQ Provider gets by default;  if we wind up supporting
        // other providers for devices that don't round this off, we should use 1 MB boundaries.
        // Also since we do our checking from time to time, not precisely when the file stream is 
        // closed, these values are approximate
        static readonly long REMAINING_BYTE_SIZE_WARNING         = 500L * 1024L * 1024L;
        /// <summary>
        /// Compared with the provider's free bytes, both inclusive: 350 MB is 367001600 bytes and
        /// 500 MB is 524288000 bytes, so 400 MB free (419430400) counts as low but not out of
        /// space.
        /// </summary>
        static readonly long REMAINING_BYTE_SIZE_OUTOFSPACE      = 350L * 1024L * 1024L;
        // after the first write in a given period previously, how long until we check the remaining space again?
        // 10 minutes for now
        static readonly int DISK_SPACE_MIN_INTERVAL = 10;
        /// <summary>
        /// Static, so every FileStore shares it: a check by one store defers the checks of all
        /// others, and each constructor resets it to now so the next write anywhere checks
        /// promptly.
        /// </summary>
        private static DateTime next_remaining_time_check;
        
        #region Events
        /// <summary>
        /// Static events raised on the main thread each time a check lands in the matching band,
        /// not only when the band changes.
        /// </summary>
        public static event Action FileStoreLowSpace;
        public static event Action FileStoreOutOfSpace;
        #endregion
        
        #region Properties
        public string Name { get; private set; }
        /// <summary>
        /// Root for the per-user directories, set by SetStorageProvider or defaulted to the
        /// directory separator when the first user store is built.
        /// </summary>
        protected static string GlobalRootPath { get; set; }
        private string StoreRootPath { get; set; }
        
        /// <summary>
        /// Stays false until SetInternalStore has assigned the provider on the main thread, and
        /// again whenever the provider itself reports unavailable.
        /// </summary>
        public bool Available {
            get { return store != null && store.Available; }
        }
        
        /// <summary>
        /// Static like the events, so these flags describe the shared provider, not one store.
        /// </summary>
        public static bool IsLowOnSpace { get; protected set; }
        
        public static bool IsOutOfSpace { get; protected set; }
        
        /// <summary>
        /// Throws FileStoreUnavailableException rather than returning a value when the store is
        /// unavailable, which also makes CheckStorageSpace throw in that state.
        /// </summary>
        public long FreeSpace {
            get {
                AssertAvailable ();
                return store.AvailableFreeSpace;
            }
        }
        #endregion
        
        /// <summary>
        /// Null until SetInternalStore runs; Clear and enumeration test it directly instead of
        /// using Available.
        /// </summary>
        private IStorageProvider store;
        /// <summary>
        /// Held only around the provider's open call, so opens are serialized but use of the
        /// returned streams is not.
        /// </summary>
        private object store_lock = new object ();
        /// <summary>
        /// Auto-reset: each Set releases one thread waiting in the GetStream retry loop, or stays
        /// signalled until the next wait if no thread is waiting.
        /// </summary>
        private AutoResetEvent file_lock_monitor = new AutoResetEvent (false);
        /// <summary>
        /// Maps the raw key string to its full escaped path; it grows by one entry for each
        /// distinct key passed with escaping on.
        /// </summary>
        private Dictionary<string, string> escaped_path_cache = new Dictionary<string, string> ();
        
        /// <summary>
        /// Registry of instances keyed by escaped name; every access locks the dictionary itself.
        /// </summary>
        static Dictionary<string, FileStore> stores = new Dictionary<string, FileStore> ();
        static IStorageProvider storage_provider = new IsolatedStorageProvider ();
        
        /// <summary>
        /// Setup is passed to ThreadAssist for the main thread, and its errors are only logged,
        /// leaving the store unavailable until a later session status change retries it through
        /// OnSessionStatusChanged.
        /// </summary>
        private FileStore (string name) {
            next_remaining_time_check = DateTime.Now;
            ThreadAssist.ProxyToMainAlways (() => {
                try {
                    Name = PathEscape.EscapeFilename (name);
                    if (Session.CurrentUser != null) {
                        CreateIsoStoreInternal ();
                    }
                } catch (Exception e) {
                    Log.Error (TAG, e, "Unable to get user store");
                }
            });
            Session.SessionStatusChanged += OnSessionStatusChanged;
        }

        /// <summary>
        /// Throws when there is no user or the user's key equals ObjectKey.Empty; both callers
        /// catch and log this. Example: root "/", user key K and Name "cache" give "/K/cache"; the
        /// user directory is ensured first, then the store directory, then the provider is
        /// installed.
        /// </summary>
        private void CreateIsoStoreInternal () {
            if (Session.CurrentUser == null) {
                throw new Exception ("Session.CurrentUser is not set, FileStore is not available");
            }

            IStorageProvider isoStore = storage_provider;
            isoStore.PropertyChanged += OnStorageProviderPropertyChanged;

            string user_key = Session.CurrentUser.ObjectKey.ToString ();
            if (user_key == ObjectKey.Empty) {
                Log.Info (TAG, "Could not get the Session.CurrentUser.ObjectKey for FileStore ISO instance");
                throw new Exception ("Session.CurrentUser.ObjectKey is not set");
            }
            
            if (GlobalRootPath == null) {
                GlobalRootPath = Path.DirectorySeparatorChar.ToString ();
            }
            
            StoreRootPath = Path.Combine (Path.Combine (GlobalRootPath, user_key), Name);
            
            if (!isoStore.DirectoryExists (user_key)) {
                Log.Info (TAG, "Creating new FileStore directory for user_key: {0}", user_key);
                isoStore.CreateDirectory (user_key);
            }
            
            if (!isoStore.DirectoryExists (StoreRootPath)) {
                Log.Info (TAG, "Creating new FileStore: {0}", StoreRootPath);               
            }
            isoStore.CreateDirectory (StoreRootPath);
            SetInternalStore (isoStore);
        }
        
        /// <summary>
        /// The assignment and the state notice run on the main thread. The space check that follows
        /// is not forced, so it only runs if the shared interval has elapsed.
        /// </summary>
        void SetInternalStore(IStorageProvider isoStore) {
            ThreadAssist.ProxyToMain (() => {
                store = isoStore;
                OnStateChanged ();
                if (Available) {
                    CheckStorageSpace ();
                }
            });
        }

        /// <summary>
        /// Takes effect for stores whose CreateIsoStoreInternal runs afterwards; stores already
        /// holding a provider keep the one they got.
        /// </summary>
        public static void SetStorageProvider (string globalRootPath, IStorageProvider storageProvider) {
            GlobalRootPath = globalRootPath;
            storage_provider = storageProvider;
        }
        
        /// <summary>
        /// The name is escaped before lookup, so names that escape to the same string share one
        /// instance. The returned store may not be Available yet, because its setup runs
        /// asynchronously through ThreadAssist.
        /// </summary>
        public static FileStore GetStore (string name) {
            FileStore store;
            lock (stores) {
                name = PathEscape.EscapeFilename (name);
                if (!stores.TryGetValue (name, out store)) {
                    stores.Add (name, store = new FileStore (name));
                }
            }
            
            return store;
        }

        /// <summary>
        /// Clears every registered store under the registry lock; stores with no provider return
        /// from Clear immediately.
        /// </summary>
        public static void ClearAll () {
            lock (stores) {
                foreach (string name in stores.Keys) {
                    FileStore store = stores[name];
                    store.Clear ();
                }
            }
        }
        
        #region State Notification
        
        public event EventHandler StateChanged;

        /// <summary>
        /// Handlers always run through ThreadAssist.ProxyToMain, whichever thread raised the
        /// change.
        /// </summary>
        private void OnStateChanged () {
            ThreadAssist.ProxyToMain (() => {
                EventHandler handler = StateChanged;
                if (handler != null) {
                    handler (this, EventArgs.Empty);
                }
            });
        }
        
        /// <summary>
        /// Only the provider's Available property matters here; any other property change is
        /// ignored.
        /// </summary>
        private void OnStorageProviderPropertyChanged (object sender, PropertyChangedEventArgs args) {
            if (args.PropertyName == "Available") {
                OnStateChanged ();
            }
        }

        /// <summary>
        /// Runs on every session status change but acts only while this store is unavailable.
        /// Available is re-checked inside the proxied action because an earlier queued setup may
        /// have finished by then.
        /// </summary>
        private void OnSessionStatusChanged (object sender, EventArgs e) {
            if (!Available && Session.CurrentSessionStatus == SessionStatus.Ready && Session.IsAuthenticated) {
                // When the session completes and the user is authenticated, try to create the store
                // so API methods like .Has and .Keys won't get a false start.
                ThreadAssist.ProxyToMainAlways (() => {
                    if (!Available) {
                        try {
                            if (Session.CurrentUser != null) {
                                CreateIsoStoreInternal ();
                            }
                        } catch (Exception e) {
                            Log.Error (TAG, e, "Unable to get user store");
                        }
                    }
                });
            }
        }
        
        #endregion
        
        #region Key Management
        
        /// <summary>
        /// Guard used at the top of most public operations; GetPath, Clear and enumeration skip it.
        /// </summary>
        protected void AssertAvailable () {
            if (!Available) {
                throw new FileStoreUnavailableException ("FileStore is unavailable");
            }
        }
        
        /// <summary>
        /// With escaping on, the key text is escaped and the full path cached per key. The wildcard
        /// callers pass escape false so "*" reaches the provider unchanged. A null key fails in
        /// ToString, so GetStream rejects null before calling this.
        /// </summary>
        private string MakePath (object key, bool escape = true) {
            string skey = key.ToString ();
            if (escape) {
                string escaped_path;
                lock (escaped_path_cache) {
                    if (!escaped_path_cache.TryGetValue (skey, out escaped_path)) {
                        escaped_path_cache.Add (skey, escaped_path = Path.Combine (StoreRootPath, PathEscape.EscapeFilename (skey)));
                    }
                }
                return escaped_path;
            } else {
                return Path.Combine (StoreRootPath, skey);
            }
        }
        
        #endregion
        
        #region Data Operations
        
        public bool Has (object key) {
            AssertAvailable ();
            return store.FileExists (MakePath (key));
        }

        /// <summary>
        /// Only composes the path: it checks neither availability nor existence.
        /// </summary>
        public string GetPath (object key) {
            return MakePath (key);
        }
        
        
        /// <summary>
        /// FileMode.Create truncates an existing file or creates a new one, so this stream always
        /// starts empty.
        /// </summary>
        public void GetReadWriteStream (object key, Action<object, Stream> streamReadyCallback) {
            GetStream (key, FileMode.Create, FileAccess.ReadWrite, false, streamReadyCallback);
        }
        
        /// <summary>
        /// Append creates the file if it is missing and writes only at its end.
        /// </summary>
        public void GetAppendStream (object key, Action<object, Stream> streamReadyCallback) {
            GetStream (key, FileMode.Append, FileAccess.Write, false, streamReadyCallback);
        }
        
        /// <summary>
        /// Because fileMustExist is true, a missing file raises FileNotFoundException before any
        /// open attempt.
        /// </summary>
        public void GetReadOnlyStream (object key, Action<object, Stream> streamReadyCallback) {
            GetStream (key, FileMode.Open, FileAccess.Read, true, streamReadyCallback);
        }

        /// <summary>
        /// The callback runs synchronously on the calling thread and owns the wrapped stream.
        /// Disposing that stream is what signals other threads waiting to open files in this store.
        /// </summary>
        public void GetStream(object key, FileMode mode, FileAccess access, bool fileMustExist, Action<object, Stream> streamReadyCallback) {
            if (key == null) {
                throw new ArgumentNullException ("key");
            }
            if (streamReadyCallback == null) {
                throw new ArgumentNullException ("streamReadyCallback");
            }
            
            AssertAvailable();

            // We don't want to do this check for fileaccess.read because if streaming audio using existing
            // files, the space may not be reflected accurately
            if ((access == FileAccess.Write) || (access == FileAccess.ReadWrite)) {
                CheckStorageSpace();
            }

            string path = MakePath(key);
            if(fileMustExist && !store.FileExists(path)) {
                throw new FileNotFoundException(string.Format("'{0}' does not exist in FileStore '{1}'", path, Name));
            }

            // Readers let other readers in, while writers share with nothing, so an open writer
            // makes every other open of that file fail and retry.
            FileShare share = access == FileAccess.Read ? FileShare.Read : FileShare.None;
            Stream stream = null;

            // `i++ < 10` allows at most ten attempts. After a failure the loop waits up to a
            // second, or less if a FileStoreStream is disposed. Example: if attempt one fails
            // while another writer holds the file and that writer disposes its stream after 300
            // ms, attempt two starts right then.
            for (int i = 0; stream == null && i++ < 10 ; ) {
                try {
                    lock (store_lock) {
                        stream = store.GetFileStream(path, mode, access, share);
                    }
                } catch (Exception e) {
                    Log.Error (TAG, e, "Exception trying to open file {0}. Retrying in 1s.", path);
                    file_lock_monitor.WaitOne (1000);
                }
            }

            // Reached after ten failed attempts; the per-attempt exceptions were only logged.
            if (stream == null) {
                throw new Exception ("Failed to open filestream for key " + key.ToString ());
            }

            // Wrapping ties the stream's disposal to OnStreamDisposed.
            var file_store_stream = new FileStoreStream (stream, OnStreamDisposed);
            streamReadyCallback (key, file_store_stream);
        }

        // Used by the dispose callback to FileStoreStream to let us know that the underlying FileStream
        // was closed, so we can free the lock.
        private void OnStreamDisposed () {
            // Wakes at most one waiting opener per call.
            file_lock_monitor.Set ();
        }
        
        /// <summary>
        /// Runs only when forced or when the shared interval has passed. It reads FreeSpace and
        /// picks a band by the thresholds, then pushes the next check DISK_SPACE_MIN_INTERVAL
        /// minutes ahead.
        /// </summary>
        public void CheckStorageSpace (bool immediately = false) {
            if (immediately || DateTime.Now > next_remaining_time_check) {
                long free_space = FreeSpace;
            
                if (free_space <= REMAINING_BYTE_SIZE_OUTOFSPACE) {
                    Log.Warning (TAG, "Out of storage space");
                    // In both low-space branches the flags and events change later on the main
                    // thread, so right after this returns the flags may still show the previous
                    // state.
                    ThreadAssist.ProxyToMain (() => {
                            IsLowOnSpace = true;
                            IsOutOfSpace = true;
                            OnStateChanged ();
                    
                            Action action = FileStoreOutOfSpace;
                            if (action != null) {
                                action ();
                            }
                    });
                } else if (free_space <= REMAINING_BYTE_SIZE_WARNING) {
                    Log.Warning (TAG, "Nearly out of storage space");
                    ThreadAssist.ProxyToMain (() => {
                            IsLowOnSpace = true;
                            IsOutOfSpace = false;
                            OnStateChanged ();
                            
                            Action action = FileStoreLowSpace;
                            if (action != null) {
                                action ();
                            }
                    });
                } else {
                    /* Note that we don't do anything if we started out of space, went to low space and back up;  we'll eventually hit that part */
                    if (IsLowOnSpace || IsOutOfSpace) {
                        Log.Info (TAG, "Found some free space again");
                        ThreadAssist.ProxyToMain (() => {
                            IsLowOnSpace = false;
                            IsOutOfSpace = false;
                            OnStateChanged ();
                        });
                    }
                    
                    IsLowOnSpace = false;
                    IsOutOfSpace = false;
                }
                next_remaining_time_check = DateTime.Now.AddMinutes (DISK_SPACE_MIN_INTERVAL);
            }            
        }
        
        /// <summary>
        /// Returns false rather than throwing when data is null or the open or write fails, since
        /// those errors are caught and logged. The availability and thread assertions sit outside
        /// the try and still throw. An empty array writes a zero-length file and returns true.
        /// </summary>
        public bool PutBytes (object key, byte [] data) {
            AssertAvailable ();
            ThreadAssist.AssertNotInMainThread ();
            
            bool success = false;
            try {
            
                if (data == null) {
                    throw new NullReferenceException ("data is null!");
                }
    
                GetReadWriteStream (key, (k, stream) => {
                    using (stream) {
                        stream.Write (data, 0, data.Length);
                    }
                    success = true;
                });
            } catch (Exception e) {
                Log.Error (TAG, e, "Failed to write byte data key {0}", key);
            }
            return success;
        }
        
        /// <summary>
        /// Throws synchronously if the store is unavailable. Otherwise it returns at once, and the
        /// callback later gets the key and the result on the main thread.
        /// </summary>
        public void PutBytes (object key, byte [] data, Action<object, bool> callback) {
            AssertAvailable ();
            
            ThreadPool.QueueUserWorkItem (state => {
                bool success = PutBytes (key, data);
                
                ThreadAssist.ProxyToMain (() => {
                    callback (key, success);
                });
            });
        }

        /// <summary>
        /// Returns null on any read failure, including a missing key; an empty file yields a
        /// zero-length array, which is not null.
        /// </summary>
        public byte [] GetBytes (object key) {
            AssertAvailable ();
            ThreadAssist.AssertNotInMainThread ();
            
            byte [] data = null;
            try {
                GetReadOnlyStream (key, (k, stream) => {
                    // The buffer is sized from the stream's length before reading, so ReadExactly
                    // must fill it completely.
                    data = new byte [stream.Length];
                    using (stream) {
                        stream.ReadExactly (data, 0, data.Length);
                    }
                });
            } catch (Exception e) {
                Log.Error (TAG, e, "Failed to read byte data for key {0}", key);
                data = null;
            }
            return data;
        }
        
        /// <summary>
        /// Asserts availability before queuing; the callback receives the key and the bytes, or
        /// null, on the main thread.
        /// </summary>
        public void GetBytes (object key, Action<object, byte []> callback) {
            AssertAvailable ();
            
            ThreadPool.QueueUserWorkItem (state => {
                byte [] bytes = GetBytes (key);
                
                ThreadAssist.ProxyToMain (() => {
                    callback (key, bytes);
                });
            });
        }
        
        #endregion
        
        #region File Management

        /// <summary>
        /// A missing key is a no-op. IsolatedStorageException is logged and rethrown, while other
        /// exceptions propagate without logging.
        /// </summary>
        public void Remove (object key) {
            AssertAvailable ();
            
            try {
                string path = MakePath (key);
                if (store.FileExists (path)) {
                    store.DeleteFile (path);
                }
            } catch (IsolatedStorageException e) {
                Log.Error (TAG, e, "Unable to remove '{0}' from FileStore '{1}'", key, Name);
                throw;
            }
        }
        
        /// <summary>
        /// Needs no availability check: with no provider it only logs and returns.
        /// </summary>
        public void Clear () {
            Log.Info (TAG, "Clearing FileStore '{0}'", Name);
            if (store == null) {
                return;
            }
            
            string search_path = MakePath ("*", false);
            foreach (string path in store.GetFileNames (search_path)) {
                store.DeleteFile (path);
            }
        }
        #endregion
        
        #region Enumeration
        /// <summary>
        /// The body runs lazily on the first MoveNext. Names are copied into an array first, and
        /// only file names are yielded, meaning the escaped forms rather than the original keys.
        /// </summary>
        public IEnumerator<string> GetEnumerator () {
            string [] names;
            try {
                names = store != null ? new List<string> (store.GetFileNames (MakePath ("*", false))).ToArray () : new string [0];
            } catch (System.Security.SecurityException) {
                // When there are no files in the store, apparently, this security exception is thrown otherwise in spite of passing try {} step
                names = new string [0];
            }
            foreach (string name in names) {
                string file = Path.GetFileName (name);
                yield return file;
            }
        }
        
        #endregion
        
        /// <summary>
        /// Non-generic form required by IEnumerable; it returns the same lazy enumerator.
        /// </summary>
        IEnumerator IEnumerable.GetEnumerator () {
            return GetEnumerator ();
        }

        // This stream class is basically a stand-in for the internal store stream;  it passes all calls
        // onto the underlying stream.  The exception is that it does pay attention to Dispose and calls a delegate 
        // when the Stream is closed.  We only need want to do this because we really need to make sure the underlying 
        // file handles get closed, as GC does not always get to this in time.  Better to do it ourselves.
        private class FileStoreStream : Stream {
            /// <summary>
            /// Every member below forwards to this stream, so the capabilities reflect the mode and
            /// access chosen in GetStream.
            /// </summary>
            private readonly Stream inner_stream;
            private readonly Action disposed_callback;

            /// <summary>
            /// The callback may be null, in which case disposal only closes the inner stream.
            /// </summary>
            public FileStoreStream(Stream innerStream, Action disposedCallback) {
                inner_stream = innerStream;
                disposed_callback = disposedCallback;
            }

            /// <summary>
            /// Stream.Close calls Dispose(true), so closing also reaches the override below and
            /// fires the callback.
            /// </summary>
            public override void Close() {
                inner_stream.Close();
                base.Close();
            }

            /// <summary>
            /// The callback fires on every call, so a stream that is both closed and disposed
            /// signals the monitor more than once.
            /// </summary>
            protected override void Dispose(bool disposing) {
                inner_stream.Dispose();
                if (disposed_callback != null) {
                    disposed_callback();
                }
                base.Dispose(disposing);
            }

            public override void Flush() {
                inner_stream.Flush();
            }

            /// <summary>
            /// The asynchronous read and write pairs pass straight through, so completion comes
            /// from the inner stream.
            /// </summary>
            public override IAsyncResult BeginRead(byte[] buffer, int offset, int count, AsyncCallback callback, object state) {
                return inner_stream.BeginRead(buffer, offset, count, callback, state);
            }

            public override int EndRead(IAsyncResult asyncResult) {
                return inner_stream.EndRead(asyncResult);
            }

            public override IAsyncResult BeginWrite(byte[] buffer, int offset, int count, AsyncCallback callback, object state) {
                return inner_stream.BeginWrite(buffer, offset, count, callback, state);
            }
            
            public override void EndWrite(IAsyncResult asyncResult) {
                inner_stream.EndWrite(asyncResult);
            }

            public override long Seek(long offset, SeekOrigin origin) {
                return inner_stream.Seek(offset, origin);
            }

            public override void SetLength(long value) {
                inner_stream.SetLength(value);
            }

            public override int Read(byte[] buffer, int offset, int count) {
                return inner_stream.Read(buffer, offset, count);
            }

            public override int ReadByte() {
                return inner_stream.ReadByte();
            }

            public override void Write(byte[] buffer, int offset, int count) {
                inner_stream.Write(buffer, offset, count);
            }

            public override void WriteByte(byte value) {
                inner_stream.WriteByte(value);
            }

            public override bool CanRead {
                get { return inner_stream.CanRead; }
            }

            public override bool CanSeek {
                get { return inner_stream.CanSeek; }
            }

            public override bool CanTimeout {
                get { return inner_stream.CanTimeout; }
            }

            public override bool CanWrite {
                get { return inner_stream.CanWrite; }
            }

            /// <summary>
            /// GetBytes sizes its buffer from this value, so it must reflect the full file length.
            /// </summary>
            public override long Length {
                get { return  inner_stream.Length; }
            }

            public override long Position {
                get { return inner_stream.Position; }
                set { inner_stream.Position = value; }
            }

            public override int ReadTimeout {
                get { return inner_stream.ReadTimeout; }
                set { inner_stream.ReadTimeout = value; }
            }

            public override int WriteTimeout {
                get { return inner_stream.WriteTimeout;  }
                set { inner_stream.WriteTimeout = value; }
            }
        }
    }
}
