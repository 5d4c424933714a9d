/*
 * Contract for a user profile view. It has a loading state, an image, name and location, follow
 * controls, and song, playlist, follower and following counts, each with its own activation event.
 */
using System;

namespace Selbevio.UI.Views
{
	public interface IUserView : IHeaderedView, IView, IListView<Type>, IListViewEvents<Type>
	{
		event EventHandler FollowActivated;
		event EventHandler SongsActivated;
		event EventHandler PlaylistsActivated;
		event EventHandler FollowersActivated;
		event EventHandler FollowingActivated;

		void SetLoading(bool is_loading);
		void SetImageUri(Uri uri);
		void SetUser(string name, string location);
		void SetFollow(bool visible, string text);
		void SetFollows(bool visible, string text);
		void SetCollectionCount(long songs, long playlists);
		void SetFollowerCount(long followers, long following);
		/// <summary>
		/// Because of params, callers can pass destination types inline; these Type values are the
		/// items of the view's IListView&lt;Type&gt;.
		/// </summary>
		void SetNavigationList(params Type[] destinations);
	}
}
