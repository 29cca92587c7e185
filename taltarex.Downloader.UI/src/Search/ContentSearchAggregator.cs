/*
 * Runs several content searchers in parallel on one target track and presents them to callers as a
 * single IContentSearcher. Start resets the per-search state and starts every searcher. Each
 * searcher's Completed, ErrorOccured or Cancelled event then decrements a shared active count, and
 * the event that brings it to zero merges the collected results, sorts them by descending Rank and
 * raises one outward event. All per-search state (counts, flags, result buffer, target) is guarded
 * by _thisLock, while outward events are raised after the lock is released. Only one search can
 * run at a time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using taltarex.Downloader.PluginCommons;
using taltarex.Tools;

namespace taltarex.Downloader.UI.Search
{
    public class ContentSearchAggregator : IContentSearcher
    {
        #region Constructor

        /// <summary>
        /// At least one searcher is required: with none, Start would leave the active count at
        /// zero, no searcher event would ever arrive, and IsSearching would stay true. The sequence
        /// is copied to an array so later enumeration is stable, and the handlers are attached once
        /// for the aggregator's lifetime.
        /// </summary>
        public ContentSearchAggregator(IEnumerable<IContentSearcher> searchers)
        {
            if (searchers == null)
            {
                throw new System.ArgumentNullException("searchers");
            }
            // Checks for a first element without enumerating the whole sequence.
            if (!searchers.GetEnumerator().MoveNext())
            {
                throw new System.ArgumentException("Collection 'searchers' must contain at least one searcher");
            }

            _searchers = searchers.ToArray();
            _totalSearcherCount = _searchers.Count();

            _thisLock = new object();

            foreach (var searcher in _searchers)
            {
                searcher.Completed += OnSearcherCompleted;
                searcher.ErrorOccured += OnSearcherErrorOccured;
                searcher.Cancelled += OnSearcherCancelled;
            }
        }

        #endregion

        #region Public methods

        /// <summary>
        /// Staring new asynchronous search
        /// </summary>
        /// <exception cref="InvalidOperationException">
        /// Searching is in process right now, or waiting for cancellation
        /// </exception>
        public void Start(ITrack target)
        {
            // The lock is held through StartParallelSearch, so a searcher reporting from another
            // thread waits until every searcher has started and all state is reset. A searcher
            // that raises its event synchronously inside Start re-enters the lock on the same
            // thread.
            lock(_thisLock)
            {
                if (_cancellationPending)
                {
                    throw new InvalidOperationException("Can't start new search because of previous search is waiting for cancellation");
                }

                if (_isSearching)
                {
                    throw new InvalidOperationException("Can't start new search because of previous search is in process");
                }
                _lastSearchResult = new List<IContentInfo>();
                _errorOccuredCount = 0;
                _activeSearcherCount = 0;
                _isSearching = true;
                // Kept for the cancellation path, whose event carries no track.
                _target = target;

                StartParallelSearch(target);
            }        
        }

        /// <summary>
        /// Stop search
        /// </summary>
        public void Stop()
        {
            // Only sets the pending flag and asks running searchers to stop. The aggregator's
            // state is cleared later, when the last searcher reports through one of the three
            // handlers, and that last report may be a completion rather than a cancellation. Calls
            // while idle or already stopping return without effect.
            lock(_thisLock)
            {
                if (_cancellationPending || !_isSearching)
                {
                    return;
                }

                _cancellationPending = true;
                foreach (var searcher in _searchers)
                {
                    if (searcher.IsSearching)
                    {
                        searcher.Stop();
                    }
                }
            }           
        }

        #endregion

        #region Public properties

        public bool IsSearching
        {
            get
            {
                return _isSearching;
            }
        }

        #endregion

        #region Events

        public event GenericEventHandler<IContentSearcher, ITrack, IEnumerable<IContentInfo>> Completed;
        public event GenericEventHandler<IContentSearcher, Exception, ITrack> ErrorOccured;
        public event EventHandler Cancelled;

        #endregion

        #region Private methods

        private void StartParallelSearch(ITrack target)
        {
            // Set to the full count before any searcher starts, so an early completion cannot
            // bring it to zero while other searchers have not started yet.
            _activeSearcherCount = _searchers.Count();

            foreach (var searcher in _searchers)
            {
                searcher.Start(target);
            }
        }

        /// <summary>
        /// Builds a sorted array snapshot, so clearing _lastSearchResult afterwards does not change
        /// what listeners receive.
        /// </summary>
        private IEnumerable<IContentInfo> PrepareResult()
        {
            return _lastSearchResult.OrderByDescending(item => item.Rank).ToArray();
        }

        private void OnSearcherCompleted(IContentSearcher sender, ITrack track, IEnumerable<IContentInfo> result)
        {
            bool notifyCompleted = false;
            IEnumerable<IContentInfo> preparedResult = null;

            lock (_thisLock)
            {
                // A count of zero means no search is active, for example a late event after the
                // search ended. Such events are ignored, so the count never goes negative.
                if (_activeSearcherCount == 0)
                {
                    return;
                }
                --_activeSearcherCount;

                // A null result counts as a finished searcher that found nothing.
                if (result != null)
                {
                    _lastSearchResult.AddRange(result);
                }

                // The last searcher to report finishes the whole search. State is reset inside the
                // lock, so a Completed handler may call Start again.
                if (_activeSearcherCount == 0)
                {
                    notifyCompleted = true;
                    preparedResult = PrepareResult();
                    _lastSearchResult = null;
                    _isSearching = false;
                    _cancellationPending = false;
                }
            }

            if (notifyCompleted)
            {
                // Passes the track reported by this last searcher rather than _target.
                NotifyOnCompleted(preparedResult, track);
            }
        }

        /// <summary>
        /// An error counts as a finished searcher. If every searcher failed, the outward event is
        /// ErrorOccured with the last exception. Otherwise the collected results are reported as
        /// Completed, even when they are empty. For example, three searchers with two errors and
        /// one completion yield Completed carrying that one searcher's results.
        /// </summary>
        private void OnSearcherErrorOccured(IContentSearcher sender, Exception exception, ITrack track)
        {
            bool notifyOnError = false;
            bool notifyOnCompleted = false;
            IEnumerable<IContentInfo> result = null;

            lock (_thisLock)
            {
                if (_activeSearcherCount == 0)
                {
                    return;
                }
                --_activeSearcherCount;
                ++_errorOccuredCount;

                if (_activeSearcherCount == 0)
                {
                    if (_errorOccuredCount == _totalSearcherCount)
                    {
                        _isSearching = false;
                        _cancellationPending = false;
                        _lastSearchResult = null;
                        notifyOnError = true;
                    }
                    else
                    {
                        result = PrepareResult();
                        _lastSearchResult = null;
                        _isSearching = false;
                        _cancellationPending = false;
                        if (result != null)
                        {
                            notifyOnCompleted = true;
                        }
                    }
                }
            }

            if (notifyOnError)
            {
                NotifyOnError(exception, track);
            }
            if (notifyOnCompleted)
            {
                NotifyOnCompleted(result, track);
            }
        }

        /// <summary>
        /// A cancelled searcher lowers the active count but adds no results. The outward event uses
        /// the stored _target because this event carries no track.
        /// </summary>
        private void OnSearcherCancelled(object searcher, EventArgs args)
        {
            bool notifyCancelled = false;
            bool notifyCompleted = false;
            IEnumerable<IContentInfo> result = null;
            
            lock (_thisLock)
            {
                if (_activeSearcherCount == 0)
                {
                    return;
                }
                --_activeSearcherCount;

                if (_activeSearcherCount == 0)
                {
                    // Results that searchers found before the stop are still reported; with none,
                    // the search counts as cancelled.
                    result = PrepareResult();
                    _lastSearchResult = null;
                    _isSearching = false;
                    _cancellationPending = false;
                    if (result.Any())
                    {
                        notifyCompleted = true;
                    }
                    else
                    {
                        notifyCancelled = true;
                    }
                }
            }

            if (notifyCancelled)
            {
                NotifyOnCancelled();
            }
            if (notifyCompleted)
            {
                NotifyOnCompleted(result, _target);
            }
        }

        #region NotifyEvents

        /// <summary>
        /// The delegate is copied to a local, so an unsubscribe on another thread between the null
        /// check and the call cannot cause a NullReferenceException.
        /// </summary>
        private void NotifyOnCompleted(IEnumerable<IContentInfo> result, ITrack track)
        {
            var handler = Completed;
            if (handler != null)
            {
                handler(this, track, result);
            }
        }

        private void NotifyOnError(Exception exception, ITrack track)
        {
            var handler = ErrorOccured;
            if (handler != null)
            {
                handler(this, exception, track);
            }
        }

        private void NotifyOnCancelled()
        {
            var handler = Cancelled;
            if (handler != null)
            {
                handler(this, new EventArgs());
            }
        }

        #endregion

        #endregion

        #region Private fields

        /// <summary>
        /// Holds the array made in the constructor. _totalSearcherCount is its length and is
        /// compared with _errorOccuredCount to detect that every searcher failed.
        /// </summary>
        IEnumerable<IContentSearcher> _searchers;
        bool _cancellationPending;
        bool _isSearching;
        int _totalSearcherCount;
        int _activeSearcherCount;
        int _errorOccuredCount;
        ITrack _target;
        List<IContentInfo> _lastSearchResult;

        object _thisLock;

        #endregion
    }
}
