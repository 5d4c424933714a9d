/*
 * Presents a user's profile page. It starts an asynchronous load of the user with extra profile
 * properties, fills the header, counts and follow controls when the data arrives, and keeps them
 * current through the user's PropertyChanged event. A fixed list of four view types forms the
 * navigation list. Taps on it, or on songs, playlists, followers or following, navigate with the
 * loaded user. Following and unfollowing go through the web service, and a successful result
 * adjusts the current user's following count and flips CanUnfollow.
 */
using System;

using Hyena;

using Selbevio.Data;
using Selbevio.Data.Models;
using Selbevio.Local;
using Selbevio.Localization;
using Selbevio.Net;
using Selbevio.UI.Views;

namespace Selbevio.UI.Presenters
{
    public class UserPresenter : ListPresenter<Type, IUserView>
    {
        /// <summary>
        /// Null until ModelFactory.Load calls back; Dispose checks it before unsubscribing.
        /// </summary>
        private User user;
        
        public UserPresenter (string user_key, IUserView view) : base (view)
        {
            var tok = new TypedObjectKey { Type = "s", Key = user_key };
            // Properties requested with the load; PopulateView reads the location, the follow
            // state and all four counts from them.
            var property_names = new string [] { "location", "canUnfollow", "followsYou", 
                "trackCount", "playlistCount", "followerCount", "followingCount" };
            
            ModelFactory.Load<User> (tok, property_names, user => {
                // A load that completes after Dispose is dropped, so no handler is attached to a
                // user that would never be detached.
                if (Disposed)
                    return;
                
                this.user = user;
                user.PropertyChanged += user_PropertyChanged;
                PopulateView ();
                view.SetLoading (false);
            });
            
            view.SetLoading (true);
            Load ();
            
            view.FollowActivated += view_FollowButtonActivated;
            view.SongsActivated += view_SongsActivated;
            view.PlaylistsActivated += view_PlaylistsActivated;
            view.FollowersActivated += view_FollowersActivated;
            view.FollowingActivated += view_FollowingActivated;
        }
        
        public override void Dispose ()
        {
            if (user != null) {
                user.PropertyChanged -= user_PropertyChanged;
            }
            view.FollowActivated -= view_FollowButtonActivated;
            view.SongsActivated -= view_SongsActivated;
            view.PlaylistsActivated -= view_PlaylistsActivated;
            view.FollowersActivated -= view_FollowersActivated;
            view.FollowingActivated -= view_FollowingActivated;
            
            base.Dispose ();
        }
        
        protected override void Load ()
        {
            view.SetNavigationList (new Type[] { typeof(IHeavyRotationView),
                typeof(IActivityStreamView), typeof(IQueueView), typeof(IHistoryView) });
        }
        
        protected override void view_ItemActivated (object sender, int index, Type item)
        {
            NavigationManager.Navigate (item, user);
        }
        
        protected override void view_ItemActionActivated (object sender, int index, Type item, object userData)
        {
        }
        
        #region Event Handlers
        
        private void user_PropertyChanged (object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Updates are ignored until the user reports being loaded.
            if (user.IsLoaded) {
                PopulateView ();
                view.SetLoading (false);
            }
        }
        
        private void view_FollowButtonActivated (object sender, EventArgs e)
        {
            // CanUnfollow means the user is already followed, so the button removes the
            // friendship; otherwise it adds one.
            if (user.CanUnfollow) {
                Session.WebService.RemoveFriend (AddRemoveFriendCallback, user);
            } else {
                Session.WebService.AddFriend (AddRemoveFriendCallback, user);
            }
        }
    
        private void view_SongsActivated (object sender, EventArgs e)
        {
            NavigationManager.Navigate<ICollectionView> (user);
        }
        
        private void view_PlaylistsActivated (object sender, EventArgs e)
        {
            NavigationManager.Navigate<IPlaylistsView> (user);
        }
        
        private void view_FollowersActivated (object sender, EventArgs e)
        {
            var extras = new System.Collections.Generic.Dictionary<string, string> (1);
            // The list-type strings match the constants UsersPresenter switches on.
            extras.Add (NavigationManager.EXTRAS_LIST_TYPE, "followers");
            NavigationManager.Navigate<IUsersView> (user, extras);
        }

        private void view_FollowingActivated (object sender, EventArgs e)
        {
            var extras = new System.Collections.Generic.Dictionary<string, string> (1);
            extras.Add (NavigationManager.EXTRAS_LIST_TYPE, "following");
            NavigationManager.Navigate<IUsersView> (user, extras);
        }

        #endregion
        
        private void PopulateView ()
        {            
            view.HeaderView.Title = user.Name;
            view.SetImageUri (user.IconUri);
            view.SetUser (user.Name, user.Location);
            // The follow control is hidden on the current user's own page.
            view.SetFollow (user != Session.CurrentUser, SelbevioCatalog.GetFollowActionString (user.CanUnfollow));
            view.SetFollows (user.FollowsYou, SelbevioCatalog.GetFollowsString (user.FirstName));
            view.SetCollectionCount (user.TrackCount, user.PlaylistCount);
            view.SetFollowerCount (user.FollowerCount, user.FollowingCount);
        }
        
        private void AddRemoveFriendCallback (SelbevioResult<bool> result)
        {
            // Applies only when the call succeeded and reported true. CanUnfollow is read before
            // being flipped: following someone while the current user follows 5 starts with
            // CanUnfollow false, so the count goes to 6 and CanUnfollow becomes true.
            if (result.Success && result.Result) {
                var is_friend = user.CanUnfollow;
                if (is_friend) {
                    Session.CurrentUser.FollowingCount--;
                } else {
                    Session.CurrentUser.FollowingCount++;
                }
                user.CanUnfollow = !user.CanUnfollow;
            }
        }
    }
}
