/*
 * Lists either the followers of one user or the accounts that user follows, chosen by a list type
 * string carried in the navigation extras. The constructor picks the title and empty-state text
 * from the user's name, language gender and whether it is the current user, then loads. Each page
 * goes to the matching web service call, and tapping a row opens that user's profile.
 */
#define LOGGING


using Hyena;

using Selbevio.Data;
using Selbevio.Data.Models;
using Selbevio.Local;
using Selbevio.Localization;
using Selbevio.Net;
using Selbevio.UI.Views;

namespace Selbevio.UI.Presenters
{
    public class UsersPresenter : ListModelPresenter<User, IUsersView>
    {
        private const string Followers = "followers";
        private const string Following = "following";
        private readonly User user;
        private readonly string list_type;
        
        public UsersPresenter (string user_key, string list_type, IUsersView view) : base (view, false)
        {
            // Its Name and LanguageGender are read right away for the title and empty text.
            user = ModelFactory.GetInstance<User> (user_key);
            this.list_type = list_type;
            
            string title, empty_label, empty_description;
            // Any list type other than followers, including null, takes the Following branch.
            switch (list_type) {
            case Followers:
                title = SelbevioCatalog.GetFollowingTitle (user.Name);
                SelbevioCatalog.GetFollowingEmptyText (
                    user.Name,
                    user == Session.CurrentUser, 
                    user.LanguageGender,
                    out empty_label,
                    out empty_description);
                break;
            case Following:
            default:
                title = SelbevioCatalog.GetFollowsTitle (user.Name);
                SelbevioCatalog.GetFollowersEmptyText (
                    user.Name, 
                    user == Session.CurrentUser, 
                    user.LanguageGender,
                    out empty_label,
                    out empty_description);
                break;
            }
            
            view.HeaderView.Title = title;
            view.SetEmptyText (empty_label, empty_description);
            Load ();
        }
        
        protected override ListModel<User> Load (SelbevioResultCallback<ListModel<User>> callback, 
                                               int index = 0, bool useCache = false)
        {
            // The first page leaves the count to the service, and later pages ask for 20: index 0
            // sends a null count, and index 40 sends 20.
            int? count = null;
            if (index > 0)
                count = 20;
            
            // The location property is requested for each user in both lists.
            return list_type == Followers ? 
                Session.WebService.GetUserFollowers (callback, user, index, count, null, "location") :
            Session.WebService.GetUserFollowing (callback, user, index, count, null, "location");
        }
        
        protected override void view_ItemActivated (object sender, int index, User item)
        {
            NavigationManager.Navigate<IUserView> (item);
        }
        
        protected override void view_ItemActionActivated (object sender, int index, User item, object userData)
        {
        }
        
        protected override bool SupportsScrollLoad {
            get { return true; }
        }
    }
}
