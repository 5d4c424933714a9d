namespace Selbevio.Net
{
    public enum PubSubState
    {
        // PubSubConnection starts in the default state
        Disconnected = 0,
        /// <summary>
        /// Numbers are implicit (1, 2, 3), so reordering the members changes them.
        /// </summary>
        Connecting,
        Connected,
        Reconnecting
    }
}
