/*
 * Streams a download into a file store entry as the data arrives, instead of holding it all in
 * memory. The first buffer opens an append or read-write stream for StoreKey, and each buffer is
 * then written to it. On finish the stream is closed and FileStoreFinished is raised before the
 * base finish handling runs. Store and StoreKey must be set before any data arrives.
 */
using System;
using System.IO;
using System.Threading;

using Hyena;
using Hyena.Downloader;
using Hyena.Net;

using Selbevio.Local;

namespace Selbevio.Net.Selbevio.Local
{
    class HttpFileStoreDownloader : HttpDownloader
    {
        const string TAG = "HttpFileStoreDownloader";

        public event Action<HttpFileStoreDownloader> FileStoreFinished;

        public FileStorage Store { get; set; }
        public string StoreKey { get; set; }
        public bool Append { get; set; }

        Stream output_stream;

        Stream GetOutputStream ()
        {
            if (Store == null || !Store.IsAvailable) {
                throw new ArgumentException ("Available FileStore required");
            } else if (StoreKey == null) {
                throw new ArgumentException ("FinalKey expected");
            }

            Stream new_stream = null;
            // The store hands out streams through a callback, so this thread waits on the event
            // until the stream is delivered.
            using var wait = new ManualResetEvent (false);

            Action<object,Stream> stream_open = (key, stream) => {
                new_stream = stream;
                wait.Set ();
            };

            // Append continues an existing entry; otherwise the read-write stream is used.
            if (Append) {
                Store.GetAppendStream (StoreKey, stream_open);
            } else {
                Store.GetReadWriteStream (StoreKey, stream_open);
            }

            wait.WaitOne ();

            return new_stream;
        }

        protected override void OnBufferUpdated ()
        {
            // Opened lazily, so a download that delivers no data never touches the store.
            if (output_stream == null) {
                output_stream = GetOutputStream ();
            }

            output_stream.Write (State.Buffer.Data, 0, State.Buffer.Length);

            base.OnBufferUpdated ();
        }

        protected override void OnFinished ()
        {
            // FileStoreFinished fires only when something was written; a failure while closing is
            // logged and the event is skipped, but base.OnFinished still runs.
            if (output_stream != null) {
                try {
                    output_stream.Close ();
                    output_stream = null;

                    OnFileStoreFinished ();
                } catch (Exception e) {
                    Log.Error (TAG, e, "Error onfinished for {0}", Uri);
                }
            }

            base.OnFinished ();
        }

        protected virtual void OnFileStoreFinished ()
        {
            var handler = FileStoreFinished;
            if (handler != null) {
                handler (this);
            }
        }
    }
}
