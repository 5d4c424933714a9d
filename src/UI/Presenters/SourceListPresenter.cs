/*
 * Shows one source, such as an album or playlist, as a track list with a header. SetSource(string,
 * string, bool) finds the source in the model cache or loads it. SetSource(Source, bool) then
 * waits for its tracks and passes them, optionally filtered to offline-playable tracks, to
 * SetList. SetList stores ListSource and ListTracks, and any change of ListSource moves the
 * PropertyChanged subscription and calls Load to refresh the header. Refresh requests and
 * connection changes run this path again, and playback hands ListSource and ListTracks to the
 * player frontend.
 */
using System;
using System.Collections.Generic;

using Selbevio.Localization;
using Selbevio.Net;
using Selbevio.Player;
using Selbevio.Net.Secret;
using Selbevio.UI.Views;
using Selbevio.Data.Models;

using Hyena;

namespace Selbevio.UI.Presenters
{
	using Data;
	
	
	/// <summary>
	/// Non-generic form that fixes the view type to ISourceListView.
	/// </summary>
	public class SourceListPresenter : SourceListPresenter<ISourceListView>
	{
		public SourceListPresenter(string type, string key, bool syncedOnly, bool disableMoreByArtist, ISourceListView view)
			: base(type, key, syncedOnly, disableMoreByArtist, view)
		{
		}
	}

	public class SourceListPresenter<TView> : ListModelPresenter<Track, TView>
		where TView : ISourceListView
	{
		private const string TAG = "SourceListPresenter";

		/// <summary>
		/// The constructor arguments are kept so a Refresh can repeat the full lookup.
		/// </summary>
		private readonly string 	type;
		private readonly string 	key;
		private readonly bool		synced_only;
		private readonly bool		disable_more_by_artist;

		/// <summary>
		/// Tracks and track keys are requested with the source, so its list can be checked against
		/// its keys.
		/// </summary>
		private static string[] 	SOURCE_EXTRAS = {
									 	"tracks", "trackKeys", "duration"
									};
		
		public SourceListPresenter(string type, string key, bool syncedOnly, bool disableMoreByArtist, TView view) : base (view, false)
		{
			this.type = type;
			this.key = key;
			this.synced_only = syncedOnly;
			this.disable_more_by_artist = disableMoreByArtist;

			Session.ConnectionStatusChanged += Session_ConnectionStatusChanged;

			view.SourceActionActivated += view_SourceActionActivated;
			view.PlaySourceActivated += view_PlaySourceActivated;
			view.MoreFromArtistActivated += view_MoreFromArtistActivated;

			SetSource(type, key, syncedOnly);
		}

		/// <summary>
		/// Subclasses override this to stay on the current screen after playback starts.
		/// </summary>
		protected virtual bool NavigateToNowPlaying { get { return true; } }
		protected Source ListSource 
		{
			get { return list_source; }
			private set
			{
				// Assigning the same instance does nothing, so re-setting the current source
				// neither resubscribes nor reloads the header.
				if(!object.ReferenceEquals(list_source, value))
				{
					if(list_source != null)
					{
						list_source.PropertyChanged -= source_PropertyChanged;
					}

					list_source = value;
					if(list_source != null)
					{
						list_source.PropertyChanged += source_PropertyChanged;
					}

					Load();
				}
			}
		}
		protected Selbevio.Data.Models.ListModel<Track> ListTracks { get; private set; }
		private Source list_source;

		public override void Dispose()
		{
			if(list_source != null)
			{
				list_source.PropertyChanged -= source_PropertyChanged;
			}

			view.PlaySourceActivated -= view_PlaySourceActivated;
			view.SourceActionActivated -= view_SourceActionActivated;
			view.MoreFromArtistActivated -= view_MoreFromArtistActivated;

			Session.ConnectionStatusChanged -= Session_ConnectionStatusChanged;

			base.Dispose();
		}

		protected virtual void SetSource(string type, string key, bool syncedOnly)
		{
			if(type == null || key == null)
			{
				return;
			}

			TypedObjectKey tk = new TypedObjectKey { Type = type, Key = key };
			var cached_source = ModelFactory.GetInstance<Source>(key);

			// A cached track list is discarded when it has errors or disagrees with the keys; for
			// example, 12 keys but 10 tracks sets Tracks to null and forces a reload.
			if(cached_source != null && cached_source.Tracks != null && (cached_source.Tracks.HasErrors || cached_source.TrackKeys != null && cached_source.Tracks.Count != cached_source.TrackKeys.Length))
			{
				cached_source.Tracks = null;
			}

			if(cached_source != null)
			{
				if(cached_source.Tracks != null && cached_source.Tracks.Count > 0)
				{
					SetSource(cached_source, syncedOnly);
				}
				else
				{
					// Immediately set the header available attributes
					ListSource = cached_source;
					ModelFactory.LoadAdditionalExtras<Source>(tk, SOURCE_EXTRAS,
						delegate(Source result) {
							// If the extras still produced no track list, the header stays as it
							// is.
							if(Disposed || cached_source.Tracks == null) return;
							// After we've got all the tracks, load the rest of the view
							SetSource(cached_source, syncedOnly);
							Load();
						}
					);
				}
			}
			else
			{
				ModelFactory.Load<Source>(tk, SOURCE_EXTRAS,
					(source) => {
						// With no cached copy, a failed load is only logged and the view keeps its
						// current state.
						if(Disposed) return;
						if(source == null)
						{
							Log.Error(TAG, "Failed to load source {0}", tk);
							return;
						}
						SetSource(source, syncedOnly);
					}
				);
			}
		}

		protected virtual void SetSource(Source source, bool syncedOnly)
		{
			if(source == null)
			{
				throw new NullReferenceException("source");
			}
			else if(source.Tracks == null)
			{
				throw new NullReferenceException(string.Format("source.Tracks is null. Source={0}, InCollection={1}", source.ObjectKey, source.IsInCollection));
			}

			// Tracks that are already loaded go to the list at once. Otherwise the source is shown
			// in the header and the list waits for a single Loaded event.
			if(source.Tracks.IsLoaded)
			{
				ListModel<Track> tracks = source.Tracks;
				if(syncedOnly && tracks != null)
				{
					tracks = tracks.Filter(x => x.IsOfflinePlayable);
				}
				SetList(tracks, source);
			}
			else
			{
				ListSource = source;
				EventHandler<ModelLoadedEventArgs> loaded = null;
				loaded = (sender, e) =>
				{
					// The handler detaches itself first, so it runs at most once.
					source.Tracks.Loaded -= loaded;
					if(Disposed) return;
					var t = (ListModel<Track>)sender;
				
					if(e.Success)
					{
						if(syncedOnly && t != null)
						{
							t = t.Filter(x => x.IsOfflinePlayable);
						}
					}
					else
					{
						Log.Warning(TAG, "Tracks failed to load");
					}
					// After a failed load, the unfiltered list is still passed on.
					SetList(t, source);
				};
				source.Tracks.Loaded += loaded;
			}
		}

		/// <summary>
		/// ListSource is set even when list is null; if it changes, the setter calls Load again.
		/// </summary>
		protected override void SetList(Selbevio.Data.Models.ListModel<Track> list, Source headerSource = null)
		{
			base.SetList(list, headerSource);

			view.SourceContextForTracks = headerSource;
			// Subclasses might want to do something when no list is set
			// (which clearly indicates an error condition), so always set the source.
			ListSource = headerSource; 
			ListTracks = list;
		}

		protected override void Load()
		{
			if(Disposed) return;
			
			if(ListSource != null)
			{
				// Set the name of the source
				view.HeaderView.Title = ListSource.Name;
				
				// Show the source icon
				view.SetSourceImageUri(ListSource.IconUri);
				
				// Show source metadata
				view.SetSourceText(GetPrimaryText(), GetSecondaryText(), GetTertiaryText());
				
				// Feed the source object to the view for key providing and stuff
				view.SetSource(ListSource);
				
				view.SetDisplayArtists(ListSource.GetDisplayArtists());
			}
			else
			{
				// ListSource is already null here, so SetList(null) does not trigger another Load.
				SetList(null);
			}

			Album list_album = ListSource as Album;
			// The more-by-artist button appears only for non-compilation albums, and only when it
			// was not disabled.
			if(!disable_more_by_artist && list_album != null && !list_album.IsCompilation)
			{
				var format = Vernacular.Catalog.GetString("More {0}", "More by artist button. Parameter is artist name.");
				var text = Vernacular.Catalog.Format(format, list_album.ArtistName);
				view.SetMoreButton(true, text);
			}
			else
			{
				view.SetMoreButton(false, string.Empty);
			}
		}

		private string GetPrimaryText()
		{
			return ListSource.Name;
		}

		/// <summary>
		/// An album gives its artist and a playlist gives its creator; any other source gives null.
		/// </summary>
		private string GetSecondaryText()
		{
			Album list_album = ListSource as Album;
			Playlist list_playlist = ListSource as Playlist;

			string artist = null;
			if(list_album != null)
			{
				artist = list_album.ArtistName;
			}
			else if(list_playlist != null)
			{
				artist = SelbevioCatalog.GetPlaylistCreatorString(list_playlist);
			}

			return artist;
		}

		/// <summary>
		/// An album gives "year - song count (duration)", or drops the duration when it is zero. A
		/// playlist gives "song count - duration", or just the count.
		/// </summary>
		private string GetTertiaryText()
		{
			Album list_album = ListSource as Album;
			Playlist list_playlist = ListSource as Playlist;

			string text = null;

			if(list_album != null)
			{
				string track_count = SelbevioCatalog.GetSongCountString((int)list_album.Length);
				if(list_album.Duration != TimeSpan.Zero)
				{
					text = Vernacular.Catalog.Format("{0} - {1} ({2})", list_album.ReleaseDate.Year, track_count, list_album.DurationString);
				}
				else
				{
					text = Vernacular.Catalog.Format("{0} - {1}", list_album.ReleaseDate.Year, track_count);
				}
			}
			else if(list_playlist != null)
			{
				string track_count = SelbevioCatalog.GetSongCountString((int)list_playlist.Length);
				if(list_playlist.Duration != TimeSpan.Zero)
				{
					text = Vernacular.Catalog.Format("{0} - {1}", track_count, list_playlist.DurationString);
				}
				else
				{
					text = track_count;
				}
			}

			return text;
		}

		/// <summary>
		/// The callback, index and useCache are ignored. The header is refreshed and the list
		/// already set through SetSource is returned.
		/// </summary>
		protected override Selbevio.Data.Models.ListModel<Track> Load(SelbevioResultCallback<ListModel<Track>> callback, int index = 0, bool useCache = false)
		{
			Load();

			return ListTracks;
		}
		
		protected override void view_LoadActivated(object sender, ListLoadType type, int index)
		{
			if(type == ListLoadType.Refresh)
			{
				// Refresh repeats the lookup from the stored type and key, including the cache
				// checks; other load types go to the base class.
				SetSource(this.type, key, synced_only);
			}
			else
			{
				base.view_LoadActivated(sender, type, index);
			}
		}
		
		private void source_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
		{
			switch(e.PropertyName)
			{
				case "IsInCollection":
				case "IsSyncing":
				case "IsSetAvailableOffline":
				case "IsOfflinePlayable":
					// Only these flags refresh the header, and only once the source has loaded.
					if(ListSource.IsLoaded)
					{
						Load();
					}
					break;
			}
		}
		
		void Session_ConnectionStatusChanged(object sender, ConnectionStatusArgs e)
		{
			if(ListSource != null && ListTracks != null)
			{
				// While the service is unreachable, only offline-playable tracks are shown; when
				// it is reachable again, the setting passed to the constructor applies.
				SetSource(ListSource, synced_only || !Session.IsSelbevioServiceAccessible);
			}
			
			Load();
		}
		
		protected override void view_CollectionChanged(object sender, ListModel<Track> list)
		{
			view.SetSourceText(GetPrimaryText(), GetSecondaryText(), GetTertiaryText());
			base.view_CollectionChanged(sender, list);
		}

		
		protected override void view_ItemActivated(object sender, int index, Selbevio.Data.Track item)
		{
			// Tracks that cannot stream are ignored rather than played.
			if(!item.CanStream)
			{
				return;
			}

			PlaySource(index);
		}

		protected override void view_ItemActionActivated(object sender, int index, Selbevio.Data.Track item, object userData)
		{
			view.ShowMenu(item, index, userData);
		}

		void view_SourceActionActivated(object sender, object userData)
		{
			view.ShowMenu(ListSource, userData);
		}

		void view_PlaySourceActivated(object sender, bool shuffled)
		{
			if(ListSource == null || ListTracks == null)
			{
				return;
			}

			// A shuffled start picks an index in [0, Count); for an empty list, Next(0, 0) returns
			// 0.
			int track_index = shuffled ? new Random().Next(0, ListTracks.Count) : 0;

			SelbevioPlayerFrontend.Shuffle = shuffled;
			PlaySource(track_index);
		}

		void view_MoreFromArtistActivated(object sender, EventArgs e)
		{
			var album = ListSource as Album;
			if(album != null)
			{
				var parameters = new Dictionary<string, string>{
					{NavigationManager.EXTRAS_TYPE, typeof(Artist).Name},
		            {NavigationManager.EXTRAS_KEY, album.ArtistKey}
				};
				NavigationManager.Navigate(typeof(IArtistView), parameters);
			}
		}

		void PlaySource(int index)
		{
			SelbevioPlayerFrontend.Load(ListSource, ListTracks, index);

			if(NavigateToNowPlaying)
			{
				NavigationManager.NavigateToNowPlaying();
			}
		}
	}
}
