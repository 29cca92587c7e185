namespace taltarex.Downloader.UI.Search
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using taltarex.Downloader.PluginCommons;
    using taltarex.Tools;

    /// <summary>
    /// An implementation of <see cref="IContentLoadController"/> interface.
    /// </summary>
    public class ContentLoadController : IContentLoadController
    {
        #region Fields
        private bool _isEnabled;
        private readonly List<ITrack> _tracksQueue;

        // factory for content searchers
        private readonly IContentSearcherFactory _contentSearcherFactory;

        private readonly object _trackRemoveLock;
        private readonly object _highestPriorityItemLock;
        private readonly object _startNextTaskLock;

        /// <summary>
        /// If set, minimizes the amount of computations (fetches/methodcalls) performed, when high priority item is tried to be enqueued.
        /// </summary>
        private bool _hasHighestPriorityItem;

        // maximum number of simultaneously active searchers
        private int _maxActiveSearchersCount;

        // linked list of active searchers
        private readonly LinkedList<IContentSearcher> _activeContentSearchers;
        #endregion
        /// <summary>
        /// Initializes an instance of <see cref="ContentLoadController"/>.
        /// </summary>
        /// <param name="contentSearcherFactory">A factory class used for obtaining content searchers.</param>
        /// <param name="maxActiveSearchersCount">Maximum simultaneously active search tasks that can happen.</param>
        public ContentLoadController(IContentSearcherFactory contentSearcherFactory, int maxActiveSearchersCount)
        {
            if (contentSearcherFactory == null)
            {
                throw new ArgumentNullException("contentSearcherFactory");
            }

            _maxActiveSearchersCount = maxActiveSearchersCount;
            _trackRemoveLock = new object();
            _highestPriorityItemLock = new object();
            _startNextTaskLock = new object();
            _contentSearcherFactory = contentSearcherFactory;
            _tracksQueue = new List<ITrack>();
            _activeContentSearchers = new LinkedList<IContentSearcher>();
        }


        #region Properties

        /// <summary>
        /// Gets or sets an indication, whether this <see cref="IContentLoadController"/> is enabled (can start take tasks from queue).
        /// </summary>
        public bool IsEnabled
        {
            get
            {
                return _isEnabled;
            }
            set
            {
                if (value == _isEnabled)
                {
                    return;
                }

                // Enabling does not start queued tracks by itself. They start on the next Enqueue
                // or when an active searcher finishes.
                _isEnabled = value;
            }
        }

        /// <summary>
        /// If new tracks with <see cref="ContentLoadPriority.Highest"/> are tried to be enqueued, old ones are removed from the queue before adding new one.
        /// </summary>
        public bool KeepSingleHighestPriorityTrack { get; set; }

        /// <summary>
        /// Gets tracks that are currently in <see cref="IContentLoadController"/>'s queue.
        /// </summary>
        public IEnumerable<ITrack> TracksQueue
        {
            // This returns the live list, not a copy.
            get { return _tracksQueue; }
        }
        #endregion

        #region Methods

        /// <summary>
        /// Enqueues a track that should be processed by content searcher.
        /// </summary>
        /// <param name="track">A track that has to be processed by content searcher.</param>
        /// <param name="highestPriority">Indicates whether track should be put on the first place in the queue, 
        /// or just be added to the end.</param>
        public void Enqueue(ITrack track, bool highestPriority = false)
        {
            if (track == null)
            {
                throw new ArgumentNullException("track");
            }

            ITrack droppedTrack = null;
            // The removal lock is taken before the highest-priority one, in the order that
            // StartNextTasks takes them.
            lock (_trackRemoveLock)
            {
                if (highestPriority == false)
                {
                    _tracksQueue.Add(track);
                }
                else
                {
                    lock (_highestPriorityItemLock)
                    {
                        if (_hasHighestPriorityItem == true && KeepSingleHighestPriorityTrack == true)
                        {
                            // The flag means the front track was enqueued as highest priority and
                            // not yet taken, so removing the first item drops that earlier urgent
                            // track. TrackDequeued is raised for it once the locks are released.
                            droppedTrack = _tracksQueue.First();
                            _tracksQueue.RemoveAt(0);
                        }
                        _tracksQueue.Insert(0, track);
                        _hasHighestPriorityItem = true;
                    }
                }
            }
            if (droppedTrack != null)
            {
                EventsHelper.Raise(TrackDequeued, droppedTrack);
            }
          // This returns at once when the controller is disabled or no slot is free.
          StartNextTasks();
        }

        /// <summary>
        /// Removes track from the queue.
        /// </summary>
        /// <param name="track"></param>
        public void Remove(ITrack track)
        {
            if (track == null)
            {
                throw new ArgumentNullException("track");
            }

            lock (_trackRemoveLock)
            {
                // Removing the front track removes the waiting highest-priority track, if any.
                if (_tracksQueue.FirstOrDefault() == track)
                {
                    _hasHighestPriorityItem = false;
                }
                _tracksQueue.Remove(track);
            }

            // TrackDequeued is raised even if the track was not in the queue.
            EventsHelper.Raise(TrackDequeued, track);
        }

        /// <summary>
        /// Removes all tracks from the queue.
        /// </summary>
        public void Clear()
        {
            ITrack[] tracks;
            lock (_trackRemoveLock)
            {
                // The queue is copied and cleared under the lock, and the events are raised
                // afterwards. Listeners therefore run without this lock held.
                tracks = _tracksQueue.ToArray();
                _tracksQueue.Clear();
                // The highest-priority marker is reset with the queue, so the next urgent track
                // does not remove an unrelated first item.
                _hasHighestPriorityItem = false;
            }

            foreach (var track in tracks)
            {
                EventsHelper.Raise(TrackDequeued, track);
            }
        }

        /// <summary>
        /// Stops all active searches and clears the queue.
        /// </summary>
        public void CancellAll()
        {
            lock (_trackRemoveLock)
            {
                _tracksQueue.Clear();
                _hasHighestPriorityItem = false;
            }

            lock (_startNextTaskLock)
            {
                // Stop may raise Cancelled synchronously, which removes the searcher from the
                // active list. Iterating over a copy keeps the loop valid.
                var searchers = _activeContentSearchers.ToArray();
                foreach (var contentSearcher in searchers)
                {
                    contentSearcher.Stop();
                }

                _activeContentSearchers.Clear();
            }
        }

        /// <summary>
        /// Fills all possibly free places for new content searchers.
        /// </summary>
        private void StartNextTasks()
        {
            // While disabled, tracks stay queued and nothing starts.
            if (IsEnabled == false)
            {
                return;
            }

            lock (_startNextTaskLock)
            {
                // Counting starts at the active searchers, so only free slots are filled. For
                // example, with a maximum of 3 and 1 active, at most 2 new searchers start. A
                // maximum of zero or less starts none.
                for (var tasksCount = _activeContentSearchers.Count; tasksCount < _maxActiveSearchersCount; tasksCount++)
                {
                    // if no tracks in queue, exit
                    if (_tracksQueue.Count <= 0) { break; }

                    // get track and remove it from the queue
                    ITrack track;

                    lock (_trackRemoveLock)
                    {
                        // The queue can be emptied between the Count check and this lock, so a
                        // null here ends the loop.
                        track = _tracksQueue.FirstOrDefault();
                        if (track != null)
                        {
                            lock (_highestPriorityItemLock)
                            {
                                // Any taken track is the front one, so once it leaves the queue no
                                // highest-priority track is waiting.
                                _hasHighestPriorityItem = false;
                                _tracksQueue.Remove(track);
                            }
                            
                        }
                        else { break; }
                    }


                    // create new search command
                    var contentSearcher = _contentSearcherFactory.Create();

                    // add event handlers
                    contentSearcher.Completed += OnContentSearcherCompleted;
                    contentSearcher.ErrorOccured += OnContentSearcherErrorOccured;
                    contentSearcher.Cancelled += OnContentSearcherCancelled;

                    // The searcher joins the active list before Start, so a Completed,
                    // ErrorOccured or Cancelled raised synchronously inside Start still finds it
                    // in FinalizeContentSearcher. The lock is re-entrant on the same thread.
                    _activeContentSearchers.AddLast(contentSearcher);
                    contentSearcher.Start(track);
                }
            }
        }

        /// <summary>
        /// Removes all event handlers from <see cref="IContentSearcher"/> and removes the searcher from the active searchers collection.
        /// </summary>
        /// <param name="searcher">A content searcher to be processed.</param>
        private void FinalizeContentSearcher(IContentSearcher searcher)
        {
            lock (_startNextTaskLock)
            {
                // A searcher that is not in the list is left as is. This covers one already
                // finalized, one dropped by CancellAll, or a null sender.
                if (searcher != null && _activeContentSearchers.Contains(searcher))
                {
                    // remove event handlers
                    searcher.Completed -= OnContentSearcherCompleted;
                    searcher.ErrorOccured -= OnContentSearcherErrorOccured;
                    searcher.Cancelled -= OnContentSearcherCancelled;

                    _activeContentSearchers.Remove(searcher);
                }
            }
        }

        #region Event handlers

        /// <summary>
        /// Raises ContentInfoLoaded event and removes event handlers.
        /// </summary>
        /// <param name="sender">An instance of <see cref="IContentSearcher"/>.</param>
        /// <param name="track">A track that was searched.</param>
        /// <param name="contentCollection">A result of content search.</param>
        private void OnContentSearcherCompleted(IContentSearcher sender, ITrack track, IEnumerable<taltarex.Downloader.PluginCommons.IContentInfo> contentCollection)
        {
            // The slot is freed before the event is raised and before StartNextTasks runs, so the
            // next track can take it.
            FinalizeContentSearcher(sender);

            if (contentCollection != null)
            {
               var s = contentCollection.Count();
            }
            
            // raise event
            EventsHelper.Raise(ContentInfoLoaded, track, contentCollection);

            StartNextTasks();
        }

        private void OnContentSearcherErrorOccured(IContentSearcher sender, Exception exception, ITrack track)
        {
            FinalizeContentSearcher(sender);

            // raise event
            EventsHelper.Raise(TrackLoadingErrorOccurred, track, exception);

            StartNextTasks();
        }

        private void OnContentSearcherCancelled(object sender, EventArgs eventArgs)
        {
            // A sender that is not an IContentSearcher becomes null and is ignored by
            // FinalizeContentSearcher.
            FinalizeContentSearcher(sender as IContentSearcher);

            StartNextTasks();
        }
        #endregion

        #endregion

        #region Events

        /// <summary>
        /// Occurs when track is loaded.
        /// </summary>
        public event GenericEventHandler<ITrack, IEnumerable<IContentInfo>> ContentInfoLoaded;

        /// <summary>
        /// Occurs when track is dequeued manually.
        /// </summary>
        public event GenericEventHandler<ITrack> TrackDequeued;

        /// <summary>
        /// Occurs when loading error occurres.
        /// </summary>
        public event GenericEventHandler<ITrack, Exception> TrackLoadingErrorOccurred;

        #endregion
    }
}
