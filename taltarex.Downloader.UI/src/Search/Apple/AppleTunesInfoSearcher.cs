/*
 * Runs a paged, cancellable track search on a background task and adds each track found to an
 * observable Results collection. Initialize prepares the state: either a fresh cancellation
 * source, web context and tracks provider, or the ones taken back from an earlier result, so that
 * a later page continues the same provider. Start then launches DoSearch, which pulls tracks until
 * the provider runs out, a page is full or Stop cancels. The outcome is reported through
 * Completed, Cancelled or ErrorOccurred. Initialize must come before Start, and calling either
 * while a search runs throws.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using static taltarex.Downloader.AudioExtractor.WebHelper;
using taltarex.Downloader.PluginCommons;
using taltarex.Downloader.UI.Contexts;
using taltarex.Tools;

namespace taltarex.Downloader.UI.Search.Apple
{
    public class AppleTunesInfoSearcher : IInfoSearcher
    {
        #region Events

        public event EventHandler<InfoSearcherCompletedEventArgs> Completed;

        public event EventHandler Cancelled;

        public event EventHandler<ErrorOccurredEventArgs> ErrorOccurred;

        #endregion

        #region Constants

        private const string UserAgent =
            @"iTunes/11.0.2 (Windows; Microsoft Windows 7 x64 Business Edition Service Pack 1 (Build 7601)) AppleWebKit/536.27.1";
        #endregion

        #region Fields

        private readonly string _jamLanguage;
        /// <summary>
        /// This is the page size. A query search stops after this many tracks per Start, and album
        /// searches ignore it.
        /// </summary>
        private readonly int _onePageResultsCount;

        private Task _task;

        /// <summary>
        /// Volatile because DoSearch clears it on the task's thread, while callers read it through
        /// IsSearching and through the guards in Initialize and Start.
        /// </summary>
        private volatile bool _isSearching;

        private CancellationTokenSource _cancellationSource;

        private WebContext _webContext;

        private AppleTunesSearchResult _searchResult;

        private AppleTunesTracksProvider _tracksProvider;

        /// <summary>
        /// Set by whichever Initialize overload ran last. When true, DoSearch drops the page limit
        /// and reads the provider to its end.
        /// </summary>
        private bool _isAlbumSearching;

        #endregion

        #region Constructors

        public AppleTunesInfoSearcher(IApplicationContext applicationContext, int onePageResultsCount = 20)
        {
            // Without an application context the store country defaults to "US", by its culture.
            _jamLanguage= applicationContext == null ? "en-US" : applicationContext.GlobalContext.UserSettings.Culture;
            _onePageResultsCount = onePageResultsCount;
            _cancellationSource = null;
            _webContext = null;
            _isSearching = false;
            _tracksProvider = null;
            _isAlbumSearching = false;
        }
        #endregion
        #region IInfoSearcher implementation

        /// <summary>
        /// With a previous result, its cancellation source, web context and provider are taken
        /// over, so the next Start continues that provider where it stopped and appends to the same
        /// Results; the query is then unused. Without one, a new result is created and its provider
        /// is initialized with the query.
        /// </summary>
        public ISearchResult Initialize(string query, ISearchResult previousSearchResult = null)
        {
            if (_isSearching)
            {
                throw new Exception("Search is still in progress");
            }
            var previous = previousSearchResult as AppleTunesSearchResult;            
            if (previousSearchResult != null)
            {
                _searchResult = previous;
                _cancellationSource = _searchResult.CancellationSource;
                _webContext = _searchResult.WebContext;
                _tracksProvider = _searchResult.TracksProvider;
            }
            else
            {
                CreateSearchResult();
                _tracksProvider.Initialize(query, null, _webContext);
            }
            _isAlbumSearching = false;
            return _searchResult;
        }
        
        /// <summary>
        /// Searches the album again once for each distinct Country value among the given
        /// AppleTunesTrack items, and skips tracks of other types. Tracks with US, US and GB give
        /// the countries US and GB.
        /// </summary>
        public ISearchResult Initialize(string artist, string album, IEnumerable<ITrack> currentAlbumTracks)
        {
            if (_isSearching)
            {
                throw new Exception("Search is still in progress");
            }
            CreateSearchResult();

            var usedCountries = new List<string>();
            foreach(var t in currentAlbumTracks)
            {
                var track = t as AppleTunesTrack;
                if(track == null || usedCountries.Contains(track.Country))
                {
                    continue;
                }
                usedCountries.Add(track.Country);
            }
            var countries = usedCountries.ToArray();
            // With no countries the provider is dropped, so DoSearch adds nothing and reports
            // Completed with false.
            if(countries.Length == 0)
            {
                _tracksProvider = null;
            }
            else
            {
                _tracksProvider.Initialize(artist, album, countries, _webContext);
            }
            _isAlbumSearching = true;
            return _searchResult;
        }

        public void Start()
        {
            if (_isSearching)
            {
                throw new Exception("Search is still in progress");
            }
            _isSearching = true;
            // The token is not handed to the task: DoSearch runs even for a stopped search, so it
            // still reports Cancelled.
            _task = Task.Factory.StartNew(DoSearch);
        }

        /// <summary>
        /// Only signals the token; DoSearch checks it before taking each next track, and the same
        /// token sits in the web context. Before Start, or after a search has ended, this does
        /// nothing.
        /// </summary>
        public void Stop()
        {
            if (_isSearching && _cancellationSource != null)
            {
                _cancellationSource.Cancel();
            }
        }

        public bool IsSearching
        {
            get
            {
                return _isSearching;
            }
        }

        #endregion

        #region Methods

        /// <summary>
        /// The web context carries the token of the new source, so a single Cancel reaches both the
        /// loop in DoSearch and the context.
        /// </summary>
        private void CreateSearchResult()
        {
            _cancellationSource = new CancellationTokenSource();
            _webContext = new WebContext
            {
                UserAgent = UserAgent,
                Cancellation = _cancellationSource.Token
            };
            _tracksProvider = new AppleTunesTracksProvider(_jamLanguage);
            _searchResult = new AppleTunesSearchResult(_cancellationSource, _webContext, _tracksProvider);
        }

        private void DoSearch()
        {
            try
            {
                bool isCompleted = false;
                
                if(_tracksProvider != null)
                {
                    int currentResultsCount = 0;
                    while(!_cancellationSource.IsCancellationRequested)
                    {
                        AppleTunesTrack track;
                        // When the provider is exhausted, isCompleted stays false to tell the
                        // handler there are no more pages. With a page size of 20 and 7 tracks
                        // left, 7 are added and Completed reports false.
                        if(!_tracksProvider.GetNextTrack(out track))
                        {
                            _cancellationSource.Dispose();
                            break;
                        }
                        _searchResult.Results.Add(track);
                        if(!_isAlbumSearching)
                        {
                            currentResultsCount++;
                            // With a page size of 20, the 20th track sets isCompleted and ends the
                            // loop, so Completed with true signals that another Start may fetch
                            // more.
                            if (currentResultsCount == _onePageResultsCount)
                            {
                                isCompleted = true;
                                break;
                            }
                        }
                    }
                }
                // Cleared before the events, so their handlers can call Initialize and Start again.
                _isSearching = false;
                // Checked after the loop, so a Stop that arrives after the last track was taken
                // still reports Cancelled rather than Completed.
                if (_cancellationSource.IsCancellationRequested)
                {
                    EventsHelper.Raise(Cancelled, this, new EventArgs());
                }
                else
                {
                    EventsHelper.Raise(Completed, this, new InfoSearcherCompletedEventArgs(isCompleted));
                }
            }
            catch (Exception ex)
            {
                // On an error IsSearching is cleared too, so Initialize and Start can be called again.
                _isSearching = false;
                EventsHelper.Raise(ErrorOccurred, this, new ErrorOccurredEventArgs(ex));
            }

        }
        #endregion
    }

    /// <summary>
    /// Holds the state that a later Initialize call takes back to resume a search, together with
    /// the Results collection that DoSearch fills.
    /// </summary>
    public class AppleTunesSearchResult : ISearchResult
    {
        public AppleTunesSearchResult(CancellationTokenSource cancellationSource, WebContext webContext, AppleTunesTracksProvider tracksProvider)
        {
            this.Results = new System.Collections.ObjectModel.ObservableCollection<ITrack>();
            this.CancellationSource = cancellationSource;
            this.WebContext = webContext;
            this.TracksProvider = tracksProvider;
        }

        public System.Collections.ObjectModel.ObservableCollection<ITrack> Results { get; private set; }

        public CancellationTokenSource CancellationSource { get; private set; }

        public WebContext WebContext { get; private set; }
        
        public AppleTunesTracksProvider TracksProvider { get; private set; }
    }

}
