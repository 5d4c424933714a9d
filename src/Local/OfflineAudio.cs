/*
 * Keeps an index of track audio saved offline in a file store, downloads new tracks into it, and
 * opens decrypting streams for playback. A download is a chain of asynchronous steps: fetch
 * playback info, write a one-byte lock file, write the encrypted per-track key file, then append
 * the HTTP audio body to that same key file. Each step checks a request serial and the current
 * track key, so results from a cancelled or replaced request are dropped. The index is rebuilt on
 * a pool thread from stored file names and handed to the main thread. When a background process
 * exists, the foreground process messages it so it rebuilds its own index.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

using Hyena;
using Hyena.Downloader;

using Selbevio.Data;
using Selbevio.Net;
using Selbevio.Net.Selbevio;
using Selbevio.Net.Selbevio.Local;
using Selbevio.Player;
using Selbevio.Ipc;
using Selbevio.Player.Ipc;

namespace Selbevio.Local
{
    /// <summary>
    /// Index, serial, downloader and download state are read and written on the main thread;
    /// pool-thread work only scans the store or aborts a downloader.
    /// </summary>
    public class OfflineAudio
    {
        const string TAG = "OfflineAudio";
        /// <summary>
        /// 64 KiB read buffer handed to each HttpFileStoreDownloader.
        /// </summary>
        const int BUFFER_SIZE = 65536;
        /// <summary>
        /// Format requested from the web service when asking for playback info.
        /// </summary>
        const string FILE_TYPE = "mp3-enc";
        const string TEMP_KEY = "temp";
        /// <summary>
        /// A store entry named "key.version.&lt;this suffix&gt;" marks a download still in
        /// progress; BuildIndex treats its presence as a partial file.
        /// </summary>
        const string LOCK_FILE_SUFFIX = "downloading";

        FileStorage storage;
        HttpFileStoreDownloader downloader;
        bool ready;
        /// <summary>
        /// Maps each fully stored track to the playback-key version in its file name, so the data
        /// file for an entry is GetFileStoreKey(key, index[key]).
        /// </summary>
        Dictionary<ObjectKey, long> index = new Dictionary<ObjectKey, long>();
        /// <summary>
        /// Bumped on every start and cancel; each async step carries the value it began with and
        /// stops once the two differ.
        /// </summary>
        int request_serial;


        public event Action ReadyStateChanged;
        public event Action<ObjectKey, double> ProgressChanged;
        public event Action<ObjectKey> DownloadCompleted;
        public event Action<ObjectKey, bool> DownloadFailed;

        /// <summary>
        /// In the background process this subscribes to frontend messages once the backend exists.
        /// If the store is already available the state handler runs right away, so the index gets
        /// built without waiting for a StateChanged event.
        /// </summary>
        public OfflineAudio()
        {
            DownloadingTrackKey = null;

            if (Session.IsInBackgroundProcess)
            {
                ImplementationContainer<SelbevioPlayerBackend>.ImplementationReady += () =>
                {
                    ImplementationContainer<SelbevioPlayerBackend>.Implementation.MessageBus.MessagesAvailable += OnFrontendMessagesAvailable;
                };
            }

            storage = FileStorage.GetStorage("audio");
            storage.StateChanged += OnFileStoreStateChanged;

            if (storage.IsAvailable)
            {
                OnFileStoreStateChanged(storage, EventArgs.Empty);
            }
        }

        protected FileStorage Storage { get { return storage; } }


#region Public accessors

        /// <summary>
        /// Set only after playback info for the current request arrives; null while that request is
        /// pending and after completion, failure or cancel.
        /// </summary>
        protected TrackPlaybackInfo DownloadingTrackInfo { get; private set; }

        /// <summary>
        /// Reads 0 whenever no HTTP transfer exists, including during the info and key-file steps.
        /// </summary>
        public double Progress
        { get { return downloader == null ? 0 : downloader.State.PercentComplete; } }

        public bool IsReady
        { get { return ready; } }

        /// <summary>
        /// Keyed on DownloadingTrackKey rather than the downloader, so this is true from
        /// StartDownloadForTrackKey onward, before any HTTP transfer starts.
        /// </summary>
        public bool IsDownloading
        { get { return DownloadingTrackKey != null; } }

        public ObjectKey? DownloadingTrackKey { get; private set; }

#endregion


        /// <summary>
        /// BuildIndex asserts it is off the main thread and enumerates every stored file, so it is
        /// queued on the pool. Losing the store clears ready, which makes CanStreamTrack and
        /// GetStreamForTrack refuse every key.
        /// </summary>
        protected virtual void OnFileStoreStateChanged(object sender, EventArgs e)
        {
            ThreadPool.QueueUserWorkItem(state =>
            {
                if (storage.IsAvailable)
                {
                    BuildIndex();
                }
                else
                {
                    ready = false;
                }
            });
        }

        /// <summary>
        /// Only one download runs at a time: starting another cancels the current one, which raises
        /// DownloadFailed(old key, true) before the new key is set.
        /// </summary>
        public void StartDownloadForTrackKey(ObjectKey trackKey)
        {
            Log.Info(TAG, "Starting download for {0}", trackKey);

            if (IsDownloading)
            {
                CancelDownload();
            }

            // Otherwise the ProgressChanged event could get lost
            // Everything happens on the Main thread, so no race conditions with accessing this
            request_serial++;

            // Must be set before GetTrackInfo, which only logs a warning when no key is set.
            DownloadingTrackKey = trackKey;
            GetTrackInfo(request_serial);
        }

        /// <summary>
        /// The serial is bumped first so every pending callback of the current chain ignores its
        /// result.
        /// </summary>
        public void CancelDownload()
        {
            request_serial++;

            if (downloader != null)
            {
                // Captured in a local because the field is nulled right below while the abort runs
                // later on a pool thread.
                HttpFileStoreDownloader aborted_downloader = downloader;
                ThreadPool.QueueUserWorkItem (state =>
                {
                    // This can block up to ~8 seconds, so hand off to a background thread
                    aborted_downloader.Abort();
                });
                downloader = null;
            }
            DownloadingTrackInfo = null;

            // OnDownloadFailed also clears DownloadingTrackKey and DownloadingTrackInfo and
            // notifies listeners with tryAgain set to true.
            if (DownloadingTrackKey != null)
            {
                Log.Info(TAG, "Cancelling download for {0}", DownloadingTrackKey);
                OnDownloadFailed(true);
            }
        }

        /// <summary>
        /// True only after an index build has finished and the track was recorded as fully stored.
        /// </summary>
        public bool CanStreamTrack(ObjectKey trackKey)
        {
            return ready && index.ContainsKey(trackKey);
        }

        /// <summary>
        /// Blocks the caller until the store's read callback has run, then passes the stream and
        /// the audio length to callback. Unknown keys, or a store that is not ready, get
        /// callback(null, 0) at once.
        /// </summary>
        public void GetStreamForTrack(ObjectKey key, Action<Stream, int> callback)
        {
            if (!ready || !index.ContainsKey(key))
            {
                Log.Error(TAG, "GetStreamForTrack called with unknown key or before store was ready");
                callback(null, 0);
                return;
            }

            using ManualResetEvent wait = new ManualResetEvent(false);
            Stream stream = null;
            int length = 0;
            try
            {
                // The store entry starts with the encrypted playback key written by
                // WriteEncryptionKey, followed by the appended audio.
                storage.GetReadOnlyStream(GetFileStoreKey(key, index[key]), (k, s) =>
                {
                    stream = s;

                    byte[] r = new byte[48];
                    stream.Read(r, 0, r.Length);
                    // Length excludes the 48-byte header: a 1,000,048-byte entry reports 1,000,000
                    // bytes of audio.
                    length = (int) (s.Length - r.Length);

                    // The header is decrypted with the user key, and the result is used to wrap
                    // the rest of the underlying stream in a decrypting stream.
                    r = CryptoHelper.Decrypt(Session.UserKey, r);
                    stream = CryptoHelper.DecryptStream(r, s);

                    // Releases the WaitOne below once the stream is ready.
                    wait.Set();
                });
            }
            catch (Exception e)
            {
                // Reached when opening or reading throws on this thread; the event is still set so
                // WaitOne returns and callback gets (null, 0).
                if (stream != null)
                {
                    stream.Close();
                }
                stream = null;
                length = 0;
                wait.Set ();

                Log.Error(TAG, e, "Failed to open stream for track {0}. Assuming corruption and deleting file.", key);
                // Index changes belong on the main thread, so the removal of the suspect file is
                // proxied there.
                ThreadAssist.ProxyToMain (() => RemoveTrack(key));
            }

            // Returns once either the read callback or the catch block has set the event.
            wait.WaitOne();
            callback(stream, length);
        }

        /// <summary>
        /// Deletes the stored file and its index entry and broadcasts the change; untracked keys
        /// return false without touching storage.
        /// </summary>
        public bool RemoveTrack(ObjectKey trackKey)
        {
            if (index.ContainsKey(trackKey))
            {
                string file = GetFileStoreKey(trackKey, index[trackKey]);
                storage.Remove(file);
                bool removed = index.Remove(trackKey);
                BroadcastTracksChanged();
                return removed;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Empties both store and index; ready keeps its value and no change message is sent.
        /// </summary>
        public void Clear()
        {
            storage.Clear();
            index.Clear();
        }

        /// <summary>
        /// Builds a fresh index from store entry names: "abc.7" records abc at version 7, while
        /// "abc.7.downloading" excludes abc whether the lock is listed before or after its data
        /// file. Names that fail to parse are logged and skipped.
        /// </summary>
        private void BuildIndex()
        {
            ThreadAssist.AssertNotInMainThread();
            Dictionary<ObjectKey, long> new_index = new Dictionary<ObjectKey, long>(1000);
            Dictionary<ObjectKey, bool> delete_keys = new Dictionary<ObjectKey, bool>(10);
            // Only the foreground process deletes partial files; the background process just
            // leaves them out of its index.
            bool fg = !Session.IsInBackgroundProcess;

            using (Log.DebugTimer(TAG, "Build index"))
            {
                foreach (string filename in storage)
                {
                    string[] parts = filename.Split('.');
                    try
                    {
                        ObjectKey key = new ObjectKey(parts[0]);
                        long version = long.Parse(parts[1]);
                        // Other three-part names fall to the else branch and are indexed by their
                        // first two parts.
                        if (parts.Length == 3 && parts[2] == LOCK_FILE_SUFFIX)
                        {
                            Log.Info(TAG, "Found partially downloaded file {0}. Removing.", filename);
                            if (fg)
                            {
                                storage.Remove(filename);
                                storage.Remove(key + "." + version);
                            }
                            // Lock seen after the data file: drop the entry already added.
                            if (new_index.ContainsKey(key))
                            {
                                new_index.Remove(key);
                            }
                            else
                            {
                                // Lock seen first: remember the key so a later data file is
                                // skipped; the bool value is not used.
                                delete_keys[key] = true;
                            }
                        }
                        else if (!delete_keys.ContainsKey(key))
                        {
                            // A later file for the same key overwrites the recorded version.
                            new_index[key] = version;
                        }
                    }
                    catch (Exception e)
                    {
                        Log.Warning(TAG, "File {0} not in expected format. Exception {1}", filename, e);
                    }
                }
            }

            // The finished dictionary is handed to the main thread, where index is owned.
            ThreadAssist.ProxyToMain(() => SetNewIndex(new_index));
        }

        /// <summary>
        /// Swaps in the whole new index, sets ready and raises ReadyStateChanged. If the store
        /// became unavailable meanwhile, the result is dropped and ready stays false.
        /// </summary>
        private void SetNewIndex(Dictionary<ObjectKey, long> newIndex)
        {
            ThreadAssist.AssertInMainThread();
            if (storage.IsAvailable && newIndex != null)
            {
                index = newIndex;
                ready = true;
                if (ReadyStateChanged != null) { ReadyStateChanged(); }
            }
            else
            {
                Log.Error(TAG, "Call to SetNewIndex in unexpected state");
            }
        }

        /// <summary>
        /// Key "abc" at version 7 gives "abc.7".
        /// </summary>
        private static string GetFileStoreKey(ObjectKey key, long keyVersion)
        {
            return key.ToString() + "." + keyVersion;
        }

        /// <summary>
        /// Key "abc" at version 7 gives "abc.7.downloading".
        /// </summary>
        private static string GetFileStoreLockFileKey(ObjectKey key, long version)
        {
            return GetFileStoreKey(key, version) + "." + LOCK_FILE_SUFFIX;
        }

        /// <summary>
        /// The serial captured at start travels with the web request so OnTrackInfo can tell
        /// whether the request is still current.
        /// </summary>
        private void GetTrackInfo(int currentRequestSerial)
        {
            if (DownloadingTrackKey != null)
            {
                Session.WebService.GetPlaybackInfo(DownloadingTrackKey.GetValueOrDefault(), FILE_TYPE, false,
                    delegate (SelbevioResult<TrackPlaybackInfo> response)
                {
                    OnTrackInfo(response, currentRequestSerial);
                });
            }
            else
            {
                Log.Warning(TAG, "GetTrackInfo called at an unexpected time. No track key.");
            }
        }

        private void OnTrackInfo(SelbevioResult<TrackPlaybackInfo> response,
            int currentRequestSerial)
        {
            try
            {
                TrackPlaybackInfo info = response.Result;

                // The key check runs only on success; a failed response is judged by the serial
                // alone.
                if (response.Success && (info.TrackKey != DownloadingTrackKey.GetValueOrDefault() ||
                    DownloadingTrackKey == null))
                {
                    Log.Info(TAG, "Unexpected track key. Ignoring OnTrackInfo result.");
                    return;
                }

                if (currentRequestSerial != request_serial)
                {
                    Log.Info (TAG, "Unexpected request serial. Ignoring OnTrackInfo result.");
                    return;
                }

                // A failed info request is reported with tryAgain false; every later failure in
                // the chain passes true.
                if (!response.Success)
                {
                    Log.Error(TAG, response.Exception, "Failed to get playback info! Error:" + response.Exception.Message);
                    OnDownloadFailed(false);
                    return;
                }

                DownloadingTrackInfo = info;

                // Create the temp file
                string file = GetFileStoreLockFileKey(DownloadingTrackInfo.TrackKey, DownloadingTrackInfo.PlaybackKeyVersion);
                Log.Info(TAG, "Creating audio store lock file {0}", file);
                // Any earlier lock is removed before the one-byte marker is written, so a crash
                // from here on leaves a lock for BuildIndex to find.
                storage.Remove(file);
                storage.PutBytes(file, new byte[] { 0 },
                    delegate (object k, bool success)
                {
                    // Checks repeat because the PutBytes callback may run after a cancel or a new
                    // start.
                    if (info.TrackKey != DownloadingTrackKey.GetValueOrDefault() ||
                        DownloadingTrackKey == null)
                    {
                        Log.Info(TAG, "Unexpected track key after lock create. Ignoring result.");
                        return;
                    }

                    if (currentRequestSerial != request_serial)
                    {
                        Log.Info (TAG, "Unexpected request serial. Ignoring OnTrackInfo result after creating lock.");
                        return;
                    }

                    if (success)
                    {
                        WriteEncryptionKey(currentRequestSerial);
                    }
                    else
                    {
                        Log.Error(TAG, "Failed starting temp file");
                        OnDownloadFailed(true);
                    }
                });
            }
            catch (Exception e)
            {
                Log.Error(TAG, e, "Failed getting track info");
                OnDownloadFailed(true);
            }
        }

        /// <summary>
        /// Writes the encrypted playback key as the first bytes of the final data file; the
        /// downloader later appends the audio after it, which yields the layout GetStreamForTrack
        /// reads.
        /// </summary>
        private void WriteEncryptionKey(int currentRequestSerial)
        {
            if (DownloadingTrackInfo == null ||
                DownloadingTrackInfo.TrackKey != DownloadingTrackKey.GetValueOrDefault() ||
                DownloadingTrackKey == null)
            {
                Log.Info (TAG, "Unexpected track key in WriteEncryptionKey. Ignoring.");
                return;
            }

            if (currentRequestSerial != request_serial)
            {
                Log.Info (TAG, "Unexpected request serial. Ignoring WriteEncryptionKey.");
                return;
            }

            string key_file = GetFileStoreKey(DownloadingTrackInfo.TrackKey, DownloadingTrackInfo.PlaybackKeyVersion);
            Log.Info(TAG, "Creating audio store key file {0}", key_file);
            // The entry is removed first because the later download appends, and leftover bytes
            // would otherwise come before the key.
            storage.Remove(key_file);
            storage.PutBytes(key_file, DownloadingTrackInfo.EncryptedPlaybackKey,
                delegate (object key, bool success)
            {
                if (DownloadingTrackInfo == null ||
                    DownloadingTrackInfo.TrackKey != DownloadingTrackKey.GetValueOrDefault() ||
                    DownloadingTrackKey == null)
                {
                    Log.Info(TAG, "Unexpected track key after put. Ignoring result.");
                    return;
                }
                if (currentRequestSerial != request_serial)
                {
                    Log.Info(TAG, "Unexpected request serial. Ignoring WriteEncryptionKey PutBytes.");
                    return;
                }

                if (success)
                {
                    StartAudioDownload(currentRequestSerial);
                }
                else
                {
                    Log.Error(TAG, "Failed writing encrypted key file");
                    OnDownloadFailed(true);
                }
            });
        }

        /// <summary>
        /// Creates the HTTP downloader only when the serial and track info are current and no
        /// downloader exists. Append is true so the audio lands after the key bytes in the same
        /// entry.
        /// </summary>
        protected virtual void StartAudioDownload(int currentRequestSerial)
        {
            if (currentRequestSerial != request_serial)
            {
                Log.Info (TAG, "Unexpected request serial. Ignoring StartAudioDownload.");
                return;
            }

            if (DownloadingTrackInfo == null ||
                DownloadingTrackInfo.TrackKey != DownloadingTrackKey.GetValueOrDefault() ||
                DownloadingTrackKey == null)
            {
                Log.Error(TAG, "StartAudioDownload called with incorrect downloading_track_info");
                return;
            }
            if (downloader != null)
            {
                Log.Warning(TAG, "Downloader already present on call to StartAudioDownload");
                return;
            }

            string key_file = GetFileStoreKey(DownloadingTrackInfo.TrackKey, DownloadingTrackInfo.PlaybackKeyVersion);
            Log.Info(TAG, "Starting to download track for keyfile {0}", key_file);
            downloader = new HttpFileStoreDownloader()
            {
                BufferSize = BUFFER_SIZE,
                Uri = DownloadingTrackInfo.TrackUri,
                UserAgent = Session.WebService.UserAgent,
                Store = storage,
                Append = true,
                StoreKey = key_file,
            };
            // Each handler proxies itself to the main thread and ignores events whose source is no
            // longer the current downloader.
            downloader.Progress += OnDownloadProgress;
            downloader.FileStoreFinished += OnDownloadStorageFinished;
            downloader.Finished += OnDownloadFinished;
            downloader.Start();
        }

        private void OnDownloadProgress(HttpDownloader source)
        {
            if (!ThreadAssist.InMainThread)
            {
                ThreadAssist.ProxyToMain (() => OnDownloadProgress (source));
                return;
            }

            // An aborted downloader can still raise events; comparing source against the current
            // field filters them out.
            if (downloader != source)
            {
                Log.Info(TAG, "Ignoring progress event from old downloader");
                return;
            }

            if (ProgressChanged != null)
            {
                ProgressChanged (DownloadingTrackInfo.TrackKey, downloader.State.PercentComplete);
            }
        }

        /// <summary>
        /// Marks the track complete: the lock is removed and the index records the version.
        /// OnDownloadFinished reports success only when this index entry exists.
        /// </summary>
        private void OnDownloadStorageFinished(HttpDownloader source)
        {
            if (!ThreadAssist.InMainThread)
            {
                ThreadAssist.ProxyToMain (() => OnDownloadStorageFinished (source));
                return;
            }

            if (downloader != source)
            {
                Log.Info(TAG, "Ignoring storage finished event from old downloader");
                return;
            }

            Log.Info(TAG, "Download stored: {0}", downloader.State);

            if (downloader.State.Success && storage.Has(GetFileStoreKey(DownloadingTrackInfo.TrackKey, DownloadingTrackInfo.PlaybackKeyVersion)))
            {
                storage.Remove(GetFileStoreLockFileKey(DownloadingTrackInfo.TrackKey, DownloadingTrackInfo.PlaybackKeyVersion));
                index[DownloadingTrackInfo.TrackKey] = DownloadingTrackInfo.PlaybackKeyVersion;
            }
            else
            {
                Log.Error(TAG, "OnDownloadStorageFinished ignored, since file not stored.");
                // Don't fail successfull downloads because the store doesn't have the file.
            }
        }

        /// <summary>
        /// Success needs both a successful transfer state and an index entry. Otherwise the data
        /// and lock files are deleted and failure is reported with tryAgain true.
        /// </summary>
        private void OnDownloadFinished(HttpDownloader source)
        {
            if (!ThreadAssist.InMainThread)
            {
                ThreadAssist.ProxyToMain (() => OnDownloadFinished (source));
                return;
            }

            if (downloader != source)
            {
                Log.Info (TAG, "Ignoring finished event from old downloader");
                return;
            }

            Log.Info(TAG, "Download finished: {0}", downloader.State);

            if (downloader.State.Success && CanStreamTrack(DownloadingTrackInfo.TrackKey))
            {
                OnDownloadCompleted();
            }
            else
            {
                Log.Warning(TAG, "Download failed. Exception: " + downloader.State.FailureException);

                storage.Remove(GetFileStoreKey(DownloadingTrackInfo.TrackKey, DownloadingTrackInfo.PlaybackKeyVersion));
                storage.Remove(GetFileStoreLockFileKey(DownloadingTrackInfo.TrackKey, DownloadingTrackInfo.PlaybackKeyVersion));

                OnDownloadFailed(true);
            }
        }

        /// <summary>
        /// Download state is cleared before the handler runs, so the handler can start another
        /// download.
        /// </summary>
        protected virtual void OnDownloadCompleted()
        {
            ThreadAssist.AssertInMainThread();

            // The delegate is read into a local once, and that copy is the one tested and invoked
            // below.
            Action <ObjectKey> handler = DownloadCompleted;
            DownloadingTrackInfo = null;
            downloader = null;

            if (handler != null && DownloadingTrackKey != null)
            {
                ObjectKey tk = DownloadingTrackKey.GetValueOrDefault();
                DownloadingTrackKey = null;
                handler(tk);
            }

            // Lets the background process pick up the new file.
            BroadcastTracksChanged();
        }

        /// <summary>
        /// tryAgain is false only when the playback-info request failed; cancels, store failures
        /// and transfer failures pass true.
        /// </summary>
        protected virtual void OnDownloadFailed(bool tryAgain)
        {
            ThreadAssist.AssertInMainThread();

            Action <ObjectKey, bool> handler = DownloadFailed;
            DownloadingTrackInfo = null;
            downloader = null;

            if (handler != null && DownloadingTrackKey != null)
            {
                ObjectKey tk = DownloadingTrackKey.GetValueOrDefault();
                DownloadingTrackKey = null;
                handler(tk, tryAgain);
            }
        }

        /// <summary>
        /// Only the foreground process sends, and only when a background process exists and the
        /// frontend bus is set.
        /// </summary>
        void BroadcastTracksChanged()
        {
            if (Session.HasBackgroundProcess && !Session.IsInBackgroundProcess &&
                SelbevioPlayerFrontend.MessageBus != null)
            {
                SelbevioPlayerFrontend.MessageBus.SendIfRunning (new SyncedTracksChangedMessage());
            }
        }

        /// <summary>
        /// Handles messages in the background process: the first tracks-changed message in a batch
        /// queues one index rebuild, and break skips any later ones in that batch.
        /// </summary>
        void OnFrontendMessagesAvailable(object sender, MessagesAvailableEventArgs e)
        {
            foreach (Message m in e)
            {
                if (m is SyncedTracksChangedMessage)
                {
                    if (!Session.IsInBackgroundProcess)
                    {
                       Log.Warning (TAG, "Unexpected SyncedTracksChangedMessage received in main process.");
                       return;
                    }

                    ThreadPool.QueueUserWorkItem(state =>
                    {
                        if (storage.IsAvailable)
                        {
                            Log.Info(TAG, "Background AudioStore refreshing index");
                            BuildIndex();
                        }
                    });
                    break;
                }
            }
        }
    }
}
