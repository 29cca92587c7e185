/*
 * Looks up a single track in the history storage synchronously, on the calling thread, and reports
 * the outcome through events. Start holds the lock for the whole lookup and raises Completed while
 * still holding it, passing a list of zero or one item. If the storage call throws, Start raises
 * Cancelled through Stop and then raises ErrorOccured. Stop also raises Cancelled by itself
 * whenever it is called.
 */
using System;
using System.Collections.Generic;
using System.Windows.Controls;
using taltarex.Tools;
using taltarex.Downloader.PluginCommons;
using System.Diagnostics;

namespace taltarex.Downloader.UI.History
{
    class HistoryContentSearcher : IContentSearcher
    {
        private IHistoryStorage _storage;
        private readonly object _lock = new object();
        private bool _isSearching;

        public HistoryContentSearcher(IHistoryStorage storage)
        {
            if (storage == null)
            {
                throw new ArgumentNullException("storage");
            }

            _storage = storage;
        }

        #region IContentSearcher implementation

        public event GenericEventHandler<IContentSearcher, ITrack, IEnumerable<IContentInfo>> Completed;
        public event EventHandler Cancelled;
        public event GenericEventHandler<IContentSearcher, Exception, ITrack> ErrorOccured;

        public bool IsSearching
        {
            get { return _isSearching; }
            private set
            {
                if (_isSearching == value)
                {
                    return;
                }

                _isSearching = value;
            }
        }

        public void Start(ITrack track)
        {
            // Only one Start or Stop body runs at a time. Event handlers raised from inside this
            // block run on this thread while the lock is held.
            lock (_lock)
            {
                if (IsSearching)
                {
                    throw new System.InvalidOperationException("HistoryContentSearcher IsSearching");
                }

                IsSearching = true;

                try
                {   
                    // A null from Find means no stored entry, which yields an empty list rather
                    // than a null one.
                    LocalContentInfo items = _storage.Find(track);
                    List<IContentInfo> results = new List<IContentInfo>();
                    if (items != null)
                        results.Add(items);
                    // The flag is cleared before Completed is raised, so a handler may call Start
                    // again. The lock is a Monitor, which is reentrant on the same thread, so that
                    // call does not wait on itself.
                    IsSearching = false;
                    NotifyCompleted(results, track);
                }
                catch (Exception ex)
                {
                    // Stop clears the flag and raises Cancelled, so a failure reaches listeners as
                    // Cancelled followed by ErrorOccured.
                    Stop();
                    NotifyErrorOccured(ex, track);
                }
            }
        }

        public void Stop()
        {
            lock (_lock)
            {
                IsSearching = false;

                NotifyCancelled();
            }
        }

        #endregion

        #region Methods

        private void NotifyCompleted(IEnumerable<IContentInfo> result, ITrack track)
        {
            if (Completed != null)
            {
                // Writes one trace line per result, which here means at most one line.
                foreach (IContentInfo search in result)
                {
                    Trace.WriteLine("HistoryContentSearcher found");
                }
                Completed(this, track, result);
            }
        }

        private void NotifyCancelled()
        {
            if (Cancelled != null)
            {
                Cancelled(this, null);
            }
        }

        private void NotifyErrorOccured(Exception exception,ITrack track)
        {
            if (ErrorOccured != null)
            {
                ErrorOccured(this, exception, track);
            }
        }

        #endregion

    }
}
