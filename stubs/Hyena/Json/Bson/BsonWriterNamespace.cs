// Replacement for part of the Hyena library (Hyena.Json.Bson.Writer), written from the callers in src/.
// src/ only imports this namespace (a using directive in src/Local/Bson/MetadataIndexes.cs);
// no type of it is used, so it holds just this marker.
namespace Hyena.Json.Bson.Writer
{
    internal static class NamespaceMarker
    {
    }
}
