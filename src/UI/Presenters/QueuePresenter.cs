/*
 * Shows a user's queue, fetched from the web service, in a list view that supports
 * drag-to-refresh. The user comes from the given key, or is the current user when no key is given,
 * and the header title and empty text are localized for that user. Activating an item navigates to
 * it; only Sources get a menu.
 */
using Selbevio.Data;
using Selbevio.Data.Models;
using Selbevio.Net;
using Selbevio.UI.Views;
using Selbevio.Localization;

namespace Selbevio.UI.Presenters
{
    public class QueuePresenter : ListModelPresenter<ObjectModel, IQueueView>
    {
        private readonly User user;

        public QueuePresenter (string user_key, IQueueView view) : base (view, false)
        {
            // Only a null key falls back to the current user; an empty string is still passed to
            // GetInstance.
            this.user = user_key != null ? ModelFactory.GetInstance<User> (user_key) : Session.CurrentUser;

            Load ();

            view.HeaderView.Title = SelbevioCatalog.GetQueueTitle (user.Name, user == Session.CurrentUser, user.LanguageGender);

            string emptyTitle, emptySubtitle;
            SelbevioCatalog.GetQueueEmptyText (user.Name, user == Session.CurrentUser, user.LanguageGender, out emptyTitle, out emptySubtitle);
            view.SetEmptyText (emptyTitle, emptySubtitle);
        }

        protected override ListModel<ObjectModel> Load (SelbevioResultCallback<ListModel<ObjectModel>> callback, int index = 0, bool useCache = false)
        {
            // index and useCache are not used; every call asks GetQueue for this user's queue.
            return Session.WebService.GetQueue (callback, user);
        }

        protected override void view_ItemActivated (object sender, int index, ObjectModel item)
        {
            NavigationManager.Navigate(item, null);
        }

        protected override void view_ItemActionActivated (object sender, int index, ObjectModel item, object userData)
        {
            if (item is Source) {
                view.ShowMenu (item as Source, userData);
            }
        }

        protected override bool SupportsDragLoad {
            get { return true; }
        }
    }
}
