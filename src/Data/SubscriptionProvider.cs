namespace Selbevio.Data
{
    // Sent to the server as a number ("carrier" of signupUser and of setCarrierSubscription's subscriptionInfo)
    public enum SubscriptionProvider
    {
        /// <summary>
        /// These numbers are the wire values, so existing members must keep their numbers.
        /// </summary>
        Selbevio = 0,
        Syrafen = 1
    }
}
