namespace Selbevio.Net.Secret
{
    // Stored as a number in the "LastDeauthenticationReason" setting
    public enum DeauthenticationReason
    {
        None = 0,
        /// <summary>
        /// Explicit numbers: changing one misreads reasons already stored.
        /// </summary>
        OfflineForTooLong = 1,
        UnauthorizedRequest = 2,
        ForbiddenRequest = 3
    }
}
