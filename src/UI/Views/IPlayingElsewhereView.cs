/*
 * A view whose only member is the PlayingElsewhere event.
 */
using System;

namespace Selbevio.UI.Views
{
	public interface IPlayingElsewhereView : IView
	{
		event EventHandler PlayingElsewhere;
	}
}
