/*
 * Runs one track search at a time on a background task and reports it through events. Start checks
 * the track, rejects a second search while one runs, stores the track and queues
 * ObtainContentInfo. That method may look up a standard entry, picks entry counts by provider
 * type, fetches video entries and wraps them in one content info raised through Completed. Any
 * exception there is raised through ErrorOccured instead. IsSearching is cleared before each event
 * is raised, so a handler that calls Start again does not hit the in-progress check.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using taltarex.Downloader.PluginCommons;
using taltarex.Downloader.YoutubeContentSearcher.Entries;
using taltarex.Tools;

namespace taltarex.Downloader.YoutubeContentSearcher
{
    /// <summary>
    /// Searches the video site for one track at a time and reports the outcome through Completed or
    /// ErrorOccured, or through Cancelled when Stop comes before the search has begun.
    /// </summary>
    public class YoutubeContentSearcher : IContentSearcher
    {
        /// <summary>
        /// The default provider processes and returns up to 5 results; a sorted provider processes
        /// up to 10 results and returns the best 3.
        /// </summary>
        private const int YoutubeEntriesCount = 5;
        private const int YoutubeSortedVideoEntriesForReturn = 3;
        private const int YoutubeSortedVideoEntriesForProcessing = 10;

        /// <summary>
        /// Supplies both the standard-entry provider and the video-entries provider used on every
        /// search.
        /// </summary>
        private YoutubeContentSearchContext _searchContext;
        private ITrack _track;

        /// <summary>
        /// Replaced on each Start, so Stop only ever affects the most recent search.
        /// </summary>
        private CancellationTokenSource _cancellationTokenSource;
        public event GenericEventHandler<IContentSearcher, ITrack, IEnumerable<IContentInfo>> Completed;
        public event EventHandler Cancelled;
        public event GenericEventHandler<IContentSearcher, Exception, ITrack> ErrorOccured;

        public bool IsStandardEntrySearchingEnabled { get; set; }
        public bool IsSearching { get; private set; }

        public YoutubeContentSearcher(YoutubeContentSearchContext searchContext)
        {
            _searchContext = searchContext;
            // Standard-entry lookup is on by default; turning it off leaves the result duration at
            // TimeSpan.Zero.
            IsStandardEntrySearchingEnabled = true;
        }

        public void Start(ITrack track)
        {
            if (track == null)
            {
                throw new ArgumentNullException("track");
            }

            if (IsSearching)
            {
                throw new InvalidOperationException("Search is already in progress");
            }

            // The track and token are set before the task is queued, because ObtainContentInfo
            // reads _track from the field.
            _cancellationTokenSource = new CancellationTokenSource();
            IsSearching = true;
            _track = track;

            // The token only keeps a task that has not started yet from running, which then ends the
            // search as cancelled; once ObtainContentInfo runs, cancelling does not stop it.
            Task.Factory.StartNew(ObtainContentInfo, _cancellationTokenSource.Token)
                .ContinueWith(task => { IsSearching = false; NotifyCancelled(this); }, TaskContinuationOptions.OnlyOnCanceled);
        }

        private void ObtainContentInfo()
        {
            try
            {
                IStandardEntry standardEntry = null;
                // ObtainStandardEntry swallows its own failures, so a failed lookup gives a null
                // entry rather than ending the search.
                if (IsStandardEntrySearchingEnabled)
                {
                    standardEntry = ObtainStandardEntry();
                }
                int resultEntriesCount = YoutubeEntriesCount;
                int processingEntriesCount = YoutubeEntriesCount;
                // The as-cast matches the sorted provider and any subclass of it; every other
                // provider keeps the default counts of 5.
                var youtubeSortedVideoEntriesProvider = _searchContext.YoutubeVideoEntriesProvider as YoutubeSorted.YoutubeSortedVideoEntriesProvider;
                if (youtubeSortedVideoEntriesProvider != null)
                {
                    resultEntriesCount = YoutubeSortedVideoEntriesForReturn;
                    processingEntriesCount = YoutubeSortedVideoEntriesForProcessing;
                }

                YoutubeVideoEntry[] youtubeVideoEntries = _searchContext.YoutubeVideoEntriesProvider.GetEntries(_track, resultEntriesCount, processingEntriesCount);
                // The base provider returns null when the page has no search-results element; an
                // empty array is not null and produces a result with no entries.
                if (youtubeVideoEntries == null)
                {
                    throw new YoutubeContentSearcherException("Youtube content not found");
                }

                // The duration comes from the standard entry when one was found and is
                // TimeSpan.Zero otherwise.
                var result = new YoutubeContentInfo("youtube.com", 0.4, 0, standardEntry != null ? standardEntry.Duration : TimeSpan.Zero, standardEntry, youtubeVideoEntries);
                IsSearching = false;
                NotifySearchCompleted(_track, result);
            }
            catch (Exception e)
            {
                IsSearching = false;
                NotifyErrorOccured(this, e, _track);
            }
        }

        public void Stop()
        {
            // Stop does nothing when no search is running or cancellation was already requested.
            if (IsSearching && !_cancellationTokenSource.IsCancellationRequested)
            {
                _cancellationTokenSource.Cancel();
            }
        }
        
        private void NotifySearchCompleted(ITrack track, IContentInfo result)
        {
            // Completed always receives a one-element list holding the single combined result.
            EventsHelper.Raise(Completed, this, track, new List<IContentInfo> { result });
        }

        private void NotifyErrorOccured(YoutubeContentSearcher youtubeContentSearcher, Exception exception, ITrack track)
        {
            EventsHelper.Raise(ErrorOccured, youtubeContentSearcher, exception, track);
        }

        private void NotifyCancelled(YoutubeContentSearcher youtubeContentSearcher)
        {
            // Cancelled is raised with null event arguments.
            EventsHelper.Raise(Cancelled, youtubeContentSearcher, null);
        }

        /// <summary>
        /// Returns null on any exception from the standard-entry provider, so that lookup can never
        /// fail the search.
        /// </summary>
        private IStandardEntry ObtainStandardEntry()
        {
            try
            {
                return _searchContext.StandardEntryProvider.GetEntry(_track);
            }
            catch
            {
                return null;
            }
        }
    }
}
