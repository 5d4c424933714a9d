/*
 * A view showing whether the service is available, which the user can activate.
 */
using System;

namespace Selbevio.UI.Views
{
	public interface IConnectionStatusView : IView
	{
		event EventHandler ConnectionStatusActivated;

		void SetServiceAvailable (bool available);
	}
}
