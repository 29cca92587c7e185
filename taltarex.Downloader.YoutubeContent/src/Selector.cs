/*
 * Chooses among YouTube candidates by audio fingerprint. Select computes a fingerprint for the
 * reference entry when one is given. It then walks the candidates in order, fingerprints each one
 * and passes it to a FingerprintsAccumulator built around the injected comparer; the first
 * candidate the accumulator returns wins. If none is returned, the first candidate is marked as a
 * failed match and returned anyway. EntriesAnalyzed counts the candidates that reached the
 * accumulator and raises change notification.
 */
using System;
using System.ComponentModel;
using taltarex.Downloader.Infrastructure;
using taltarex.Downloader.YoutubeContentSearcher.Entries;
using taltarex.Downloader.YoutubeContentSearcher.Fingerprints;

namespace taltarex.Downloader.YoutubeContentSearcher
{
    public class Selector : ISelector, INotifyPropertyChanged
    {
        private readonly IFingerprintsProvider _fingerprintsProvider;
        private readonly IFingerprintsComparer _fingerprintsComparer;
        private int _entriesAnalyzed;
        private readonly IProcessingContext _processingContext;

        /// <summary>
        /// All three dependencies are required, so a null one fails at construction rather than on
        /// the first Select.
        /// </summary>
        public Selector(IFingerprintsProvider fingerprintsProvider, IFingerprintsComparer fingerprintsComparer, IProcessingContext processingContext)
        {
            if (fingerprintsProvider == null)
            {
                throw new ArgumentNullException("fingerprintsProvider");
            }
            if (fingerprintsComparer == null)
            {
                throw new ArgumentNullException("fingerprintsComparer");
            }
            if (processingContext == null)
            {
                throw new ArgumentNullException("processingContext");
            }

            _fingerprintsProvider = fingerprintsProvider;
            _fingerprintsComparer = fingerprintsComparer;
            _processingContext = processingContext;
        }

        public virtual YoutubeVideoEntry Select(IStandardEntry standardEntry, YoutubeVideoEntry[] youtubeVideoEntries)
        {

            if (youtubeVideoEntries == null || youtubeVideoEntries.Length == 0)
            {
                throw new ArgumentNullException("youtubeVideoEntries");
            }
            var fingerprintsAccumulator = new FingerprintsAccumulator(_fingerprintsComparer, 1f);

            // With no reference entry, the accumulator is left without a standard fingerprint, and
            // what it selects then depends on its own logic.
            if (standardEntry != null)
            {
                var standardFingerprint = _fingerprintsProvider.ComputeFingerprint(standardEntry);
                fingerprintsAccumulator.StandardFingerprint = standardFingerprint;
            }

            foreach (var youtubeEntry in youtubeVideoEntries)
            {
                // Consulted once per candidate, before any fingerprint work on it.
                _processingContext.CheckProcessState();

                object youtubeFingerprint = null;
                // A candidate whose fingerprint throws any exception is skipped and isn't counted
                // in EntriesAnalyzed.
                try
                {
                    youtubeFingerprint = _fingerprintsProvider.ComputeFingerprint(youtubeEntry);

                }
                catch
                {
                    continue;
                }
                

                var selected = fingerprintsAccumulator.CheckAndAccumulate(youtubeEntry, youtubeFingerprint);
                // Counted after the accumulator has seen the entry, so a UI bound to this property
                // shows progress even when no match is returned.
                EntriesAnalyzed++;
                if (selected != null)
                {
                    return selected as YoutubeVideoEntry;
                }
            }

            // This fallback means Select never returns null once it passes the input check: e.g.
            // with three candidates and none selected, element 0 comes back tagged
            // Youtube3x3Failed.
            youtubeVideoEntries[0].ContentSelectorInfo = ContentSelectorInfo.Youtube3x3Failed;
            return youtubeVideoEntries[0];
        }


        public int EntriesAnalyzed
        {
            get
            {
                return _entriesAnalyzed;
            }
            // The setter is private, and in this class the count changes only through the
            // increments in Select; setting an equal value raises no event.
            private set
            {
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
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(fieldName));
            }
        }
    }
}
