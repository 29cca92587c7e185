/*
 * Holds the state of one search: the observed Results, a list of CachedTracks, and a
 * caller-managed NextSearchIndex.
 */
using taltarex.Downloader.PluginCommons;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace taltarex.Downloader.InfoSearch
{
    public class SearchResult : ISearchResult
    {
        public ObservableCollection<ITrack> Results { get; private set; }
        public List<ITrack> CachedTracks { get; private set; }
        public int NextSearchIndex { get; set; }

        public SearchResult()
        {
            // Both collections are created here behind private setters, so they are never null and
            // only their contents change.
            Results = new ObservableCollection<ITrack>();
            CachedTracks = new List<ITrack>();
        }
    }
}
