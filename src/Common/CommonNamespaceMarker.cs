namespace Selbevio.Common
{
    // Declares the namespace that a using directive of MetadataIndexes names; nothing else is in it
    internal static class CommonNamespaceMarker
    {
    }
}
