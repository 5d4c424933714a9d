/*
 * Keeps one FileStorage per storage type and escaped name, each mapping object keys to files under
 * the provider root, then the current user's key, then the store name. A store becomes usable only
 * after ConfigureForSession runs on the main thread, either from the constructor or from a later
 * session status change, and Initialize must have set the static providers before that. Reads and
 * writes go through GetStream, which retries failed opens and hands back a FileStoreStream whose
 * disposal wakes other waiting opens. Free-space checks are rate-limited through one shared static
 * timestamp and publish process-wide low and out-of-space flags and events.
 */
namespace Selbevio.Local
{
  using System;
  using System.Collections;
  using System.Collections.Generic;
  using System.ComponentModel;
  using System.IO;
  using System.Threading;

  using Hyena;
  using ThreadAssist = Hyena.ThreadAssist;

  using Selbevio.Data;
  using Selbevio.Net;
  using Selbevio.Net.Secret;

  /// <summary>
  /// This class provides a very simple way to store byte arrays in Selbevio's cross platform file store.
  /// </summary>
  public sealed class FileStorage : IEnumerable<String>
  {
    const string TAG = "FileStorage";

    /// <summary>
    /// Free-space thresholds in bytes: 500 MiB or less counts as low, 350 MiB or less as out of
    /// space; the out-of-space test runs first, so 400 MiB free is low while 300 MiB free is out.
    /// </summary>
    static readonly Int64 REMAINING_BYTE_SIZE_WARNING = 500L * 1024L * 1024L; // 524288000L
    static readonly Int64 REMAINING_BYTE_SIZE_OUTOFSPACE = 350L * 1024L * 1024L; // 367001600L
    /// <summary>
    /// Minutes between free-space checks that are not forced; the timestamp it sets is static, so
    /// one store's check also postpones the checks of every other store.
    /// </summary>
    static readonly Int32 DISK_SPACE_MIN_INTERVAL = 10;

    /// <summary>
    /// Serializes every GetFileStream call across all stores and both providers.
    /// </summary>
    static readonly object storage_provider_lock = new Object ();

    /// <summary>
    /// Raised on the main thread by CheckStorageSpace when free space falls into the matching
    /// threshold; static, so subscribers hear about a shortage found by any store.
    /// </summary>
    public static event Action LowSpace;
    public static event Action OutOfSpace;

    /// <summary>
    /// Instance cache keyed by type and escaped name; GetStorage adds entries and nothing removes
    /// them, and the dictionary itself is the lock used by GetStorage and ClearAll.
    /// </summary>
    private static readonly Dictionary<string, FileStorage> storages = new Dictionary<String, FileStorage> ();
    /// <summary>
    /// Earliest time a non-forced CheckStorageSpace may query the disk again, shared by all
    /// instances.
    /// </summary>
    private static DateTime next_remaining_time_check;

    private Boolean is_initialized;
    private String store_root_path;
    /// <summary>
    /// Per-store signal set whenever a FileStoreStream handed out by this store is disposed;
    /// GetStream waits on it between failed opens, so a retry can start as soon as another stream
    /// closes instead of after the full second.
    /// </summary>
    private AutoResetEvent file_lock_monitor = new AutoResetEvent (false);
    /// <summary>
    /// Maps raw key strings to full escaped paths, each built against store_root_path as it was
    /// when the entry was added.
    /// </summary>
    private Dictionary<String, String> escaped_path_cache = new Dictionary<String, String> ();

    private FileStorage (FileStorageType storageType, string name)
    {
      // Resetting the shared check time to now means the space check at the end of configuration
      // is normally not skipped because of an earlier postponement.
      FileStorage.next_remaining_time_check = DateTime.Now;
      this.StorageType = storageType;
      this.Name = name.EscapeFilename ();

      // Configuration is handed to the main thread and failures are only logged, so a new store
      // may still be unavailable when GetStorage returns; callers need IsAvailable or StateChanged
      // to know when it is ready.
      ThreadAssist.ProxyToMainAlways (delegate {
        try {
          if (Session.CurrentUser != null) {
            ConfigureForSession ();
          }
        } catch (Exception e) {
          Log.Error (TAG, e, "Unable to get user store");
        }
      });

      // Covers the case where no user is signed in yet: a later status change configures the
      // store.
      Session.SessionStatusChanged += this.OnSessionStatusChanged;
    }

    public event EventHandler StateChanged;

    #region Singleton and static providers
    /// <summary>
    /// Must run before any store configures, since StorageProvider reads these statics; without an
    /// internal provider both storage types share the external one.
    /// </summary>
    public static void Initialize (IStorageProvider externalStorageProvider, IStorageProvider internalStorageProvider = null)
    {
      if (externalStorageProvider == null) {
        throw new ArgumentNullException ("externalStorageProvider");
      }

      FileStorage.ExternalStorageProvider = externalStorageProvider;
      FileStorage.InternalStorageProvider = internalStorageProvider ?? externalStorageProvider;
    }

    public static bool IsLowOnSpace { get; private set; }
    public static bool IsOutOfSpace { get; private set; }

    public static IStorageProvider InternalStorageProvider { get; private set; }
    public static IStorageProvider ExternalStorageProvider { get; private set; }

    /// <summary>
    /// Resolved on each access from the static providers, so it follows a later Initialize call.
    /// </summary>
    IStorageProvider StorageProvider {
      get {
        switch (this.StorageType) {
        case FileStorageType.Internal: return InternalStorageProvider;
        case FileStorageType.External: return ExternalStorageProvider;
        default: throw new NotSupportedException ("unknown FileStorageType");
        }
      }
    }
    #endregion

    #region FileStorage
    /// <summary>
    /// Opens the root FileStorage for this sessions's authenticated user using the
    /// FileStorageType.External type.
    /// </summary>
    public static FileStorage GetRootStorage ()
    {
      return GetStorage (FileStorageType.External, null);
    }

    /// <summary>
    /// Opens the root FileStorage for this sessions's authenticated user
    /// using the specified FileStorageType.
    /// </summary>
    public static FileStorage GetRootStorage (FileStorageType storageType)
    {
      return GetStorage (storageType, null);
    }

    /// <summary>
    /// Opens a FileStorage for this session's authenticated user using the
    /// FileStorageType.External type with the requested name, name is
    /// escaped.
    /// </summary>
    /// <param name="name">Name to be escaped and used as the FileStorage name</param>
    public static FileStorage GetStorage (string name)
    {
      return GetStorage (FileStorageType.External, name);
    }

    /// <summary>
    /// Opens a FileStorage for this session's authenticated user using the
    /// specified FileStorageType with the requested name, name is
    /// escaped.
    /// </summary>
    /// <param name="name">Name to be escaped and used as the FileStorage name</param>
    public static FileStorage GetStorage (FileStorageType storageType, string name)
    {
      // Escaping and lookup both happen under the lock, so two threads asking for the same store
      // get one instance. Example: External with a null or empty name gives the key "External:",
      // and the same name under Internal gets a separate instance.
      lock (storages) {
        if (String.IsNullOrEmpty (name)) {
          name = String.Empty;
        } else {
          name = name.EscapeFilename ();
        }

        var key = $"{storageType}:{name}";
        FileStorage store;
        if (!storages.TryGetValue (key, out store)) {
          storages.Add (key, store = new FileStorage (storageType, name));
        }

        return store;
      }
    }

    /// <summary>
    /// Clears any files in any of the non-root FileStore's.
    /// </summary>
    public static void ClearAll ()
    {
      // Clears every cached store, the root one included, while holding the instance lock; an
      // exception from one store ends the loop and propagates.
      lock (storages) {
        foreach (var key in storages.Keys) {
          var filestore = storages [key];
          filestore.Clear ();
        }
      }
    }

    public FileStorageType StorageType { get; private set; }
    
    /// <summary>
    /// Gets the name or empty string if Root.
    /// </summary>
    public String Name { get; private set; }

    /// <summary>
    /// Gets a value indicating if the FileStorage is available.
    /// </summary>
    public Boolean IsAvailable {
      get {
        // True only after ConfigureForSession has finished and while the provider reports
        // Available, so it can turn false again without any call on this object.
        return this.is_initialized
          && this.store_root_path != null
          && this.StorageProvider != null
          && this.StorageProvider.Available;
      }
    }

    public Int64 FreeSpace
    {
      get
      {
        // Throws FileStoreUnavailableException instead of querying a provider that is not set up.
        this.AssertAvailable ();
        return this.StorageProvider.AvailableFreeSpace;
      }
    }

    #endregion

    #region Managed Subscriptions
    /// <summary>
    /// When the session status changes, this method tries to initialize the FileStorage if it's not already.
    /// </summary>
    private void OnSessionStatusChanged (Object sender, EventArgs e)
    {
      // Pre-check on the event's thread; the same test is repeated on the main thread because the
      // constructor's queued configuration may have run in between.
      if (!this.IsAvailable && Session.CurrentSessionStatus == SessionStatus.Ready && Session.IsAuthenticated)
      {
        ThreadAssist.ProxyToMainAlways (delegate {
          if (!this.IsAvailable) {
            try {
              if (Session.CurrentUser != null) {
                ConfigureForSession();
              }
            } catch (Exception e) {
              Log.Error (TAG, e, "Unable to get user store");
            }
          }
        });
      }
    }

    #endregion

    #region List members

    /// <summary>
    /// The exception that is thrown when trying to use the FileStorage
    /// when IsAvailable is false
    /// </summary>
    public class FileStoreUnavailableException : Exception
    {
      public FileStoreUnavailableException ()
      { }

      public FileStoreUnavailableException (String msg) : base (msg)
      { }

      public FileStoreUnavailableException (String msg, Exception inner) : base (msg, inner)
      { }
    }

    private void AssertAvailable ()
    {
      if (!this.IsAvailable) {
        throw new FileStoreUnavailableException ("FileStore is unavailable");
      }
    }

    #endregion

    #region Session subscription methods

    private void ConfigureForSession ()
    {
      if (Session.CurrentUser == null) {
        throw new Exception ("Session.CurrentUser is not set, FileStore is not available");
      }

      // Removing before adding keeps exactly one subscription when the store is configured again
      // after a later session change.
      this.StorageProvider.PropertyChanged -= this.OnStorageProviderPropertyChanged;
      this.StorageProvider.PropertyChanged += this.OnStorageProviderPropertyChanged;

      var user_key = Session.CurrentUser.ObjectKey.ToString ();

      // Refuses to configure without a user key; is_initialized stays false, so the store remains
      // unavailable.
      if ((ObjectKey)user_key == ObjectKey.Empty) {
        Log.Info (TAG, "Could not get the Session.CurrentUser.ObjectKey for FileStore ISO instance");
        throw new Exception ("Session.CurrentUser.ObjectKey is not set");
      }

      // A relative root would make store_root_path, and every path built from it, relative.
      if (!Path.IsPathRooted (this.StorageProvider.RootPath)) {
        throw new IOException ("IStorageProvider.RootPath must be rooted (Path.IsPathRooted)");
      }

      // Layout is provider root, then user key, then the escaped store name.
      this.store_root_path = Path.Combine (Path.Combine (this.StorageProvider.RootPath, user_key), this.Name);

      // The user directory is tested and created by its bare key, while the store directory below
      // is handled by its full path.
      if (!this.StorageProvider.DirectoryExists (user_key)) {
        Log.Info (TAG, "Creating new FileStore directory for user_key: {0}", user_key);
        this.StorageProvider.CreateDirectory (user_key);
      }

      // This test only decides whether to log; CreateDirectory below runs either way.
      if (!this.StorageProvider.DirectoryExists(this.store_root_path)) {
        Log.Info(TAG, "Creating new FileStore: {0}", this.store_root_path);
      }

      this.StorageProvider.CreateDirectory (this.store_root_path);

      // Set before StateChanged is raised so handlers already see IsAvailable as true when the
      // provider is available.
      this.is_initialized = true;
      OnStateChanged ();

      // Non-forced check, so it is skipped if any store checked within the last interval.
      if (this.IsAvailable) {
        this.CheckStorageSpace (false);
      }
    }

    void OnStateChanged ()
    {
      // The handler is copied to a local so an unsubscribe between the null test and the call
      // cannot lead to invoking null.
      ThreadAssist.ProxyToMain(() => {
        var handler = this.StateChanged;
        if (handler != null) {
          handler(this, EventArgs.Empty);
        }
      });
    }

    void OnStorageProviderPropertyChanged (Object sender, PropertyChangedEventArgs args)
    {
      // Only availability feeds into IsAvailable, so changes to other provider properties are
      // ignored.
      if (args.PropertyName == "Available") {
        this.OnStateChanged ();
      }
    }

    #endregion

    #region IO Member Implementation

    /// <summary>
    /// Calls that pass false are throttled by the shared timestamp; write stream requests call it
    /// without forcing. Throws through FreeSpace when the store is unavailable.
    /// </summary>
    public void CheckStorageSpace (Boolean immediately = false)
    {
      if (!immediately && DateTime.Now <= FileStorage.next_remaining_time_check) {
        return;
      }

      var free_space = this.FreeSpace;

      // Example: 300 MiB free is at or below 350 MiB, so both flags are set and OutOfSpace fires;
      // 450 MiB free only sets IsLowOnSpace and fires LowSpace.
      if (free_space <= REMAINING_BYTE_SIZE_OUTOFSPACE) {
        Log.Warning(TAG, "Out of storage space");
        ThreadAssist.ProxyToMain (delegate {
          FileStorage.IsLowOnSpace = true;
          FileStorage.IsOutOfSpace = true;
          OnStateChanged();
          
          if (FileStorage.OutOfSpace != null) {
            FileStorage.OutOfSpace ();
          }
        });
      } else if (free_space <= REMAINING_BYTE_SIZE_WARNING) {
        Log.Warning (TAG, "Nearly out of storage space");
        ThreadAssist.ProxyToMain (delegate {
          FileStorage.IsLowOnSpace = true;
          FileStorage.IsOutOfSpace = false;
          OnStateChanged ();

          if (FileStorage.LowSpace != null) {
            FileStorage.LowSpace ();
          }
        });
      } else {
        // StateChanged is raised only on the way back from a low or out state; the assignments
        // below update the flags at once on the calling thread, without waiting for the
        // main-thread delegate.
        if (FileStorage.IsLowOnSpace || FileStorage.IsOutOfSpace) {
          Log.Info (TAG, "Found some free space again");
          ThreadAssist.ProxyToMain (delegate {
            FileStorage.IsLowOnSpace = false;
            FileStorage.IsOutOfSpace = false;
            OnStateChanged ();
          });
        }

        FileStorage.IsLowOnSpace = false;
        FileStorage.IsOutOfSpace = false;
      }

      // The next interval starts after every completed check, forced ones included.
      FileStorage.next_remaining_time_check = DateTime.Now.AddMinutes (DISK_SPACE_MIN_INTERVAL);

    }

    /// <summary>
    /// With escape true the key's string form is escaped and the result cached; with false it is
    /// joined as is, which keeps a wildcard such as "*" intact for listings; without a store root
    /// the bare name is returned.
    /// </summary>
    String MakePath (Object key, Boolean escape = true)
    {
      var filename = key.ToString();

      if (escape) {
        // Caching the escaped paths seems to actually have a small overall benefit
        lock (this.escaped_path_cache) {
          String path;
          if (!this.escaped_path_cache.TryGetValue(filename, out path)) {
            this.escaped_path_cache.Add (filename, path = Path.Combine (this.store_root_path,
                                                                        filename.EscapeFilename ()));
          }
          return path;
        }
      }
      else if (this.store_root_path != null) {
        return Path.Combine (this.store_root_path, filename);
      }

      return filename;
    }
    
    /// <summary>
    /// Checks to see if the FileStorage has an entry for the given key.
    /// </summary>
    /// <param name="key">The key's string value is used as the file name.</param>
    public Boolean Has (Object key)
    {
      this.AssertAvailable();
      // Uses the same escaping as GetStream, so Has(k) matches the file written for k.
      return this.StorageProvider.FileExists (this.MakePath (key));
    }

    /// <summary>
    /// Gets the full path where the file can be accessed using the desired key.
    /// </summary>
    /// <param name="key">The key's string value is used as the file name.</param>
    public String GetPath (Object key)
    {
      return this.MakePath (key);
    }

    /// <summary>
    /// Removed all the files in the current FileStorage
    /// </summary>
    public void Clear ()
    {
      Log.Info (TAG, "Clearing FileStore '{0}'", this.Name);

      // Left unescaped so "*" reaches the provider as a wildcard over this store's directory.
      var pattern = this.MakePath ("*", false);
      foreach (var file in this.StorageProvider.GetFileNames (pattern)) {
        this.StorageProvider.DeleteFile (file);
      }
    }

    /// <summary>
    /// Removes an item with the specified key from the FileStorage
    /// </summary>
    /// <param name="key">The key's string value is used as the file name.</param>
    public void Remove (Object key)
    {
      this.AssertAvailable ();

      try {
        var file = this.MakePath (key);
        // A missing file is not an error; provider failures are logged and rethrown.
        if (this.StorageProvider.FileExists (file)) {
          this.StorageProvider.DeleteFile (file);
        }
      } catch (Exception e) {
        Log.Error (TAG, e, "Unable to remove '{0}' from FileStore '{1}'", key, this.Name); 
        throw;
      }
    }

    public void GetReadWriteStream (Object key, Action<Object, Stream> streamReadyCallback)
    {
      // FileMode.Create truncates an existing file, so the callback always starts from an empty
      // file.
      this.GetStream (key, FileMode.Create, FileAccess.ReadWrite, false, streamReadyCallback);
    }

    public void GetAppendStream (Object key, Action<Object, Stream> streamReadyCallback)
    {
      // Write-only append; FileMode.Append creates the file if it is missing.
      this.GetStream (key, FileMode.Append, FileAccess.Write, false, streamReadyCallback);
    }


    public void GetReadOnlyStream (Object key, Action<Object, Stream> streamReadyCallback)
    {
      // Requires the file to exist, so a missing key throws FileNotFoundException before the
      // provider is asked to open it.
      this.GetStream (key, FileMode.Open, FileAccess.Read, true, streamReadyCallback);
    }

    public void GetStream (Object key,
                           FileMode mode, FileAccess access, Boolean fileMustExist,
                           Action<Object, Stream> streamReadyCallback)
    {
      if (key == null) {
        throw new ArgumentNullException ("key");
      }

      if (streamReadyCallback == null) {
        throw new ArgumentNullException ("streamReadyCallback");
      }

      this.AssertAvailable ();

      // Only opens that write trigger the throttled space check; it updates flags and events but
      // does not stop the open.
      if (access == FileAccess.Write || access == FileAccess.ReadWrite) {
        this.CheckStorageSpace ();
      }

      string filename = this.MakePath (key);

      if (fileMustExist && !this.StorageProvider.FileExists (filename)) {
        throw new FileNotFoundException ($"'{filename}' does not exist in FileStore '{this.Name}'");
      }

      // Readers allow other readers; any writing open denies all sharing, so a second open of the
      // same file fails and falls into the retry loop below.
      FileShare share = access == FileAccess.Read ? FileShare.Read : FileShare.None;

      Stream stream = null;

      int count = 0;

      // At most ten attempts, as count goes from 0 to 9; after each failure the wait ends after
      // one second or earlier when a stream from this store is disposed, so ten failures in a row
      // take about ten seconds before the exception below.
      while (stream == null && count++ < 10) {
        try {
          // The static lock covers only the open itself; the wait after a failure happens outside
          // it.
          lock (FileStorage.storage_provider_lock)
          {
            stream = this.StorageProvider.GetFileStream (filename, mode, access, share);
          }
        } 
        catch (Exception e) 
        {
          Log.Error (TAG, e, "Exception trying to open file {0}. Retrying in 1s.", filename);
          this.file_lock_monitor.WaitOne (1000);
        }
      }

      if (stream == null) {
        throw new Exception ("Failed to open filestream for key " + key.ToString ());
      }

      // The wrapper ties disposal to file_lock_monitor; the callback owns the stream and must
      // dispose it, otherwise waiting opens run their full second.
      streamReadyCallback (key, new FileStoreStream (stream, () => this.file_lock_monitor.Set ()));
    }

    public Boolean PutBytes (Object key, Byte [] data)
    {
      this.AssertAvailable ();
      // Blocking call that must run off the main thread; the callback overload below runs it on
      // the thread pool.
      ThreadAssist.AssertNotInMainThread();

      bool success = false;

      try
      {
        // Thrown inside the try so a null array is logged and reported as false like any other
        // failure.
        if (data == null) { throw new NullReferenceException ("data is null"); }

        // GetStream runs the callback before returning, so success is settled when this method
        // returns; it becomes true only after the write finished and the stream was disposed.
        this.GetReadWriteStream (key, (k, stream) => {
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

    public void PutBytes (Object key, Byte [] data, Action<Object, Boolean> callback)
    {
      this.AssertAvailable ();

      // Runs the blocking overload on a pool thread and delivers the result on the main thread;
      // availability is checked on the calling thread first, so an unavailable store throws to the
      // caller here.
      ThreadPool.QueueUserWorkItem (
          state => {
            var success = this.PutBytes(key, data);
            ThreadAssist.ProxyToMain (() => callback.Invoke (key, success));
          });
    }

    public Byte [] GetBytes (Object key)
    {
      this.AssertAvailable ();
      ThreadAssist.AssertNotInMainThread();

      Byte [] data = null;

      try {
        this.GetReadOnlyStream (key, (k, stream) => {
          // The buffer is sized from the stream length before reading; ReadExactly throws if fewer
          // bytes arrive, which leads to the null result below.
          data = new Byte [stream.Length];
          using (stream) {
            stream.ReadExactly (data, 0, data.Length);
          }
        });
      } catch (Exception e) {
        // Any failure, a missing key included, yields null rather than an exception.
        Log.Error (TAG, e, "Failed to read byte data for key {0}", key);
        data = null;
      }

      return data;
    }

    public void GetBytes (Object key, Action<Object, Byte []> callback)
    {
      this.AssertAvailable ();

      // The callback runs on the main thread and receives null when the read failed.
      ThreadPool.QueueUserWorkItem (
          state => {
            var bytes = this.GetBytes (key);
            ThreadAssist.ProxyToMain (() => callback.Invoke (key, bytes));
          });
    }

    public IEnumerator<String> GetEnumerator ()
    {
      // Enumeration does not require IsAvailable; without a provider it yields nothing.
      if (this.StorageProvider == null) { yield break; }

      IEnumerable<String> paths;

      try {
        paths = this.StorageProvider.GetFileNames (this.MakePath ("*", false));
      } catch (System.Security.SecurityException) {
        // A listing refused for permissions is treated as an empty store.
        paths = new String [] { };
      }

      foreach (var path in paths) {
        // Yields bare file names as they are on disk, so keys written through MakePath appear in
        // escaped form.
        yield return Path.GetFileName (path);
      }
    }

    IEnumerator IEnumerable.GetEnumerator ()
    {
      return this.GetEnumerator ();
    }

    /// <summary>
    /// Passes every member through to the wrapped stream; its only addition is running the disposal
    /// callback.
    /// </summary>
    class FileStoreStream : Stream
    {
      readonly Stream inner_stream;
      readonly Action disposed_callback;

      public FileStoreStream (Stream innerStream, Action disposedCallback)
      {
        this.inner_stream = innerStream;
        this.disposed_callback = disposedCallback;
      }

      public override Boolean CanRead {
        get { return this.inner_stream.CanRead; }
      }

      public override Boolean CanSeek {
        get { return this.inner_stream.CanSeek; }
      }

      public override Boolean CanTimeout {
        get { return this.inner_stream.CanTimeout; }
      }

      public override Boolean CanWrite {
        get { return this.inner_stream.CanWrite; }
      }

      public override Int64 Length {
        get { return this.inner_stream.Length; }
      }

      public override Int64 Position {
        get { return this.inner_stream.Position; }
        set { this.inner_stream.Position = value; }
      }

      public override Int32 ReadTimeout {
        get { return this.inner_stream.ReadTimeout; }
        set { this.inner_stream.ReadTimeout = value; }
      }

      public override Int32 WriteTimeout {
        get { return this.inner_stream.WriteTimeout; }
        set { this.inner_stream.WriteTimeout = value; }
      }

      /// <summary>
      /// base.Close calls Dispose(true), so closing also runs the callback.
      /// </summary>
      public override void Close ()
      {
        this.inner_stream.Close ();
        base.Close ();
      }

      protected override void Dispose (Boolean disposing)
      {
        // Each call fires the callback; an AutoResetEvent stays signaled until one wait consumes
        // it, so repeated signals do not build up.
        this.inner_stream.Dispose ();

        if (this.disposed_callback != null) {
          this.disposed_callback ();
        }
        base.Dispose (disposing);
      }

      public override void Flush ()
      {
        this.inner_stream.Flush ();
      }

      public override IAsyncResult BeginRead (Byte[] buffer, Int32 offset, Int32 count,
                                             AsyncCallback callback, Object state)
      {
        return this.inner_stream.BeginRead (buffer, offset, count, callback, state);
      }

      public override Int32 EndRead (IAsyncResult asyncResult)
      {
        return this.inner_stream.EndRead (asyncResult);
      }

      public override IAsyncResult BeginWrite (Byte[] buffer, Int32 offset, Int32 count,
                                               AsyncCallback callback, Object state)
      {
        return this.inner_stream.BeginWrite (buffer, offset, count, callback, state);
      }

      public override void EndWrite (IAsyncResult asyncResult)
      {
        this.inner_stream.EndWrite (asyncResult);
      }

      public override Int64 Seek (Int64 offset, SeekOrigin origin)
      {
        return this.inner_stream.Seek (offset, origin);
      }

      public override void SetLength (Int64 value)
      {
        this.inner_stream.SetLength (value);
      }

      public override Int32 Read (Byte[] buffer, Int32 offset, Int32 count)
      {
        return this.inner_stream.Read (buffer, offset, count);
      }

      public override Int32 ReadByte ()
      {
        return this.inner_stream.ReadByte ();
      }

      public override void Write (Byte[] buffer, Int32 offset, Int32 count)
      {
        this.inner_stream.Write (buffer, offset, count);
      }

      public override void WriteByte (Byte value)
      {
        this.inner_stream.WriteByte (value);
      }
    }
    #endregion
  }
}
