/*
 * Wraps a remote JSON web API behind OAuth: each public method packs its arguments into query
 * parameters and hands them to InvokeCore, which sends the method name and API version, checks the
 * HTTP status and the response's "status" field, then passes the "result" payload to a per-method
 * populate callback. A second callback, invokeCallback, then runs with a flag telling whether
 * population finished without error, and it forwards a result wrapper to the caller's callback.
 * Many methods return their model object at once, and that object is filled when the response
 * arrives. Every HTTP response also passes through OnAfterPerformHttp, which updates the
 * maintenance mode and raises a change event. One list method can be served from a request cache
 * instead of the network.
 */
#define LOGGING

using System;
using System.Collections.Generic;

using Hyena;
using Hyena.Net.OAuth;
using Hyena.Json;
using Hyena.Net;

using Selbevio.Data;
using Selbevio.Data.Models;
using Selbevio.Data.Updates;

namespace Selbevio.Net
{
	/// <summary>
	/// Abstract base for the API client; its constructor is protected, so only subclasses are
	/// created, and they may override the URI and extras hooks below.
	/// </summary>
	public abstract class SelbevioService : OAuthWebService
	{
		private const string TAG = "SelbevioService";
		private const int LRU_CACHE_SIZE = 16;
		/// <summary>
		/// Sent as the "v" parameter on every request built by InvokeCore.
		/// </summary>
		private const string API_VERSION = "20120101";

		/// <summary>
		/// Read and written only by InvokeCached; built with LRU_CACHE_SIZE as its size.
		/// </summary>
		private RequestCache cache = new RequestCache(LRU_CACHE_SIZE);
		/// <summary>
		/// Holds the maintenance state last read from a response. OnAfterPerformHttp writes it
		/// through the MaintenanceMode property, so a real change is logged and raises the event.
		/// </summary>
		private MaintenanceMode maintenance_mode;
		
		protected SelbevioService ()
		{
		}

		#region URIs

		private static Uri api_base_uri = new Uri ("https://api.musicservice.example");
		private static Uri web_base_uri = new Uri ("https://www.musicservice.example");
		private static Uri media_base_uri = new Uri ("https://media.musicservice.example");
		private static Uri api_invoke_uri = new Uri (api_base_uri, "/1/");

		private static Uri oauth_request_token_uri = new Uri (api_base_uri, "/oauth/request_token");
		private static Uri oauth_access_token_uri = new Uri (api_base_uri, "/oauth/access_token");
		private static Uri oauth_refresh_token_uri = new Uri (api_base_uri, "/oauth/token");
		
		/// <summary>
		/// The public and protected URI getters pass their base URI through ServiceHost.Follow on
		/// every read instead of storing the result, so each request uses whatever Follow returns
		/// at that moment.
		/// </summary>
		public static Uri WebBaseUri {
			get { return ServiceHost.Follow (web_base_uri); }
		}

		public static Uri MediaBaseUri {
			get { return ServiceHost.Follow (media_base_uri); }
		}

		protected override Uri ApiBaseUri {
			get { return ServiceHost.Follow (api_base_uri); }
		}

		/// <summary>
		/// Virtual, so a subclass can send method calls to another endpoint; the first InvokeCore
		/// overload resolves every method name against it.
		/// </summary>
		protected virtual Uri ApiInvokeUri {
			get { return ServiceHost.Follow (api_invoke_uri); }
		}

		#endregion

		/// <summary>
		/// The three OAuth endpoints are fed to the OAuthWebService base class and are resolved
		/// through the same Follow call as the API URIs.
		/// </summary>
		protected override Uri OAuthRequestTokenUri {
			get { return ServiceHost.Follow (oauth_request_token_uri); }
		}
		
		protected override Uri OAuthAccessTokenUri {
			get { return ServiceHost.Follow (oauth_access_token_uri); }
		}
		
		protected override Uri OAuthRefreshTokenUri {
			get { return ServiceHost.Follow (oauth_refresh_token_uri); }
		}

		#region MaintenanceModeChanged Event

		/// <summary>
		/// Backing delegate for MaintenanceModeChanged; add and remove swap it without a lock.
		/// </summary>
		private EventHandler maintenance_mode_changed = null;
		public event EventHandler MaintenanceModeChanged {
			add {
				EventHandler prev;
				// Lock-free update: read the current delegate, build the combined one, and store
				// it only if no other thread replaced the field meanwhile; otherwise loop and
				// retry with the newer value.
				do {
					prev = maintenance_mode_changed;
				} while (prev != System.Threading.Interlocked.CompareExchange (
					ref maintenance_mode_changed, prev + value, prev));
			}
			remove {
				EventHandler prev;
				// Same compare-and-swap loop as add, removing the handler instead; delegates are
				// immutable, so a reader never sees a half-updated list.
				do {
					prev = maintenance_mode_changed;
				} while (prev != System.Threading.Interlocked.CompareExchange (
					ref maintenance_mode_changed, prev - value, prev));
			}
		}

		protected virtual void OnMaintenanceModeChanged ()
		{
			// Passes the field's current delegate to ThreadAssist.ProxyToMainIfNotNull, which
			// takes care of running the handler.
			ThreadAssist.ProxyToMainIfNotNull (maintenance_mode_changed, handler => handler (this, EventArgs.Empty));
		}

		#endregion

		public MaintenanceMode MaintenanceMode {
			get { return maintenance_mode; }
			set {
				// Compares with Equals so that a response reporting the same state as before
				// neither logs nor raises the event.
				if (!maintenance_mode.Equals (value)) {
					maintenance_mode = value;
					Log.Info (TAG, "MaintenanceMode updated: {0}", maintenance_mode);
					OnMaintenanceModeChanged ();
				}
			}
		}

		
		#region Generic API invocation methods

		/// <summary>
		/// Returns an empty ListModel at once and fills it when the response arrives. Passing
		/// asArray = true makes InvokeCore reject any "result" that is not a JSON array before
		/// populate runs. On any failure the model is marked DoneLoading(false) so its views stop
		/// waiting, and the caller's callback always runs, once per response path.
		/// </summary>
		protected internal ListModel<T> Invoke<T> (string method, QueryParameters args, SelbevioResultCallback<ListModel<T>> callback) where T : global::Selbevio.Data.ObjectModel
		{
			var model = new ListModel<T> ();
			var result = new SelbevioResult<ListModel<T>> ();
			
			var total_timer = Log.DebugTimer (TAG, "{0} total request time", method);
			InvokeCore (method, args, result, true, false, (o) => {
				model.IntegrateData ((JsonArray)o);
				result.Result = model;
				total_timer.Dispose ();
			}, (populateInvoked) => {
				if (!populateInvoked) {
					model.DoneLoading (false);
				}
				callback (result);
			});

			return model;
		}

		/// <summary>
		/// Same flow as the list Invoke, plus the cache. The key is computed even when useCache is
		/// false, so a fresh result can still be stored for a later cached call. It is computed
		/// before InvokeCore adds "method" and "v" to args, so those two are not part of the key's
		/// input.
		/// </summary>
		protected internal ListModel<T> InvokeCached<T>(
			string method, QueryParameters args, SelbevioResultCallback<ListModel<T>> callback, bool useCache = false
		) where T : global::Selbevio.Data.ObjectModel {
			var model = new ListModel<T>();
			var result = new SelbevioResult<ListModel<T>>();

			// The caching only applies to get methods
			string cache_key = cache.GenerateCacheKey(method, args);
			if (useCache) {
				System.Collections.IList items = null;
				// On a hit, the stored ListModel instance itself is returned and the callback runs
				// synchronously, before this method returns. On a miss, the callback runs later
				// from the response handler.
				if (cache.TryGetValue(cache_key, out items) && items != null) {
					model = (ListModel<T>)items;
					result.Result = model;
					callback(result);
					return model;
				}
			}

			var total_timer = Log.DebugTimer (TAG, "{0} total request time", method);
			InvokeCore (method, args, result, true, false, (o) => {
					model.IntegrateData ((JsonArray)o);
					result.Result = model;

					// Update cache
					if (!model.HasErrors && model.Count > 0) {
						cache [cache_key] = model;
					}

					total_timer.Dispose();
				}, (populateInvoked) => {
					if (!populateInvoked) {
						model.DoneLoading (false);
					}
					callback (result);
				});

			return model;
		}


		/// <summary>
		/// Single-object form: "result" is passed through unchecked. If it is not a JsonObject, or
		/// the loaded model is not a T, the cast throws inside InvokeCore's try block. The caller
		/// then gets a SelbevioServiceException and Result stays unset.
		/// </summary>
		protected internal void Invoke<T> (string method, QueryParameters args, SelbevioResultCallback<T> callback)
			where T : global::Selbevio.Data.ObjectModel
		{
			var result = new SelbevioResult<T> ();
			
			InvokeCore (method, args, result, false, false, (o) => {
				result.Result = (T)ModelFactory.Load<ObjectModel> ((JsonObject)o);
			}, (populateInvoked) => {
				callback (result);
			});
		}

		protected internal void Invoke (string method, QueryParameters args, SelbevioResultCallback<string> callback)
		{
			var result = new SelbevioResult<string> ();
			
			InvokeCore (method, args, result, false, false, (o) => {
				// Turns whatever JSON value came back into a string with ToString.
				result.Result = o.ToString ();
			}, (populateInvoked) => {
				callback (result);
			});
		}

		protected internal void Invoke (string method, QueryParameters args, SelbevioResultCallback<bool> callback)
		{
			var result = new SelbevioResult<bool> ();
			
			InvokeCore (method, args, result, false, false, (o) => {
				// Unboxing cast; a non-boolean "result" throws InvalidCastException, which
				// InvokeCore turns into the result's exception.
				result.Result = (bool)o;
			}, (populateInvoked) => {
				callback (result);
			});
		}

		protected virtual void InvokeCore (
			string method, QueryParameters args, SelbevioResultBase result, bool asArray, bool asDictionary,
			Action<object> populateResultCallback, Action<bool> invokeCallback
		)
		{
			// Resolves the method name against ApiInvokeUri, e.g. "getPlaylists" becomes
			// .../1/getPlaylists. The same name is also sent as the "method" parameter by the
			// overload below.
			var uri = new Uri (ApiInvokeUri, method);
			InvokeCore (uri, method, args, result, asArray, asDictionary, populateResultCallback, invokeCallback);
		}

		/// <summary>
		/// Shared request path. asArray takes precedence over asDictionary when both are true. Each
		/// failure records result.Exception and then calls invokeCallback(false). Every path ends
		/// in a call to invokeCallback, whose flag tells whether populateResultCallback completed.
		/// </summary>
		protected virtual void InvokeCore (
			Uri baseUri, string method, QueryParameters args, SelbevioResultBase result, bool asArray, bool asDictionary,
			Action<object> populateResultCallback, Action<bool> invokeCallback
		)
		{
			// A null args becomes a fresh set. Otherwise "method" and "v" are added to the
			// caller's own QueryParameters object, not to a copy.
			args = args ?? new QueryParameters ();
			args.Add ("method", method);
			args.Add ("v", API_VERSION);

			// A null baseUri falls back to the default invoke URI.
			var uri = baseUri ?? ApiInvokeUri;
			
			var network_timer = Log.DebugTimer (TAG, "{0} network request", method);
			PerformHttp(uri, args, (response) => {
					JsonObject json = null;
					var success = false;
					
					try {
						network_timer.Dispose (); // don't need to keep timing this if we have whatever callback's issue...
						
						// Any status other than 200 OK is a failure. If the HTTP layer recorded an
						// exception it is wrapped; otherwise a message is built from the exception
						// status and the status code.
						if (response.ResponseStatusCode != System.Net.HttpStatusCode.OK) {
							if (response.ResponseException == null) {
								result.Exception = new SelbevioServiceException (method, string.Format (
									"Unknown HttpClient exception: ResponseExceptionStatus: {0}, " +
									"ResponseStatusCode: {1}", response.ResponseExceptionStatus,
									response.ResponseStatusCode));
							} else {
								result.Exception = new SelbevioServiceException (method, null, response.ResponseException);
							}

							invokeCallback (false);
							// Returning here skips the final invokeCallback, so the failure is
							// reported only once.
							return;
						}

						using (Log.DebugTimer(TAG, "{0} json_parsing", method)) {
							// The cast requires the response body's top level to be a JSON object;
							// anything else throws and reaches the catch below.
							json = (JsonObject)new Deserializer (response.ResponseDataRaw).Deserialize ();
						}

						// The API reports errors inside a 200 response through this field; the
						// whole JSON is kept in the exception for inspection.
						if ((string)json["status"] != "ok") {
							result.Exception = new SelbevioServiceException (method, json);
							invokeCallback (false);
							return;
						}

						success = true; // Set this out here so we know later on if the failure is in Populate vs parsing logic
						
						if (asArray) {
							// The "as" casts give null instead of throwing, so a payload of the
							// wrong shape gets a specific message rather than a generic cast
							// error.
							var arr = json["result"] as JsonArray;
							if (arr == null) {
								result.Exception = new SelbevioServiceException (method, "Expected result payload to be an array", json);
								invokeCallback (false);
								return;
							}
							
							populateResultCallback (arr);
						} else if (asDictionary) {
							var obj = json["result"] as JsonObject;
							if (obj == null) {
								result.Exception = new SelbevioServiceException (method, "Expected result payload to be an object/dictionary", json);
								invokeCallback (false);
								return;
							}
							
							populateResultCallback (obj);
						} else {
							// With neither flag set, the raw value, of any JSON type, goes to
							// populate, which must cast it itself.
							populateResultCallback (json["result"]);
						}
					} catch (Exception e) {
						// Catch all exceptions and propagate them back to the caller via the callback
						success = false;
						// json is still null if the failure came before or during parsing; success
						// is reset in case populate threw after it was set.
						result.Exception = new SelbevioServiceException (method, json, e);
					}

					invokeCallback (success);
				}, null);
		}
		
		#endregion


		/// <summary>
		/// Called after each HTTP request. A failure in MaintenanceMode.FromResponse is logged and
		/// swallowed, so the base class's handling still runs.
		/// </summary>
		protected override void OnAfterPerformHttp (HttpRequestState requestState)
		{
			try {
				if (requestState != null) {
					MaintenanceMode = global::Selbevio.Net.MaintenanceMode.FromResponse (requestState.Response);
				}
			} catch (Exception e) {
				Log.Error (TAG, e, "OnAfterPerformHttp: unexpected exception with MaintenanceMode.FromResponse");
			}
		
			base.OnAfterPerformHttp (requestState);
		}
		
		// below is boilerplate...
		
		#region Method specific methods - these represent the public method interface
		
		private ListModel<ObjectModel> InvokeGetObjects (
			string method, QueryParameters args, SelbevioResultCallback<ListModel<ObjectModel>> callback
		)
		{
			// Used by Get(callback, keys, ...). The response "result" is an object whose values
			// are the requested objects; asDictionary = true makes InvokeCore check that shape.
			var model = new ListModel<ObjectModel> ();
			var result = new SelbevioResult<ListModel<ObjectModel>> ();
			
			InvokeCore (method, args, result, false, true, (o) => {
				var error = false;
				// Errors while loading are caught here, not in InvokeCore. Objects added before
				// the failing one stay in the model, which is then marked DoneLoading(false), and
				// the populate flag still reports true.
				try {
					foreach (var kvp in (JsonObject)o) {
						model.Add (ModelFactory.Load<ObjectModel> ((JsonObject)kvp.Value));
					}
				} catch (Exception e) {
					Log.Error (TAG, "Could not load model", e);
					error = true;
				}
				model.DoneLoading (!error);
				result.Result = model;
			}, (populateInvoked) => {
				if (!populateInvoked) {
					model.DoneLoading (false);
				}
				callback (result);
			});

			return model;
		}

		/// <summary>
		/// Returns at once a list with one group for each of the four involvements, including
		/// Unknown, whether or not the response mentions it. The groups are filled when the
		/// response arrives.
		/// </summary>
		private List<PlaylistGroup> InvokeGetPlaylists (
			string method, QueryParameters args, SelbevioResultCallback<List<PlaylistGroup>> callback)
		{
			var result = new SelbevioResult<List<PlaylistGroup>>();
			Dictionary<PlaylistInvolvement, ListModel<Playlist>> playlist_groups =
				new Dictionary<PlaylistInvolvement, ListModel<Playlist>>(4);

			playlist_groups.Add(PlaylistInvolvement.Collaborated, new ListModel<Playlist>());
			playlist_groups.Add(PlaylistInvolvement.Subscribed, new ListModel<Playlist>());
			playlist_groups.Add(PlaylistInvolvement.Owned, new ListModel<Playlist>());
			playlist_groups.Add(PlaylistInvolvement.Unknown, new ListModel<Playlist>());

			List<PlaylistGroup> playlist_group_list = new List<PlaylistGroup>();

			foreach (PlaylistInvolvement involvement in playlist_groups.Keys) {
				playlist_group_list.Add(new PlaylistGroup(involvement, playlist_groups[involvement]));
			}

			// Marks every group, so views of empty groups also learn that loading ended.
			Action<bool> mark_done = (success) => {
				foreach (var kvp in playlist_groups) {
					kvp.Value.DoneLoading(success);
				}
			};

			InvokeCore(method, args, result, false, false, (o) => {
				foreach (KeyValuePair<string, object> kvp in (JsonObject)o) {
					PlaylistInvolvement involvement;

					// Maps each response key to an involvement. Any other key is logged and merged
					// into the Unknown group, so two unknown keys both land there.
					switch (kvp.Key) {
						case "collab":
							involvement = PlaylistInvolvement.Collaborated;
							break;

						case "subscribed":
							involvement = PlaylistInvolvement.Subscribed;
							break;

						case "owned":
							involvement = PlaylistInvolvement.Owned;
							break;

						default:
							Log.Info(TAG, "Unknown playlist involvement: {0}", kvp.Key);
							involvement = PlaylistInvolvement.Unknown;
							break;
					}

					// Playlists for one key are gathered in a temporary list first. If a Load
					// throws partway, that key's group stays unchanged, the exception reaches
					// InvokeCore, and every group is marked DoneLoading(false).
					List<Playlist> model = new List<Playlist>();

					foreach (JsonObject json in (JsonArray)kvp.Value) {
						Playlist playlist = ModelFactory.Load<Playlist>(json);
						// Each playlist records which key it came from, so consumers do not need
						// the group to know its involvement.
						playlist.Involvement = involvement;
						model.Add(playlist);
					}

					playlist_groups[involvement].AddRange(model);
				}

				mark_done(true);			
				result.Result = playlist_group_list;
			}, (populateInvoked) => {
				if (!populateInvoked) {
					mark_done(false);
				}

				callback(result);
			});

			return playlist_group_list;
		}

		/// <summary>
		/// The search "result" is an object whose "results" member holds the array, so the generic
		/// array path of Invoke cannot be used.
		/// </summary>
		private ListModel<ObjectModel> InvokeSearch (
			string method, QueryParameters args, SelbevioResultCallback<ListModel<ObjectModel>> callback
		)
		{
			var model = new ListModel<ObjectModel> ();
			var result = new SelbevioResult<ListModel<ObjectModel>> ();

			InvokeCore (method, args, result, false, false, (o) => {
				// This method returns a custom result dictionary, so handle it here instead of in the generic InvokeCore
				model.IntegrateData ((JsonArray)((JsonObject)o)["results"]);
				result.Result = model;
			}, (populateInvoked) => {
				if (!populateInvoked) {
					model.DoneLoading (false);
				}
				callback (result);
			});
			
			return model;
		}	
		
		private void InvokeGetActivityStream (
			string method, QueryParameters args, SelbevioResultCallback<UpdateSet> callback
		)
		{
			var result = new SelbevioResult<UpdateSet> ();
			
			InvokeCore (method, args, result, false, false, (o) => {
				// The whole result object is handed to UpdateSet for parsing.
				result.Result = new UpdateSet ((JsonObject)o);
			}, (populateInvoked) => {
				callback (result);
			});
		}

		/// <remarks>
		/// This method is asynchronous.
		/// </remarks>
		public T Get<T>(ObjectType type, ObjectKey key, IEnumerable<string> extras = null, SelbevioResultCallback<T> callback = null) where T : ObjectModel
		{
			// The model instance is obtained before the request and returned at once. The response
			// must load into this same instance; otherwise the populate step throws and the
			// callback gets an exception.
			var model = ModelFactory.GetInstance<T>(type, key, null);
			var result = new SelbevioResult<T>();
			
			// "trackKeys" is always requested. For extras "tracks" and "duration" the value
			// becomes "trackKeys,tracks,duration"; when the joined extras are empty, TrimEnd
			// removes the comma left behind.
			var e = extras == null ? "trackKeys" : ("trackKeys," + extras.Join(",")).TrimEnd(',');
			var args = QP("keys", key, "extras", e);
			InvokeCore("get", args, result, false, false, (o) => {
				// The result object is keyed by the requested key's string form.
				var m = ModelFactory.Load<T>((JsonObject)((JsonObject)o)[(string)key]);
				if (m != model) {
					throw new Exception("Failed to load object: " + (string)key);
				}
				result.Result = model;
			}, (populateInvoked) => {
				if (callback != null) {
					callback(result);
				}
			});

			return model;
		}

		/// <remarks>
		/// This is needed because get+type doesn't take the sourceKey/sourcePosition arguments, so it can't be mixed
		/// with "Get all these types with one method". We could do that, but we would have to re-key the table, and
		/// it seems reasonably clear to have two methods instead of one that does: if ("source".equals(type)) => ...
		///
		/// Since this is required to get trackKeys, and the .. method implicitly adds the extras for the requested
		/// type, there is no way to ask it to add that extra as well.
		/// 
		/// /1/get f=method,keys=s123,extras=tracks
		/// </remarks>
		public void GetSource (ObjectKey key, SelbevioResultCallback<Source> callback = null)
		{
			// Unlike Get<T>, nothing is returned; Result is set to the freshly loaded Source, and
			// the callback is optional.
			var result = new SelbevioResult<Source>();
			
			var args = QP("keys", key, "extras", "tracks,trackKeys,duration");
			InvokeCore("get", args, result, false, false, (o) => {
				result.Result = ModelFactory.Load<Source>((JsonObject)((JsonObject)o)[(string)key]);
			}, (populateInvoked) => {
				if (callback != null) {
					callback(result);
				}
			});
		}

		/// <summary>
		/// keys is enumerated up to three times: to build args, in populate, and again on failure.
		/// It should therefore give the same sequence each time.
		/// </summary>
		public ListModel<T> Get<T> (IEnumerable<ObjectKey> keys, string extras = null, SelbevioResultCallback<ListModel<T>> callback = null) where T : ObjectModel
		{
			var model = new ListModel<T>();
			var result = new SelbevioResult<ListModel<T>>();
			var args = QP("keys", keys, "extras", extras);
			InvokeCore("get", args, result, false, false, (o) => {
				var json = (JsonObject)o;
				foreach (var key in keys) {
					object item;
					// Keys missing from the response are skipped silently, so the model can hold
					// fewer items than requested while still reporting DoneLoading(true).
					if (json.TryGetValue((string)key, out item)) {
						model.Add(ModelFactory.Load<T>((JsonObject)item));
					}
				}
				model.DoneLoading(true);
				result.Result = model;
			}, (populateInvoked) => {
				if (!populateInvoked) {
					model.DoneLoading(false);
					// Only a failure before or during populate tells ModelFactory that each key
					// failed; a key merely missing from a successful response is not reported.
					foreach (var key in keys) {
						ModelFactory.LoadFailed(key);
					}
				}
				if (callback != null) {
					callback(result);
				}
			});
			
			return model;
		}

		/// <summary>
		/// Supplies a string to be included in all requests. This may be overridden in subclasses to ensure certain
		/// extras come back as part of a result.
		/// </summary>
		protected virtual string GlobalExtras {
			get { return null; }
		}

		protected string GetExtras(string @override = null, string methodDefault = null)
		{
			// Joins the non-empty parts in the order global, method default, override. For example
			// "a", null and "b,c" give "a,b,c".
			var result = string.Empty;
			foreach (var e in new string[] { GlobalExtras, methodDefault, @override }) {
				if (!string.IsNullOrEmpty(e)) {
					result += e + ",";
				}
			}

			if (result.EndsWith(",")) {
				result = result.Substring(0, result.Length - 1);
			}

			// When no part is non-empty the result is null, not "". A lone part of whitespace,
			// such as " ", also yields null.
			return string.IsNullOrWhiteSpace(result) ? null : result;
		}

		#endregion

		#region Selbevio API methods

		#region Standard methods

		public ListModel<ObjectModel> Get (
			SelbevioResultCallback<ListModel<ObjectModel>> callback, IEnumerable<ObjectKey> keys,
			string options = null, string extras = null)
		{
			extras = GetExtras(extras);
			// Requested keys go out as one comma-joined "keys" value; the objects come back keyed
			// in a dictionary, which InvokeGetObjects reads.
			return InvokeGetObjects ("get", QP (true,
					"keys", keys.Join (","), "options", options, "extras", extras
				), callback);
		}

		public void GetObjectFromShortCode (SelbevioResultCallback<ObjectModel> callback,
			string short_code, string extras = null)
		{
			extras = GetExtras(extras);
			// Each public API method below merges its extras through GetExtras before building the
			// query, so GlobalExtras reaches every call that accepts extras.
			Invoke<ObjectModel> ("getObjectFromShortCode", QP (true, "short_code", short_code, "extras", extras),
				callback);
		}

		public void GetObjectFromUrl (SelbevioResultCallback<ObjectModel> callback,
			string url, string extras = null)
		{
			extras = GetExtras(extras);
			Invoke<ObjectModel> ("getObjectFromUrl", QP (true, "url", url, "extras", extras), callback);
		}
		
		#endregion
		
		#region Methods available to trusted clients
		
		public void AddToPlaylist (SelbevioResultCallback<Playlist> callback, ObjectKey playlist,
			IEnumerable<ObjectKey> tracks, string extras = null)
		{
			extras = GetExtras(extras);
			// Playlist-changing calls that take extras return the updated Playlist; the calls with
			// a bool callback report only success.
			Invoke<Playlist> ("addToPlaylist", QP (true,
					"playlist", playlist, "tracks", tracks.Join (","), "extras", extras
				), callback);
		}

		public void CreatePlaylist (SelbevioResultCallback<Playlist> callback, string name, string description,
			IEnumerable<ObjectKey> tracks, string extras = null)
		{
			extras = GetExtras(extras);
			Invoke<Playlist> ("createPlaylist", QP (true,
					"name", name, "description", description, "tracks", tracks.Join (","), "extras", extras
				), callback);
		}

		public void DeletePlaylist (SelbevioResultCallback<bool> callback, ObjectKey playlist)
		{
			Invoke ("deletePlaylist", QP (true, "playlist", playlist), callback);
		}

		public List<PlaylistGroup> GetPlaylists (SelbevioResultCallback<List<PlaylistGroup>> callback,
			ObjectKey? user = null, bool? ordered_list = null, string extras = null)
		{
			extras = GetExtras(extras);
			// Goes through InvokeGetPlaylists because the response groups playlists by involvement
			// instead of returning a flat array.
			return InvokeGetPlaylists ("getPlaylists", QP (true,
					"user", user, "ordered_list", ordered_list, "extras", extras
				), callback);
		}

		public ListModel<Playlist> GetPlaylistsContainingTrack (SelbevioResultCallback<ListModel<Playlist>> callback,
			ObjectKey track, int? start = null, int? count = null, string extras = null)
		{
			extras = GetExtras(extras);
			return Invoke<Playlist> ("getPlaylistsContainingTrack", QP (true,
					"track", track, "start", start, "count", count, "extras", extras
				), callback);
		}

		public ListModel<Playlist> GetUserPlaylists (SelbevioResultCallback<ListModel<Playlist>> callback,
			ObjectKey user, string kind = null, string sort = null, int? start = null,
			int? count = null, string extras = null)
		{
			extras = GetExtras(extras);
			return Invoke<Playlist> ("getUserPlaylists", QP (true,
					"user", user, "kind", kind, "sort", sort, "start", start, "count", count, "extras", extras
				), callback);
		}

		public void RemoveFromPlaylist (SelbevioResultCallback<Playlist> callback, ObjectKey playlist, int index,
			int count, IEnumerable<ObjectKey> tracks, string extras = null)
		{
			extras = GetExtras(extras);
			Invoke<Playlist> ("removeFromPlaylist", QP (true,
					"playlist", playlist, "index", index, "count", count,
					"tracks", tracks.Join (","), "extras", extras
				), callback);
		}

		public void SetPlaylistCollaborating (SelbevioResultCallback<bool> callback,
			ObjectKey playlist, bool collaborating)
		{
			Invoke ("setPlaylistCollaborating", QP (true,
					"playlist", playlist, "collaborating", collaborating
				), callback);
		}

		public void SetPlaylistCollaborationMode (SelbevioResultCallback<bool> callback,
			ObjectKey playlist, int mode)
		{
			Invoke ("setPlaylistCollaborationMode", QP (true,
					"playlist", playlist, "mode", mode
				), callback);
		}

		public void SetPlaylistFields (SelbevioResultCallback<bool> callback,
			ObjectKey playlist, string name, string description)
		{
			Invoke ("setPlaylistFields", QP (true,
					"playlist", playlist, "name", name, "description", description
				), callback);
		}

		public void SetPlaylistOrder (SelbevioResultCallback<bool> callback,
			ObjectKey playlist, IEnumerable<ObjectKey> tracks, string extras = null)
		{
			extras = GetExtras(extras);
			Invoke ("setPlaylistOrder", QP (true,
					"playlist", playlist, "tracks", tracks.Join (","), "extras", extras
				), callback);
		}
		
		#endregion

		#region Methods available to all clients
		
		public void GetActivityStream (SelbevioResultCallback<UpdateSet> callback, ObjectKey user,
			string scope, string last_id = null, int? count = null, string extras = null)
		{
			extras = GetExtras(extras);
			InvokeGetActivityStream ("getActivityStream", QP (true,
					"user", user, "scope", scope, "last_id", last_id, "count", count, "extras", extras
				), callback);
		}

		public ListModel<ObjectModel> GetHeavyRotation (SelbevioResultCallback<ListModel<ObjectModel>> callback,
			ObjectKey? user = null, string type = null, bool? friends = null,
			int? limit = null, int? start = null, int? count = null, string extras = null,
			bool useCache = false)
		{
			extras = GetExtras(extras);
			// The only public method routed through InvokeCached; caching applies only when the
			// caller passes useCache = true.
			return InvokeCached<ObjectModel> ("getHeavyRotation", QP (true,
					"user", user, "type", type, "friends", friends, "limit", limit,
					"start", start, "count", count, "extras", extras
				), callback, useCache);
		}

		public ListModel<Album> GetNewReleases (SelbevioResultCallback<ListModel<Album>> callback,
			string time = null, int? start = null, int? count = null, string extras = null)
		{
			extras = GetExtras(extras);
			return Invoke<Album> ("getNewReleases", QP (true,
					"time", time, "start", start, "count", count, "extras", extras
				), callback);
		}
		
		public ListModel<ObjectModel> GetTopCharts (SelbevioResultCallback<ListModel<ObjectModel>> callback,
			string type, int? start = null, int? count = null, string extras = null)
		{
			extras = GetExtras(extras);
			return Invoke<ObjectModel> ("getTopCharts", QP (true,
					"type", type, "start", start, "count", count, "extras", extras
				), callback);
		}
		
		#endregion

		#region Collection management
		
		/// <remarks>
		/// Because add/remove/etc can be executed offline, therefore there's no need to maintain a cache of any types. We'll
		/// just request information as needed.
		/// </remarks>
		
		public void AddToCollection (SelbevioResultCallback<bool> callback, IEnumerable<ObjectKey> keys)
		{
			// Collection changes report only a bool result; nothing is cached, so later reads
			// fetch fresh data.
			Invoke ("addToCollection", QP (true, "keys", keys.Join (",")), callback);
		}
		
		public ListModel<Album> GetAlbumsForArtistInCollection (SelbevioResultCallback<ListModel<Album>> callback,
			ObjectKey artist, ObjectKey? user = null,
			GetAlbumsForArtistInCollection_Sort? sort = null, string extras = null)
		{
			// The enum is mapped to the API's sort string before any request. An unmapped value
			// throws ArgumentException at once, and no request or callback follows.
			string s = null;
			if (sort.HasValue) {
				switch (sort.Value) {
					case GetAlbumsForArtistInCollection_Sort.Name:
						s = "name";
						break;
					case GetAlbumsForArtistInCollection_Sort.ReleaseDate:
						s = "releaseDate";
						break;
					default:
						throw new ArgumentException("invalid value: " + sort.ToString(), "sort");
				}
			}

			extras = GetExtras(extras);
			return Invoke<Album> ("getAlbumsForArtistInCollection", QP (true,
					"artist", artist, "user", user, "sort", s, "extras", extras
				), callback);
		}

		public ListModel<Album> GetAlbumsInCollection (SelbevioResultCallback<ListModel<Album>> callback,
			ObjectKey? user = null, int? start = null, int? count = null, string sort = null,
			string query = null, ObjectKey? artist = null, string extras = null)
		{
			extras = GetExtras(extras);
			return Invoke<Album> ("getAlbumsInCollection", QP (true,
					"user", user, "start", start, "count", count, "sort", sort,
					"query", query, "artist", artist, "extras", extras
				), callback);
		}
		
		public ListModel<Artist> GetArtistsInCollection (SelbevioResultCallback<ListModel<Artist>> callback,
			ObjectKey? user = null, int? start = null, int? count = null,
			string sort = null, string query = null, string extras = null)
		{
			extras = GetExtras(extras);
			return Invoke<Artist> ("getArtistsInCollection", QP (true,
					"user", user, "start", start, "count", count,
					"sort", sort, "query", query, "extras", extras
				), callback);
		}

		public ListModel<Track> GetTracksForAlbumInCollection (SelbevioResultCallback<ListModel<Track>> callback,
			ObjectKey album, ObjectKey? user = null, string extras = null)
		{
			extras = GetExtras(extras);
			return Invoke<Track> ("getTracksForAlbumInCollection", QP (true,
					"album", album, "user", user, "extras", extras
				), callback);
		}

		public ListModel<Track> GetTracksForArtistInCollection (SelbevioResultCallback<ListModel<Track>> callback,
			ObjectKey artist, ObjectKey? user = null, string extras = null)
		{
			extras = GetExtras(extras);
			return Invoke<Track> ("getTracksForArtistInCollection", QP (true,
					"artist", artist, "user", user, "extras", extras
				), callback);
		}
		
		public ListModel<Track> GetTracksInCollection (SelbevioResultCallback<ListModel<Track>> callback,
			ObjectKey? user = null, int? start = null, int? count = null,
			string sort = null, string query = null, ObjectKey? artist = null, string extras = null)
		{
			extras = GetExtras(extras);
			return Invoke<Track> ("getTracksInCollection", QP (true,
					"user", user, "start", start, "count", count, "sort", sort,
					"query", query, "artist", artist, "extras", extras
				), callback);
		}
		
		public void RemoveFromCollection (SelbevioResultCallback<bool> callback, IEnumerable<ObjectKey> keys)
		{
			Invoke ("removeFromCollection", QP (true, "keys", keys.Join (",")), callback);
		}
		
		public void SetAvailableOffline (SelbevioResultCallback<bool> callback, IEnumerable<ObjectKey> keys, bool offline)
		{
			Invoke ("setAvailableOffline", QP (true, "keys", keys.Join (","), "offline", offline), callback);
		}
		
		#endregion
		
		#region Catalog content
		
		public ListModel<Album> GetAlbumsByUPC (SelbevioResultCallback<ListModel<Album>> callback, string upc,
			string extras = null)
		{
			extras = GetExtras(extras);
			return Invoke<Album> ("getAlbumsByUPC", QP(true, "upc", upc, "extras", extras), callback);
		}

		public ListModel<Album> GetAlbumsForArtist (
			SelbevioResultCallback<ListModel<Album>> callback, ObjectKey artist, bool? featuring = null,
			int? start = null, int? count = null, GetAlbumsForArtist_Sort? sort = null, string query = null,
			string extras = null)
		{
			// Two overloads share this API method and parameters; the callback's type argument
			// (Album or Source) chooses the overload and the model type the results load into.
			string s = null;
			if (sort.HasValue) {
				switch (sort.Value) {
					case GetAlbumsForArtist_Sort.Name:
						s = "name";
						break;
					case GetAlbumsForArtist_Sort.ReleaseDate:
						s = "releaseDate";
						break;
					case GetAlbumsForArtist_Sort.PlayCount:
						s = "playCount";
						break;
					default:
						throw new ArgumentException("invalid value: " + sort.ToString(), "sort");
				}
			}

			extras = GetExtras(extras);
			return Invoke<Album> ("getAlbumsForArtist", QP (true,
					"artist", artist, "featuring", featuring, "start", start, "count", count,
					"sort", s, "query", query, "extras", extras
				), callback);
		}
		
		public ListModel<Source> GetAlbumsForArtist (SelbevioResultCallback<ListModel<Source>> callback,
			ObjectKey artist, bool? featuring = null, int? start = null, int? count = null,
			GetAlbumsForArtist_Sort? sort = null, string query = null, string extras = null)
		{
			// Same request as the Album overload; only the loaded model type differs.
			string s = null;
			if (sort.HasValue) {
				switch (sort.Value) {
					case GetAlbumsForArtist_Sort.Name:
						s = "name";
						break;
					case GetAlbumsForArtist_Sort.ReleaseDate:
						s = "releaseDate";
						break;
					case GetAlbumsForArtist_Sort.PlayCount:
						s = "playCount";
						break;
					default:
						throw new ArgumentException("invalid value: " + sort.ToString(), "sort");
				}
			}

			extras = GetExtras(extras);
			return Invoke<Source> ("getAlbumsForArtist", QP (true,
					"artist", artist, "featuring", featuring, "start", start, "count", count,
					"sort", s, "query", query, "extras", extras
				), callback);
		}
		
		public ListModel<Album> GetAlbumsForLabel (SelbevioResultCallback<ListModel<Album>> callback, ObjectKey label,
			int? start = null, int? count = null, string extras = null)
		{
			extras = GetExtras(extras);
			return Invoke<Album> ("getAlbumsForLabel", QP (true,
					"label", label, "start", start, "count", count, "extras", extras
				), callback);
		}
		
		public ListModel<Artist> GetArtistsForLabel (SelbevioResultCallback<ListModel<Artist>> callback, ObjectKey label,
			int? start = null, int? count = null, string extras = null)
		{
			extras = GetExtras(extras);
			return Invoke<Artist> ("getArtistsForLabel", QP (true,
					"label", label, "start", start, "count", count, "extras", extras
				), callback);
		}
		
		public ListModel<Track> GetTracksByISRC (SelbevioResultCallback<ListModel<Track>> callback, string isrc,
			string extras = null)
		{
			extras = GetExtras(extras);
			return Invoke<Track> ("getTracksByISRC", QP (true, "isrc", isrc, "extras", extras), callback);
		}

		public ListModel<Track> GetTracksForArtist (SelbevioResultCallback<ListModel<Track>> callback,
			ObjectKey artist, bool? appears_on = null, int? start = null, int? count = null,
			GetTracksForArtist_Sort? sort = null, string query = null, string extras = null)
		{
			// Same sort mapping as GetAlbumsForArtist; the overload below differs only by loading
			// Source models.
			string s = null;
			if (sort.HasValue) {
				switch (sort.Value) {
					case GetTracksForArtist_Sort.Name:
						s = "name";
						break;
					case GetTracksForArtist_Sort.ReleaseDate:
						s = "releaseDate";
						break;
					case GetTracksForArtist_Sort.PlayCount:
						s = "playCount";
						break;
					default:
						throw new ArgumentException("invalid value: " + sort.ToString(), "sort");
				}
			}

			extras = GetExtras(extras);
			return Invoke<Track> ("getTracksForArtist", QP (true,
					"artist", artist, "appears_on", appears_on, "start", start, "count", count,
					"sort", s, "query", query, "extras", extras
				), callback);
		}

		public ListModel<Source> GetTracksForArtist (SelbevioResultCallback<ListModel<Source>> callback,
			ObjectKey artist, bool? appears_on = null, int? start = null, int? count = null,
			GetTracksForArtist_Sort? sort = null, string query = null, string extras = null)
		{
			string s = null;
			if (sort.HasValue) {
				switch (sort.Value) {
					case GetTracksForArtist_Sort.Name:
						s = "name";
						break;
					case GetTracksForArtist_Sort.ReleaseDate:
						s = "releaseDate";
						break;
					case GetTracksForArtist_Sort.PlayCount:
						s = "playCount";
						break;
					default:
						throw new ArgumentException("invalid value: " + sort.ToString(), "sort");
				}
			}

			extras = GetExtras(extras);
			return Invoke<Source> ("getTracksForArtist", QP (true,
					"artist", artist, "appears_on", appears_on, "start", start, "count", count,
					"sort", s, "query", query, "extras", extras
				), callback);
		}

		#endregion
		
		#region Search
		
		public ListModel<ObjectModel> Search (SelbevioResultCallback<ListModel<ObjectModel>> callback,
			string query, IEnumerable<string> types, bool? never_or = null,
			int? start = null, int? count = null, string extras = null)
		{
			extras = GetExtras(extras);
			// Uses InvokeSearch because "search" nests its items under "results";
			// SearchSuggestions below returns a plain array through Invoke.
			return InvokeSearch ("search", QP (true,
					"query", query, "types", types.Join (","), "never_or", never_or,
					"start", start, "count", count, "extras", extras
				), callback);
		}
		
		public ListModel<ObjectModel> SearchSuggestions (SelbevioResultCallback<ListModel<ObjectModel>> callback,
			string query, IEnumerable<string> types = null, string extras = null)
		{
			extras = GetExtras(extras);
			return Invoke<ObjectModel> ("searchSuggestions", QP (true,
					"query", query, "types", types.Join (","), "extras", extras
				), callback);
		}
		
		#endregion

		#region User management

		public void GetPlaybackToken(SelbevioResultCallback<string> callback, string domain = null)
		{
			// The token arrives as the string form of "result".
			Invoke("getPlaybackToken", QP(true, "domain", domain), callback);
		}

		public void AddFriend (SelbevioResultCallback<bool> callback, ObjectKey user)
		{
			Invoke ("addFriend", QP (true, "user", user), callback);
		}

		public void GetCurrentUser (SelbevioResultCallback<User> callback, string extras = null)
		{
			extras = GetExtras(extras);
			// The API method is named "currentUser", not "getCurrentUser".
			Invoke<User> ("currentUser", QP (true, "extras", extras), callback);
		}

		public void FindUser (SelbevioResultCallback<User> callback, string email = null,
			string vanityName = null, string extras = null)
		{
			extras = GetExtras(extras);
			// email and vanityName are both optional here.
			Invoke<User> ("findUser", QP (true,
					"email", email, "vanityName", vanityName, "extras", extras
				), callback);
		}

		public void RemoveFriend (SelbevioResultCallback<bool> callback, ObjectKey user)
		{
			Invoke ("removeFriend", QP (true, "user", user), callback);
		}

		public ListModel<User> GetUserFollowers (SelbevioResultCallback<ListModel<User>> callback, ObjectKey user,
			int? start = null, int? count = null, ObjectKey? inCommon = null, string extras = null)
		{
			extras = GetExtras(extras);
			// The followers and following calls differ only in the API method name; inCommon is
			// passed through as an optional user key.
			return Invoke<User> ("userFollowers", QP (true,
					"user", user, "start", start, "count", count,
					"inCommon", inCommon, "extras", extras
				), callback);
		}
		
		public ListModel<User> GetUserFollowing (SelbevioResultCallback<ListModel<User>> callback, ObjectKey user,
			int? start = null, int? count = null, ObjectKey? inCommon = null, string extras = null)
		{
			extras = GetExtras(extras);
			return Invoke<User> ("userFollowing", QP (true,
					"user", user, "start", start, "count", count,
					"inCommon", inCommon, "extras", extras
				), callback);
		}
		
		#endregion

		#endregion
	}
}
