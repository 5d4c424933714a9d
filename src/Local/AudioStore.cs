#define LOGGING
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

using Hyena;
using Hyena.Downloader;
using Selbevio.Ipc;
using Selbevio.Net;
using Selbevio.Net.Selbevio.Local;
using Selbevio.Player;
using Selbevio.Player.Ipc;
using Selbevio.Data;

namespace Selbevio.Local
{
	/// <summary>
	/// Keeps encrypted track downloads in the "audio" FileStore under
	/// "&lt;track&gt;.&lt;version&gt;". A "&lt;track&gt;.&lt;version&gt;.downloading" lock file
	/// exists while a download runs. The index maps each track to its stored version, and download
	/// state changes on the main thread.
	/// </summary>
	public class AudioStore
	{
		const string TAG = "AudioStore";
		const int BUFFER_SIZE = 64 * 1024;

		const string FILE_TYPE = "mp3-enc";
		const string TEMP_KEY = "temp";
		// Store an empty file with this suffix while the download is in progress.
		// If the process exits unexpectedly, the file will remain in the store, and we'll cleanup on the next run.
		const string LOCK_FILE_SUFFIX = "downloading";

		FileStore store;
		protected FileStore Store {
			get { return store; }
		}

		HttpFileStoreDownloader downloader;
		bool ready;
		/// <summary>
		/// A rebuild replaces the whole dictionary rather than editing it, and the swap happens on
		/// the main thread.
		/// </summary>
		Dictionary<ObjectKey, long> index = new Dictionary<ObjectKey, long>();

		protected TrackPlaybackInfo DownloadingTrackInfo { get; private set; }

		// Fires when IsReady changes
		public event Action ReadyStateChanged;

		// Fires during downloads so consumer can update the UI.
		public event Action<ObjectKey, double> ProgressChanged;

		// Fires when a download succeeds 
		public event Action<ObjectKey> DownloadCompleted;
		
		// Fires when a download fails for whatever reason.
		public event Action<ObjectKey, bool> DownloadFailed;

		/// <value>
		/// true if the store has loaded a list of downloaded tracks.
		/// </value>
		public bool IsReady { get { return ready; } }

		/// <value>
		/// Current total progress % about empty AND completed downloads.
		/// 0 when missing downloader.
		/// </value>
		public double Progress { get { return downloader == null ? 0 : downloader.State.PercentComplete; } }

		/// <value>
		/// true if StartDownloadsForTrackKey hasn't yet completed for a key
		/// </value>
		public bool IsDownloading { get { return DownloadingTrackKey != null; } }
		public ObjectKey? DownloadingTrackKey { get; private set; }

		public AudioStore ()
		{
			// The background process rebuilds its index when the frontend reports
			// SyncedTracksChangedMessage.
			if (Session.IsInBackgroundProcess) {
				// If we're loaded in the background process, start listening to frontend messages
				ImplementationContainer<SelbevioPlayerBackend>.ImplementationReady += delegate {
					ImplementationContainer<SelbevioPlayerBackend>.Implementation.MessageBus.MessagesAvailable += OnFrontendMessagesAvailable;
				};
			}
			
			store = FileStore.GetStore ("audio");
			store.StateChanged += OnFileStoreStateChanged;

			// StateChanged may already have fired before this subscription existed.
			if (store.Available) {
				// handle the case where the file store was started before we are
				OnFileStoreStateChanged (store, EventArgs.Empty);
			}
		}

		protected virtual void OnFileStoreStateChanged (object sender, EventArgs e)
		{
			// for now all this is is to build the index
			ThreadPool.QueueUserWorkItem (
				delegate {
					if (store.Available) {
						BuildIndex ();
					} else {
						ready = false;
					}
				}
			);
		}

		/// <summary>
		/// Starts a download for trackKey.
		/// </summary>
		/// <param name='trackKey'>
		/// Track key for track to download.
		/// </param>
		public void StartDownloadForTrackKey (ObjectKey trackKey)
		{
			Log.Info (TAG, "Starting download for {0}", trackKey);
			// Only one download runs at a time. Cancelling raises DownloadFailed(key, true) for
			// the old track before the new key is set.
			if (IsDownloading) {
				CancelDownload ();
			}
			DownloadingTrackKey = trackKey;

			// The steps run in order: track info, lock file, key file, then the audio download.
			// Each step rechecks DownloadingTrackKey, so a cancelled or replaced download stops at
			// its next step.
			GetTrackInfo ();
		}

		public void CancelDownload ()
		{
			if (downloader != null) {
				var aborted_downloader = downloader;
				ThreadPool.QueueUserWorkItem (
					delegate {
						// Abort in the background, since it blocks while the downloader finishes, if it is still going
						aborted_downloader.Abort ();
					}
				);
				// Clearing this right away makes later events from the aborted downloader fail the
				// downloader != source checks.
				downloader = null;
			}
			DownloadingTrackInfo = null;

			if (DownloadingTrackKey != null) {
				Log.Info (TAG, "Cancelling download for {0}", DownloadingTrackKey);

				// OnDownloadFailed asserts the main thread, so cancelling an active download must
				// happen there.
				OnDownloadFailed (true);
			}
		}

		/// <param name="trackKey">
		/// A <see cref="ObjectKey"/>
		/// </param>
		/// <returns>
		/// true if the store is ready to serve this track.
		/// </returns>
		public bool CanStreamTrack (ObjectKey trackKey)
		{
			return ready && index.ContainsKey (trackKey);
		}

		/// <summary>
		/// Gets the stream for a downloaded track and passes it to the callback.
		/// Use CanStreamTrack to confirm the track is availble before calling.
		/// </summary>
		/// <param name='key'>
		/// The track's key
		/// </param>
		/// <param name='callback'>
		/// Callback to receive opened stream. This is always called on the current thread.
		/// </param>
		public void GetStreamForTrack (ObjectKey key, Action<Stream, int> callback)
		{
			if (!ready || !index.ContainsKey (key)) {
				Log.Error (TAG, "GetStreamForTrack called with unknown key or before store was ready");
				callback (null, 0);
				return;
			}
			
			// The store's callback may run on another thread. This waits for it so that callback
			// runs on the calling thread.
			using var wait = new ManualResetEvent(false);
			Stream ret_stream = null;
			int length = 0;
			try {
				store.GetReadOnlyStream (GetFileStoreKey (key, (long) index [key]), (k, s) => {
					ret_stream = s;
					// This is a stream with an encrypted key prefix. Decode the first 48 characters to create the encryption key, 
					// then skip 48 characters to get to the actual encrypted content.
					
					byte [] keyBytes = new byte[48];
					ret_stream.Read(keyBytes, 0, keyBytes.Length);
					length = (int)(s.Length - keyBytes.Length - 1); // We always write an extra byte for a newline at EOF
					
					keyBytes = CryptoHelper.Decrypt (Session.UserKey, keyBytes);
					ret_stream = CryptoHelper.DecryptStream (keyBytes, s);
					wait.Set ();
				});
			} catch (Exception e) {
				// Any failure to open or decrypt is treated as a corrupt file. The file is removed
				// on the main thread and callback gets (null, 0).
				if (ret_stream != null) {
					ret_stream.Close ();
				}
				ret_stream = null;
				length = 0;
				wait.Set ();
				Log.Error (TAG, e, "Failed to open stream for track {0}. Assuming corruption and deleting file.", key);
				ThreadAssist.ProxyToMain (() => {
					RemoveTrack (key);
				});
			}
			wait.WaitOne ();
			callback (ret_stream, length);
		}
		
		/// <summary>
		/// Removes the track from the audio store.
		/// </summary>
		/// <param name='trackKey'>
		/// Track key.
		/// </param>
		/// <returns>
		/// true if the track was successfully removed.
		/// </returns>
		public bool RemoveTrack (ObjectKey trackKey)
		{
			if (index.ContainsKey (trackKey)) {
				// Only the indexed version's file is removed. The background process is told about
				// the change.
				string store_key = GetFileStoreKey (trackKey, index [trackKey]);
				store.Remove (store_key);
				bool ret = index.Remove (trackKey);
				BroadcastTracksChanged ();
				return ret;
			} else {
				return false;
			}
		}
		
		/// <summary>
		/// Clears all stored files and resets the index.
		/// </summary>
		public void Clear ()
		{
			// Clear sends no broadcast and leaves IsReady unchanged.
			store.Clear ();
			index.Clear ();
		}

		#region Downloading
		/// <summary>
		/// Rebuilds index to match current store contents.
		/// Validate file names and cleanup incomplete files.
		/// </summary>
		void BuildIndex ()
		{
			ThreadAssist.AssertNotInMainThread ();

			var new_index = new Dictionary<ObjectKey, long> (1000); // big enough size for speed
			// This stores keys for which there are locks, indicating a problem
			var lockfile_keys = new Dictionary<ObjectKey, bool> (10);
			bool in_background = Session.IsInBackgroundProcess;

			using (Log.DebugTimer (TAG, "Build index")) {
				foreach (string key in store) {
					// For example, "abc.7" indexes abc at version 7, while "abc.7.downloading"
					// excludes abc. A name without a dot fails at parts[1] and lands in the catch.
					string[] parts = key.Split (new char[] { '.' });
					try {
						var track_key = new ObjectKey (parts [0]);
						long version = long.Parse (parts [1]);

						if (parts.Length == 3 && parts [2] == LOCK_FILE_SUFFIX) {
							// Lockfile. This file should not be in the store.
							// The app probably exited while a download was in progress.
							Log.Info(TAG, "Found partially downloaded file {0}. Removing.", key);
							// Only try to remove once (from main process, thus the !in_background)
							if (!in_background) {
								store.Remove (key);
								store.Remove (track_key + "." + version);
							}

							// Remove it from the new_index and indicate to skip
							// any other files for this track that we encounter
							if (new_index.ContainsKey (track_key)) {
								new_index.Remove (track_key);
							} else {
								lockfile_keys [track_key] = true;
							}
						} else if(!lockfile_keys.ContainsKey(track_key)) {
							new_index [track_key] = version;
						}
					} catch (Exception e) {
						Log.Warning (TAG, "File {0} not in expected format. Exception {1}", key, e);
					}
				}
			}

			// The index is swapped on the main thread, where the download callbacks read it.
			ThreadAssist.ProxyToMain (() => {
				SetNewIndex (new_index);
			});
		}

		/// <summary>
		/// Sets the new index, firing ready if it is present. Main thread only.
		/// </summary>
		/// <param name='newIndex'>
		/// Non-null index
		/// </param>
		void SetNewIndex (Dictionary<ObjectKey, long> newIndex)
		{
			ThreadAssist.AssertInMainThread ();

			// If the store went away during the build, the result is discarded.
			if (store.Available && newIndex != null) {
				index = newIndex;
				ready = true;
				if (ReadyStateChanged != null) {
					ReadyStateChanged ();
				}
			} else {
				Log.Error (TAG, "Call to SetNewIndex in unexpected state");
			}
		}

		static string GetFileStoreKey (ObjectKey key, long keyVersion)
		{
			return key.ToString () + "." + keyVersion;
		}

		static string GetFileStoreLockFileKey (ObjectKey key, long version)
		{
			return GetFileStoreKey (key, version) + "." + LOCK_FILE_SUFFIX;
		}

		void GetTrackInfo ()
		{
			if (DownloadingTrackKey != null) {
				Session.WebService.GetPlaybackInfo (DownloadingTrackKey.GetValueOrDefault (), FILE_TYPE, false, OnTrackInfo);
			}
		}

		void OnTrackInfo (SelbevioResult<TrackPlaybackInfo> response)
		{
			try {
				var info = response.Result;
				// A failed response may carry no Result, so the current key is used and the
				// failure still reaches the current download.
				var key = response.Success ? info.TrackKey : DownloadingTrackKey.GetValueOrDefault ();
				if (DownloadingTrackKey == null || key != DownloadingTrackKey.GetValueOrDefault()) {
					Log.Info (TAG, "Unexpected track key. Ignoring result.");
					return;
				}

				if (!response.Success) {
					Log.Error (TAG, response.Exception, "Failed to get playback info! Error:" + response.Exception.Message);
					OnDownloadFailed (false);
					return;
				}

				DownloadingTrackInfo = info;

				// Temp file
				string lock_file_key = GetFileStoreLockFileKey (DownloadingTrackInfo.TrackKey, DownloadingTrackInfo.PlaybackKeyVersion);
				Log.Info (TAG, "Creating audio store lock file {0}", lock_file_key);

				// An old lock file is removed before the new one is written.
				store.Remove (lock_file_key);

				// Store a one-byte lockfile while we download. If the process ends unexpectedly at least
				// we'll know there was a lockfile so can remove the file
				store.PutBytes (lock_file_key, new byte[]{0}, (k, success) => {
					var t_key = info.TrackKey;
					if (DownloadingTrackKey == null || t_key != DownloadingTrackKey.GetValueOrDefault()) {
						Log.Info (TAG, "Unexpected track key after lock create. Ignoring result.");
						return;
					}
					// Create encrpytion key file
					if (success) {
						WriteEncryptionKey ();
					} else {
						Log.Error (TAG, "Failed starting temp file");
						OnDownloadFailed (true);
						return;
					}
				} ); /* <- end callback */
			} catch (Exception e) {
				Log.Error (TAG, e, "Failed getting track info");
				OnDownloadFailed (true);
			}
		}

		void WriteEncryptionKey ()
		{
			if (DownloadingTrackInfo == null || DownloadingTrackInfo.TrackKey != DownloadingTrackKey.GetValueOrDefault()) {
				Log.Info (TAG, "Unexpected track key in WriteEncryptionKey. Ignoring.");
				return;
			}
			// The key file has the same name as the audio file. The downloader appends the audio
			// to it, which gives the key-prefix layout GetStreamForTrack reads.
			string key_file_key = GetFileStoreKey (DownloadingTrackInfo.TrackKey, DownloadingTrackInfo.PlaybackKeyVersion);

			Log.Info (TAG, "Creating audio store key file {0}", key_file_key);
			store.Remove (key_file_key);
			
			store.PutBytes (key_file_key, DownloadingTrackInfo.EncryptedPlaybackKey, (key, success) => {
				if (DownloadingTrackInfo == null ||
				    DownloadingTrackInfo.TrackKey != DownloadingTrackKey.GetValueOrDefault()) {
					Log.Info (TAG, "Unexpected track key after put. Ignoring result.");
					return;
				}
				if (success) {
					StartAudioDownload ();
				} else {
					Log.Error (TAG, "Failed writing encrypted key file");
					OnDownloadFailed (true);
					return;
				}
			});
		}

		/// <summary>
		/// Starts an audio download, using the DownloadingTrackInfo.
		/// </summary>
		protected virtual void StartAudioDownload ()
		{
			if (DownloadingTrackInfo == null || DownloadingTrackInfo.TrackKey != DownloadingTrackKey.GetValueOrDefault()) {
				Log.Error (TAG, "StartAudioDownload called with incorrect downloading_track_info");
				return;
			}

			if (downloader != null) {
				Log.Warning (TAG, "Downloader already present on call to StartAudioDownload");
				return;
			}

			string key_file_key = GetFileStoreKey (DownloadingTrackInfo.TrackKey, DownloadingTrackInfo.PlaybackKeyVersion);

			Log.Info (TAG, "Starting to download track for keyfile {0}", key_file_key);
			
			downloader = new HttpFileStoreDownloader () {
				BufferSize = BUFFER_SIZE,
				Uri = DownloadingTrackInfo.TrackUri,
				UserAgent = Session.WebService.UserAgent,
				Store = store,
				Append = true,
				StoreKey = key_file_key,
			};
			
			downloader.Progress += OnDownloadProgress;
			downloader.FileStoreFinished += OnDownloadStorageFinished;
			downloader.Finished += OnDownloadFinished;
			
			downloader.Start ();
		}

		void OnDownloadProgress (HttpDownloader source)
		{
			// Downloader events arrive on other threads and are re-posted to the main thread.
			// State is touched only there.
			if (!ThreadAssist.InMainThread) {
				ThreadAssist.ProxyToMain (() => {
					OnDownloadProgress (source);
				});
			} else {
				if (downloader != source) {
					Log.Info (TAG, "Ignoring progress event from old downloader");
					return;
				}
				
				var StateChanged = ProgressChanged;
				if (StateChanged != null) {
					StateChanged (DownloadingTrackInfo.TrackKey, downloader.State.PercentComplete);
				}
			}
		}
		
		void OnDownloadStorageFinished (HttpDownloader source)
		{
			if (!ThreadAssist.InMainThread) {
				ThreadAssist.ProxyToMain (() => {
					OnDownloadStorageFinished (source);
				});
			} else {
				// If this isn't the current downloader, ignore the event. For instance, if you cancel
				// a download and immediately start a new one for the same track, this might occur.
				if (downloader != source) {
					Log.Info (TAG, "Ignoring storage finished event from old downloader");
					return;
				}
				
				var state = downloader.State;
				Log.Info (TAG, "Download stored: {0}", state);
				
				// The lock file is removed and the index updated only once the data file exists.
				// OnDownloadFinished counts the download as complete only if this index entry is
				// present.
				if (state.Success && store.Has(GetFileStoreKey(DownloadingTrackInfo.TrackKey, DownloadingTrackInfo.PlaybackKeyVersion))) {
					// Remove the lock file
					var lock_file_key = GetFileStoreLockFileKey (DownloadingTrackInfo.TrackKey, DownloadingTrackInfo.PlaybackKeyVersion);
					store.Remove (lock_file_key);
					// Add to index
					index [DownloadingTrackInfo.TrackKey] = DownloadingTrackInfo.PlaybackKeyVersion;
				} else {
					Log.Error (TAG, "OnDownloadStorageFinished ignored, since file not stored.");
				}
			}
		}
		
		void OnDownloadFinished (HttpDownloader source)
		{
			if (!ThreadAssist.InMainThread) {
				ThreadAssist.ProxyToMain (() => {
					OnDownloadFinished (source);
				});
			} else {
				// If this isn't the current downloader, ignore the event. For instance, if you cancel
				// a download and immediately start a new one for the same track, this might occur.
				if (downloader != source) {
					Log.Info (TAG, "Ignoring finished event from old downloader");
					return;
				}
				
				var state = downloader.State;
				Log.Info (TAG, "Download finished: {0}", state);
				
				if (state.Success && CanStreamTrack (DownloadingTrackInfo.TrackKey)) {
					OnDownloadCompleted ();
				} else {
					// Failed
					Log.Warning (TAG, "Download failed. Exception: " + downloader.State.FailureException);
					// Both files are removed, so neither a partial file nor a lock file remains.
					store.Remove (GetFileStoreKey (DownloadingTrackInfo.TrackKey, DownloadingTrackInfo.PlaybackKeyVersion));
					store.Remove (GetFileStoreLockFileKey (DownloadingTrackInfo.TrackKey, DownloadingTrackInfo.PlaybackKeyVersion));
					OnDownloadFailed (true);
				}
			}
		}
		
		protected virtual void OnDownloadCompleted ()
		{
			ThreadAssist.AssertInMainThread ();
			var DownloadedCompleted = DownloadCompleted;
			// Copy key for firing event later; the download is over whether or not anyone listens
			ObjectKey key = ObjectKey.INVALID;
			if (DownloadingTrackKey != null) {
				key = DownloadingTrackKey.GetValueOrDefault();
				
				// State is cleared before the event is raised, so a handler can start another
				// download without cancelling this one.
				DownloadingTrackKey = null;
				DownloadingTrackInfo = null;
				downloader = null;
				
				if (DownloadedCompleted != null) {
					DownloadedCompleted (key);
				}
			}
			// This broadcasts even when no download was active.
			BroadcastTracksChanged ();
		}
		
		protected virtual void OnDownloadFailed (bool tryAgain)
		{
			ThreadAssist.AssertInMainThread ();
			var DownloadedFailed = DownloadFailed;
			// Copy key for firing event later; the download is over whether or not anyone listens
			ObjectKey key = ObjectKey.INVALID;
			if (DownloadingTrackKey != null) {
				key = DownloadingTrackKey.GetValueOrDefault();
				
				DownloadingTrackKey = null;
				DownloadingTrackInfo = null;
				downloader = null;
				
				if (DownloadedFailed != null) {
					DownloadedFailed (key, tryAgain);
				}
			}
		}
		#endregion

		#region Track Sync
		/// <summary>
		/// If we are the main process and a background process exists, broadcast that tracks have changed (call whenever we make a change)
		/// </summary>
		void BroadcastTracksChanged ()
		{
			// Only the main process broadcasts, and only when a background process exists.
			if (Session.HasBackgroundProcess && !Session.IsInBackgroundProcess && 
			    SelbevioPlayerFrontend.MessageBus != null) {
				SelbevioPlayerFrontend.MessageBus.SendIfRunning (new SyncedTracksChangedMessage());
			}
		}
		
		/// <summary>
		/// Listen for messages from the frontend (background process only)
		/// </summary>
		void OnFrontendMessagesAvailable (object sender, MessagesAvailableEventArgs e)
		{
			// A batch triggers at most one rebuild, however many of these messages it holds.
			foreach (var message in e) {
				if (message is SyncedTracksChangedMessage) {
					if (!Session.IsInBackgroundProcess) {
						Log.Warning (TAG, "Unexpected SyncedTracksChangedMessage received in main process.");
						break;
					}
					ThreadPool.QueueUserWorkItem (state => {
						if (store.Available) {
							Log.Info (TAG, "Background AudioStore refreshing index");
							BuildIndex ();
						}
					});
					break;
				}
			}
		}
		#endregion
	}
}
