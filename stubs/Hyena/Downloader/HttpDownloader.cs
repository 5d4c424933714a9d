// Replacement for part of the Hyena library (Banshee's utility library), written from the callers in src/.
// HttpDownloader: an HTTP GET of Uri on its own thread (System.Net.Http). Each chunk read is put in State.Buffer and
// OnBufferUpdated () is called (the base raises Progress); at the end, success or not (also after Abort ()),
// State.Success / FailureException are set and OnFinished () is called once (the base raises Finished). Subclasses
// (HttpFileStoreDownloader) write the chunks to a file in OnBufferUpdated and close it in OnFinished. Events are
// raised on the download thread. Only a 2xx body is passed on; other statuses fail the download.
using System;
using System.IO;
using System.Net.Http;
using System.Threading;

namespace Hyena.Downloader
{
    public class HttpDownloader
    {
        private const string TAG = "HttpDownloader";
        private const int DEFAULT_BUFFER_SIZE = 8192;

        // No data for this long fails the download.
        private static readonly TimeSpan idle_timeout = TimeSpan.FromSeconds (60);
        // How long Abort () waits for the download thread to finish.
        private static readonly TimeSpan abort_wait = TimeSpan.FromSeconds (10);

        private static readonly System.Net.Http.HttpClient client = new System.Net.Http.HttpClient (
            new SocketsHttpHandler { AllowAutoRedirect = true }) {
            Timeout = Timeout.InfiniteTimeSpan
        };

        private readonly object sync = new object ();
        private readonly CancellationTokenSource abort = new CancellationTokenSource ();
        private Thread thread;

        public HttpDownloader ()
        {
            BufferSize = DEFAULT_BUFFER_SIZE;
            State = new HttpDownloaderState ();
        }

        public Uri Uri { get; set; }
        public string UserAgent { get; set; }
        // Size of the chunks read into State.Buffer.
        public int BufferSize { get; set; }
        public HttpDownloaderState State { get; private set; }

        public event Action<HttpDownloader> Progress;
        public event Action<HttpDownloader> Finished;

        // Starts the download on a new background thread; a downloader starts only once.
        public void Start ()
        {
            lock (sync) {
                if (thread != null) {
                    throw new InvalidOperationException ("The download was already started");
                }
                State.Uri = Uri;
                thread = new Thread (Download) { IsBackground = true, Name = TAG };
                thread.Start ();
            }
        }

        // Stops the download (it finishes unsuccessfully) and waits for OnFinished () to be done, for a few seconds
        // at most (not when called from the download thread itself).
        public void Abort ()
        {
            Thread running;
            lock (sync) {
                if (!abort.IsCancellationRequested) {
                    abort.Cancel ();
                }
                running = thread;
            }
            if (running != null && running != Thread.CurrentThread) {
                running.Join (abort_wait);
            }
        }

        protected virtual void OnBufferUpdated ()
        {
            var handler = Progress;
            if (handler != null) {
                handler (this);
            }
        }

        protected virtual void OnFinished ()
        {
            var handler = Finished;
            if (handler != null) {
                handler (this);
            }
        }

        private void Download ()
        {
            try {
                if (Uri == null) {
                    throw new InvalidOperationException ("HttpDownloader.Uri is not set");
                }

                using (var step = CancellationTokenSource.CreateLinkedTokenSource (abort.Token))
                using (var request = new HttpRequestMessage (HttpMethod.Get, Uri)) {
                    if (!String.IsNullOrEmpty (UserAgent)) {
                        request.Headers.TryAddWithoutValidation ("User-Agent", UserAgent);
                    }

                    step.CancelAfter (idle_timeout);
                    using (var response = client.SendAsync (request, HttpCompletionOption.ResponseHeadersRead, step.Token)
                        .GetAwaiter ().GetResult ()) {
                        if (!response.IsSuccessStatusCode) {
                            throw new HttpRequestException (String.Format ("HTTP {0} {1} for {2}",
                                (int)response.StatusCode, response.ReasonPhrase, Uri), null, response.StatusCode);
                        }
                        State.TotalBytesExpected = response.Content.Headers.ContentLength ?? -1;

                        using (var stream = response.Content.ReadAsStreamAsync (step.Token).GetAwaiter ().GetResult ()) {
                            var buffer = new DownloadBuffer (new byte [BufferSize > 0 ? BufferSize : DEFAULT_BUFFER_SIZE]);
                            State.Buffer = buffer;
                            while (true) {
                                abort.Token.ThrowIfCancellationRequested ();
                                step.CancelAfter (idle_timeout);
                                int read = stream.ReadAsync (buffer.Data, 0, buffer.Data.Length, step.Token)
                                    .GetAwaiter ().GetResult ();
                                if (read <= 0) {
                                    break;
                                }
                                buffer.Length = read;
                                State.TotalBytesRead += read;
                                OnBufferUpdated ();
                            }
                        }
                    }
                }

                if (State.TotalBytesExpected >= 0 && State.TotalBytesRead != State.TotalBytesExpected) {
                    throw new IOException (String.Format ("Download ended after {0} of {1} bytes",
                        State.TotalBytesRead, State.TotalBytesExpected));
                }
                State.Success = true;
            } catch (Exception e) {
                State.Success = false;
                if (abort.IsCancellationRequested) {
                    State.FailureException = new OperationCanceledException ("The download was aborted", e);
                } else if (e is OperationCanceledException) {
                    State.FailureException = new TimeoutException (String.Format (
                        "No data received for {0} seconds", idle_timeout.TotalSeconds), e);
                } else {
                    State.FailureException = e;
                }
            }

            try {
                OnFinished ();
            } catch (Exception e) {
                Log.Error (TAG, e, "Exception finishing the download of {0}", Uri);
            }
        }
    }

    public class HttpDownloaderState
    {
        internal HttpDownloaderState ()
        {
            TotalBytesExpected = -1;
        }

        internal Uri Uri { get; set; }
        internal long TotalBytesRead { get; set; }
        // -1 when the server sent no Content-Length.
        internal long TotalBytesExpected { get; set; }

        // Fraction downloaded, 0 to 1 (1 once successful; stays 0 without a Content-Length until then).
        public double PercentComplete {
            get {
                if (Success) {
                    return 1.0;
                }
                long expected = TotalBytesExpected;
                return expected > 0 ? Math.Min (1.0, (double)TotalBytesRead / expected) : 0.0;
            }
        }

        public bool Success { get; internal set; }
        // Why the download failed (null while running and when successful).
        public Exception FailureException { get; internal set; }
        // The last chunk read (valid during OnBufferUpdated / Progress).
        public DownloadBuffer Buffer { get; internal set; }

        public override string ToString ()
        {
            var failure = FailureException;
            return String.Format ("{0}: {1}, {2} of {3} bytes{4}", Uri,
                Success ? "success" : (failure == null ? "not finished" : "failed"),
                TotalBytesRead, TotalBytesExpected >= 0 ? TotalBytesExpected.ToString () : "?",
                failure == null ? String.Empty : " (" + failure.Message + ")");
        }
    }

    public class DownloadBuffer
    {
        internal DownloadBuffer (byte [] data)
        {
            Data = data;
        }

        public byte [] Data { get; private set; }
        // Number of bytes of Data filled by the last read.
        public int Length { get; internal set; }
    }
}
