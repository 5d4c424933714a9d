namespace Selbevio.Net
{
	/// <summary>
	/// Sort order of SelbevioService.GetAlbumsForArtist, sent as the "sort" parameter
	/// ("name", "releaseDate", "playCount")
	/// </summary>
	public enum GetAlbumsForArtist_Sort
	{
		/// <summary>
		/// Members follow the order of the strings listed above; keep both in step.
		/// </summary>
		Name,
		ReleaseDate,
		PlayCount
	}
}
