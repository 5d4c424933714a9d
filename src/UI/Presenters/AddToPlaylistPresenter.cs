/*
 * Lets the user pick one of their playlists to add a single track to, or create a new playlist
 * that contains it. Playlist groups come from the user's collection, and each group's Loaded event
 * re-renders the list. Those handlers are detached on reload and on disposal. Only owned and
 * collaborated groups that have playlists are shown, owned first. Choosing a playlist posts the
 * track and closes the view at once, while a null item opens a title prompt that reopens until a
 * non-blank title is entered.
 */
#define LOGGING

using System;
using System.Collections.Generic;
using System.Linq;

using Selbevio.Core.Extensions;
using Selbevio.Localization;
using Selbevio.Data;
using Selbevio.Data.Models;
using Selbevio.Net;
using Selbevio.UI.Views;

using Hyena;
using Vernacular;

namespace Selbevio.UI.Presenters
{
    public class AddToPlaylistPresenter : AggregateListPresenter<Playlist, IAddToPlaylistView>
    {
        private readonly Track track;
        private readonly User user;
        private List<PlaylistGroup> groups;

        public AddToPlaylistPresenter(string track_key, IAddToPlaylistView view) : base(view)
        {
            this.track = ModelFactory.GetInstance<Track>(track_key);
            this.user = Session.CurrentUser;

            this.view.HeaderView.Title = SelbevioCatalog.ChoosePlaylistTitle;
            this.Load();
        }

        public override void Dispose()
        {
            this.RemoveModelLoadedEventHandlers();
            this.groups = null;
            
            base.Dispose();
        }

        protected override void Load()
        {
            // Handlers on the previous groups are removed before the new ones are fetched, so a
            // reload leaves no old subscriptions behind.
            this.RemoveModelLoadedEventHandlers();

            this.groups = this.user.Collection.GetPlaylists(false);
            foreach (PlaylistGroup group in this.groups) {
                group.Playlists.Loaded += this.playlist_Loaded;
            }

            this.SetPlaylists(this.groups);
        }

        protected override void view_ItemActivated(
            object sender,
            int index,
            Playlist item)
        {
            var tlist = new List<Track>(1);
            tlist.Add(this.track);

            // A null item leads to the new-playlist prompt, with the track as the playlist's only
            // content.
            if (item == null) {
                this.PromptForPlaylistTitle(tlist);
            } else {
                Session.WebService.AddToPlaylist(
                    response => {
                        // Success is judged only by a non-null result; the toast is shown even
                        // though the view has already closed.
                        var success = response.Result != null;
                        var toast_type = success ? ToastType.Success : ToastType.Error;
                        var toast_message = success ? Catalog.GetString("Song added") : Catalog.GetString("Error adding song");
                        DialogManager.ShowToast(toast_type, toast_message);
                    }, item, tlist.ToKeysEnumerable());
                // The view closes without waiting for the reply.
                this.view.Close();
            }
        }

        protected override void view_ItemActionActivated(
            object sender,
            int index,
            Playlist item,
            object userData)
        {
        }

        protected override ListViewState GetState(ICollection<ListModel<Playlist>> lists)
        {
            var state = base.GetState(lists);
            // Having no playlists is reported as Loaded instead of Empty, so the view does not
            // switch to its empty state.
            if (state == ListViewState.Empty) {
                state = ListViewState.Loaded;
            }

            return state;
        }

        private void playlist_Loaded(object sender, ModelLoadedEventArgs args)
        {
            SetPlaylists(groups);
        }

        private void PromptForPlaylistTitle(List<Track> track_list)
        {
            var inputs = new List<DialogInputField>(1) {
                new DialogInputField() {Name = "title", Hint = SelbevioCatalog.PlaylistTitleHint}
            };

            // The Ok button passes the entered "title" field and the same track list to
            // OnPlaylistTitleEntered.
            var buttons = new Dictionary<DialogButtonType, DialogButtonAttributes>(2) {
                [DialogButtonType.Positive] = new DialogButtonAttributes() {
                    Title = SelbevioCatalog.Ok,
                    Activated = (o, args) => this.OnPlaylistTitleEntered(args.FieldData["title"], track_list)
                },
                [DialogButtonType.Negative] = new DialogButtonAttributes() {
                    Title = SelbevioCatalog.Cancel
                }
            };

            DialogManager.Show(SelbevioCatalog.NewPlaylist, null, buttons, inputs);
        }

        private void OnPlaylistTitleEntered(string title, List<Track> track_list)
        {
            // A title that is blank after trimming reopens the prompt.
            title = title.Trim();
            if (String.IsNullOrEmpty(title)) {
                this.PromptForPlaylistTitle(track_list);
            } else {
                Session.CurrentUser.Playlists.Create(
                    response => {
                        if (this.Disposed) {
                            return;
                        }
                        
                        // A failed create shows the naming-rules dialog and leaves the view open;
                        // success closes it.
                        if (!response.Success) {
                            DialogManager.Show(SelbevioCatalog.InvalidPlaylistName, SelbevioCatalog.PlaylistNameRules);
                        } else {
                            this.view.Close();
                        }
                    }, title, " ", track_list.ToKeysEnumerable());
            }
        }

        private void SetPlaylists(IList<PlaylistGroup> groups)
        {
            // Playlists are pushed to the view only once no group is still loading, but the state
            // is always set, e.g. Loading while any group is fetching.
            var state = GetState(groups.Select(g => g.Playlists).ToList());
            if (state != ListViewState.Loading) {
                this.view.SetPlaylists(this.GetDisplayGroups());
            }
            this.view.State = state;
        }

        private IList<PlaylistGroup> GetDisplayGroups()
        {
            var involvement_order = new List<PlaylistInvolvement>() {
                PlaylistInvolvement.Owned,
                PlaylistInvolvement.Collaborated
            };

            // display_order is a working copy; each involvement is removed once its first
            // non-empty group is taken, so at most one group per involvement is shown.
            var display_order = involvement_order.ToList<PlaylistInvolvement>();
            var display_groups = new List<PlaylistGroup>();

            // first append groups that are displayed
            for (int i = 0; i < groups.Count; i++) {
                if (groups[i].Playlists.Count > 0 &&
                    display_order.IndexOf (groups[i].Involvement) != -1) {
                    display_groups.Add(groups[i]);
                    display_order.Remove(groups[i].Involvement);
                }
            }

            // sort groups by involvement order
            display_groups.Sort((x, y) => involvement_order.IndexOf(x.Involvement) - involvement_order.IndexOf(y.Involvement));

            return display_groups;
        }

        private void RemoveModelLoadedEventHandlers()
        {
            // There is nothing to detach before the first Load or after Dispose has cleared
            // groups.
            if (this.groups == null) {
                return;
            }

            foreach (PlaylistGroup group in this.groups) {
                group.Playlists.Loaded -= this.playlist_Loaded;
            }
        }
    }
}
