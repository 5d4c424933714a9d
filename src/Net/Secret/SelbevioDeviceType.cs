namespace Selbevio.Net.Secret
{
    // Sent to the server as a number ("device" of a play event)
    public enum SelbevioDeviceType
    {
        /// <summary>
        /// Values travel as numbers, so existing members must keep their values.
        /// </summary>
        Unknown = 0,
        Android = 1
    }
}
