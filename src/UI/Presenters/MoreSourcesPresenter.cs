/*
 * Lists an artist's albums or tracks, chosen by the type string, with scroll loading for later
 * pages. The header title starts as the artist name from ModelFactory.Load. It is replaced by the
 * artist name of the first Album or Track whenever a non-empty list is set. Tapping an item
 * navigates to it with an extra that turns off the more-by-artist option, and the action button
 * opens the item menu.
 */
using Selbevio.Data;
using Selbevio.Data.Models;
using Selbevio.Net;
using Selbevio.UI.Views;

namespace Selbevio.UI.Presenters
{
    public class MoreSourcesPresenter : ListModelPresenter<Source, IMoreSourcesView>
    {
        ObjectKey artist_key;
        string type;
        
        public MoreSourcesPresenter (IMoreSourcesView view, ObjectKey artistKey, string type) : base (view)
        {
            artist_key = artistKey;
            this.type = type;
            
            // The callback checks Disposed because the artist may arrive after the screen is gone.
            ModelFactory.Load<Artist> (new TypedObjectKey { Type = ObjectType.FromRealType (typeof (Artist)), Key = artist_key }, (artist) => {
                if (Disposed) {
                    return;
                }

                view.HeaderView.Title = artist.Name;
            });
            
            Load ();
        }
        
        protected override void SetList(ListModel<Source> list, Source headerSource)
        {
            base.SetList (list, headerSource);
            
            if (list.Count > 0) {
                string artistName = null;
                
                if (list[0] is Album) {
                    artistName = ((Album)list[0]).ArtistName;
                } else if (list[0] is Track) {
                    artistName = ((Track)list[0]).ArtistName;
                }
                
                if (artistName != null) {
                    view.HeaderView.Title = artistName;
                }
            }
        }
        
        protected override ListModel<Source> Load(SelbevioResultCallback<ListModel<Source>> callback, int index = 0, bool useCache = false)
        {
            // Only the exact string "Album" selects albums; any other value, including null,
            // requests tracks.
            if (type == "Album") {
                return Session.WebService.GetAlbumsForArtist(callback, artist_key, null, index, null);
            } else {
                return Session.WebService.GetTracksForArtist(callback, artist_key, null, index, null);
            }
        }

        protected override void view_ItemActivated(object sender, int index, Source item)
        {
            var extras = new System.Collections.Generic.Dictionary<string, string>();
            // Convert.ToString(true) yields "True", the value stored under the
            // disable-more-by-artist key.
            extras.Add(NavigationManager.EXTRAS_DISABLE_MORE_BY_ARTIST, System.Convert.ToString (true));
            NavigationManager.Navigate(item, extras);
        }

        protected override void view_ItemActionActivated(object sender, int index, Source item, object userData)
        {
            view.ShowMenu(item, userData);
        }
        
        protected override bool SupportsScrollLoad { get { return true; } }
    }
}
