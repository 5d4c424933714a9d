namespace Selbevio.Data
{
    // Sent by the server as a number ("subscriptionType", "actualSubscriptionType" of a user)
    public enum SubscriptionType
    {
        /// <summary>
        /// These are wire values. A new member needs a new number, and existing numbers must not
        /// shift.
        /// </summary>
        None = 0,
        Unlimited = 1,
        FamilyPlan = 2,
        Web = 3
    }
}
