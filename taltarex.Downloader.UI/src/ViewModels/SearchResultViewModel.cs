/*
 * Presents one search result as a list of AlbumViewModels kept in step with the model's album
 * collection. Albums already present are wrapped in the constructor, and later adds and removes
 * arrive through CollectionChanged and are applied using the main dispatcher. All album view
 * models share one highlight-word list and report their selected track here, where only one
 * selection is kept across albums. The history flag picks the cover validator, which is pointed at
 * this result, and decides whether added albums enable continued searching. The ApplicationClosing
 * message stops that validator.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Windows.Threading;
using Common.Mediator;
using taltarex.Downloader.UI.Contexts;
using taltarex.Downloader.UI.Enums;
using taltarex.Downloader.UI.Models;
using taltarex.Downloader.UI.Tools;
using System.Linq;

namespace taltarex.Downloader.UI.ViewModels
{
    public class SearchResultViewModel : UiSyncedViewModel
    {
        private ObservableCollection<AlbumViewModel> _albumViewModels;
        private ObservableCollection<string> _wordsToHighlight;
        private IApplicationContext _applicationContext;
        private Dispatcher _globalDispatcher;
        private SearchResult _searchResult;
        private TrackViewModel _selectedTrack;
        private bool _isHistorySearch;
        private ICoverValidator _coverValidator;
        private bool _canContinueSearch;
        private bool _isNeedContinueSearching;

        public SearchResultViewModel(IApplicationContext applicationContext, SearchResult searchResult, ObservableCollection<string> wordsToHighlight, bool isHistorySearch = false)
            : base(applicationContext.GlobalContext.MainDispatcher)
        {
            #region Validation

            if (applicationContext == null)
            {
                throw new ArgumentNullException("applicationContext");
            }
            _applicationContext = applicationContext;

            if (_applicationContext.GlobalContext.MainDispatcher == null)
            {
                throw new NullReferenceException("GlobalContext.MainDispatcher");
            }
            _globalDispatcher = _applicationContext.GlobalContext.MainDispatcher;

            if (searchResult == null)
            {
                throw new ArgumentNullException("searchResult");
            }
            _searchResult = searchResult;

            if (_searchResult.Albums == null)
            {
                throw new NullReferenceException("searchResult.Albums is null");
            }

            #endregion

            // A null list is replaced by an empty one, so album view models always get a list; the
            // same instance is shared by all of them.
            _wordsToHighlight = wordsToHighlight ?? new ObservableCollection<string>();
            _isHistorySearch = isHistorySearch;

            // Existing albums are wrapped before the CollectionChanged subscription below, so the
            // handler never inserts them a second time; they are set up as added albums are.
            _albumViewModels = new ObservableCollection<AlbumViewModel>();

            foreach (var album in _searchResult.Albums)
            {
                var albumViewModel = new AlbumViewModel(applicationContext, album, _isHistorySearch);
                albumViewModel.WordsToHighlight = _wordsToHighlight;
                albumViewModel.PropertyChanged += OnAlbumViewModelPropertyChanged;
                Albums.Add(albumViewModel);
            }

            // Subscribing only after the loop keeps the albums wrapped above from being inserted
            // twice.
            _searchResult.Albums.CollectionChanged +=OnAlbumsCollectionChanged;

            _coverValidator = _isHistorySearch ? _applicationContext.HistoryContext.CoverValidator : _applicationContext.SearchContext.CoverValidator;
            // The validator comes from the shared history or web search context and is pointed at
            // this result. A later SearchResultViewModel of the same tab repoints it.
            _coverValidator.SearchResult = _searchResult;

            // When ApplicationClosing is sent, StopCoverValidation stops the validator chosen
            // above.
            Mediator<ApplicationGlobalMessage>.Instance.Register(StopCoverValidation, ApplicationGlobalMessage.ApplicationClosing);

            // Starts false; only an album added later to a non-history result sets it.
            CanContinueSearch = false;
        }

        #region Properties

        public ObservableCollection<AlbumViewModel> Albums
        {
            get
            {
                return _albumViewModels;
            }
            set
            {
                if (_albumViewModels != value)
                {
                    _albumViewModels = value;
                    NotifyPropertyChanged("Albums");
                }
            }
        }

        public bool CanContinueSearch
        {
            get { return _canContinueSearch; }
            set
            {
                if (_canContinueSearch != value)
                {
                    _canContinueSearch = value;
                    NotifyPropertyChanged("CanContinueSearch");
                }
            }
        }

        public bool IsNeedContinueSearching
        {
            get { return _isNeedContinueSearching; }
            set
            {
                if (_isNeedContinueSearching != value)
                {
                    _isNeedContinueSearching = value;
                    NotifyPropertyChanged("IsNeedContinueSearching");
                }
            }
        }

        public TrackViewModel SelectedTrack
        {
            get { return _selectedTrack; }
            set
            {
                if (_selectedTrack != value)
                {
                    _selectedTrack = value;
                    NotifyPropertyChanged("SelectedTrack");
                }
            }
        }

        #endregion

        #region Private methods

        private void OnAlbumsCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (sender != null)
            {
                // Only Add and Remove are handled; Replace, Move and Reset leave Albums as they
                // are.
                switch (e.Action)
                {
                    case NotifyCollectionChangedAction.Add:
                        // Insert positions follow the model: for example, two albums added at
                        // index 3 go to 3 and 4, because the index grows by one for each item.
                        int newItemIndex = e.NewStartingIndex;
                        foreach (Album item in e.NewItems)
                        {
                            var albumViewModel = new AlbumViewModel(_applicationContext, item, _isHistorySearch);
                            albumViewModel.WordsToHighlight = _wordsToHighlight;
                            albumViewModel.PropertyChanged += OnAlbumViewModelPropertyChanged;
                            Albums.SyncInsert(_globalDispatcher, newItemIndex++, albumViewModel);
                            // Each album added to a non-history result sets CanContinueSearch to
                            // true.
                            if (Albums.Count >= 0 && !_isHistorySearch)
                            {
                                CanContinueSearch = true;
                            }
                        }
                        break;
                    case NotifyCollectionChangedAction.Remove:
                        foreach (Album oldItem in e.OldItems)
                        {
                            // The view model is found by its model reference; an album with no
                            // match is skipped, and unsubscribing before removal stops it from
                            // affecting the selection.
                            var albumViewModel = Albums.FirstOrDefault(a => a.AlbumModel == oldItem);
                            if (albumViewModel != null)
                            {
                                albumViewModel.PropertyChanged -= OnAlbumViewModelPropertyChanged;
                                Albums.SyncRemove(_globalDispatcher, albumViewModel);
                            }
                        }
                        break;
                }
            }
        }

        private void OnAlbumViewModelPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Only SelectedTrack changes matter here.
            if (e.PropertyName == "SelectedTrack")
            {
                var albumView = sender as AlbumViewModel;
                // A cleared selection is ignored, so SelectedTrack keeps the last track picked;
                // clearing the other albums below re-enters this handler, but the null check ends
                // that call.
                if (albumView != null && albumView.SelectedTrack != null)
                {
                    SelectedTrack = albumView.SelectedTrack;
                    // reset selection of other albums
                    foreach (AlbumViewModel album in Albums)
                    {
                        // The album that owns the new selection keeps its track, and every other
                        // album is cleared.
                        if (album.SelectedTrack != SelectedTrack)
                        {
                            album.SelectedTrack = null;
                        }
                    }
                }
            }
        }
        #endregion

        private void StopCoverValidation(object obj)
        {
            // Stops the history or search validator picked in the constructor.
            _coverValidator.StopValidation();
        }
    }
}
