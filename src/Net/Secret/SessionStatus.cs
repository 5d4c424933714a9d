/*
 * Four session states; Uninitialized comes first, so it is the enum's default zero value.
 */
namespace Selbevio.Net.Secret
{
	public enum SessionStatus
	{
		Uninitialized,
		Connecting,
		Ready,
		NotReady
	}
}
