namespace Selbevio.UI
{
    // Keys of the buttons given to DialogManager.Show and DialogManager.ShowWebAlert
    public enum DialogButtonType
    {
        /// <summary>
        /// Positive is the value (0) of a DialogButtonType left at its default.
        /// </summary>
        Positive,
        Negative,
        Affirmative,
        First,
        Third,
        Other0,
        Other1
    }
}
