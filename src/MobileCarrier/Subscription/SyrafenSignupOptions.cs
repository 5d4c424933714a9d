namespace Selbevio.MobileCarrier.Subscription
{
	// The choice offered by ISignUpRegistrationView when signing up on the carrier:
	// bill the carrier account (SubscriptionOperation.OptIn) or use a gift card
	public enum SyrafenSignupOptions
	{
		/// <summary>
		/// It gives no explicit numbers, unlike SubscriptionOperation, whose numbers are sent.
		/// </summary>
		OptIn,
		GiftCard
	}
}
