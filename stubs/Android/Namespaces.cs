// Stand-in: src/ names these Android namespaces in `using` lines only; no member of them is called.
namespace Android.App
{
    internal static class NamespaceMarker { }
}

namespace Android.Content
{
    internal static class NamespaceMarker { }
}

namespace Android.Views
{
    internal static class NamespaceMarker { }
}
