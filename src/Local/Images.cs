/*
 * Loads images for URIs from an in-memory LRU cache first, then from a file store keyed by the URI
 * query, then over HTTP, and hands each result to callbacks on the main thread. The public Get
 * builds a sized server URI, falling back to a stored standard size when offline. The private Get
 * merges concurrent requests for one URI under a single callback list. Requests enter a store
 * queue or a web queue that up to three pool threads drain: they decode in the background, save
 * downloaded bytes to the store, and convert and cache the result on the main thread before the
 * callback list is run and cleared.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

using Android.Graphics;

using Hyena;
using Hyena.Collections;
using Hyena.Data;
using Hyena.Net;

using Selbevio.Data;
using Selbevio.Net;
using Selbevio.Net.Selbevio;

namespace Selbevio.Local
{
    /// <summary>
    /// TBackgroundThreadImage is produced off the main thread; TMainThreadImage is what the cache
    /// holds and callbacks receive, and it must be a reference type so null can signal a failed
    /// load.
    /// </summary>
    public abstract class ImagesBase<TBackgroundThreadImage, TMainThreadImage> where TMainThreadImage : class
    {
	    const string TAG = "Images";

	    const int STORE_SIZE_SMALL = 200;
	    const int STORE_SIZE_LARGE = 640;
	    const int LRU_CACHE_SIZE = 20;
	    const int MAX_THREADS = 3;

	    /// <summary>
	    /// Holds up to 20 main-thread images keyed by the final request URI; both Get methods treat
	    /// a null entry as a miss.
	    /// </summary>
	    LruCache<Uri, TMainThreadImage> cache = new LruCache<Uri, TMainThreadImage> (LRU_CACHE_SIZE);

        /// <summary>
        /// URIs whose bytes the store already holds; workers drain this queue before the web queue.
        /// </summary>
        LinkedList<Uri> store_requests;
        LinkedList<Uri> web_requests;

        /// <summary>
        /// Number of live workers; it changes only under queue_lock and is kept at most
        /// MAX_THREADS.
        /// </summary>
        volatile int thread_count;
        /// <summary>
        /// Flipped after every dequeue, so workers alternate between the oldest and the newest
        /// pending request.
        /// </summary>
        volatile bool take_from_front;

        /// <summary>
        /// One entry per URI in flight: the first callback starts the load, later callbacks wait on
        /// it, and the entry is removed after dispatch.
        /// </summary>
        Dictionary<Uri, List<ImageStoreCallback>> callbacks_by_uri;

	    public delegate void ImageStoreCallback (Uri uri, TMainThreadImage image);

	    public event Action StoreStateChanged;

        object queue_lock = new object ();

	    protected FileStorage Store { get; private set; }
	    public bool StoreAvailable {
	        get { return Store.IsAvailable; }
	    }

	    public ImagesBase ()
	    {
            store_requests = new LinkedList<Uri> ();
            web_requests = new LinkedList<Uri> ();

            callbacks_by_uri = new Dictionary<Uri, List<ImageStoreCallback>> (50);

	        Store = FileStorage.GetStorage ("images");
	        Store.StateChanged += OnStoreStateChanged;
            if (Store.IsAvailable) {
                // Runs the handler once for a store that is already available, so its state is
                // logged at startup.
                OnStoreStateChanged (Store, EventArgs.Empty);
            }
	    }

	    public void Get (Uri originalUri, int width, int height, ImageStoreCallback callback)
	    {
	        Get (originalUri, width, height, 0, callback);
	    }

	    public void Get (Uri originalUri, int width, int height, int cornerRadius, ImageStoreCallback callback)
	    {
            if (width <= 0 || height <= 0) {
                throw new ArgumentException ("ImageStore Get passed invalid width or height: " + width + "x" + height);
            }

            if (cornerRadius < 0) {
                throw new ArgumentException ("ImageStore Get passed invalid corner radius: " + cornerRadius);
            }

	        int requestWidth = width;
	        int requestHeight = height;
	        Uri uri = Selbevio.Net.Secret.ImageServer.GetImageUri (originalUri, requestWidth, requestHeight, cornerRadius);

            TMainThreadImage stored_image;
            // The image counts as local when the cache holds a non-null image or the store has its
            // query key.
            bool cached = (cache.TryGetValue (uri, out stored_image) && stored_image != null)
                || (Store.IsAvailable && Store.Has (uri.Query));

            // If we don't have it cached, and we're offline, find closest size with a store based heuristic
            if (!Session.IsSelbevioServiceAccessible && !cached) {
                // With no local copy and the service unreachable, the request is snapped to one of
                // the two stored sizes using its larger side, e.g. 300x150 gives side 300.
                int side = (requestWidth <= requestHeight) ? requestHeight : requestWidth;
                // Adjust image serving size if the focus is removed, for example if this image is only 100x100
                // in the upcoming view, we would prefer a 200x200 over a 640x640
                if (side >= STORE_SIZE_SMALL && side <= STORE_SIZE_LARGE) {
                    const int SCREEN_DENSITY = 440;

                    int fraction = SCREEN_DENSITY;
                    if (fraction > 0) {
                        fraction = fraction / 2;
                    }

                    // Here fraction is 220, so sides 200 to 420 map to 200x200 and sides 421 to
                    // 640 map to 640x640; side 300 therefore picks 200x200.
                    if (side <= STORE_SIZE_SMALL + fraction) {
                        requestWidth = STORE_SIZE_SMALL;
                        requestHeight = STORE_SIZE_SMALL;
                    } else {
                        requestWidth = STORE_SIZE_LARGE;
                        requestHeight = STORE_SIZE_LARGE;
                    }
                } else if (side < STORE_SIZE_SMALL) {
                    requestWidth = STORE_SIZE_SMALL;
                    requestHeight = STORE_SIZE_SMALL;
                } else if (side > STORE_SIZE_LARGE) {
                    requestWidth = STORE_SIZE_LARGE;
                    requestHeight = STORE_SIZE_LARGE;
                }

                // The corner radius is dropped because stored copies are fetched with radius 0.
                uri = Selbevio.Net.Secret.ImageServer.GetImageUri (originalUri, requestWidth, requestHeight, 0);
            }

			// The inner Get reports the possibly rewritten URI, so this wrapper passes the
			// caller's original URI back instead.
			ImageStoreCallback store_callback = (u, image) => {
				callback(originalUri, image);
			};

			Get(uri, store_callback);
	    }

	    /// <summary>
	    /// Makes sure both stored sizes of the source icon, and of each track icon for a loaded
	    /// playlist, are in the store, then calls back once with whether every load succeeded.
	    /// </summary>
	    public void StoreImagesForSource (Source source, Action<Source, bool> callback)
	    {
	        if (!Store.IsAvailable) {
                callback (source, false);
                return;
	        }

			// Sorted by string form, so a URI shared by several tracks is fetched only once.
			SortedSet<Uri> uris = new SortedSet<Uri> (new UriComparer ());

            var playlist = source as Playlist;
            if (playlist != null) {
                AddImagesToStoreForSource (source, uris);

                if (source.Tracks != null && source.Tracks.IsLoaded) {
    	            foreach (Track track in source.Tracks) {
                        AddImagesToStoreForSource (track, uris);
        		    }
                } else {
                    Log.Warning(TAG, "Can't offline images for playlist, tracks not ready.");
                }
            } else {
                AddImagesToStoreForSource (source, uris);
            }

			bool all_ok = true;
			// Each finished URI is removed from the set; the callback fires when the set empties,
			// with all_ok false if any image came back null.
			ImageStoreCallback image_loaded_callback = (uri, image) => {
				all_ok = all_ok && (image != null);
				
				uris.Remove (uri);

				if (uris.Count == 0) {
					callback (source, all_ok);
				}
			};

			if (uris.Count > 0) {
				// Iterates over a copy because a cached image can be dispatched synchronously,
				// which removes entries from uris during this loop.
				foreach (var uri in uris.ToList ()) {
					Get (uri, image_loaded_callback);
				}
			} else {
				// Nothing is missing from the store, so success is reported at once.
				callback (source, true);
			}
	    }

		/// <summary>
		/// Only the first caller for a URI starts a load; later callers join its callback list. A
		/// cached image is dispatched straight away; otherwise the store test chooses the queue.
		/// </summary>
		void Get (Uri uri, ImageStoreCallback callback)
	    {
	        if (callbacks_by_uri.ContainsKey (uri)) {
	            callbacks_by_uri[uri].Add (callback);
	            return;
	        } else {
                callbacks_by_uri[uri] = new List<ImageStoreCallback> (2) { callback };
            }

            TMainThreadImage cached_main_thread_image;
            if (cache.TryGetValue (uri, out cached_main_thread_image) && cached_main_thread_image != null) {
                DispatchLoadedImage (uri, cached_main_thread_image);
                return;
            }

            bool uri_is_in_store = Store.IsAvailable && Store.Has (uri.Query);
            QueueRequest (uri, uri_is_in_store ? store_requests : web_requests);
	    }

		/// <summary>
		/// Adds the small and large icon URIs only when the store lacks their query key.
		/// </summary>
		void AddImagesToStoreForSource (Source source, SortedSet<Uri> uris) {
			var uri = Selbevio.Net.Secret.ImageServer.GetImageUri (source.IconUri, STORE_SIZE_SMALL, STORE_SIZE_SMALL, 0);
			if (!Store.Has (uri.Query)) {
				uris.Add (uri);
			}

			uri = Selbevio.Net.Secret.ImageServer.GetImageUri (source.IconUri, STORE_SIZE_LARGE, STORE_SIZE_LARGE, 0);
			if (!Store.Has (uri.Query)) {
				uris.Add (uri);
			}
		}

	    void OnStoreStateChanged (object sender, EventArgs e)
	    {
	        Log.Info (TAG, "ImageStore store available: {0}", StoreAvailable);

            var handler = StoreStateChanged;
            if (handler != null) {
                handler ();
            }
	    }

		void QueueRequest (Uri uri, LinkedList<Uri> queue)
		{
            lock (queue_lock) {
                queue.AddLast (uri);

                // Starts another pool worker only while fewer than three are running; otherwise a
                // running worker picks up the new item.
                if (thread_count < MAX_THREADS) {
                    thread_count++;
                    ThreadPool.QueueUserWorkItem (state => ProcessQueues ());
                }
			}
		}

        /// <summary>
        /// Moves itself to the main thread, converts and caches a non-null image, then passes the
        /// converted result, which may be null, to the callback overload.
        /// </summary>
        void DispatchLoadedImage (Uri uri, TBackgroundThreadImage image)
        {
            if (!ThreadAssist.InMainThread) {
                ThreadAssist.ProxyToMain (() => DispatchLoadedImage (uri, image));
                return;
            }

            ThreadAssist.AssertInMainThread ();

	        TMainThreadImage loadedMainThreadImage = null;
            if (image != null) {
                loadedMainThreadImage = ProcessImageOnMainThread (image);
	            cache.Add (uri, loadedMainThreadImage);
            }

	        DispatchLoadedImage (uri, loadedMainThreadImage);
        }

	    void DispatchLoadedImage (Uri uri, TMainThreadImage image)
        {
            if (!ThreadAssist.InMainThread) {
                ThreadAssist.ProxyToMain (() => DispatchLoadedImage (uri, image));
                return;
            }

            ThreadAssist.AssertInMainThread ();

            if (callbacks_by_uri.ContainsKey (uri)) {
                // Looping over a copy lets callbacks change the list without breaking the loop,
                // and a failing callback is logged without stopping the rest.
                var callback_list = new List<ImageStoreCallback> (callbacks_by_uri [uri]);

                foreach (var callback in callback_list) {
                    try {
                        callback (uri, image);
                    } catch (Exception e) {
                        Log.Error (TAG, e, "Exception calling callback");
                    }
                }

                // Removed after dispatch, so the next Get for this URI either hits the cache or
                // loads again.
                callbacks_by_uri.Remove (uri);
            } else {
                Log.Warning (TAG, "Finished loading {0} but found no callbacks.", uri);
            }
        }

        /// <summary>
        /// A conversion exception is logged and yields null, which callbacks see as a failed load.
        /// </summary>
        TMainThreadImage ProcessImageOnMainThread (TBackgroundThreadImage image)
        {
            TMainThreadImage outputImage = null;
            try {
                outputImage = ProcessImageOnMainThreadImpl (image);
            } catch (Exception e) {
                Log.Error (TAG, e, "Image load failed");
            }

            return outputImage;
        }

        Uri GetNextRequestUri ()
        {
            Uri uri = null;

            lock (queue_lock) {

                LinkedList<Uri> queue = null;

                // Store requests take priority because they need no network.
                if (store_requests.Count > 0) {
                    queue = store_requests;
                } else if (web_requests.Count > 0) {
                    queue = web_requests;
                }

                if (queue != null) {
                    if (take_from_front) {
                        uri = queue.First.Value;
                        queue.RemoveFirst ();
                    } else {
                        uri = queue.Last.Value;
                        queue.RemoveLast ();
                    }
                }
            }

            take_from_front = !take_from_front;
            return uri;
        }

		void ProcessQueues ()
		{
			ThreadAssist.AssertNotInMainThread ();

			Uri uri;
			// Drains both queues on this pool thread, loading and dispatching each URI in turn
			// until none is left.
			do {
				uri = GetNextRequestUri ();

				if (uri != null) {
					var img = ProcessUriRequest (uri);
                    DispatchLoadedImage (uri, img);
                }
			} while (uri != null);

            lock (queue_lock) {
                // The decrement and recheck share the lock with QueueRequest, so a request added
                // while this worker exits still gets a worker.
                thread_count--;
                // a request queued after this worker found the queues empty
                if (store_requests.Count > 0 || web_requests.Count > 0) {
                    thread_count++;
                    ThreadPool.QueueUserWorkItem (state => ProcessQueues ());
                }
            }
		}

        TBackgroundThreadImage ProcessUriRequest (Uri uri)
        {
            ThreadAssist.AssertNotInMainThread ();

            TBackgroundThreadImage outputImage = default(TBackgroundThreadImage);

	        // Rechecks the store at load time, so a URI queued for the web that has since been
	        // stored is read from disk.
	        bool uri_is_in_store = Store.IsAvailable && Store.Has (uri.Query);
            if (uri_is_in_store) {
                outputImage = LoadImageFromStore (uri);
            } else {
                outputImage = LoadImageFromWeb (uri);
            }

            return outputImage;
        }

	    TBackgroundThreadImage ProcessImageInBackground (byte[] bytes)
	    {
	        TBackgroundThreadImage image = default(TBackgroundThreadImage);
	        try {
		        image = ProcessImageInBackgroundImpl(bytes);
	        } catch (Exception e) {
		        Log.Error (TAG, e, "Image decode failed");
		        // A decode failure is logged and returns default, null for Bitmap, instead of
		        // throwing into the worker loop.
		        return default(TBackgroundThreadImage);
	        }

		    return image;
	    }

	    TBackgroundThreadImage ProcessImageInBackground (Uri uri)
	    {
		    TBackgroundThreadImage image = default(TBackgroundThreadImage);
		    try {
			    image = ProcessImageInBackgroundImpl(uri);
		    } catch (Exception e) {
			    Log.Error (TAG, e, "Image load failed");
			    return default(TBackgroundThreadImage);
		    }

			return image;
	    }

        TBackgroundThreadImage LoadImageFromWeb (Uri uri)
        {
            // The worker blocks on this event until the HTTP callback runs; the finally block
            // always signals it, so the wait ends even when loading fails.
            var loaded = new ManualResetEvent (false);
            var image = default(TBackgroundThreadImage);

            var http = new HttpClient ();
            http.PerformHttp (uri, request => {
                try {
                    if (request.Response != null && request.Response.StatusCode == System.Net.HttpStatusCode.OK) {
                        image = ProcessImageInBackground (request.ResponseDataRaw);
                        // Only bytes that decoded are saved, so the store holds just decodable
                        // images under the URI query key.
                        if (image != null) {
                            SaveImageToStore (uri, request.ResponseDataRaw);
                        }
                    } else {
                        Log.Info (TAG, "Failed to load image {0}. Code: {1}", uri, request.Response.StatusCode);
                    }
                } catch (Exception e) {
                    Log.Error (TAG, e, "Error trying to load/cache url from web: {0}", uri);
                } finally {
                    loaded.Set ();
                }
            });

            loaded.WaitOne ();
            return image;
        }

	    TBackgroundThreadImage LoadImageFromStore (Uri uri)
	    {
		    return ProcessImageInBackground (uri);
	    }

        void SaveImageToStore (Uri uri, byte[] bytes)
        {
            // Drops the save without error when the store is unavailable.
            if (!Store.IsAvailable) {
                return;
            }

            Store.PutBytes (key: uri.Query, data: bytes);
        }

        protected abstract TMainThreadImage ProcessImageOnMainThreadImpl (TBackgroundThreadImage image);

        protected abstract TBackgroundThreadImage ProcessImageInBackgroundImpl (byte[] bytes);

		protected abstract TBackgroundThreadImage ProcessImageInBackgroundImpl (Uri uri);

		class UriComparer : IComparer<Uri>
        {
            public UriComparer ()
            {
            }
            public int Compare (Uri x, Uri y)
            {
                // Compares string forms, so two URIs with identical text count as one entry in a
                // SortedSet.
                return x.ToString ().CompareTo (y.ToString ());
            }
        }
    }

    /// <summary>
    /// Android binding in which both stages are Bitmap: decoded in the background from the store
    /// file or the downloaded bytes, and passed through unchanged on the main thread.
    /// </summary>
    public class Images : ImagesBase<Bitmap, Bitmap>
    {
        public Images ()
        {
        }

        protected override Bitmap ProcessImageInBackgroundImpl (Uri uri)
        {
            // These options let Android purge the decoded pixels under memory pressure and decode
            // them again from the shared input.
            var opts = new BitmapFactory.Options {
                InPurgeable = true,
                InInputShareable = true
            };

            // Reads the file that the store keeps under the URI query key.
            return BitmapFactory.DecodeFile (Store.GetPath (uri.Query), opts);
        }

        protected override Bitmap ProcessImageInBackgroundImpl (byte[] bytes)
        {
            var opts = new BitmapFactory.Options {
                InPurgeable = true,
                InInputShareable = true,
            };

            return BitmapFactory.DecodeByteArray (bytes, 0, bytes.Length, opts);
        }

        protected override Bitmap ProcessImageOnMainThreadImpl (Bitmap image)
        {
            return image;
        }
    }
}
