namespace Selbevio.UI
{
    // The kind of dialog a DialogInfo describes, one per DialogManagerImplementationBase.Show* method
    public enum DialogType
    {
        /// <summary>
        /// Alert is the value (0) of a DialogType left at its default.
        /// </summary>
        Alert,
        Progress,
        WebAlert
    }
}
