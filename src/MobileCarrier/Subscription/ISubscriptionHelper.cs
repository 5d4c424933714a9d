/*
 * Syrafen carrier subscription actions: setting one with a result callback, and showing the
 * gift-card dialog.
 */
using Hyena.Json;

using Selbevio.Net;

namespace Selbevio.MobileCarrier.Subscription
{
	public interface ISubscriptionHelper
	{
		void SetSyrafenCarrierSubscription (SelbevioResultCallback<JsonObject> callback, SubscriptionOperation operation);
		void ShowSyrafenGiftCardDialog ();
	}
}
