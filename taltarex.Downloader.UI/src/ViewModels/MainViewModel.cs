/*
 * Drives the main window. It owns one search view model over the web search context and one over
 * the history context, plus the downloads, playback and settings view models. It keeps a set of
 * bindable flags in step with whichever search the selected tab shows. Tab changes, search
 * property changes and album collection changes all lead to the same steps: move the single Albums
 * subscription to the shown search's result, then recompute HasSearchResult and
 * IsSearchRequestNotNull, each of which runs the nothing-found statistics check. At construction
 * it also starts an update check whose HasUpdate changes feed HasNewVersion, and it exposes
 * commands that open a settings window or pass web addresses to Process.Start.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Diagnostics;
using System.Reflection;
using System.Resources;
using System.Windows.Input;
using Common;
using Common.Commands;
using taltarex.Downloader.InfoSearch;
using taltarex.Downloader.SCollector;
using taltarex.Downloader.UI.Contexts;
using taltarex.Downloader.UI.Playback;
using taltarex.Downloader.UI.Tools;
using taltarex.Downloader.UI.Views;
using MyDownloader.Core;
using taltarex.Downloader.UI.Settings;
using System.Windows;

namespace taltarex.Downloader.UI.ViewModels
{
    class MainViewModel : UiSyncedViewModel
    {
        /// <summary>
        /// Shared user settings from the global context. HasAnyDownloadsCompleted is read from and
        /// written to it directly, and its Culture sets the culture passed to the update check.
        /// </summary>
        private UserSettings _userSettings;

        private SearchResultViewModel _searchResultViewModel;
        private DownloadsViewModel _downloadsViewModel;
        private PlaybackViewModel _playbackViewModel;
        private SearchViewModel _webSearchViewModel;
        private SearchViewModel _historySearchViewModel;
        private SettingsViewModel _settingsViewModel;

        private DelegateCommand _switchToSettingsCommand;

        private int _selectedTabIndex;

        private bool _hasNewVersion;
        /// <summary>
        /// Kept in a field so the completion and error handlers can detach from the same instance
        /// they were attached to.
        /// </summary>
        private ProgramUpdateChecker _programUpdateChecker;
        /// <summary>
        /// The result view model whose Albums collection currently carries
        /// OnAlbumsCollectionChanged. Every reassignment detaches from the old one first, so only
        /// one Albums collection feeds HasSearchResult at a time.
        /// </summary>
        private SearchResultViewModel _currentSearchResultViewModel;
        private bool _hasSearchResult;
        /// <summary>
        /// Latch for the nothing-found statistics event. It is set when the event is sent and
        /// cleared when the shown search leaves the empty-result state.
        /// </summary>
        private bool _isNothingFoundSent;
        /// <summary>
        /// True only when the shown search has finished and its text is not null or empty.
        /// </summary>
        private bool _isSearchRequestNotNull;
        private bool _hasAnyDownloads;

        public MainViewModel(IApplicationContext applicationContext)
            : base(applicationContext.GlobalContext.MainDispatcher)
        {
            // The field already defaults to 0, so the setter returns early without notifying. The
            // handler is attached only afterwards; it reads search view models that do not exist
            // yet at this point.
            SelectedTabIndex = 0;

            PropertyChanged += new PropertyChangedEventHandler(OnMainViewModelPropertyChanged);

            // The two search view models differ in the context they get and in the third argument:
            // false for the web search context, true for the history context.
            _webSearchViewModel = new SearchViewModel(applicationContext, 
                                                      applicationContext.SearchContext,
                                                      false);
            _historySearchViewModel = new SearchViewModel(applicationContext, 
                                                          applicationContext.HistoryContext, 
                                                          true);

            _webSearchViewModel.PropertyChanged += OnSearchViewModelPropertyChanged;
            _historySearchViewModel.PropertyChanged += OnSearchViewModelPropertyChanged;
            // The web search is on the first tab, so its result is the one watched at start.
            _currentSearchResultViewModel = _webSearchViewModel.SearchResultViewModel;
            _currentSearchResultViewModel.Albums.CollectionChanged += OnAlbumsCollectionChanged;

            _downloadsViewModel = new DownloadsViewModel(applicationContext);
            _playbackViewModel = new PlaybackViewModel(applicationContext);
            _settingsViewModel = new SettingsViewModel(applicationContext);

            _userSettings = applicationContext.GlobalContext.UserSettings;
            // Watches history tracks to keep the persisted HasAnyDownloadsCompleted setting up to
            // date.
            applicationContext.HistoryContext.HistoryStorage.Tracks.CollectionChanged += OnTracksCollectionChanged;
            // In this class HasAnyDownloads is raised only here, from the tracks already in
            // history at construction. The tracks handler updates HasAnyDownloadsCompleted
            // instead.
            if (applicationContext.HistoryContext.HistoryStorage.Tracks.Count != 0)
            {
                HasAnyDownloads = true;
            }
            _appicationContext = applicationContext;

            _programUpdateChecker = new ProgramUpdateChecker();
            // Runs last, after the user settings are read, because the check takes its culture
            // from them.
            CheckForProgramUpdate();
        }

        public int SelectedTabIndex
        {
            get { return _selectedTabIndex; }
            set
            {
                // Equal values return early, so reassigning the current tab raises no
                // PropertyChanged and does not rerun the tab switch logic.
                if (value == _selectedTabIndex)
                {
                    return;
                }

                _selectedTabIndex = value;
                NotifyPropertyChanged("SelectedTabIndex");
            }
        }

        /// <summary>
        /// Has no backing field and reads the persisted setting on each get, so its change
        /// notification has to come from OnTracksCollectionChanged.
        /// </summary>
        public bool HasAnyDownloadsCompleted
        {
            get
            {
                return _userSettings.HasAnyDownloadsCompleted;
            }
        }

        public SearchViewModel WebSearchViewModel
        {
            get { return _webSearchViewModel; }
            set
            {
                if (value == _webSearchViewModel) return;
                _webSearchViewModel = value;
                NotifyPropertyChanged("WebSearchViewModel");
            }
        }

        public SearchViewModel HistorySearchViewModel
        {
            get { return _historySearchViewModel; }
            set
            {
                if (value == _historySearchViewModel) return;
                _historySearchViewModel = value;
                NotifyPropertyChanged("HistorySearchViewModel");
            }
        }

        public SearchResultViewModel SearchResultViewModel
        {
            get { return _searchResultViewModel; }
            set
            {
                if (value == _searchResultViewModel)
                {
                    return;
                }

                _searchResultViewModel = value;
                NotifyPropertyChanged("SearchResultViewModel");
            }
        }

        public SettingsViewModel SettingsViewModel
        {
            get
            {
                return _settingsViewModel;
            }
        }

        public DownloadsViewModel DownloadsViewModel
        {
            get
            {
                return _downloadsViewModel;
            }
        }

        public PlaybackViewModel PlaybackViewModel
        {
            get
            {
                return _playbackViewModel;
            }
        }

        public bool HasNewVersion
        {
            get
            {
                return _hasNewVersion;
            }
            set
            {
                if (_hasNewVersion == value)
                    return;

                _hasNewVersion = value;
                NotifyPropertyChanged("HasNewVersion");
            }
        }


        /// <summary>
        /// The field is stored before CollectNothingFoundEvent runs, so the check reads the new
        /// value. Equal values skip both the check and the notification.
        /// </summary>
        public bool HasSearchResult
        {
            get
            {
                return _hasSearchResult;
            }
            set
            {
                if (_hasSearchResult == value)
                {
                    return;
                }
                _hasSearchResult = value;
                CollectNothingFoundEvent();
                NotifyPropertyChanged("HasSearchResult");
            }
        }

        /// <summary>
        /// Follows the same order as HasSearchResult: store the value, run the nothing-found check,
        /// then notify.
        /// </summary>
        public bool IsSearchRequestNotNull
        {
            get
            {
                return _isSearchRequestNotNull;
            }
            set
            {
                if (_isSearchRequestNotNull == value)
                {
                    return;
                }
                _isSearchRequestNotNull = value;
                CollectNothingFoundEvent();
                NotifyPropertyChanged("IsSearchRequestNotNull");
            }
        }

        public bool HasAnyDownloads
        {
            get
            {
                return _hasAnyDownloads;
            }
            set
            {
                if (_hasAnyDownloads == value)
                {
                    return;
                }
                _hasAnyDownloads = value;
                NotifyPropertyChanged("HasAnyDownloads");
            }
        }

        /// <summary>
        /// Built on first read and reused afterwards. GetUpdateCommand, FacebookCommand and
        /// TwitterCommand follow the same pattern.
        /// </summary>
        public ICommand SwitchToSettingsCommand
        {
            get
            {
                if (_switchToSettingsCommand == null)
                {
                    _switchToSettingsCommand = new DelegateCommand(SwitchToSettingsCommandExecute);
                }

                return _switchToSettingsCommand;
            }
        }

        private DelegateCommand _getUpdateCommand;
        /// <summary>
        /// Kept for the command handlers and CollectNothingFoundEvent, which reach the translation
        /// manager and statistics collector through it.
        /// </summary>
        IApplicationContext _appicationContext;
        private DelegateCommand _browseWebsiteCommand;

        public ICommand GetUpdateCommand
        {
            get
            {
                if (_getUpdateCommand == null)
                {
                    _getUpdateCommand = new DelegateCommand(GetUpdateExecute);
                }
                return _getUpdateCommand;
            }
        }

        private DelegateCommand _facebookCommand;
        public ICommand FacebookCommand
        {
            get
            {
                if (_facebookCommand == null)
                {
                    _facebookCommand = new DelegateCommand(FacebookCommandExecute);
                }
                return _facebookCommand;
            }
        }

        private DelegateCommand _twitterCommand;
        public ICommand TwitterCommand
        {
            get
            {
                if (_twitterCommand == null)
                {
                    _twitterCommand = new DelegateCommand(TwitterCommandExecute);
                }
                return _twitterCommand;
            }
        }

        /// <summary>
        /// An Add, or any change at all while the setting is still false, sets it to true and
        /// notifies. Nothing here sets it back to false. For example, removing a track when the
        /// setting is already true changes nothing.
        /// </summary>
        void OnTracksCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (e.Action == NotifyCollectionChangedAction.Add || !_userSettings.HasAnyDownloadsCompleted)
            {
                _userSettings.HasAnyDownloadsCompleted = true;
                NotifyPropertyChanged("HasAnyDownloadsCompleted");
            }
        }

        /// <summary>
        /// Albums notifies on every add, remove or reset, so HasSearchResult follows the count
        /// live. The first album added turns it true, and a reset to an empty collection turns it
        /// false. Senders that are not ObservableCollection&lt;AlbumViewModel&gt; are ignored.
        /// </summary>
        void OnAlbumsCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            var observableCollection = sender as ObservableCollection<AlbumViewModel>;
            if (observableCollection != null)
            {
                HasSearchResult = observableCollection.Count != 0;
            }
        }

        /// <summary>
        /// Reacts to whichever search view model raised the event. A new SearchResultViewModel
        /// moves the Albums subscription to it and recomputes both flags from it. An IsSearching
        /// change recomputes only IsSearchRequestNotNull.
        /// </summary>
        void OnSearchViewModelPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "SearchResultViewModel")
            {
                var searchViewModel = sender as SearchViewModel;
                // Comparing references avoids detaching and re-attaching when the same result
                // object is reported again.
                if (_currentSearchResultViewModel != searchViewModel.SearchResultViewModel)
                {
                    _currentSearchResultViewModel.Albums.CollectionChanged -= OnAlbumsCollectionChanged;
                    _currentSearchResultViewModel = searchViewModel.SearchResultViewModel;
                    _currentSearchResultViewModel.Albums.CollectionChanged += OnAlbumsCollectionChanged;
                    HasSearchResult = _currentSearchResultViewModel.Albums.Count != 0;

                    // Worked case: with text rock, the flag stays false while IsSearching is true
                    // and turns true once the search finishes. Empty text keeps it false either
                    // way.
                    if (!searchViewModel.IsSearching && (!String.IsNullOrEmpty(searchViewModel.SearchText)))
                    {
                        IsSearchRequestNotNull = true;
                    }
                    else
                    {
                        IsSearchRequestNotNull = false;
                    }
                }
            }
            else
            {
                if (e.PropertyName == "IsSearching")
                {
                    var searchViewModel = sender as SearchViewModel;
                    if ((searchViewModel != null) && !searchViewModel.IsSearching && (!String.IsNullOrEmpty(searchViewModel.SearchText)))
                    {
                        IsSearchRequestNotNull = true;
                    }
                    else
                    {
                        IsSearchRequestNotNull = false;
                    }
                }
            }
        }

        /// <summary>
        /// Only HasUpdate is copied; the checker's other property names are ignored.
        /// </summary>
        void OnProgramUpdateCheckerPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            var programUpdateChecker = sender as ProgramUpdateChecker;
            if (programUpdateChecker != null)
            {
                if (e.PropertyName == "HasUpdate")
                {
                    HasNewVersion = programUpdateChecker.HasUpdate;
                }
            }
        }

        /// <summary>
        /// Completion and error each detach both one-shot handlers. The PropertyChanged handler
        /// stays attached, so a later HasUpdate change still reaches HasNewVersion.
        /// </summary>
        void OnProgramUpdateCheckerCompleted(object sender, EventArgs e)
        {
            _programUpdateChecker.Completed -= OnProgramUpdateCheckerCompleted;
            _programUpdateChecker.ErrorOccurred -= OnProgramUpdateCheckerErrorOccurred;
        }

        /// <summary>
        /// Detaches the same two handlers as on completion, so a failed check leaves only the
        /// PropertyChanged handler attached.
        /// </summary>
        void OnProgramUpdateCheckerErrorOccurred(object sender, EventArgs e)
        {
            _programUpdateChecker.Completed -= OnProgramUpdateCheckerCompleted;
            _programUpdateChecker.ErrorOccurred -= OnProgramUpdateCheckerErrorOccurred;
        }

        private void SwitchToSettingsCommandExecute()
        {
            // Opens a new non-modal settings window on every run, bound to the same
            // SettingsViewModel; like the one the settings button opens, it closes once it loses
            // focus.
            var settingsView = new SettingsView();
            settingsView.MinWidth = 700;
            settingsView.MinHeight = 350;
            settingsView.DataContext = _settingsViewModel;
            settingsView.ShowActivated = true;
            settingsView.Show();
        }

        /// <summary>
        /// Two separate checks run on a tab change. When tab 1 is selected and the history search
        /// has no result view model yet, the history search runs first. The switch below then moves
        /// the Albums subscription and recomputes the flags.
        /// </summary>
        private void OnMainViewModelPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "SelectedTabIndex" && (SelectedTabIndex == 1))
            {
                if (HistorySearchViewModel.SearchResultViewModel == null)
                {
                    HistorySearchViewModel.SearchCommand.Execute(null);
                }
            }

            if (e.PropertyName == "SelectedTabIndex")
            {
                // Only indexes 0 and 1 are handled; any other index changes nothing. Switching
                // tabs moves the Albums subscription to the newly shown search and recomputes the
                // flags from it.
                switch (SelectedTabIndex)
                {
                    case 0:
                        WebSearchViewModel.IsActive = true;
                        HistorySearchViewModel.IsActive = false;
                        // Detaching before reassigning stops the previous result's albums from
                        // driving HasSearchResult.
                        _currentSearchResultViewModel.Albums.CollectionChanged -= OnAlbumsCollectionChanged;
                        _currentSearchResultViewModel = WebSearchViewModel.SearchResultViewModel;
                        _currentSearchResultViewModel.Albums.CollectionChanged += OnAlbumsCollectionChanged;

                        HasSearchResult = WebSearchViewModel.SearchResultViewModel.Albums.Count > 0;
                        if (!WebSearchViewModel.IsSearching && (!String.IsNullOrEmpty(WebSearchViewModel.SearchText)))
                        {
                            IsSearchRequestNotNull = true;
                        }
                        else
                        {
                            IsSearchRequestNotNull = false;
                        }
                        break;

                    case 1:
                        WebSearchViewModel.IsActive = false;
                        HistorySearchViewModel.IsActive = true;
                        _currentSearchResultViewModel.Albums.CollectionChanged -= OnAlbumsCollectionChanged;
                        _currentSearchResultViewModel = HistorySearchViewModel.SearchResultViewModel;
                        _currentSearchResultViewModel.Albums.CollectionChanged += OnAlbumsCollectionChanged;

                        HasSearchResult = HistorySearchViewModel.SearchResultViewModel.Albums.Count > 0;
                        if (!HistorySearchViewModel.IsSearching && (!String.IsNullOrEmpty(HistorySearchViewModel.SearchText)))
                        {
                            IsSearchRequestNotNull = true;
                        }
                        else
                        {
                            IsSearchRequestNotNull = false;
                        }
                        break;
                }
            }
        }

        /// <summary>
        /// The handlers are attached before CheckForUpdates is called, so an event raised during
        /// the call is not missed.
        /// </summary>
        private void CheckForProgramUpdate()
        {
            _programUpdateChecker.Completed += OnProgramUpdateCheckerCompleted;
            _programUpdateChecker.ErrorOccurred += OnProgramUpdateCheckerErrorOccurred;
            _programUpdateChecker.PropertyChanged += OnProgramUpdateCheckerPropertyChanged;
            // The version sent is the version of the assembly this code runs from.
            var applicationVersion = Assembly.GetExecutingAssembly().GetName().Version;
            // The culture is built from the IETF language tag held in the user settings.
            var systemCulture = System.Globalization.CultureInfo.GetCultureInfoByIetfLanguageTag(_userSettings.Culture);
            _programUpdateChecker.CheckForUpdates(applicationVersion, systemCulture);
        }

        private void GetUpdateExecute()
        {
            // The address comes from the translation manager under a fixed key, so each language
            // can point to its own page. The result is cast to string and passed to Process.Start.
            var url = (string)_appicationContext.GlobalContext.TranslationManager.Translate("GetUpdateUrl");
            Process.Start(url);
        }

        private void BrowseWebsiteCommandExecute()
        {
            // Follows the same pattern as GetUpdateExecute, using the key btnJarTooltip.
            var url = (string)_appicationContext.GlobalContext.TranslationManager.Translate("btnJarTooltip");
            Process.Start(url);
        }

        private void FacebookCommandExecute()
        {
            // A fixed address passed to Process.Start. No translation is involved, so every
            // language opens the same page.
            var url = "http://www.facebook.com/ExampleMusicPage";
            Process.Start(url);
        }

        private void TwitterCommandExecute()
        {
            // Works like the handler above, with its own fixed address.
            var url = "https://twitter.com/ExampleMusicFeed";
            Process.Start(url);
        }

        /// <summary>
        /// Sends at most one SearchNothingFound event per stretch in which a finished, non-empty search
        /// shows no albums, and leaving that state re-arms it. For example, a search with no result
        /// sends one event. Starting the next search resets the flag, and a second empty result
        /// sends another.
        /// </summary>
        private void CollectNothingFoundEvent()
        {
            // Both conditions are needed. An empty album list while typing or while a search runs
            // does not count, since IsSearchRequestNotNull is false then.
            if (!HasSearchResult && IsSearchRequestNotNull)
            {
                if (!_isNothingFoundSent)
                {
                    _appicationContext.StatisticsContext.Collector.CollectEvent(EventType.SearchNothingFound);
                    _isNothingFoundSent = true;
                }
            }
            else
            {
                _isNothingFoundSent = false;
            }
        }

    }
}
