using System.Collections.Specialized;
using taltarex.Downloader.PluginCommons;
using taltarex.Downloader.UI.History;
using taltarex.Downloader.UI.Models;

namespace taltarex.Downloader.UI.Search
{
    /// <summary>
    /// The history tab's empty query: lists every downloaded track, and appends each track that
    /// reaches the history afterwards to the result last given to Initialize.
    /// </summary>
    public class DirectHistorySearchController
    {
        private readonly IHistoryStorage _historyStorage;
        private readonly object _thisLock = new object();
        private SearchResult _searchResult;

        public DirectHistorySearchController(IHistoryStorage historyStorage)
        {
            _historyStorage = historyStorage;
            _historyStorage.Tracks.CollectionChanged += OnTracksCollectionChanged;
        }

        /// <summary>
        /// True while Initialize fills a result.
        /// </summary>
        public bool IsInitializing { get; private set; }

        public void Initialize(SearchResult searchResult)
        {
            lock (_thisLock)
            {
                IsInitializing = true;
                _searchResult = searchResult;
                foreach (ITrack track in _historyStorage.Tracks)
                {
                    _searchResult.AppendTrack(track);
                }
                IsInitializing = false;
            }
        }

        private void OnTracksCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (e.Action != NotifyCollectionChangedAction.Add)
            {
                return;
            }

            lock (_thisLock)
            {
                if (_searchResult == null)
                {
                    return;
                }
                foreach (ITrack track in e.NewItems)
                {
                    _searchResult.AppendTrack(track);
                }
            }
        }
    }
}
