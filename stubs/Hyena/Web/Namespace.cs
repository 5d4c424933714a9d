// Replacement for part of the Hyena library (Banshee's utility library), written from the callers in src/.
// src/ names Hyena.Web only in a `using` line (OAuthWebService.cs); no member of it is called.
namespace Hyena.Web
{
    internal static class NamespaceMarker { }
}
