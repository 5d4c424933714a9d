/*
 * Keeps one user's ordered playlist list current. It reloads from the web service when that is
 * reachable and authenticated, or from the offline store otherwise, each time offline state or
 * connection status changes. Changed is raised when a list finishes loading or when the list is
 * cleared, and a successful Create triggers a reload.
 */
using System;
using System.Collections.Generic;

using Selbevio.Net;
using Selbevio.Net.Processing;
using Selbevio.Data.Models;

using Hyena;
using Hyena.Json;

namespace Selbevio.Data {
	public class Playlists {
		const string TAG = "Playlists";
		readonly ObjectKey user_key;

		public Playlists (ObjectKey userKey)
		{
			if (userKey == null) {
				throw new ArgumentNullException ("user_key argument was null");
			}
			user_key = userKey;
			Session.ObjectModels.OfflineStateChanged += OnLoadOrderedPlaylists;
			Session.ConnectionStatusChanged += OnLoadOrderedPlaylists;
			// Loads the list at once instead of waiting for the first event.
			OnLoadOrderedPlaylists (this, EventArgs.Empty);
		}

		public event EventHandler Changed;

		public void Create (SelbevioResultCallback<Playlist> callback, string name, string description, IEnumerable<ObjectKey> tracks, string extras = null)
		{
			if (Session.CurrentUser == null) {
				Log.Warning (TAG, "CurrentUser is null");
				return;
			}
			// Only the current user's own instance may create playlists; when CurrentUser is null,
			// a warning is logged and the callback is not invoked.
			if (user_key != Session.CurrentUser.ObjectKey) {
				throw new InvalidOperationException ("Create() called on invalid user");
			}
			Session.WebService.CreatePlaylist (delegate (SelbevioResult<Playlist> response) {
				callback (response);
				if (response.Success) {
					OnLoadOrderedPlaylists (this, EventArgs.Empty);
				}
			}, name, description, tracks);
		}

		Selbevio.Data.Models.ListModel<Playlist> user_ordered_playlists;
		public Selbevio.Data.Models.ListModel<Playlist> OrderedPlaylists {
			get { return user_ordered_playlists; }
		}

		void OnLoadOrderedPlaylists (object sender, EventArgs e)
		{
			// Unhooking from the old list first stops its Loaded event from raising Changed after
			// it has been replaced.
			if (user_ordered_playlists != null) {
				user_ordered_playlists.Loaded -= OnUserOrderedPlaylistsLoaded;
			}

			if (Session.IsSelbevioServiceAccessible && Session.IsAuthenticated) {
				user_ordered_playlists = Session.WebService.GetPlaylistsFlat (delegate {}, user_key, true);
			} else if (Session.ObjectModels.Offline.IsOfflineAvailable) {
				user_ordered_playlists = Session.ObjectModels.Offline.Queries.GetSyncedPlaylists ();
			} else {
				// With neither source available, Changed fires only if a list was present before,
				// so repeated offline events do not notify again.
				if (user_ordered_playlists != null) {
					user_ordered_playlists = null;
					OnChanged ();
				}
				return;
			}

			user_ordered_playlists.Loaded += OnUserOrderedPlaylistsLoaded;
		}

		void OnUserOrderedPlaylistsLoaded (object sender, EventArgs e)
		{
			OnChanged ();
		}

		void OnChanged ()
		{
			// Copying the handler to a local avoids a race with unsubscription between the null
			// check and the call.
			var evnt = Changed;
			if (evnt != null) {
				evnt (this, EventArgs.Empty);
			}
		}
	}
}
