/*
 * Supplies IInfoSearcher instances that read from the history storage passed to the constructor.
 */
using taltarex.Downloader.PluginCommons;
using taltarex.Downloader.UI.History;

namespace taltarex.Downloader.UI.Search
{
    public class InfoSearcherFactoryHistory : IInfoSearcherFactory
    {
        private readonly IHistoryStorage _storage;

        public InfoSearcherFactoryHistory(IHistoryStorage storage)
        {
            _storage = storage;
        }

        /// <summary>
        /// Each call returns a new searcher, and all of them share the same storage instance.
        /// </summary>
        public IInfoSearcher Create()
        {
            return new HistoryInfoSearcher(_storage);
        }
    }
}
