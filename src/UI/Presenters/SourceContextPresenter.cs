/*
 * Turns context-menu choices from the view into web-service, collection or navigation calls. Track
 * actions can remove a track from a playlist or open the track's album. Source actions change
 * collection membership or offline availability, or open the add-to-playlist screen. Both handlers
 * are attached in the constructor and detached in Dispose.
 */
using System.Collections.Generic;

using Hyena;

using Selbevio.Data;
using Selbevio.Data.Models;
using Selbevio.Net;
using Selbevio.UI.Views;

namespace Selbevio.UI.Presenters
{
	public class SourceContextPresenter : Presenter<IContextMenuView>
	{
		private const string TAG = "SourceContextPresenter";

		public SourceContextPresenter(IContextMenuView view) : base(view)
		{
			view.SourceContextActionActivated += view_SourceContextActionActivated;
			view.TrackContextActionActivated += view_TrackContextActionActivated;
		}

		public override void Dispose()
		{
			view.SourceContextActionActivated -= view_SourceContextActionActivated;
			view.TrackContextActionActivated -= view_TrackContextActionActivated;
				
			base.Dispose();
		}

		void view_TrackContextActionActivated(Track track, Source source, int index, ContextMenuItemAction action)
		{
			switch(action)
			{
				case ContextMenuItemAction.RemoveFromPlaylist:
					var playlist = source as Playlist;
					// One track is removed at index. The local list is changed only when the call
					// returns a non-null result, so a failed call leaves the list as shown.
					Session.WebService.RemoveFromPlaylist(result => {
						if(result.Result != null)
						{
							source.Tracks.RemoveAt(index);
						}
					}, playlist, index, 1, track.ToKeysEnumerable(), "duration");
					break;
				
				case ContextMenuItemAction.GoToAlbum:
					// The album opens in the generic source list view, identified by its key and
					// its object type.
					var album_dict = new Dictionary<string, string>(2)
					{{
						NavigationManager.EXTRAS_KEY, (string)track.AlbumKey
					},{
						NavigationManager.EXTRAS_TYPE, ObjectType.FromRealType(typeof(Album))
					}};
					NavigationManager.Navigate(typeof(ISourceListView), album_dict);
					break;
			}
		}

		void view_SourceContextActionActivated(Source source, ContextMenuItemAction action)
		{
			switch(action)
			{
				case ContextMenuItemAction.AddToCollection:
				case ContextMenuItemAction.Subscribe:
					// Add and Subscribe share one call, and Remove and Unsubscribe share another;
					// the empty callbacks discard the results.
					Session.CurrentUser.Collection.AddToCollection(source, result => {});
					break;
				
				case ContextMenuItemAction.RemoveFromCollection:
				case ContextMenuItemAction.Unsubscribe:
					Session.CurrentUser.Collection.RemoveFromCollection(source, result => {});
					break;
				
				case ContextMenuItemAction.SyncToMobile:
					Session.CurrentUser.Collection.SetAvailableOffline(source, true, result => {});
					break;
				
				case ContextMenuItemAction.RemoveFromMobile:
					Session.CurrentUser.Collection.SetAvailableOffline(source, false, result => {});
					break;
				
				case ContextMenuItemAction.AddToPlaylist:
					// The source itself is passed as the navigation argument rather than as a
					// dictionary of extras.
					NavigationManager.Navigate(typeof(IAddToPlaylistView), source);
					break;
			}
		}
	}
}
