namespace Selbevio.Player
{
	// Stored as a number in the "EnableHighQualityStreams" setting
	public enum HighQualityStreamSetting
	{
		/// <summary>
		/// These numbers are stored in settings, so renumbering changes what saved values mean.
		/// </summary>
		Disabled = 0,
		WifiOnly = 1,
		Always = 2
	}
}
