namespace Selbevio.Sleepers
{
    // Declares the namespace that using directives of SignInPresenter, SignUpPresenter and SettingsPresenter name; nothing else is in it
    internal static class SleepersNamespaceMarker
    {
    }
}
