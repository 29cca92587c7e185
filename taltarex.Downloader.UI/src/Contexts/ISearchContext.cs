using taltarex.Downloader.UI.Search;
using taltarex.Downloader.UI.Tools;

namespace taltarex.Downloader.UI.Contexts
{
	/// <summary>
	/// Search-side services: title info lookup by track name, and the default cover used when no
	/// album art is found.
	/// </summary>
	public interface ISearchContext
	{
		/// <summary>
		/// Search controller which finds appropriate title data by the track names
		/// </summary>
		IInfoSearchController InfoSearchController { get; }

		/// <summary>
		/// Validator to assure that PC alway has the default cover picture, which would be used
		/// in the players and for the searched albums if we can't find the actual album
		/// </summary>
		ICoverValidator CoverValidator { get; }
	}
}
