using taltarex.Downloader.UI.History;
using taltarex.Downloader.UI.Search;

namespace taltarex.Downloader.UI.Contexts
{
	/// <summary>
	/// Search over the downloaded tracks: the history tab searches through it as through the web
	/// search context.
	/// </summary>
	public interface IHistoryContext : ISearchContext
	{
		IHistoryStorage HistoryStorage { get; }

		DirectHistorySearchController DirectHistorySearchController { get; }
	}
}
