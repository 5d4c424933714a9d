namespace Selbevio.Net.Processing
{
	// Declares the namespace that a using directive of Playlists names; nothing else is in it
	internal static class NetProcessingNamespaceMarker
	{
	}
}
