/*
 * Picks a YouTube result without comparing any content: the first candidate is tagged as the
 * first-record choice, its audio is fetched through the injected track provider, and that same
 * entry is returned with the local track attached. An EntriesAnalyzed counter is exposed with
 * change notification.
 */
using System;
using System.ComponentModel;
using taltarex.Downloader.YoutubeContentSearcher.Entries;
using taltarex.Downloader.YoutubeContentSearcher.Fingerprints;

namespace taltarex.Downloader.YoutubeContentSearcher
{
    public class FirstTrackSelector : ISelector, INotifyPropertyChanged
    {
        private int _entriesAnalyzed;
        private readonly ITrackProvider _trackProvider;
        private readonly IProcessingContext _processingContext;

        public FirstTrackSelector(ITrackProvider trackProvider, IProcessingContext processingContext)
        {
            _trackProvider = trackProvider;
            _processingContext = processingContext;
        }

        /// <summary>
        /// A null array and an empty array both raise ArgumentNullException. Otherwise element 0 is
        /// changed in place, so the caller's array also sees the new selector info and LocalEntry.
        /// </summary>
        public YoutubeVideoEntry Select(IStandardEntry standardEntry, YoutubeVideoEntry[] youtubeVideoEntries)
        {

            if (youtubeVideoEntries == null || youtubeVideoEntries.Length == 0)
            {
                throw new ArgumentNullException("youtubeVideoEntries");
            }
            youtubeVideoEntries[0].ContentSelectorInfo = ContentSelectorInfo.YoutubeFirstRecord;

            var localEntry = _trackProvider.ObtainTrack(youtubeVideoEntries[0]);
            youtubeVideoEntries[0].LocalEntry = localEntry;
            return youtubeVideoEntries[0];
        }

        public int EntriesAnalyzed
        {
            get
            {
                return _entriesAnalyzed;
            }
            private set
            {
                // Equal values return early, so listeners hear only about real changes.
                if (_entriesAnalyzed == value)
                {
                    return;
                }
                _entriesAnalyzed = value;
                OnPropertyChanged("EntriesAnalyzed");
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        private void OnPropertyChanged(string fieldName)
        {
            // Copying the delegate to a local means an unsubscribe on another thread can't null it
            // between the check and the call.
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(fieldName));
            }
        }
    }
}
