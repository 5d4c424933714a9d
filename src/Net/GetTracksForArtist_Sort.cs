namespace Selbevio.Net
{
	/// <summary>
	/// Sort order of SelbevioService.GetTracksForArtist, sent as the "sort" parameter
	/// ("name", "releaseDate", "playCount")
	/// </summary>
	public enum GetTracksForArtist_Sort
	{
		/// <summary>
		/// Members follow the order of the strings listed above; keep both in step.
		/// </summary>
		Name,
		ReleaseDate,
		PlayCount
	}
}
