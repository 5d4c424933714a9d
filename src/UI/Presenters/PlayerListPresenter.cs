/*
 * Shows the player's current track list and keeps it in step with the static player frontend. The
 * constructor subscribes to resequence, track-change and status-change events and loads the
 * frontend's current track list and source, and Dispose removes those same three handlers before
 * base disposal. A resequence reloads the whole list through SetList, while track and status
 * changes are only passed on to the view for it to redraw. Each handler and Load return early once
 * Disposed is set.
 */
using Selbevio.Data;
using Selbevio.Player;
using Selbevio.UI.Views;

namespace Selbevio.UI.Presenters
{
    public class PlayerListPresenter : SourceListPresenter<IPlayerListView>
    {
        public PlayerListPresenter(IPlayerListView view) : base(null, null, false, true, view)
        {
            // The frontend events are static, so these subscriptions keep this presenter reachable
            // until Dispose removes them; each += here needs its matching -= there.
            SelbevioPlayerFrontend.SequencerResequenced += SelbevioPlayerFrontend_SequencerResequenced;
            SelbevioPlayerFrontend.CurrentTrackChanged += SelbevioPlayerFrontend_TrackChanged;
            SelbevioPlayerFrontend.StatusChanged += SelbevioPlayerFrontend_StatusChanged;

            // Initial fill, so the list shows the current queue without waiting for the first
            // resequence event.
            UpdateCurrentSource ();
        }

        public override void Dispose()
        {
            SelbevioPlayerFrontend.SequencerResequenced -= SelbevioPlayerFrontend_SequencerResequenced;
            SelbevioPlayerFrontend.CurrentTrackChanged -= SelbevioPlayerFrontend_TrackChanged;
            SelbevioPlayerFrontend.StatusChanged -= SelbevioPlayerFrontend_StatusChanged;
            
            base.Dispose();
        }

        protected override bool NavigateToNowPlaying
        {
            get { return false; }
        }

        protected override void Load ()
        {
            if (Disposed) {
                return;
            }

            // Always show the header when on the now-playing queue, but never for an individual track
            view.SetShowHeader(ListSource != null && !(ListSource is Track));

            base.Load ();
        }

        private void UpdateCurrentSource () {
            // The list and its source are both taken from the frontend at the same moment, so they
            // describe the same queue.
            SetList(SelbevioPlayerFrontend.CurrentTrackList, SelbevioPlayerFrontend.CurrentSource);
        }

        private void SelbevioPlayerFrontend_SequencerResequenced (object sender, System.EventArgs e)
        {
            if (Disposed) {
                return;
            }

            // Since not all Sources will update when they are resequenced,
            // need to reload the source in order to update the track list.
            UpdateCurrentSource ();
        }

        private void SelbevioPlayerFrontend_TrackChanged (object sender, System.EventArgs e)
        {
            if (Disposed) {
                return;
            }

            // No reload here: the list contents are unchanged, only the view's now-playing
            // indicator needs updating.
            view.OnPlayerTrackChanged ();
        }

        private void SelbevioPlayerFrontend_StatusChanged (object sender, System.EventArgs e)
        {
            if (Disposed) {
                return;
            }

            view.OnPlayerStatusChanged ();
        }
    }
}
