namespace Selbevio.Net.Secret
{
	public enum SessionStatus
	{
		Uninitialized,
		Loading,
		Connecting,
		Ready,
		Offline,
		NotReady
	}
}
