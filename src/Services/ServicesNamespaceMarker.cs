namespace Selbevio.Services
{
    // Declares the namespace that a using directive of SettingsPresenter names; nothing else is in it
    internal static class ServicesNamespaceMarker
    {
    }
}
