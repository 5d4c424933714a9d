/*
 * Contract for showing a single source: an image, three lines of text and the Source itself, with
 * events for source actions and playback requests.
 */
using System;

using Selbevio.Data;

namespace Selbevio.UI.Views
{
	public interface ISourceView
	{
		event Action<object, object> SourceActionActivated;
		event Action<object, bool> PlaySourceActivated;

		void SetSourceImageUri(Uri uri);
		void SetSourceText(string primary, string secondary, string tertiary);
		void SetSource(Source source);
	}
}
