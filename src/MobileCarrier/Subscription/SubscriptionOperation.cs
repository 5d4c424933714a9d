namespace Selbevio.MobileCarrier.Subscription
{
	// Sent to the server as a number ("operation" of setCarrierSubscription)
	public enum SubscriptionOperation
	{
		/// <summary>
		/// These numbers go to the server, so keep them when adding members.
		/// </summary>
		OptIn = 0,
		StoreInfo = 1
	}
}
