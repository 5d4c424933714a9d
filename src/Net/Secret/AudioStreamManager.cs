/*
 * Creates, tracks and disposes AudioStream instances, giving each a ring buffer sized from the
 * process's spare memory and split among the live streams. Load builds a stream under the lock on
 * the streams set, subscribes to its five events and then starts it. Each stream event is passed
 * on through the matching public event. An error from a stream is passed on first and then unloads
 * that stream. Unload and UnloadAll detach the handlers and dispose any stream that is not already
 * disposed.
 */
using System;
using System.Collections.Generic;

using Hyena;
using Hyena.Collections;

using Selbevio.Common.Network;
using Selbevio.Common.Utility;
using Selbevio.Data;
using Selbevio.Local;
using Selbevio.Player;

namespace Selbevio.Net.Secret
{
    public class AudioStreamManager
    {
        const string TAG = "AudioStreamManager";
        const int DEFAULT_MEMORY_SIZE = 1048576; // 1MB
        const int MAX_MEMORY_SIZE = 12582912; // 12MB

        OfflineAudio audio_store;

        public AudioStreamManager (OfflineAudio audioStore)
        {
            audio_store = audioStore;
        }

        public event Action<AudioStream> StreamReady;
        public event Action<AudioStream> StreamFullyLoaded;
        public event Action<AudioStream> StreamLengthChanged;
        public event Action<AudioStream> StreamDownloadProgress;
        public event Action<AudioStream, TrackPlaybackInfoError, Exception> StreamError;

        /// <summary>
        /// Live streams. The set is also the lock that guards every add, every remove and the count
        /// read while sizing buffers.
        /// </summary>
        readonly HashSet<AudioStream> streams = new HashSet<AudioStream> ();

        public AudioStream Load (PlaybackKey key, bool highQualityStream, bool manualPlay, string rangeRequest = null)
        {
            AudioStream stream;
            // CreateAudioStream reads streams.Count, so creating and inserting share one lock and
            // each concurrent load counts the streams already added.
            lock (streams) {
                stream = CreateAudioStream (key, rangeRequest);
                streams.Add (stream);
            }

            // Started only once it is in the set with its handlers attached, so events raised from
            // Start reach the manager's relays.
            stream.Start (highQualityStream, manualPlay);
            return stream;
        }

        public void Unload (AudioStream stream)
        {
            lock (streams) {
                if (stream != null) {
                    Unhook (stream);
                }

                // Remove runs even for a null or already disposed stream; HashSet.Remove just
                // returns false when the item is absent.
                streams.Remove (stream);
            }
        }

        public void UnloadAll ()
        {
            lock (streams) {
                try {
                    foreach (AudioStream stream in streams) {
                        Unhook (stream);
                    }
                    streams.Clear ();
                } catch (Exception e) {
                    Log.Error (TAG, e, "Exception unloading all streams");
                }                
            }
        }

        AudioStream CreateAudioStream (PlaybackKey key, string rangeRequest)
        {
            // A quarter of the headroom between the process memory limit and current usage. With
            // no current process this is 0, which falls back to the 1MB default.
            var limit = ApplicationProcess.Current == null ? 0 : (int)((ApplicationProcess.Current.MemoryUsageLimit - ApplicationProcess.Current.CurrentMemoryUsage) * 0.25);
            if (limit <= 0) {
                Log.Warning (TAG, "ApplicationProcess.Current is null, assuming default");
                limit = DEFAULT_MEMORY_SIZE;
            } else if (limit > MAX_MEMORY_SIZE) {
                Log.Info (TAG, "Clipping memory usage to our maximum");
                limit = MAX_MEMORY_SIZE;
            }

            // Provide the equivalent of +1 stream (the currently playing one) to other users
            var stream_count = streams.Count + 1;
            // Example: 100MB of headroom gives 25MB, which is clipped to 12582912 bytes. With two
            // streams loaded, stream_count is 3 and the new buffer gets 12582912 / 4 = 3145728
            // bytes.
            limit /= stream_count + 1; // + 1 for our current request (which hasn't been added, yet)

            var buffer = new BlockingRingBuffer<byte> (limit) { Blocking = true };
            var stream = new AudioStream(audio_store, key, buffer, rangeRequest);
            stream.Ready += OnStreamReady;
            stream.FullyLoaded += OnStreamFullyLoaded;
            stream.LengthChanged += OnStreamLengthChanged;
            stream.DownloadProgress += OnStreamDownloadProgress;
            stream.Error += OnStreamError;

            return stream;
        }

        void Unhook (AudioStream stream)
        {
            // A stream that is already disposed is left alone, so a second Unload of the same
            // stream does nothing here.
            if (stream.IsDisposed) {
                return;
            }

            stream.Ready -= OnStreamReady;
            stream.FullyLoaded -= OnStreamFullyLoaded;
            stream.LengthChanged -= OnStreamLengthChanged;
            stream.DownloadProgress -= OnStreamDownloadProgress;
            stream.Error -= OnStreamError;
            stream.Dispose ();
        }

        void OnStreamLengthChanged (AudioStream stream)
        {
            // The delegate is copied first so that a handler removed on another thread between the
            // null check and the call cannot cause a null invocation. The other relays work the
            // same way.
            var evt = StreamLengthChanged;
            if (evt != null) {
                evt (stream);
            }
        }

        void OnStreamReady (AudioStream stream)
        {
            var evt = StreamReady;
            if (evt != null) {
                evt (stream);
            }
        }

        void OnStreamFullyLoaded (AudioStream stream)
        {
            var evt = StreamFullyLoaded;
            if (evt != null) {
                evt (stream);
            }
        }

        void OnStreamError (AudioStream stream, TrackPlaybackInfoError error, Exception exception = null)
        {
            var evt = StreamError;
            if (evt != null) {
                evt (stream, error, exception);
            }

            // The error is passed on before unloading, so subscribers get the stream before it is
            // unhooked and disposed.
            Unload (stream);
        }

        void OnStreamDownloadProgress (AudioStream stream)
        {
            var evt = StreamDownloadProgress;
            if (evt != null) {
                evt (stream);
            }
        }
    }
}
