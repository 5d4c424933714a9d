// Stand-in for the phone's audio device for running Selbevio in a terminal; not the product's code.
// A silent audio output: it consumes the decrypted audio of one track (the player backend's AudioStream) on its own
// thread at the track's pace, keeps the position, pauses, seeks, and says when the track has ended. It outputs no
// sound: the service's audio is made-up bytes, so the pace is the stream's length over the track's duration.
using System;
using System.IO;
using System.Threading;

using Hyena;

namespace Selbevio.Host
{
    public class SilentAudioOutput
    {
        const string TAG = "SilentAudioOutput";
        static readonly TimeSpan Tick = TimeSpan.FromMilliseconds (50);

        readonly object sync = new object ();
        Reader current;

        // Raised on the output's thread when the stream given to Open has been played to its end.
        public event Action<Stream> Ended;

        public double Volume { get; set; }

        // Whether a stream is open (playing or paused).
        public bool IsOpen {
            get { lock (sync) { return current != null; } }
        }

        public bool IsPlaying {
            get { lock (sync) { return current != null && current.Playing; } }
        }

        public TimeSpan Position {
            get {
                lock (sync) {
                    return current == null ? TimeSpan.Zero : current.Position;
                }
            }
        }

        // Takes the stream to play (closing the one before), paused at its start; duration is the track's.
        public void Open (Stream stream, TimeSpan duration)
        {
            if (stream == null) {
                throw new ArgumentNullException ("stream");
            }
            Close ();
            var track = new Reader (this, stream, duration);
            lock (sync) {
                current = track;
            }
            var thread = new Thread (track.Run) {
                IsBackground = true,
                Name = "SilentAudioOutput"
            };
            thread.Start ();
        }

        public void Play ()
        {
            SetPlaying (true);
        }

        public void Pause ()
        {
            SetPlaying (false);
        }

        // Moves to a time in the track (at most its end, where the track ends).
        public void Seek (TimeSpan position)
        {
            lock (sync) {
                if (current != null) {
                    current.SeekTo (position);
                }
            }
        }

        // Stops reading the stream (it is not disposed: it belongs to whoever opened it).
        public void Close ()
        {
            Reader track;
            lock (sync) {
                track = current;
                current = null;
            }
            if (track != null) {
                track.Stop ();
            }
        }

        void SetPlaying (bool playing)
        {
            lock (sync) {
                if (current != null) {
                    current.SetPlaying (playing);
                }
            }
        }

        void OnEnded (Reader track)
        {
            lock (sync) {
                if (current != track) {
                    return;
                }
            }
            var handler = Ended;
            if (handler != null) {
                handler (track.Stream);
            }
        }

        // One stream being played: what the device has read of it is kept, so that it can seek back.
        sealed class Reader
        {
            readonly SilentAudioOutput output;
            readonly TimeSpan duration;
            readonly MemoryStream read = new MemoryStream ();
            readonly object sync = new object ();
            long played;          // bytes played so far (the position)
            double owed;          // bytes due at the pace and not played yet
            bool playing, stopped, at_end;

            public Reader (SilentAudioOutput output, Stream stream, TimeSpan duration)
            {
                this.output = output;
                this.duration = duration;
                Stream = stream;
            }

            public Stream Stream { get; private set; }

            public bool Playing {
                get { lock (sync) { return playing; } }
            }

            public TimeSpan Position {
                get {
                    lock (sync) {
                        var pace = Pace;
                        return pace <= 0 ? TimeSpan.Zero : TimeSpan.FromSeconds (Math.Min (played / pace, duration.TotalSeconds));
                    }
                }
            }

            // Bytes per second of the track: the stream's length over the track's duration (0 while not known).
            double Pace {
                get {
                    if (duration <= TimeSpan.Zero) {
                        return 0;
                    }
                    try {
                        return Stream.Length / duration.TotalSeconds;
                    } catch (NotSupportedException) {
                        return 0;
                    } catch (ObjectDisposedException) {
                        return 0;
                    }
                }
            }

            public void SetPlaying (bool value)
            {
                lock (sync) {
                    playing = value;
                    Monitor.PulseAll (sync);
                }
            }

            public void SeekTo (TimeSpan position)
            {
                lock (sync) {
                    var pace = Pace;
                    var seconds = Math.Max (0, Math.Min (position.TotalSeconds, duration.TotalSeconds));
                    played = (long)(seconds * pace);
                    owed = 0;
                    Monitor.PulseAll (sync);
                }
            }

            public void Stop ()
            {
                lock (sync) {
                    stopped = true;
                    Monitor.PulseAll (sync);
                }
            }

            public void Run ()
            {
                var chunk = new byte [4096];
                var last = DateTime.UtcNow;
                try {
                    while (true) {
                        long target;
                        lock (sync) {
                            while (!stopped && !playing) {
                                Monitor.Wait (sync);
                                last = DateTime.UtcNow;
                            }
                            if (stopped) {
                                return;
                            }
                            var now = DateTime.UtcNow;
                            owed += (now - last).TotalSeconds * Pace;
                            last = now;
                            target = played + (long)owed;
                        }

                        // Read what the position needs (all at once after a seek forward)
                        while (read.Length < target && !at_end) {
                            int n = Stream.Read (chunk, 0, (int)Math.Min (chunk.Length, target - read.Length));
                            if (n <= 0) {
                                at_end = true;
                            } else {
                                read.Write (chunk, 0, n);
                            }
                        }

                        bool ended;
                        lock (sync) {
                            if (stopped) {
                                return;
                            }
                            // a seek meanwhile set its own position
                            if (target == played + (long)owed) {
                                long now_at = Math.Min (target, read.Length);
                                owed -= now_at - played;
                                played = now_at;
                            }
                            // Read gives 0 at the end of the audio, and also once the stream is closed under us
                            ended = at_end && played >= read.Length && Stream.CanRead;
                            if (!ended) {
                                Monitor.Wait (sync, Tick);
                            }
                        }
                        if (ended) {
                            Log.Info (TAG, "Played {0} bytes to the end", read.Length);
                            output.OnEnded (this);
                            return;
                        }
                    }
                } catch (Exception e) {
                    Log.Warning (TAG, "Reading the stream: {0}", e.Message);
                }
            }
        }
    }
}
