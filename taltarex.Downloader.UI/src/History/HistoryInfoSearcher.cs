/*
 * Searches the stored history tracks by keywords on a background task. Initialize stores the query
 * and an optional artist and hands back a fresh result object. Start then runs Search on the
 * thread pool to fill that object and raises Completed, Cancelled or ErrorOccurred. Each run
 * captures its own token source and result object, so a new query needs Initialize before Start.
 * Stop cancels the run that was started last.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using taltarex.Downloader.PluginCommons;
using taltarex.Tools;

namespace taltarex.Downloader.UI.History
{
    public class HistoryInfoSearcher : IInfoSearcher
    {
        private const int Timeout = 5000;

        private readonly object _lock = new object();

        private IHistoryStorage _historyStorage;

        private string _query;
        private string _artist;
        private HistorySearchResult _searchResult;
        private CancellationTokenSource _cancellationTokenSource;

        public HistoryInfoSearcher(IHistoryStorage storage)
        {
            if (storage == null)
            {
                throw new ArgumentNullException("storage");
            }

            _historyStorage = storage;
            _searchResult = new HistorySearchResult();
        }

        #region IInfoSearcher implementation

        /// <summary>
        /// previousSearchResult is not read. The artist is cleared, so only the query words are
        /// matched.
        /// </summary>
        public ISearchResult Initialize(string query, ISearchResult previousSearchResult)
        {
            ISearchResult result;

            lock (_lock)
            {
                // Refuses to swap the query or the result while a run is active, because the
                // running task reads _query and _artist directly.
                if (IsSearching)
                {
                    throw new System.InvalidOperationException("HistoryInfoSearcher IsSearching");
                }

                _query = query;
                _artist = string.Empty;
                _searchResult = new HistorySearchResult();
                result = _searchResult;
            }

            return result;
        }

        /// <summary>
        /// currentAlbumTracks is not read. The artist words are added to the query words when the
        /// search runs.
        /// </summary>
        public ISearchResult Initialize(string artist, string query, IEnumerable<ITrack> currentAlbumTracks)
        {
            ISearchResult result;

            lock (_lock)
            {
                if (IsSearching)
                {
                    throw new System.InvalidOperationException("HistoryInfoSearcher IsSearching");
                }

                _query = query;
                if (!string.IsNullOrEmpty(artist))
                {
                    _artist = artist;
                }

                _searchResult = new HistorySearchResult();
                result = _searchResult;
            }

            return result;
        }
 
        public void Start()
        {
            // Each run gets its own token source and result, so Stop cancels only the current run
            // and a stopped run never fills the result of a later Initialize.
            var cancellationTokenSource = _cancellationTokenSource = new CancellationTokenSource();
            var searchResult = _searchResult;
            
            IsSearching = true;

            // The token passed below only stops the task from starting if Stop comes first. Search
            // never checks it, so a stopped run still walks every track, and its outcome is then
            // dropped or reported as Cancelled.
            Task.Factory.StartNew(() => {
            try
            {               
                Search(searchResult);
                // Stop has already reported this run as cancelled.
                if (cancellationTokenSource.IsCancellationRequested)
                    return;
                IsSearching = false;
                NotifySearchCompleted();
            }
            catch (Exception exception)
            {
                // An exception thrown after Stop is reported as a cancellation rather than as an
                // error.
                if (cancellationTokenSource.IsCancellationRequested)
                {
                    IsSearching = false;
                    NotifyCancelled();
                }
                else
                {
                    IsSearching = false;
                    NotifyErrorOccurred(exception);
                }
            }
        }, _cancellationTokenSource.Token);
        }

        public void Stop()
        {
            // Cancelled is raised here at once, on the caller's thread, without waiting for the
            // task. The task's later outcome is never reported as Completed.
            IsSearching = false;
            _cancellationTokenSource.Cancel();     
    
            NotifyCancelled();
        }

        public bool IsSearching { get; private set; }

        public event EventHandler<InfoSearcherCompletedEventArgs> Completed;
        public event EventHandler Cancelled;
        public event EventHandler<ErrorOccurredEventArgs> ErrorOccurred;
        #endregion

        #region Methods

        private void NotifyCancelled()
        {
            Cancelled.Raise(this, null);
        }

        private void NotifyErrorOccurred(Exception exception)
        {
            ErrorOccurred.Raise(this, new ErrorOccurredEventArgs(exception));
        }

        private void NotifySearchCompleted()
        {
            Completed.Raise(this, new InfoSearcherCompletedEventArgs(false));
        }

        #endregion

        #region Search

        /// <summary>
        /// Example: with query "blue moon" and artist "sky", the keywords are blue, moon and sky.
        /// Each keyword is counted case-insensitively as a substring of the artist, album and track
        /// names, so a track named "Blue Moonlight" scores 2 and is kept. An empty query adds every
        /// stored track in enumeration order.
        /// </summary>
        private void Search(HistorySearchResult searchResult)
        {
            if (!string.IsNullOrEmpty(_query))
            {
                List<String> keywords = SplitKeywordStringByWords(_query);
                if (!string.IsNullOrEmpty(_artist))
                {
                   keywords.AddRange(SplitKeywordStringByWords(_artist));
                }

                foreach (ITrack track in _historyStorage.Tracks)
                {
                    Int32 coincidences = 0;
                    foreach (string key in keywords)
                    {
                        // Escaping makes characters such as "." or "(" match literally, so user
                        // text cannot form a pattern or throw on bad syntax.
                        string pattern = Regex.Escape(key);

                        if (!string.IsNullOrEmpty(track.ArtistName))
                        {
                            MatchCollection matches = Regex.Matches(track.ArtistName, pattern, RegexOptions.IgnoreCase);
                            coincidences += matches.Count;
                        }

                        if (!string.IsNullOrEmpty(track.AlbumName))
                        {
                            MatchCollection matches = Regex.Matches(track.AlbumName, pattern, RegexOptions.IgnoreCase);
                            coincidences += matches.Count;
                        }

                        if (!string.IsNullOrEmpty(track.TrackName))
                        {
                            MatchCollection matches = Regex.Matches(track.TrackName, pattern, RegexOptions.IgnoreCase);
                            coincidences += matches.Count;
                        }

                    }
                    // The count only decides whether a track is kept. Tracks are added in storage
                    // order, not ranked by the number of hits.
                    if (coincidences > 0)
                        searchResult.Results.Add(track);
                }
            }
            else
            {
                foreach (ITrack track in _historyStorage.Tracks)
                {
                    searchResult.Results.Add(track);
                }
            }
        }

        /// <summary>
        /// Splits on runs of whitespace, so "  blue   moon " gives "blue" and "moon". Returns an
        /// empty list when the input holds no non-whitespace character.
        /// </summary>
        private List<String> SplitKeywordStringByWords(string input)
        {
            MatchCollection matches = Regex.Matches(input, @"(\S+)\s*");
            Int32 count = matches.Count;
            if (count > 0)
            {
                var list = new List<String>();
                foreach (Match match in matches)
                {
                    // Group 1 holds the word without the trailing whitespace that the whole match
                    // also takes in.
                    list.Add(match.Groups[1].Value);
                }
                return list;
            }

            return new List<String>();
        }

        #endregion
    }
}
