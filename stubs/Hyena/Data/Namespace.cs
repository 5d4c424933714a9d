// Replacement for part of the Hyena library (Banshee's utility library), written from the callers in src/.
// src/ names Hyena.Data only in a `using` line (Images.cs); no member of it is called.
namespace Hyena.Data
{
    /// <summary>
    /// The real Hyena.Data namespace holds the library's data model types; this stub declares none
    /// of them.
    /// </summary>
    internal static class NamespaceMarker { }
}
