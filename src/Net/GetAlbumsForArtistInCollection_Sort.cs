namespace Selbevio.Net
{
	/// <summary>
	/// Sort order of SelbevioService.GetAlbumsForArtistInCollection, sent as the "sort" parameter
	/// ("name", "releaseDate")
	/// </summary>
	public enum GetAlbumsForArtistInCollection_Sort
	{
		/// <summary>
		/// Members follow the order of the strings listed above; keep both in step.
		/// </summary>
		Name,
		ReleaseDate
	}
}
