namespace Selbevio.Player
{
	// TrackPlaybackInfo.Error; sent as a number from the player backend (TrackPlaybackErrorMessage)
	public enum TrackPlaybackInfoError
	{
		/// <summary>
		/// These numbers are read from the backend, so they must keep their values.
		/// </summary>
		Success = 0,
		Unknown = 1,
		Network = 2,
		Drm = 3,
		NotFound = 4,
		InvalidStream = 5,
		NotAllowed = 6,
		PlayingElsewhere = 7,
		UriDecryptionFailure = 8
	}
}
