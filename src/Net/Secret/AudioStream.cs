using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading;

using Hyena;
using Hyena.Collections;

using Selbevio.Data;
using Selbevio.Data.Models;
using Selbevio.Local;
using Selbevio.Player;

namespace Selbevio.Net.Secret
{
    // The audio of one track for the player backend, made by AudioStreamManager.Load. The player reads it as a
    // read-only, forward-only Stream (SelbevioPlayerBackend.CurrentStream, in the platform's LoadStreamForPlayback):
    // Read waits for data and returns 0 at the end of the track, or once the stream is disposed.
    //
    // Start returns at once. A track synced to the device (OfflineAudio.CanStreamTrack) is read from its file
    // with OfflineAudio.GetStreamForTrack. Any other track asks the service for getPlaybackInfo (stream type
    // STREAM_TYPE, or HIGH_QUALITY_STREAM_TYPE), decrypts the playback key with the user key, GETs the track URL
    // and decrypts the body with CryptoHelper.DecryptStream (playback key). A range request goes to that GET as its
    // Range header: the body is IV || AES-CBC blocks, so "bytes=<16 n>-" gives the audio from byte 16 n on (the
    // block before serves as the IV).
    //
    // A worker thread writes the decrypted audio into the ring buffer given by the manager, which blocks it when
    // full: only the buffer's size is read ahead of the player. The events are raised on that thread: LengthChanged
    // when Length is known (an estimate until the end, then exact), Ready with the first audio in the buffer,
    // DownloadProgress after each chunk (PercentDownloaded, 0 to 1), FullyLoaded when all the audio is in the
    // buffer, Error when the playback info, the download, the file or the decryption fails (the manager then
    // unloads the stream). Nothing is raised after Dispose.
    public class AudioStream : Stream
    {
        const string TAG = "AudioStream";
        const string STREAM_TYPE = "mp3-enc";
        const string HIGH_QUALITY_STREAM_TYPE = "mp3-enc-hq";
        /// <summary>
        /// One AES block, the IV that leads the encrypted body.
        /// </summary>
        const int IV_SIZE = 16;
        const int CHUNK_SIZE = 16384;

        /// <summary>
        /// Shared by all streams. It has no timeout because a download stays open while the full
        /// buffer holds the worker back, which can last the whole track. Dispose ends it through
        /// cancel.
        /// </summary>
        static readonly System.Net.Http.HttpClient http = new System.Net.Http.HttpClient () {
            Timeout = Timeout.InfiniteTimeSpan
        };

        readonly OfflineAudio store;
        readonly BlockingRingBuffer<byte> buffer;
        readonly string range_request;
        readonly CancellationTokenSource cancel = new CancellationTokenSource ();
        readonly object sync = new object ();

        /// <summary>
        /// Set on the disposing thread and read on the worker and reader threads, hence volatile.
        /// </summary>
        volatile bool disposed;
        volatile bool ready;
        /// <summary>
        /// -1 while unknown; Length throws until it is set.
        /// </summary>
        long length = -1;
        long position;
        double percent_downloaded;

        public AudioStream (OfflineAudio store, PlaybackKey key, BlockingRingBuffer<byte> buffer, string rangeRequest)
        {
            this.store = store;
            this.buffer = buffer;
            range_request = rangeRequest;
            PlaybackKey = key;
        }

        public event Action<AudioStream> Ready;
        public event Action<AudioStream> FullyLoaded;
        public event Action<AudioStream> LengthChanged;
        public event Action<AudioStream> DownloadProgress;
        public event Action<AudioStream, TrackPlaybackInfoError, Exception> Error;

        public PlaybackKey PlaybackKey { get; private set; }
        public Track Track { get; private set; }
        public bool IsManualPlay { get; private set; }
        public bool IsOfflineStreamable { get; private set; }

        public bool IsReady {
            get { return ready; }
        }

        public bool IsDisposed {
            get { return disposed; }
        }

        public double PercentDownloaded {
            get { lock (sync) { return percent_downloaded; } }
        }

        public void Start (bool highQualityStream, bool manualPlay)
        {
            IsManualPlay = manualPlay;
            // Without an offline store, every track comes from the network.
            IsOfflineStreamable = store != null && store.CanStreamTrack (PlaybackKey.ObjectKey);

            if (IsOfflineStreamable) {
                StartWorker (LoadOffline);
                return;
            }

            var type = highQualityStream ? HIGH_QUALITY_STREAM_TYPE : STREAM_TYPE;
            Session.WebService.GetPlaybackInfo (PlaybackKey.ObjectKey, type, manualPlay, result => {
                // On the main thread, possibly before Start returns: the worker goes on from here
                StartWorker (() => LoadFromNetwork (result));
            });
        }

        void StartWorker (Action load)
        {
            var thread = new Thread (() => {
                // If the stream was disposed before the thread ran, nothing is loaded and nothing
                // is raised.
                if (disposed) {
                    return;
                }

                try {
                    load ();
                } catch (Exception e) {
                    // Failures the load does not map itself are reported as Unknown.
                    OnError (TrackPlaybackInfoError.Unknown, e);
                }
            });
            thread.Name = "AudioStream " + PlaybackKey.ObjectKey;
            thread.IsBackground = true;
            thread.Start ();
        }

        void LoadOffline ()
        {
            Track = ModelFactory.Load<Track> (ObjectType.FromRealType (typeof (Track)), PlaybackKey.ObjectKey);

            Stream source = null;
            int size = 0;
            // source is checked right after the call, so a callback not yet run counts as a
            // missing file.
            store.GetStreamForTrack (PlaybackKey.ObjectKey, (s, l) => {
                source = s;
                size = l;
            });

            if (source == null) {
                OnError (TrackPlaybackInfoError.NotFound, null);
                return;
            }

            // size is the length of the encrypted body: the IV, then the audio and its padding
            Fill (source, size - IV_SIZE, TrackPlaybackInfoError.InvalidStream);
        }

        void LoadFromNetwork (SelbevioResult<TrackPlaybackInfo> result)
        {
            var info = result.Result;
            // info is read before the check because on failure it still carries the Error to
            // report.
            if (!result.Success) {
                OnError (info.Error, result.Exception);
                return;
            }

            Track = info.Track;

            byte [] playback_key;
            try {
                playback_key = CryptoHelper.Decrypt (Session.UserKey, info.EncryptedPlaybackKey);
            } catch (Exception e) {
                OnError (TrackPlaybackInfoError.InvalidStream, e);
                return;
            }

            HttpResponseMessage response;
            try {
                var request = new HttpRequestMessage (HttpMethod.Get, info.TrackUri);
                request.Headers.TryAddWithoutValidation ("User-Agent", Session.WebService.UserAgent);
                if (range_request != null) {
                    request.Headers.TryAddWithoutValidation ("Range", range_request);
                }
                // ResponseHeadersRead returns once the headers arrive, so the body is streamed
                // through the ring buffer rather than held in memory.
                response = http.Send (request, HttpCompletionOption.ResponseHeadersRead, cancel.Token);
            } catch (Exception e) {
                OnError (TrackPlaybackInfoError.Network, e);
                return;
            }

            using (response) {
                if (!response.IsSuccessStatusCode) {
                    var error = response.StatusCode == HttpStatusCode.NotFound ? TrackPlaybackInfoError.NotFound
                              : response.StatusCode == HttpStatusCode.Forbidden ? TrackPlaybackInfoError.NotAllowed
                              : TrackPlaybackInfoError.Network;
                    OnError (error, new HttpRequestException (String.Format ("HTTP {0} for the audio of {1}",
                        (int)response.StatusCode, PlaybackKey), null, response.StatusCode));
                    return;
                }

                // -1 without a Content-Length header. With a Range header it is the length of the
                // part sent.
                var size = response.Content.Headers.ContentLength ?? -1;
                Stream body;
                try {
                    body = CryptoHelper.DecryptStream (playback_key, response.Content.ReadAsStream (cancel.Token));
                } catch (Exception e) {
                    OnError (TrackPlaybackInfoError.Network, e);
                    return;
                }

                // Example: a 1,040-byte body gives 1,024 expected bytes. A body of 16 bytes or
                // less gives no estimate.
                Fill (body, size < 0 ? -1 : size - IV_SIZE, TrackPlaybackInfoError.Network);
            }
        }

        // Copies the decrypted audio into the buffer; expectedLength is at most 16 bytes over the real length
        // (the padding), or negative when unknown
        void Fill (Stream source, long expectedLength, TrackPlaybackInfoError readError)
        {
            long loaded = 0;

            using (source) {
                try {
                    if (expectedLength > 0) {
                        UpdateLength (expectedLength);
                    }

                    var chunk = new byte [Math.Min (CHUNK_SIZE, buffer.Capacity)];
                    int read;
                    // The token lets Dispose end a read that waits on the network.
                    while ((read = source.ReadAsync (chunk, 0, chunk.Length, cancel.Token).GetAwaiter ().GetResult ()) > 0) {
                        buffer.Write (chunk, 0, read);
                        loaded += read;

                        lock (sync) {
                            // Capped at 1 in case the estimate falls short. Without an estimate it
                            // stays 0 until the end sets 1.
                            percent_downloaded = expectedLength > 0 ? Math.Min (1.0, (double)loaded / expectedLength) : 0.0;
                        }

                        if (!ready) {
                            OnReady ();
                        }
                        Raise (DownloadProgress);
                    }
                } catch (Exception e) {
                    // After Dispose the failure follows from the disposal, so it is not reported.
                    if (!disposed) {
                        // A decryption failure points at the data or the key rather than the
                        // transfer.
                        OnError (e is CryptographicException ? TrackPlaybackInfoError.InvalidStream : readError, e);
                    }
                    return;
                }
            }

            // Dispose already closed the buffer; no final length or events follow.
            if (disposed) {
                return;
            }

            Log.Info (TAG, "Loaded {0}: {1} bytes", this, loaded);
            buffer.CompleteAdding ();
            // The exact count replaces the estimate: with 1,024 estimated and 1,010 loaded,
            // LengthChanged is raised again.
            UpdateLength (loaded);

            lock (sync) {
                percent_downloaded = 1.0;
            }

            // An empty source gets Ready here, with Length 0.
            if (!ready) {
                OnReady ();
            }
            Raise (DownloadProgress);
            Raise (FullyLoaded);
        }

        void UpdateLength (long newLength)
        {
            lock (sync) {
                if (length == newLength) {
                    return;
                }
                length = newLength;
            }

            // Raised outside the lock, so a slow handler does not hold up Length or
            // PercentDownloaded on other threads.
            Raise (LengthChanged);
        }

        void OnReady ()
        {
            // Set before the event so a handler already sees IsReady.
            ready = true;
            Raise (Ready);
        }

        void OnError (TrackPlaybackInfoError error, Exception exception)
        {
            if (disposed) {
                return;
            }

            Log.Warning (TAG, "{0} failed: {1} {2}", this, error, exception == null ? null : exception.Message);
            // Copied first so a handler removed in the meantime cannot leave a null call.
            var handler = Error;
            if (handler != null) {
                handler (this, error, exception);
            }
        }

        void Raise (Action<AudioStream> handler)
        {
            if (handler != null && !disposed) {
                handler (this);
            }
        }

        #region Stream

        public override bool CanRead {
            get { return !disposed; }
        }

        public override bool CanSeek {
            get { return false; }
        }

        public override bool CanWrite {
            get { return false; }
        }

        public override long Length {
            get {
                lock (sync) {
                    if (length < 0) {
                        throw new NotSupportedException ("The length of the stream is not known yet");
                    }
                    return length;
                }
            }
        }

        public override long Position {
            get { return Interlocked.Read (ref position); }
            set { throw new NotSupportedException (); }
        }

        public override int Read (byte [] data, int offset, int count)
        {
            // 0 reads as end of stream to the player.
            if (disposed) {
                return 0;
            }

            int read = buffer.Read (data, offset, count);
            // Counts bytes handed to the reader, from 0 even when a range request skipped the
            // start.
            Interlocked.Add (ref position, read);
            return read;
        }

        public override void Flush ()
        {
        }

        public override long Seek (long offset, SeekOrigin origin)
        {
            throw new NotSupportedException ();
        }

        public override void SetLength (long value)
        {
            throw new NotSupportedException ();
        }

        public override void Write (byte [] data, int offset, int count)
        {
            throw new NotSupportedException ();
        }

        // Stops the worker (a download in progress is cancelled, a full buffer lets it go) and ends the reads
        protected override void Dispose (bool disposing)
        {
            // A second Dispose does nothing.
            if (disposing && !disposed) {
                disposed = true;
                // Order: the cancel ends a waiting download read, CompleteAdding frees a Write or
                // Read blocked on the buffer, and Clear drops what is left so no further audio is
                // read.
                cancel.Cancel ();
                buffer.CompleteAdding ();
                buffer.Clear ();
            }

            base.Dispose (disposing);
        }

        #endregion

        public override string ToString ()
        {
            return String.Format ("[AudioStream {0}{1}{2}]", PlaybackKey,
                IsOfflineStreamable ? " offline" : String.Empty, IsManualPlay ? " manual" : String.Empty);
        }
    }
}
