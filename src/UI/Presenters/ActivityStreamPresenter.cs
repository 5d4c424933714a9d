/*
 * Shows an activity stream, loading it from the web service by scope: "friends", "everyone" or
 * "user". It reloads when the scope changes, refreshes on drag and appends more on scroll. With no
 * user key it shows the current user and starts on the network scope if they follow anyone. With a
 * key it loads that user and uses the "user" scope. A full load replaces the list, while a scroll
 * load appends the page after last_id. Replies are ignored once the presenter is disposed, and a
 * reply to a full load is also ignored if the scope has changed since the request.
 */
#define LOGGING

using System;
using System.Collections.Generic;

using Hyena;

using Selbevio.Data;
using Selbevio.Data.Models;
using Selbevio.Data.Updates;
using Selbevio.Net;
using Selbevio.Localization;
using Selbevio.UI.Views;

namespace Selbevio.UI.Presenters
{
    public class ActivityStreamPresenter : ListPresenter<Update, IActivityStreamView>
    {
        private readonly User user;
        private ScopeAction scope;
        private string scope_string;
        /// <summary>
        /// Id of the last update received, sent as the cursor for the next scroll load.
        /// </summary>
        private long last_id;
        private bool show_scopes;

        public ActivityStreamPresenter(string user_key, IActivityStreamView view, bool showScopes = true) : base(view)
        {
            string user_text = null;
            this.show_scopes = showScopes;
            if (String.IsNullOrEmpty(user_key)) {
                this.user = Session.CurrentUser;
                // A current user who follows nobody starts on the Everyone scope; otherwise the
                // network scope.
                if (this.user.FollowingCount > 0) {
                    this.scope_string = "friends";
                    this.scope = ScopeAction.YourNetwork;
                } else {
                    this.scope_string = "everyone";
                    this.scope = ScopeAction.Everyone;
                }
            } else {
                // Other users are loaded by key with the type tag "s"; their name goes into the
                // header title, while the current user's title is built with no name.
                var key = new TypedObjectKey() {
                    Key = user_key,
                    Type = "s"
                };

                this.user = ModelFactory.Load<User>(key);
                user_text = this.user.Name;
                this.scope_string = "user";
            }

            view.HeaderView.Title = SelbevioCatalog.GetRecentActivityString(user_text, this.user.LanguageGender);

            if (show_scopes) {
                // The scope picker offers You, Your network and Everyone, with the starting scope
                // preselected.
                view.HeaderView.RegisterScopeButton(new List<ScopeAction>() {
                    ScopeAction.You, ScopeAction.YourNetwork, ScopeAction.Everyone},
                    this.scope);
                view.HeaderView.ScopeChanged += this.view_ScopeChanged;
            }

            this.Load();
        }

        public override void Dispose()
        {
            this.view.HeaderView.ScopeChanged -= this.view_ScopeChanged;
            this.view.HeaderView.ResetScopeButton();
            
            base.Dispose();
        }

        protected override void Load()
        {
            this.view.State = ListViewState.Loading;
            // The scope is captured so that a reply to an earlier request that arrives after the
            // user switched scope does not overwrite the newer list.
            var requested_scope = this.scope_string;
            Session.WebService.GetActivityStream(
                response => {
                    if (!this.Disposed && requested_scope == this.scope_string) {
                        this.SetUpdateSet(response.Result);
                    }
                }, this.user, this.scope_string);

            string header, message;
            // The empty-state text is set right away without waiting for the reply; the network
            // scope has its own wording, and other scopes name the user and whether it is the
            // current user.
            if (scope == ScopeAction.YourNetwork) {
                SelbevioCatalog.GetActivityNetworkEmptyText(out header, out message);
            } else
                SelbevioCatalog.GetActivityEmptyText(this.user.Name, this.user == Session.CurrentUser, user.LanguageGender, out header, out message);
            this.view.SetEmptyText(header, message);
        }

        protected override void view_LoadActivated(
            object sender,
            ListLoadType type, 
            int index)
        {
            switch (type) {
                // Drag load fetches the first page again and replaces the list through
                // SetUpdateSet.
                case ListLoadType.DragLoad:
                    view.ShowDragLoadingIndicator = true;
                    Session.WebService.GetActivityStream(
                        response => {
                            if (!this.Disposed) {
                                // A failed refresh keeps the current list; the indicator is hidden
                                // either way.
                                if (response.Success && response.Result != null) {
                                    this.SetUpdateSet(response.Result);
                                }
                                view.ShowDragLoadingIndicator = false;
                            }
                        }, user, scope_string, null, null);
                    break;
                // Scroll load asks for updates after last_id and appends them to the list.
                case ListLoadType.ScrollLoad:
                    view.ShowScrollLoadingIndicator = true;
                    Session.WebService.GetActivityStream(
                        response => {
                            if (!this.Disposed) {
                                if (response.Success && response.Result != null) {
                                    // last_id moves to the end of the new page, so the next scroll
                                    // continues from there.
                                    this.last_id = response.Result.LastId;
                                    this.view.AddRangeToUpdateSet(response.Result);
                                }
                                view.ShowScrollLoadingIndicator = false;
                            }
                        }, user, scope_string, last_id.ToString());
                    break;
                default:
                    base.view_LoadActivated(sender, type, index);
                    break;
            }
        }

        /// <summary>
        /// Activating an item or an item's action does nothing in this presenter.
        /// </summary>
        protected override void view_ItemActivated(
            object sender,
            int index,
            Update item)
        {
        }

        protected override void view_ItemActionActivated(
            object sender,
            int index,
            Update item,
            object userData)
        {
        }

        protected override bool SupportsScrollLoad
        {
            get { return true; }
        }

        protected override bool SupportsDragLoad
        {
            get { return true; }
        }

        private void view_ScopeChanged(ScopeAction action)
        {
            // Each scope maps to its request string; You maps to "user", which for the current
            // user requests their own activity. Load then requests the list again.
            this.scope = action;
            switch (action) {
                case ScopeAction.Everyone:
                    this.scope_string = "everyone";
                    break;
                case ScopeAction.You:
                    this.scope_string = "user";
                    break;
                case ScopeAction.YourNetwork:
                    this.scope_string = "friends";
                    break;
            }
            this.Load();
        }

        private ListViewState GetState(UpdateSet update_set)
        {
            // A null or errored set shows Error, an empty Updates array shows Empty, any other
            // array shows Loaded, and a null array keeps Loading.
            if (update_set == null || update_set.HasErrors) {
                return ListViewState.Error;
            } else if (update_set.Updates != null && update_set.Updates.Length == 0) {
                return ListViewState.Empty;
            } else if (update_set.Updates != null) {
                return ListViewState.Loaded;
            } else {
                return ListViewState.Loading;
            }
        }

        private void SetUpdateSet(UpdateSet updateSet)
        {
            // Calls after disposal are ignored.
            if (this.Disposed) {
                return;
            }

            // A null set leaves the list and last_id unchanged but still sets the Error state and
            // the refresh time.
            if (updateSet != null) {
                this.last_id = updateSet.LastId;
                this.view.SetUpdateSet (updateSet);
            }

            this.view.State = this.GetState(updateSet);
            this.view.SetDragRefreshUpdateTime(DateTime.Now);
        }
    }
}
