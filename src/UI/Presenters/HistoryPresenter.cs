/*
 * Shows a user's play history as a paged list. The constructor picks the user and fills the
 * header, then starts the first load; the Load override here fetches each page. With no key, the
 * signed-in session user is used and the header is filled at once. With a key, the user comes from
 * ModelFactory.Load, which is given UpdateHeader as its callback. Tapping an item navigates to it,
 * and the action button opens a menu only for Source items.
 */
using Selbevio.Data;
using Selbevio.Data.Models;
using Selbevio.Localization;
using Selbevio.Net;
using Selbevio.UI.Views;

namespace Selbevio.UI.Presenters
{
    public class HistoryPresenter : ListModelPresenter<ObjectModel, IHistoryView>
    {
        /// <summary>
        /// Number of history entries requested per page; a scroll load reported at index 19 asks
        /// for 20 entries starting at 20.
        /// </summary>
        const int StartCount = 20;
        readonly User user;

        public HistoryPresenter (string user_key, IHistoryView view) : base (view, false)
        {
            if (user_key == null) {
                user = Session.CurrentUser;
                UpdateHeader (user);
            } else {
                user = ModelFactory.Load<User>(new TypedObjectKey { Type = ObjectType.FromRealType(typeof(User)), Key = (ObjectKey)user_key }, UpdateHeader);
            }

            Load();
        }
        
        protected override ListModel<ObjectModel> Load(SelbevioResultCallback<ListModel<ObjectModel>> callback, int index = 0, bool useCache = false)
        {
            return Session.WebService.GetPlayHistory(callback, user, StartCount, index);
        }
        
        void UpdateHeader(User user)
        {
            if (view == null)
                return;

            // Passing whether this is the session user lets the catalog word the title for one's
            // own history or someone else's.
            view.HeaderView.Title = SelbevioCatalog.GetHistoryTitle(user.Name, user == Session.CurrentUser, user.LanguageGender);
            string emptyString;
            string emptySubtitle;
            SelbevioCatalog.GetHistoryEmptyText(user.Name, user == Session.CurrentUser, user.LanguageGender,
                                            out emptyString, out emptySubtitle);
            view.SetEmptyText(emptyString, emptySubtitle);
        }
        
        protected override void view_ItemActivated (object sender, int index, ObjectModel item)
        {
            NavigationManager.Navigate(item);
        }

        protected override void view_ItemActionActivated(object sender, int index, ObjectModel item, object userData)
        {
			if (item is Source) {
				view.ShowMenu (item as Source, userData);
			} 
        }
        
        protected override bool SupportsDragLoad 
        {
            get { return true; }
        }

        protected override bool SupportsScrollLoad
        {
            get { return true; }
        }
    }
}
