/*
 * Drives a search panel. It turns the typed query into a request for the search context's info
 * controller, hands the resulting SearchResult to a results view model and to the player's
 * playlist iterator, and keeps a back and forward query history. When built with isHistorySearch
 * it skips suggestions, continuation and network diagnostics, and an empty query fills the result
 * through the direct history controller instead of sending a request. StartSearch replaces
 * _searchResult and SearchResultViewModel together. The request's end events come back through
 * FinalizeGeneralSearchRequest, which clears IsSearching, and TryContinueSearch then fetches more
 * results one ContinueSearchRequest at a time. Raw suggestions from a LastfmSuggestor are extended
 * and deduplicated in FilterSuggestions and published on the UI dispatcher.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using SimMetrics.Net.API;
using SimMetrics.Net.Metric;
using taltarex.Downloader.PluginCommons;
using taltarex.Downloader.SCollector;
using taltarex.Downloader.UI.Contexts;
using taltarex.Downloader.UI.Enums;
using taltarex.Downloader.UI.Models;
using taltarex.Downloader.UI.Search;
using taltarex.Downloader.UI.Search.Requests;
using taltarex.Models;
using taltarex.Independent;
using taltarex.Interface;
using Common.Commands;
using Common.Mediator;
using Common.ViewModels;
using System.Globalization;
using taltarex.Tools;

namespace taltarex.Downloader.UI.ViewModels
{
    internal class SearchViewModel : UiSyncedViewModel
    {
        /// <summary>
        /// Bindable chunk entry with display text, tooltips and remove and click commands. Each
        /// setter raises a change notification only when the value actually differs, so assigning
        /// the same value again causes no rebinding.
        /// </summary>
        public class ChunkInfo : ViewModelBase
        {
            private string _text;
            private System.Windows.Input.ICommand _removeCommand;
            private System.Windows.Input.ICommand _clickCommand;
            private string _removeButtonTooltip;
            private string _textTooltip;




            public string RemoveButtonTooltip
            {
                get
                {
                    return _removeButtonTooltip;
                }
                set
                {
                    if (_removeButtonTooltip == value)
                    {
                        return;
                    }
                    _removeButtonTooltip = value;
                    OnPropertyChanged("RemoveButtonTooltip");
                }
            }

            public string TextTooltip
            {
                get
                {
                    return _textTooltip;
                }
                set
                {
                    if (_textTooltip == value)
                    {
                        return;
                    }
                    _textTooltip = value;
                    OnPropertyChanged("TextTooltip");
                }
            }

            public string Text
            {
                get
                {
                    return _text;
                }
                set
                {
                    if (_text == value)
                    {
                        return;
                    }
                    _text = value;
                    OnPropertyChanged("Text");
                }
            }

            public System.Windows.Input.ICommand RemoveCommand
            {
                get
                {
                    return _removeCommand;
                }
                set
                {
                    if (_removeCommand == value)
                    {
                        return;
                    }
                    _removeCommand = value;
                    OnPropertyChanged("RemoveCommand");
                }
            }

            public System.Windows.Input.ICommand ClickCommand
            {
                get
                {
                    return _clickCommand;
                }
                set
                {
                    if (_clickCommand == value)
                    {
                        return;
                    }
                    _clickCommand = value;
                    OnPropertyChanged("ClickCommand");
                }
            }
        }

        /// <summary>
        /// Levenstein similarity from SimMetrics lies between 0 and 1. Both artist and title must
        /// be strictly above this value, so a similarity of exactly 0.79 is not enough.
        /// </summary>
        private const double  SimilarityTreshold = 0.79;
        private static NLog.Logger _logger               = NLog.LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Source of raw suggestions. SuggestCommand calls GetSuggestions, and the answer arrives
        /// through the SuggestionsUpdated event wired in the constructor.
        /// </summary>
        private LastfmSuggestor                 _suggestor               = new LastfmSuggestor(null);
        private AbstractStringMetric _levensteinMetric;

        /// <summary>
        /// Back and forward list of queries. StartSearch, ClearSearch and the Previous and Next
        /// commands append to it or move through it, and UpdateHistorySearchButtonsState mirrors
        /// its position into HasPreviousSearch and HasNextSearch.
        /// </summary>
        private SearchQueryHistory              _searchQueryHistory;
        private DelegateCommand                 _previousSearchCommand;
        private DelegateCommand                 _nextSearchCommand;
        private DelegateCommand                 _clearAllChunksCommand;
        private DelegateCommand                 _searchCommand;
        private DelegateCommand<string>         _suggestCommand;
        private SearchResultViewModel           _searchResultViewModel;
        private ObservableCollection<string>    _suggestionsToHighlight;
        private ObservableCollection<string>    _wordsToHighlight;
        private string                          _searchText;
        /// <summary>
        /// _previousSearchText holds the text of the last StartSearch call as typed, untrimmed, and
        /// _previousSearchTime holds that call's start time. Together they detect repeated searches
        /// and searches started too quickly.
        /// </summary>
        private string                          _previousSearchText;
        private DateTime                        _previousSearchTime;
        /// <summary>
        /// Guards the unsubscribe-and-clear step in FinalizeGeneralSearchRequest.
        /// </summary>
        private object                          _thisLock                = new object();
        private IApplicationContext             _applicationContext;
        private ISearchContext                  _searchContext;
        private bool                            _hasPreviousSearch;
        private bool                            _hasNextSearch;
        private bool                            _isSearching;
        private bool                            _isHistorySearch;
        private bool                            _isActive;
        /// <summary>
        /// Set on the first repeated search and never cleared, so network diagnostics run at most
        /// once per view model.
        /// </summary>
        private bool                            _isNetworkDiagnosticsRun;
        /// <summary>
        /// The single continuation request in flight, or null. TryContinueSearch requires it to be
        /// null, which keeps continuations one at a time.
        /// </summary>
        private ContinueSearchRequest           _continueSearchRequest;
        private SearchResult                    _searchResult;
        /// <summary>
        /// The current general request. FinalizeGeneralSearchRequest ignores events from any other
        /// request.
        /// </summary>
        private GeneralSearchRequest            _generalSearchRequest;
        private DirectHistorySearchController   _directHistorySearchController;

        /// <summary>
        /// Both contexts are required. Online mode starts with an empty results view model so the
        /// view has something to bind, while history mode has none until its first search.
        /// _previousSearchTime starts at DateTime.MinValue so the first search always passes the
        /// one-second throttle in StartSearch.
        /// </summary>
        public SearchViewModel(IApplicationContext applicationContext, 
                               ISearchContext      searchContext,
                               bool                isHistorySearch = false)
        : base(applicationContext.GlobalContext.MainDispatcher)
        {
            if (applicationContext == null)
            {
                throw new ArgumentNullException("applicationContext");
            }

            _applicationContext = applicationContext;
            
            if (searchContext == null)
            {
                throw new ArgumentNullException("searchContext");
            }

            SearchContext = searchContext;

            _directHistorySearchController = _applicationContext.HistoryContext.DirectHistorySearchController;

            _searchQueryHistory = new SearchQueryHistory();
            SubSearchChunks     = new ObservableCollection<ChunkInfo>();
            _isHistorySearch    = isHistorySearch;
            Suggestions         = new ObservableCollection<SuggestionViewModel>();
            _levensteinMetric   = new Levenstein();

            _suggestor.SuggestionsUpdated += SuggestionsUpdated;
            
            if (!_isHistorySearch)
            {
                SearchResultViewModel = new SearchResultViewModel(_applicationContext, new SearchResult(), null, _isHistorySearch);        
            }

            // When the application-closing message arrives, StopSearchController cancels every
            // pending load of the download context's content load controller.
            Mediator<ApplicationGlobalMessage>.Instance.Register(StopSearchController, ApplicationGlobalMessage.ApplicationClosing);
            _wordsToHighlight = new ObservableCollection<string>();
            _previousSearchTime = DateTime.MinValue;
        }

        public bool IsSearching
        {
            get
            {
                return _isSearching;
            }
            private set
            {
                if (_isSearching == value)
                {
                    return;
                }

                _isSearching = value;
                NotifyPropertyChanged("IsSearching");
            }
        }

        /// <summary>
        /// Becoming active points the shared playlist iterator at this view model's current result,
        /// so playback follows the search shown here. Becoming inactive changes nothing.
        /// </summary>
        public bool IsActive
        {
            get { return _isActive; }
            set
            {
                if(_isActive==value)
                {
                    return;
                }
                _isActive = value;
                UpdatePlaylistIterator();
                NotifyPropertyChanged("IsActive");
            }
        }

        public bool HasPreviousSearch
        {
            get
            {
                return _hasPreviousSearch;
            }
            private set
            {
                if (_hasPreviousSearch == value)
                {
                    return;
                }

                _hasPreviousSearch = value;
                NotifyPropertyChanged("HasPreviousSearch");
            }
        }

        public bool HasNextSearch
        {
            get
            {
                return _hasNextSearch;
            }
            private set
            {
                if (_hasNextSearch == value)
                {
                    return;
                }

                _hasNextSearch = value;
                NotifyPropertyChanged("HasNextSearch");
            }
        }

        public ObservableCollection<SuggestionViewModel> Suggestions { get; private set; }

        /// <summary>
        /// Moves the ErrorOccurred handler from the old controller to the new one, so only the
        /// current controller's errors clear IsSearching. The new value must not be null; the
        /// constructor checks it before assigning.
        /// </summary>
        private ISearchContext SearchContext 
        {
            get
            {
                return _searchContext;
            }
            set
            {
                if (value == _searchContext)
                {
                    return;
                }

                if (_searchContext != null && _searchContext.InfoSearchController != null)
                {
                    _searchContext.InfoSearchController.ErrorOccurred -= OnInfoSearchControllerErrorOccurred;
                }

                _searchContext = value;

                if (_searchContext.InfoSearchController != null)
                {
                    _searchContext.InfoSearchController.ErrorOccurred += OnInfoSearchControllerErrorOccurred;
                }

                NotifyPropertyChanged("SearchContext");
            }
        }

        /// <summary>
        /// Moves the PropertyChanged handler to the new results view model, so only the displayed
        /// one can trigger TryContinueSearch and a replaced one no longer reaches back here.
        /// </summary>
        public SearchResultViewModel SearchResultViewModel
        {
            get
            {
                return _searchResultViewModel;
            }
            private set
            {
                if (_searchResultViewModel == value)
                {
                    return;
                }

                if (_searchResultViewModel != null)
                {
                    _searchResultViewModel.PropertyChanged -= OnSearchResultViewModelPropertyChanged;
                }

                _searchResultViewModel = value;

                if (_searchResultViewModel != null)
                {
                    _searchResultViewModel.PropertyChanged += OnSearchResultViewModelPropertyChanged;
                }

                NotifyPropertyChanged("SearchResultViewModel");
            }
        }

        public String SearchText
        {
            get
            {
                return _searchText;
            }
            set
            {
                if (_searchText == value)
                {
                    return;
                }
                _searchText = value;
                NotifyPropertyChanged("SearchText");
            }
        }

        public ObservableCollection<ChunkInfo> SubSearchChunks { get; private set; }

        /// <summary>
        /// The command parameter is the partial query. In history mode nothing is requested, so
        /// Suggestions stays as it was.
        /// </summary>
        public System.Windows.Input.ICommand SuggestCommand
        {
            get
            {
                if (_suggestCommand == null)
                {
                    _suggestCommand = new DelegateCommand<string>((s) =>
                                                                  {
                                                                      if (!_isHistorySearch)
                                                                      {
                                                                          _suggestor.GetSuggestions(s);
                                                                      }
                                                                  });
                }

                return _suggestCommand;
            }
        }

        public System.Windows.Input.ICommand SearchCommand
        {
            get
            {
                if (_searchCommand == null)
                {
                    _searchCommand = new DelegateCommand(SearchExecute);
                }

                return _searchCommand;
            }
        }

        public System.Windows.Input.ICommand PreviousSearchCommand
        {
            get
            {
                if (_previousSearchCommand == null)
                {
                    _previousSearchCommand = new DelegateCommand(PreviousSearchExecute);
                }

                return _previousSearchCommand;
            }
        }

        public System.Windows.Input.ICommand NextSearchCommand
        {
            get
            {
                if (_nextSearchCommand == null)
                {
                    _nextSearchCommand = new DelegateCommand(NextSearchExecute);
                }

                return _nextSearchCommand;
            }
        }

        public System.Windows.Input.ICommand ClearAllChunksCommand
        {
            get
            {
                if (_clearAllChunksCommand == null)
                {
                    _clearAllChunksCommand = new DelegateCommand(ClearAllChunksExecute);
                }
                return _clearAllChunksCommand;
            }
        }

        #region Events

        /// <summary>
        /// A change of IsNeedContinueSearching is the results view model asking for more items.
        /// TryContinueSearch decides whether a request can be sent now.
        /// </summary>
        private void OnSearchResultViewModelPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "IsNeedContinueSearching")
            {
                TryContinueSearch();
            }
        }

        #endregion

        #region Search operations

        private void SearchExecute()
        {
            StartSearch();
        }

        /// <summary>
        /// appendToHistory is false when a query is replayed from history, so navigating does not
        /// add entries. The order matters: throttle, repeat check and empty-text handling come
        /// first. Then the controller, the playlist iterator and a new results view model all
        /// receive one new SearchResult, and only after that is the request enqueued.
        /// </summary>
        private void StartSearch(bool appendToHistory = true)
        {
            // Calls less than one second after the previous one are dropped; a click at 10.0 s
            // after one at 9.6 s does nothing. The time is stored before any later check, so even
            // a call that returns early further down restarts the window.
            if (DateTime.Now - _previousSearchTime < TimeSpan.FromSeconds(1))
            {
                return;
            }
            _previousSearchTime = DateTime.Now;

            // A repeated query is reported as a bad search: diagnostics run, in online mode only.
            // If the first search is still running the repeat is ignored; otherwise the same query
            // is sent again.
            if (CheckIfSearchTheSame())
            {
                if (!_isHistorySearch)
                {
                    RunNetworkDiagnostics();
                }
                if (IsSearching)
                {
                    return;
                }
            }

            // For empty or null text, history mode hands a new empty SearchResult to the direct
            // history controller and the playlist iterator instead of sending a request. Online
            // mode still sends the empty query but does not record it in history.
            if(string.IsNullOrEmpty(SearchText))
            {
                if (_isHistorySearch)
                {
                    if (_directHistorySearchController.IsInitializing)  //we need to wait while direct history search controller is initializing
                    {                                                   //otherwise leftover garbage songs will be appended to search result
                        return;
                    }
                    
                    // Turns null into empty before GenerateTextHighlights, whose regex needs a
                    // non-null string.
                    SearchText = string.Empty;
                    GenerateTextHighlights(_searchText);
                    _searchResult = new SearchResult();
                    SearchResultViewModel = new SearchResultViewModel(_applicationContext, _searchResult, _wordsToHighlight, _isHistorySearch);   
                    _directHistorySearchController.Initialize(_searchResult);
                    _applicationContext.PlaybackContext.Player.PlaylistIterator.Initialize(_searchResult);   
                    return;
                }
                appendToHistory = false;
                // Same normalization as in history mode. It keeps the text non-null for the
                // highlight regex and for the request query.
                SearchText = string.Empty;
            }

            // Without an info controller nothing is searched. The throttle time and the repeat
            // text have already been updated by this point.
            if (SearchContext.InfoSearchController == null)
            {
                return;
            }

            SearchContext.InfoSearchController.Reset();

            GenerateTextHighlights(_searchText);

            // One new SearchResult is shared by the controller, the playlist iterator and the new
            // results view model. The view model receives the live _wordsToHighlight collection,
            // which was refilled just before.
            _searchResult       = new SearchResult();
            SearchContext.InfoSearchController.Initialize(_searchResult);
            _applicationContext.PlaybackContext.Player.PlaylistIterator.Initialize(_searchResult);
            SearchResultViewModel   = new SearchResultViewModel(_applicationContext, _searchResult, _wordsToHighlight, _isHistorySearch);

            // Detaches the previous request's handlers and clears IsSearching before the field is
            // replaced, so late events from the old request are ignored. With no earlier request
            // the field is null and nothing happens.
            FinalizeGeneralSearchRequest(_generalSearchRequest);

            _generalSearchRequest = new GeneralSearchRequest {Query = SearchText};

            _generalSearchRequest.Completed    += OnGeneralSearchRequestCompleted;
            _generalSearchRequest.Cancelled    += OnGeneralSearchRequestCancelled;
            _generalSearchRequest.Dequeued     += OnGeneralSearchRequestDequeued;
            _generalSearchRequest.ErrorOccurred += OnGeneralSearchRequestErrorOccurred;            

            // IsSearching is set only after enqueueing. It returns to false through
            // FinalizeGeneralSearchRequest or through a controller error.
            SearchContext.InfoSearchController.Enqueue(_generalSearchRequest, false);
            IsSearching = true;

            // Example: the first recorded search for "abba" appends an empty entry and then
            // "abba", and a later search for "queen" appends "queen" after them.
            if (appendToHistory)
            {
                if (!_searchQueryHistory.HasPrevious)
                {
                    _searchQueryHistory.AppendQuery(null, null, null); // we want 'Previous' button to allow back navigation also
                }
                _searchQueryHistory.AppendQuery(null, null, SearchText);
            }
            UpdateHistorySearchButtonsState();
            // The event type separates online searches from history searches, and the query text
            // is sent as the event data.
            if (!_isHistorySearch)
            {
                _applicationContext.StatisticsContext.Collector.CollectEvent(EventType.Search, SearchText);
            }
            else
            {
                _applicationContext.StatisticsContext.Collector.CollectEvent(EventType.SearchInHistory, SearchText);
            }
        }

        /// <summary>
        /// Reports the size of the current result. For example, 3 albums with 10, 12 and 5 tracks
        /// give "ac=3&amp;tc=27", and with no result yet both counts are 0. The resource pinger
        /// then diagnoses and reports through the same collector.
        /// </summary>
        private void RunNetworkDiagnostics()
        {
            if (_isNetworkDiagnosticsRun)
            {
                return;
            }

            _isNetworkDiagnosticsRun = true;

            var albumsCount = 0;
            var tracksCount = 0;

            if (_searchResult != null)
            {
                albumsCount = _searchResult.Albums.Count;
                tracksCount = _searchResult.Albums.Sum(x => x.Tracks.Count);
            }

            var eventData = string.Format("ac={0}&tc={1}", albumsCount, tracksCount);
            _applicationContext.StatisticsContext.Collector.CollectEvent(EventType.UserReportsBadSearch, eventData);

            DiagnosticResourcePinger.DiagnoseAndReport(_applicationContext.StatisticsContext.Collector);
        }

        /// <summary>
        /// Compares the stored text with the current text trimmed of spaces, ignoring case, and
        /// then stores the current text untrimmed. So "abba" followed by "ABBA " counts as the
        /// same, while null on either side never matches. Every call overwrites the stored text, so
        /// it must run once per search attempt.
        /// </summary>
        private bool CheckIfSearchTheSame()
        {
            var result = _previousSearchText != null && _searchText != null && _previousSearchText.Equals(_searchText.Trim(' '), StringComparison.InvariantCultureIgnoreCase);
            _previousSearchText = _searchText;
            return result;
        }

        /// <summary>
        /// Refills the shared _wordsToHighlight in place rather than replacing it, so a results
        /// view model already holding that collection sees the new words.
        /// </summary>
        private void GenerateTextHighlights(string searchText)
        {
            _wordsToHighlight.Clear();

            var wordsToHighlight = ExtractWordsToHighlight(searchText);

            foreach (var text in wordsToHighlight)
            {
                _wordsToHighlight.Add((string)text);
            }
        }

        /// <summary>
        /// Any controller error ends the searching state, and only its message is logged.
        /// </summary>
        private void OnInfoSearchControllerErrorOccurred(Exception exception)
        {
            IsSearching = false;
            _logger.Error("Exception in InfoSearchController: \"{0}\"", exception.Message);
        }

        /// <summary>
        /// Finalizing first sets IsSearching to false, which TryContinueSearch requires.
        /// hasMoreResults decides whether continuation is allowed at all.
        /// </summary>
        private void OnGeneralSearchRequestCompleted(SearchRequest searchRequest, bool hasMoreResults)
        {
            FinalizeGeneralSearchRequest(searchRequest);

            SearchResultViewModel.CanContinueSearch = hasMoreResults;
            TryContinueSearch();
        }

        /// <summary>
        /// Sends a continuation only when all of these hold: online mode, the view wants more, the
        /// last answer said more exist, no general search is running, a controller exists, none is
        /// in flight and at least one album is shown. The results view model, general completion
        /// and each continuation completion all re-enter it, so results keep coming while the view
        /// still asks for them.
        /// </summary>
        private void TryContinueSearch()
        {
            if ( !_isHistorySearch                                      && 
                 SearchResultViewModel != null                          && 
                 SearchResultViewModel.IsNeedContinueSearching          && 
                 SearchResultViewModel.CanContinueSearch                && 
                 !IsSearching                                           &&
                 SearchContext.InfoSearchController != null             &&
                 _continueSearchRequest == null                         &&
                 SearchResultViewModel.Albums.Count > 0)
            {
                _continueSearchRequest = new ContinueSearchRequest();
                SubscribeToContinueSearchRequest();

                SearchContext.InfoSearchController.Enqueue(_continueSearchRequest, true);

                _applicationContext.StatisticsContext.Collector.CollectEvent(EventType.SearchContinued);
            }
        }

        /// <summary>
        /// Cancellation, dequeue and error end the general request the same way as completion, but
        /// they neither set CanContinueSearch nor try to continue.
        /// </summary>
        private void OnGeneralSearchRequestCancelled(SearchRequest searchRequest)
        {
            FinalizeGeneralSearchRequest(searchRequest);
        }

        private void OnGeneralSearchRequestDequeued(SearchRequest searchRequest)
        {
            FinalizeGeneralSearchRequest(searchRequest);
        }

        private void OnGeneralSearchRequestErrorOccurred(SearchRequest searchRequest, Exception exception)
        {
            FinalizeGeneralSearchRequest(searchRequest);
        }

        /// <summary>
        /// Acts only on the request stored in _generalSearchRequest. Events from an older, replaced
        /// request return at once, so they cannot clear IsSearching for a newer search. The null
        /// check inside the lock makes a second call for the same request do nothing.
        /// </summary>
        private void FinalizeGeneralSearchRequest(SearchRequest searchRequest)
        {
            if (_generalSearchRequest != searchRequest)
            {
                return;
            }
            lock (_thisLock)
            {
                if (_generalSearchRequest != null)
                {
                    _generalSearchRequest.Completed -= OnGeneralSearchRequestCompleted;
                    _generalSearchRequest.Cancelled -= OnGeneralSearchRequestCancelled;
                    _generalSearchRequest.Dequeued -= OnGeneralSearchRequestDequeued;
                    _generalSearchRequest.ErrorOccurred -= OnGeneralSearchRequestErrorOccurred;

                    IsSearching = false;
                    _generalSearchRequest = null;
                }
            }
        }

        private void UpdateHistorySearchButtonsState()
        {
            HasPreviousSearch   = _searchQueryHistory.HasPrevious;
            HasNextSearch       = _searchQueryHistory.HasNext;
        }

        private void ClearAllChunksExecute()
        {
            ClearSearch();
        }

        /// <summary>
        /// In history mode the empty search is re-run through StartSearch, so it is skipped like
        /// any other call made within a second of the last search. Online mode resets the
        /// controller and shows an empty result without sending a request. By default an empty
        /// entry is added to the history.
        /// </summary>
        private void ClearSearch(bool appendToHistory = true)
        {
            SearchText = string.Empty;

            if (_isHistorySearch)
            {
                StartSearch(false);
            }
            else
            {
                SearchContext.InfoSearchController.Reset();
                var searchResult      = new SearchResult();
                SearchResultViewModel = new SearchResultViewModel(_applicationContext, searchResult, null, _isHistorySearch);
            }
            IsSearching           = false;

            if(appendToHistory)
            {
                _searchQueryHistory.AppendQuery(null, null, null);
                UpdateHistorySearchButtonsState();
            }
        }

        /// <summary>
        /// Restores the previous query and searches without recording it, so stepping back does not
        /// grow the history. A null entry means there is nothing further back, and the button state
        /// is refreshed either way.
        /// </summary>
        private void PreviousSearchExecute()
        {
            var historyQuery = _searchQueryHistory.GetPreviousQuery();

            if (historyQuery != null)
            {
                RestoreSearchQuery(historyQuery);

                StartSearch(false);
            }
            UpdateHistorySearchButtonsState();
        }

        /// <summary>
        /// Mirror of PreviousSearchExecute for the forward direction.
        /// </summary>
        private void NextSearchExecute()
        {
            var historyQuery = _searchQueryHistory.GetNextQuery();

            if (historyQuery != null)
            {
                RestoreSearchQuery(historyQuery);
                StartSearch(false);
                UpdateHistorySearchButtonsState();
            }
            UpdateHistorySearchButtonsState();
        }

        /// <summary>
        /// SearchText is cleared first, so restoring the same text that is already shown still
        /// raises change notifications. An entry with empty text, such as the leading empty entry,
        /// shows an empty result, and the caller's StartSearch then runs with empty text.
        /// </summary>
        private void RestoreSearchQuery(SearchQueryHistory.SearchQuery search)
        {
            SearchText = string.Empty;

            if (string.IsNullOrEmpty(search.SearchText))
            {
                SearchContext.InfoSearchController.Reset();
                var searchResult = new SearchResult();

                SearchResultViewModel = new SearchResultViewModel(_applicationContext, searchResult, null, _isHistorySearch);
                return;
            }

            SearchText = search.SearchText;
        }
        #endregion

        #region Suggestions
       
        /// <summary>
        /// Runs on whatever thread raises the suggestor's event. Filtering, which includes a
        /// synchronous web request, happens on that thread, and only the collection update is
        /// posted to the UI dispatcher. Updates that arrive while a search runs are dropped.
        /// </summary>
        private void SuggestionsUpdated(object sender, string query, List<taltarex.Interface.Common> suggestions)
        {
            if (IsSearching)
            {
                return;
            }

            var filtered = FilterSuggestions(suggestions, query);

            UiThreadDispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(() =>
            {
                Suggestions.Clear();
                // The highlight words come from the query this update belongs to, not from the
                // current SearchText.
                _suggestionsToHighlight = new ObservableCollection<string>(ExtractWordsToHighlight(query).Cast<string>());

                foreach (var suggestion in filtered)
                {
                    Suggestions.Add(new SuggestionViewModel(suggestion, _suggestionsToHighlight));
                }
            }));
        }
        /// <summary>
        /// For queries longer than 3 characters, it adds tracks from an online suggestion service
        /// to the given list itself. It then drops albums, keeps other non-track items in their
        /// order, appends tracks that are not near-duplicates and returns at most 10. Any failure
        /// of the web step is swallowed and the given suggestions are used as they are. query must
        /// not be null. Example: 2 artists and 12 distinct tracks give the 2 artists followed by
        /// the first 8 tracks.
        /// </summary>
        private List<taltarex.Interface.Common> FilterSuggestions(List<taltarex.Interface.Common> suggestions, string query)
        {
            List<taltarex.Interface.Common> listToReturn = new List<taltarex.Interface.Common>();
            List<taltarex.Interface.Common> uniqueTracks = new List<taltarex.Interface.Common>();

            if (query.Length > 3)
            {
                try
                {
                    // The first artist among the suggestions anchors the web query. With none, the
                    // query text itself is used.
                    var artist = suggestions.FirstOrDefault(x => x is taltarex.Interface.Artist);
                    string artistName = string.Empty;
                    if (artist != null)
                    {
                        artistName = (artist as taltarex.Interface.Artist).ArtistName;
                    }
                    else
                    {
                        artistName = query;
                    }

                    // The escaped artist name is placed before a literal " - " in the q parameter,
                    // matching the "artist - title" form parsed below.
                    string url = string.Format("http://suggestqueries.google.com/complete/search?ds=yt&client=youtube&hjson=t&cp=1&q={0} - &alt=json", Uri.EscapeDataString(artistName));

                    HttpWebRequest webrequest = WebRequest.Create(url) as HttpWebRequest;
                    webrequest.UserAgent = "Mozilla/5.0 (Windows NT 6.1; WOW64) AppleWebKit/537.31 (KHTML, like Gecko) Chrome/26.0.1410.43 Safari/537.31";

                    SharpJSON.JSONArray jsonSugg;
                    using (var response = webrequest.GetResponse())
                    using (var sr = new System.IO.StreamReader(response.GetResponseStream()))
                    {
                        var jsonString = sr.ReadToEnd();
                        jsonSugg = new SharpJSON.JSONArray(jsonString);
                    }
                    // Element 1 of the reply array holds the entries. Each entry is itself an
                    // array whose element 0 is the text.
                    var jsonSuggestions = jsonSugg.GetJSONArray(1);

                    for (int i = 0; i < jsonSuggestions.Length; i++)
                    {
                        try
                        {
                            var jsonSongData = jsonSuggestions.GetJSONArray(i);
                            var trackData = jsonSongData.GetString(0);
                            // The text is split on every '-' and trimmed, and parts 0 and 1 become
                            // artist and title, each lower-cased and then title-cased. Example:
                            // "abba - dancing queen [live]" gives artist "Abba" and title "Dancing
                            // Queen [Live]". A text without '-' has no part 1 and throws, and the
                            // inner catch skips that entry alone. Parts after a second '-' are
                            // ignored.
                            var trackDataSplitted = trackData.Split('-').ToList();
                            var trackDataTrimmed = trackDataSplitted.Select((lstItem) => { return lstItem.Trim(' '); }).ToList();
                            string trackName = CultureInfo.CurrentCulture.TextInfo.ToTitleCase(trackDataTrimmed[1].ToLower());
                            string trackArtist = CultureInfo.CurrentCulture.TextInfo.ToTitleCase(trackDataTrimmed[0].ToLower());

                            // The first pattern matches a bracketed span, greedily from the first
                            // '[' to the last ']'. The second matches a parenthesized span that
                            // contains one of the listed words. Continuing the example, "Dancing
                            // Queen [Live]" becomes "Dancing Queen". Each pattern is matched once,
                            // and Replace then removes every occurrence of the matched text.
                            Regex reg1 = new Regex(@"\[.*\]", RegexOptions.IgnoreCase);
                            Regex reg2 = new Regex(@"\(.*bonus.*\)|\(.*mix.*\)|\(.*explicit.*\)|\(.*album.*\)|\(.*clean.*\)|\(.*niverse.*\)|\(.*remaster.*\)", RegexOptions.IgnoreCase);
                            try
                            {
                                var matchReg1 = reg1.Match(trackName);
                                if (matchReg1.Success)
                                {
                                    trackName = trackName.Replace(matchReg1.Value, string.Empty).Trim(' ');
                                }
                                matchReg1 = reg2.Match(trackName);
                                if (matchReg1.Success)
                                {
                                    trackName = trackName.Replace(matchReg1.Value, string.Empty).Trim(' ');
                                }
                            }
                            catch (Exception)
                            {

                            }

                            // New tracks are appended to the caller's list after its own items, so
                            // they take part in the deduplication below.
                            suggestions.Add(new taltarex.Interface.Track() { RelatedArtist = new taltarex.Interface.Artist(trackArtist), TrackName = trackName });

                        }
                        catch (Exception)
                        {

                        }
                    }
                }
                catch (Exception)
                {
                }
            }         

            // A track is dropped when both its artist and its title are more similar than the
            // threshold to an already kept track. The comparison is case-sensitive. "Dancing
            // Queen" and "Dancing Queen!" differ by one edit over 14 characters, giving 1 - 1/14 ≈
            // 0.93, so they count as duplicates. The cast of x is sound because uniqueTracks
            // holds only tracks.
            foreach (taltarex.Interface.Common sugg in suggestions)
            {
                // Albums never reach the result. Non-track items go straight to listToReturn in
                // their original order.
                if (sugg is taltarex.Interface.Album == false)
                {
                    if (sugg is taltarex.Interface.Track)
                    {
                        var trc = sugg as taltarex.Interface.Track;
                        if (uniqueTracks.Any(x => _levensteinMetric.GetSimilarity((x as taltarex.Interface.Track).RelatedArtist.ArtistName, trc.RelatedArtist.ArtistName) > SimilarityTreshold &&
                            _levensteinMetric.GetSimilarity((x as taltarex.Interface.Track).TrackName, trc.TrackName) > SimilarityTreshold) == false)
                        {
                            uniqueTracks.Add(sugg);
                        }
                    }
                    else
                    {
                        listToReturn.Add(sugg);
                    }
                }
            }

            // Tracks come after all other kinds, so when the cap of 10 applies, tracks are cut
            // before other items.
            listToReturn.AddRange(uniqueTracks);

            if (listToReturn.Count > 10)
            {
                return listToReturn.GetRange(0, 10);
            }

            return listToReturn;
        }
        #endregion

        #region Continue Search

        /// <summary>
        /// The in-flight field is cleared before TryContinueSearch, which refuses to send while it
        /// is set. This chains continuations while more results exist and the view still wants
        /// them.
        /// </summary>
        private void OnContinueSearchRequestCompleted(SearchRequest searchRequest, bool hasMoreResults)
        {
            UnsubscribeFromContinueSearchRequest();

            SearchResultViewModel.CanContinueSearch = hasMoreResults;

            _continueSearchRequest = null;
            TryContinueSearch();
        }

        /// <summary>
        /// Error, cancellation and dequeue end the continuation without changing CanContinueSearch
        /// or starting another. The next IsNeedContinueSearching change can try again.
        /// </summary>
        private void OnContinueSearchRequestErrorOccured(SearchRequest searchRequest, Exception exception)
        {
            UnsubscribeFromContinueSearchRequest();
            _continueSearchRequest = null;
        }

        private void OnContinueSearchRequestCancelled(SearchRequest searchRequestt)
        {
            UnsubscribeFromContinueSearchRequest();
            _continueSearchRequest = null;
        }

        /// <summary>
        /// UnsubscribeFromContinueSearchRequest removes these handlers again. Every end handler
        /// calls it while the field still holds the request.
        /// </summary>
        private void SubscribeToContinueSearchRequest()
        {
            _continueSearchRequest.Completed += OnContinueSearchRequestCompleted;
            _continueSearchRequest.Dequeued += OnContinueSearchRequestDequeued;
            _continueSearchRequest.Cancelled += OnContinueSearchRequestCancelled;
            _continueSearchRequest.ErrorOccurred += OnContinueSearchRequestErrorOccured;
        }

        private void OnContinueSearchRequestDequeued(SearchRequest searchRequest)
        {
            UnsubscribeFromContinueSearchRequest();
            _continueSearchRequest = null;
        }

        private void UnsubscribeFromContinueSearchRequest()
        {
            _continueSearchRequest.Cancelled -= OnContinueSearchRequestCancelled;
            _continueSearchRequest.Completed -= OnContinueSearchRequestCompleted;
            _continueSearchRequest.Dequeued -= OnContinueSearchRequestDequeued;
            _continueSearchRequest.ErrorOccurred -= OnContinueSearchRequestErrorOccured;
        }
        #endregion

        /// <summary>
        /// Does nothing while inactive or before a first result exists, which in history mode means
        /// before the first search.
        /// </summary>
        private void UpdatePlaylistIterator()
        {
            if (IsActive && _searchResult != null )
            {
                _applicationContext.PlaybackContext.Player.PlaylistIterator.Initialize(_searchResult);
            }
        }

        /// <summary>
        /// Called with the application-closing message; the message object is not used.
        /// </summary>
        private void StopSearchController(object obj)
        {
            _applicationContext.DownloadContext.ContentLoadController.CancellAll(); 
        }

        /// <summary>
        /// Returns each run of non-whitespace characters in order: "  abba   gold " gives ["abba",
        /// "gold"], and an empty string gives an empty list. query must not be null, because
        /// Regex.Matches rejects null. Callers cast the non-generic IList back to strings.
        /// </summary>
        private System.Collections.IList ExtractWordsToHighlight(string query)
        {
            var wordsToHighlight = new List<String>();
            var matches = Regex.Matches(query, @"(\S+)\s*");

            if (matches.Count > 0)
            {
                foreach (Match match in matches)
                {
                    wordsToHighlight.Add(match.Groups[1].Value);
                }
            }
            return wordsToHighlight;
        }
        
    }
}
