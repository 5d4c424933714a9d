// The namespace Selbevio.Data.Local is only named in a `using` (ImageStore.cs); no type of it is used.
namespace Selbevio.Data.Local
{
    /// <summary>
    /// Empty; declaring it makes the namespace exist, so that using directive compiles.
    /// </summary>
    internal static class DataLocalNamespaceMarker
    {
    }
}
