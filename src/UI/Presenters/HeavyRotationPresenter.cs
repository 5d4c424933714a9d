/*
 * Shows a pageable heavy-rotation list with You, Your network and Everyone scopes. For the
 * signed-in user, the starting scope is Your network if they follow anyone, otherwise Everyone;
 * for another user it is None. The constructor's first load falls back to Everyone when the first
 * page comes back empty. Each Load reads the current scope from the header, when scopes are shown,
 * and maps it to the user and network-only parameters of the web request.
 */
using System;
using System.Collections.Generic;
using Selbevio.Data;
using Selbevio.Data.Models;
using Selbevio.Localization;
using Selbevio.Net;
using Selbevio.Net.Secret;
using Selbevio.UI.Views;

namespace Selbevio.UI.Presenters
{
    public class HeavyRotationPresenter : ListModelScopePresenter<ObjectModel, IHeavyRotationView>
    {
        /// <summary>
        /// Page size passed to each request; it defaults to 10.
        /// </summary>
        private readonly int count;
        private readonly User navigation_user;
        private readonly bool show_scopes;

        /// <summary>
        /// Kept as a field so Load still has a scope when the header shows no scope selector.
        /// </summary>
        private ScopeAction scope;

        public HeavyRotationPresenter (string user_key, IHeavyRotationView view, int count = 10, bool enableCaching = false, bool showScopes = true) : base(view, enableCaching)
        {
            this.count = count;
            this.show_scopes = showScopes;
            this.scope = ScopeAction.None;

            if (string.IsNullOrEmpty (user_key)) {
                navigation_user = Session.CurrentUser;
                // Someone following nobody would get an empty network list, so Everyone is chosen
                // instead.
                scope = navigation_user.FollowingCount > 0L ? ScopeAction.YourNetwork : ScopeAction.Everyone;
                UpdateTitle (navigation_user);
            } else {
                TypedObjectKey tok = new TypedObjectKey() {
                    Type = ObjectType.FromRealType(typeof (User)),
                    Key = (ObjectKey) user_key
                };

                navigation_user = ModelFactory.Load<User> (tok, UpdateTitle);
            }

            if (show_scopes) {
                InitScope (scope);
            }

            ListModel<ObjectModel> new_model = Load ((response) => {
                                                          if (Disposed) {
                                                              return;
                                                          }

                                                          // Only a successful, empty first page switches to
                                                          // Everyone; a null result leaves the scope as it
                                                          // was.
                                                          if (response.Result != null && response.Result.Count < 1) {
                                                              scope = ScopeAction.Everyone;
                                                              if (show_scopes) {
                                                                  view.HeaderView.CurrentScope = ScopeAction.Everyone;
                                                              }
                                                          }
                                                      }, 0, EnableCaching);
            SetList (new_model);
        }

        protected override ListModel<ObjectModel> Load (SelbevioResultCallback<ListModel<ObjectModel>> callback, int index = 0, bool useCache = false)
        {
            if (show_scopes) {
                scope = view.HeaderView.CurrentScope;
            }

            // Your network asks for network items only. Everyone sends no user. Every other scope,
            // including None for another user, queries navigation_user's own items.
            bool networkOnly = (scope == ScopeAction.YourNetwork);
            User user = scope != ScopeAction.Everyone ? navigation_user : null;

            string state;
            string help;
            if (scope == ScopeAction.YourNetwork) {
                SelbevioCatalog.GetHeavyRotationNetworkEmptyText (out state, out help);
            } else {
                // With no user, the Everyone case uses the signed-in user for the empty text.
                User u = user ?? Session.CurrentUser;
                SelbevioCatalog.GetHeavyRotationEmptyText (u.Name, u == Session.CurrentUser, u.LanguageGender, out state, out help);
            }

            view.SetEmptyText (state, help);
            // index and count page the request, which the drag and scroll loading enabled below
            // relies on.
            return Session.WebService.GetHeavyRotation (callback, (ObjectKey) user, "albums", networkOnly, null, index, count, null, useCache);
        }

        protected override void view_ItemActivated (object sender, int index, ObjectModel item)
        {
            NavigationManager.Navigate (typeof (ISourceListView), item);
        }

        protected override void view_ItemActionActivated (object sender, int index, ObjectModel item, object userData)
        {
            view.ShowMenu (item as Source, userData);
        }

        protected override bool SupportsDragLoad {
            get { return true; }
        }

        protected override bool SupportsScrollLoad {
            get { return true; }
        }

        protected override IList<ScopeAction> Scopes {
            get {
                return new List<ScopeAction>() {
                    ScopeAction.You,
                    ScopeAction.YourNetwork,
                    ScopeAction.Everyone
                };
            }
        }

        void UpdateTitle (User nav_user)
        {
            if (Disposed) {
                return;
            }

            view.HeaderView.Title = SelbevioCatalog.GetHeavyRotationTitle(nav_user.Name, nav_user == Session.CurrentUser, nav_user.LanguageGender);
        }
    }
}
