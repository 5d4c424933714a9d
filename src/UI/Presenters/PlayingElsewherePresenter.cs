/*
 * Shows a translated dialog when the view reports that playback started from another location.
 * Dispose unsubscribes that handler before base disposal.
 */
using System;
using Selbevio.UI.Views;

namespace Selbevio.UI.Presenters
{
    public class PlayingElsewherePresenter : Presenter<IPlayingElsewhereView>
    {
        public PlayingElsewherePresenter(IPlayingElsewhereView view) : base(view)
        {
            view.PlayingElsewhere += view_PlayingElsewhere;
        }

        private void view_PlayingElsewhere (object sender, EventArgs e)
        {
            DialogManager.Show(null, Vernacular.Catalog.GetString ("Your music is paused because you started playing from another location."));
        }
        
        public override void Dispose ()
        {
            // Must run before base.Dispose, which clears the view reference used here.
            view.PlayingElsewhere -= view_PlayingElsewhere;
            base.Dispose ();
        }
    }
}
