/*
 * Whether a toast message reports a success or an error.
 */
namespace Selbevio.UI
{
    public enum ToastType
    {
        Success,
        Error
    }
}
