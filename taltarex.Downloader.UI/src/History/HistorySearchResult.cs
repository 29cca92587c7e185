/*
 * Holds an observable list of tracks as a search result; the list starts empty and only this class
 * can replace it.
 */
using System.Collections.ObjectModel;
using taltarex.Downloader.PluginCommons;

namespace taltarex.Downloader.UI.History
{
    internal class HistorySearchResult : ISearchResult
    {
        public HistorySearchResult()
        {
            Results = new ObservableCollection<ITrack>();
        }
        
        public ObservableCollection<ITrack> Results { get; private set; }
    }
}
