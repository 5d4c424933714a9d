/*
 * Contract for a view that raises a log-submission event and receives start and success callbacks.
 */
using System;

namespace Selbevio.UI.Views
{
	public interface ISubmitLogView : IView
	{
		event EventHandler SubmitLogActivated;
		void OnSubmitLogStarted();
		void OnSubmitLogFinished(bool success);
	}
}
