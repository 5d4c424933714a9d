/*
 * Offers static entry points that forward carrier subscription calls to the ISubscriptionHelper
 * held by ImplementationContainer. It also shows an upsell dialog for the current session user
 * when one applies.
 */
using System;
using System.Collections.Generic;
using System.Text;

using Android.App;
using Android.Views;

using Selbevio.Net;
using Selbevio.Net.Secret;
using Selbevio.UI;

using Vernacular;

namespace Selbevio.MobileCarrier.Subscription
{
public class SubscriptionHelper : ImplementationContainer <ISubscriptionHelper>
{
	public static void SetSyrafenCarrierSubscription (SelbevioResultCallback<Hyena.Json.JsonObject> callback,
	                                                SubscriptionOperation operation)
	{
		// Passes the callback and operation straight through; the result arrives through the
		// callback.
		Implementation.SetSyrafenCarrierSubscription (callback, operation);
	}

	public static void ShowSyrafenGiftCardDialog ()
	{
		Implementation.ShowSyrafenGiftCardDialog ();
	}

	public static void CheckSubscription (Action OnSubscriptionButtonActivated)
	{
		SubscriptionUpsell upsell = SubscriptionUpsell.GetUpsellForUser (Session.CurrentUser);
		// With no upsell for the user, no dialog appears and the caller's action is never run.
		if (upsell == null) {
			return;
		}

		var dict = new Dictionary<DialogButtonType, DialogButtonAttributes> (1) {
			{ DialogButtonType.Positive, new DialogButtonAttributes {
				Title = upsell.Action,
				Activated	= delegate (object o, DialogButtonEventArgs e) {
					       OnSubscriptionButtonActivated ();
				}
			} },
			{ DialogButtonType.Negative, new DialogButtonAttributes {
				Title = Catalog.GetString ("Dismiss")
			} },
		};
		// Only the positive button runs the caller's action, and Dismiss has no handler attached.
		DialogManager.Show (upsell.Title, upsell.Message, dict, true);
	}
}
}
