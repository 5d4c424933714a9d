/*
 * Keeps the now-playing footer in step with the player. Status and track changes both funnel into
 * ViewSetMetaData, which also runs once at construction. Tapping the footer navigates to the
 * now-playing screen, and Dispose removes the three handlers.
 */
using System;

using Hyena;

using Selbevio.Player;
using Selbevio.UI.Views;

namespace Selbevio.UI.Presenters
{
    public class NowPlayingFooterPresenter : Presenter<INowPlayingFooterView>
    {
        public NowPlayingFooterPresenter(INowPlayingFooterView view) : base(view)
        {
            SelbevioPlayerFrontend.StatusChanged += OnPlayerStatusChanged;
            SelbevioPlayerFrontend.CurrentTrackChanged += OnPlayerTrackChanged;
            view.FooterActivated += OnActivated;

            ViewSetMetaData ();
        }

        void OnPlayerStatusChanged(object sender, EventArgs e)
        {
            ViewSetMetaData();
        }

        void OnPlayerTrackChanged(object sender, EventArgs e)
        {
            ViewSetMetaData();
        }

        void ViewSetMetaData()
        {
            // The update is posted to the main thread and skipped if the presenter has been
            // disposed by the time it runs.
            ThreadAssist.ProxyToMain(() => {
				if (Disposed) {
					return;
				}

			// For the Android port, don't show the playing footer when we aren't playing a track.
            var currentTrack = SelbevioPlayerFrontend.CurrentTrack;
            // With no current track the footer is hidden; otherwise the icon, name and artist are
            // set before the footer is shown.
            if (currentTrack == null) {
				view.SetVisible (false);
			} else {
	            view.SetIconUri(currentTrack.IconUri);
	            view.SetPrimaryText(currentTrack.Name);
	            view.SetSecondaryText(currentTrack.ArtistName);
	            view.SetVisible(true);
			}
            });
        }

        void OnActivated(object sender, EventArgs args)
        {
            NavigationManager.NavigateToNowPlaying();
		}
        
        public override void Dispose()
        {
            SelbevioPlayerFrontend.StatusChanged -= OnPlayerStatusChanged;
            SelbevioPlayerFrontend.CurrentTrackChanged -= OnPlayerTrackChanged;
            view.FooterActivated -= OnActivated;

            base.Dispose();
        }
    }
}
