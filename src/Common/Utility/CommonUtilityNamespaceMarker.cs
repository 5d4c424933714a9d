namespace Selbevio.Common.Utility
{
    // Declares the namespace that a using directive of AudioStreamManager names; nothing else is in it
    internal static class CommonUtilityNamespaceMarker
    {
    }
}
