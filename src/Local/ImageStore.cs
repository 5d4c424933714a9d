/*
 * Finds a bitmap for each requested URI, checking an in-memory LRU cache first, then an on-disk
 * FileStore keyed by the URI query, and downloading over HTTP otherwise, with results delivered to
 * callbacks on the main thread. Public Get builds a sized image URI, snapping it to one of two
 * stored sizes when the service is unreachable and no exact match exists. Private Get groups
 * callbacks by URI so that repeat requests share one load. Pending URIs wait in two queues, with
 * stored images served before downloads, and are drained by at most three thread-pool workers.
 * StoreImagesForSource fetches both stored sizes of a source's icons and reports overall success.
 */
using System;
using System.Net;
using System.Threading;
using System.Collections.Generic;

using Android.Graphics;

using Selbevio.Net;
using Selbevio.Data;
using Hyena;
using Hyena.Net;
using Selbevio.Data.Local;
using Hyena.Collections;
using Selbevio.Net.Secret;

namespace Selbevio.Local {
    public class ImageStore
    {
        private const string TAG = "ImageStore";
        
        /// <summary>
        /// The two icon sizes written to the store for offline use; AddImagesToStoreForSource
        /// fetches both, and offline requests are snapped to one of them.
        /// </summary>
        private const int STORE_SIZE_SMALL = 200;
        private const int STORE_SIZE_LARGE = 640;
        private const int LRU_CACHE_SIZE = 20;
        /// <summary>
        /// Upper bound on concurrent ProcessQueues workers, counted by thread_count.
        /// </summary>
        private const int MAX_THREADS = 3;
        
        private FileStore store;
        
        public event Action StoreStateChanged;
        
        public bool StoreAvailable {
            get { return store.Available; }
        }
                
        /// <summary>
        /// URIs whose image was already in the store when queued; GetNextRequestUri drains this
        /// queue before web_requests.
        /// </summary>
        private LinkedList<Uri> store_requests;
        private LinkedList<Uri> web_requests;
        /// <summary>
        /// Changed only under queue_lock, in QueueRequest and ProcessQueues.
        /// </summary>
        private volatile int thread_count = 0;
        /// <summary>
        /// Flipped after every dequeue, so successive dequeues alternate between the ends of the
        /// chosen queue.
        /// </summary>
        private volatile bool take_from_front;
        
        /// <summary>
        /// Failed loads are cached as null, which is why every lookup also checks the value for
        /// null.
        /// </summary>
        private LruCache<Uri, object> cache = new LruCache<Uri, object>(LRU_CACHE_SIZE);
        /// <summary>
        /// A key is present while its load is pending or being dispatched, and it is removed once
        /// its callbacks have run.
        /// </summary>
        private Dictionary<Uri, List<ImageStoreCallback>> callbacks_by_uri;
        
        private object queue_lock = new object();
        
        public ImageStore()
        {
            store_requests = new LinkedList<Uri>();
            web_requests = new LinkedList<Uri>();
            callbacks_by_uri = new Dictionary<Uri, List<ImageStoreCallback>>(50);
            
            store = FileStore.GetStore("images");
            store.StateChanged += OnStoreStateChanged;
            // No handler can be attached yet, so this call only logs that the store is available.
            if(store.Available) {
                OnStoreStateChanged (store, EventArgs.Empty);
            }
        }
        
        public delegate void ImageStoreCallback(Uri uri, object image);
        
        public void Get(Uri originalUri, int width, int height, ImageStoreCallback callback)
        {
            Get(originalUri, width, height, 0, callback);
        }
        
        public void Get(Uri originalUri, int width, int height, int cornerRadius, ImageStoreCallback callback)
        {
            if(width <= 0 || height <= 0) {
                throw new ArgumentException("ImageStore Get passed invalid width or height: " + width + "x" + height);
            } else if(cornerRadius < 0) {
                throw new ArgumentException("ImageStore Get passed invalid corner radius: " + cornerRadius);
            }
            
            int imgWidth = width;
            int imgHeight = height;
            
            Uri uri = ImageServer.GetImageUri(originalUri, imgWidth, imgHeight, cornerRadius);
            
            // STORE OFFLINE SIZE CHECK SPECIFIC:
            // See if we have this awesomely sized image locally first
            // BEFORE we check to see if it exists at the requested size.
            // Given that we are offline, we don't care about having an
            // image for closely-sized images, but only if one is available
            // at an awesome size. If so, then load this in place of
            // what was requested.
            // The SelbevioProxyService may return awesome sized pictures
            // where the image proxy used to properly resize images
            // for the required size. That is why we have these checks.
            bool exists = false;
            object o;
            
            // The && binds tighter than the ||, so this is true for a non-null cached image or a
            // stored file for the exact URI.
            exists = cache.TryGetValue(uri, out o) && o != null || store.Available && store.Has(uri.Query);
            if(!Session.IsSelbevioServiceAccessible && !exists) {
                // See what size image we currently have
                int curSize = imgWidth > imgHeight ? imgWidth : imgHeight;
                if(curSize >= STORE_SIZE_SMALL && curSize <= STORE_SIZE_LARGE) {
                    // Middle of the road image size.
                    // See if we should snap this to a closer size
                    int range = STORE_SIZE_LARGE - STORE_SIZE_SMALL;
                    if(range > 0) {
                        range /= 2;
                    }
                    // The range is (640 - 200) / 2 = 220, so sizes up to 420 snap down. A 300x500
                    // request gives curSize 500 and becomes 640x640, while 250x100 gives 250 and
                    // becomes 200x200.
                    if(curSize <= STORE_SIZE_SMALL + range) {
                        // Go smaller
                        imgWidth = STORE_SIZE_SMALL;
                        imgHeight = STORE_SIZE_SMALL;
                    } else {
                        // Go bigger
                        imgWidth = STORE_SIZE_LARGE;
                        imgHeight = STORE_SIZE_LARGE;
                    }
                } else if(curSize < STORE_SIZE_SMALL) {
                    // Setup so that we always check if we have the larged sized
                    // image in the store
                    imgWidth = STORE_SIZE_SMALL;
                    imgHeight = STORE_SIZE_SMALL;
                } else if(curSize > STORE_SIZE_LARGE) {
                    imgWidth = STORE_SIZE_LARGE;
                    imgHeight = STORE_SIZE_LARGE;
                }
                // The corner radius is dropped because stored copies are always fetched with
                // radius 0.
                uri = ImageServer.GetImageUri(originalUri, imgWidth, imgHeight, 0);
            }
            
            // Callers are answered with the URI they passed, not the sized or snapped one that was
            // loaded.
            var store_callback = new ImageStoreCallback((u, image) => {
                callback(originalUri, image);
            });
            Get(uri, store_callback);
        }
        
        public void StoreImagesForSource(Source source, Action<Source, bool> callback)
        {
            if(!store.Available) {
                callback (source, false);
                return;
            }
            // The comparer treats URIs with equal string forms as one entry, so an icon shared by
            // several tracks is fetched once.
            SortedSet<Uri> uris = new SortedSet<Uri> (new UriComparer ());

            // Playlists query for their own icon with the larger estimated
            // size for people to see the icon on expanded browse view
            if(source is Playlist) {
                AddImagesToStoreForSource(source, uris);
                
                // Playlist may extend Collection for the tracks
                if(source.Tracks != null && source.Tracks.IsLoaded) {
                    foreach(Track track in source.Tracks) {
                        AddImagesToStoreForSource(track, uris);
                    }
                } else {
                    Hyena.Log.Warning(TAG, "Can't offline images for playlist, tracks not ready.");
                }
            } else {
                AddImagesToStoreForSource(source, uris);
            }
            
            bool all_ok = true;
            
            // Each completion removes its URI, and the callback fires when the set empties. all_ok
            // turns false if any image came back null.
            var stored = new ImageStoreCallback((uri, image) => {                
                all_ok = all_ok && image != null;
                uris.Remove(uri);
                if(uris.Count == 0) {
                    callback(source, all_ok);
                }
            });
            
            // An empty set means both sizes of every icon are already stored, so this reports
            // success at once.
            if(uris.Count > 0) {
                // Iterates over a copy because a cached image dispatched synchronously on the main
                // thread removes its URI from the set inside this loop.
                foreach(Uri uri in new List<Uri>(uris)) {
                    Get (uri, stored);
                }
            } else {
                callback (source, true);
            }
        }
        
        private void Get(Uri uri, ImageStoreCallback callback)
        {
            // A load for this URI is already pending, so the caller only joins its callback list
            // and nothing new is queued.
            if(callbacks_by_uri.ContainsKey(uri)) {
             
                callbacks_by_uri[uri].Add(callback);
            
            } else {
            
                // The callback is registered before the cache check, because DispatchLoadedImage
                // looks callbacks up in this map.
                callbacks_by_uri[uri] = new List<ImageStoreCallback>(2){callback};
            
                object image;
                if (cache.TryGetValue(uri, out image) && image != null) {
                    DispatchLoadedImage(uri, image);
                    return;
                }
                
                // This only chooses the queue. ProcessUriRequest checks the store again when the
                // request is actually served.
                bool exists_in_store = store.Available && store.Has(uri.Query);
                
                QueueRequest(uri, exists_in_store ? store_requests : web_requests);
            }
        }
        
        private void AddImagesToStoreForSource(Source source, SortedSet<Uri> uris)
        {
            Uri uri = ImageServer.GetImageUri(source.IconUri, STORE_SIZE_SMALL, STORE_SIZE_SMALL, 0);
            // Only sizes that are missing from the store are added. The caller has already checked
            // that the store is available.
            if(!store.Has(uri.Query)) {
                uris.Add(uri);
            }
            
            uri = ImageServer.GetImageUri(source.IconUri, STORE_SIZE_LARGE, STORE_SIZE_LARGE, 0);
            if(!store.Has(uri.Query)) {
                uris.Add(uri);
            }
        }
        
        private void OnStoreStateChanged(object sender, EventArgs e)
        {
            Hyena.Log.Info(TAG, "ImageStore store available: {0}", StoreAvailable);
            // Copies the delegate so a handler removed on another thread cannot leave a null
            // between the check and the call.
            Action handler = StoreStateChanged;
            if(handler != null) { handler (); }
        }
        
        private void QueueRequest(Uri uri, LinkedList<Uri> queue)
        {
            lock(queue_lock) {
                queue.AddLast(uri);
                // At the cap, no worker is started and an existing worker picks the URI up from
                // the queue.
                if(thread_count < MAX_THREADS) {
                    thread_count++;
                    ThreadPool.QueueUserWorkItem((object state) => ProcessQueues());                     
                }
            }
        }
        
        private void DispatchLoadedImage(Uri uri, object image)
        {
            // Re-enters this method on the main thread, so callbacks and the removal from
            // callbacks_by_uri always run there.
            if(!ThreadAssist.InMainThread) {
                ThreadAssist.ProxyToMain(() => DispatchLoadedImage(uri, image));
                return;
            }

            ThreadAssist.AssertInMainThread();
            
            image = ProcessImageOnMainThread(image);

            if(callbacks_by_uri.ContainsKey(uri)) {
                // Iterates over a copy so that the stored list can change while callbacks run.
                var cbs = new List<ImageStoreCallback>(callbacks_by_uri[uri]);
                foreach(var cb in cbs) {
                    // An exception from one callback is logged, and the remaining callbacks still
                    // run.
                    try {
                        cb(uri, image);
                    } catch(Exception e) {
                        Hyena.Log.Error(TAG, e, "Exception calling callback");
                    }
                }
                // Removing the key lets a later Get for this URI start a new lookup, which will
                // usually hit the cache.
                callbacks_by_uri.Remove(uri);
            } else {
                Hyena.Log.Warning(TAG, "Finished loading {0} but found no callbacks.", uri);
            }
        }
        
        private static object ProcessImageOnMainThread(object image)
        {
            //optional
            return image;
        }
        
        private Uri GetNextRequestUri()
        {
            Uri uri = null;
            
            LinkedList<Uri> sq;
            lock(queue_lock) {
                sq = null;
                // Store-backed requests always win over downloads while any remain.
                if(store_requests.Count > 0) {
                    sq = store_requests;
                } else if(web_requests.Count > 0) {
                    sq = web_requests;
                }
                
                if(sq != null) {
                    // With the flag initially false, the first dequeue takes the newest URI, the
                    // next takes the oldest, and so on.
                    if(take_from_front) {
                        uri = sq.First.Value;
                        sq.RemoveFirst();
                    } else {
                        uri = sq.Last.Value;
                        sq.RemoveLast();
                    }
                }
            }
            take_from_front = !take_from_front;
            return uri;
        }
        
        private void ProcessQueues()
        {
            ThreadAssist.AssertNotInMainThread();
            
            Uri uri;
            object image;
            // Each URI is loaded and decoded on this worker, then handed to DispatchLoadedImage;
            // the loop ends when both queues are empty.
            while((uri = GetNextRequestUri()) != null) {
                image = ProcessUriRequest(uri);
                DispatchLoadedImage(uri, image);
            }
            
            // The decrement and re-check happen under the same lock as QueueRequest, so a URI
            // queued while thread_count was at the cap is not left without a worker.
            lock(queue_lock) {
                thread_count--;                                
                // a request queued after this worker found the queues empty
                if(store_requests.Count > 0 || web_requests.Count > 0) {
                    thread_count++;
                    ThreadPool.QueueUserWorkItem(state => ProcessQueues());
                }
            }
        }

        private object ProcessUriRequest(Uri uri)
        {
            ThreadAssist.AssertNotInMainThread();

            object image = null;
            // Re-checked because another worker may have saved this image since the URI was
            // queued.
            if (store.Available && store.Has(uri.Query))
            {
                image = LoadImageFromStore(uri);
            } 
            else
            {
                image = LoadImageFromWeb(uri);
            }

            // Null results are cached as well, so a failed URI counts as a cache miss in Get.
            cache.Add(uri, image);

            return image;
        }

        private object ProcessImageInBackground(byte[] bytes)
        {
            object image = null;
            try
            {
                // Purgeable, input-shareable bitmaps let the platform reclaim pixel memory and
                // decode again on demand.
                var o = new BitmapFactory.Options()
                {
                    InPurgeable = true,
                    InInputShareable = true,
                };
                image = BitmapFactory.DecodeByteArray(bytes, 0, bytes.Length, o);
            }
            catch (Exception e)
            {
                Hyena.Log.Error(TAG, e, "Image decode failed");
                image = null;
            }
            return image;
        }
        
        private object ProcessImageInBackground(Uri uri)
        {
            object image = null;
            try {
                var o = new BitmapFactory.Options() {
                    InPurgeable = true,
                    InInputShareable = true,
                };
                // The file path comes from the URI query, the same key used by Has and PutBytes.
                image = BitmapFactory.DecodeFile(store.GetPath(uri.Query), o);
                
            } catch (Exception e) {
                Hyena.Log.Error(TAG, e, "Image load failed");
                image = null;
            }
            return image;
        }

        private object LoadImageFromWeb(Uri uri)
        {
            // The worker blocks on this event until the HTTP callback sets it. The finally clause
            // sets it even when decoding throws.
            var loaded = new ManualResetEvent(false);

            Object image = null;
            var http = new HttpClient();
            http.PerformHttp(uri, (HttpRequestState request) => 
            {
                try {
                    // Only a 200 response is decoded, and the raw bytes are saved only after they
                    // decode successfully.
                    if(request.Response != null && request.Response.StatusCode == HttpStatusCode.OK) {
                    
                        image = ProcessImageInBackground(request.ResponseDataRaw);
                        if(image != null) {
                            SaveImageToStore(uri, request.ResponseDataRaw);
                        }
                    
                    } else {
                        Log.Info(TAG, "Failed to load image {0}. Code: {1}", uri, request.Response.StatusCode);
                    }
                } catch(Exception e) {
                    Log.Error(TAG, e, "Error trying to load/cache url from web: {0}", uri);
                } finally {
                    loaded.Set();
                }
            });
            
            loaded.WaitOne();
            
            return image;
        }

        private object LoadImageFromStore(Uri uri)
        {
            return ProcessImageInBackground(uri);
        }
        
        private void SaveImageToStore(Uri uri, byte[] bytes)
        {
            // When the store is unavailable, the downloaded image is returned but not persisted.
            if(store.Available) {
                store.PutBytes(uri.Query, bytes);
            }
        }
        
        private class UriComparer : IComparer<Uri>
        {
            public int Compare (Uri x, Uri y)
            {
                // Orders URIs by string form, and equal strings count as one entry in the
                // SortedSet.
                return x.ToString ().CompareTo (y.ToString ());
            }
        }
    }
}
