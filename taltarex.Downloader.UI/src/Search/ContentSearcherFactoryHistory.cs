/*
 * Creates a new HistoryContentSearcher on each Create call, and all of them share the one history
 * storage given at construction.
 */
using taltarex.Downloader.PluginCommons;
using taltarex.Downloader.UI.History;

namespace taltarex.Downloader.UI.Search
{
    public class ContentSearcherFactoryHistory : IContentSearcherFactory
    {
        IHistoryStorage _storage;

        public ContentSearcherFactoryHistory(IHistoryStorage storage)
        {
            _storage = storage;
        }

        public IContentSearcher Create()
        {
            return new HistoryContentSearcher(_storage);
        }
    }
}
