namespace Selbevio.Common.Network
{
    // Declares the namespace that a using directive of AudioStreamManager names; nothing else is in it
    internal static class CommonNetworkNamespaceMarker
    {
    }
}
