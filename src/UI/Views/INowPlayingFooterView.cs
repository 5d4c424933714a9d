/*
 * A footer for the playing track: its icon, two text lines, its visibility, and an activation
 * event.
 */
using System;

namespace Selbevio.UI.Views
{
	public interface INowPlayingFooterView : IView
	{
		event EventHandler FooterActivated;

		void SetVisible (bool visible);
		void SetIconUri (Uri uri);
		void SetPrimaryText (string text);
		void SetSecondaryText (string text);
	}
}
