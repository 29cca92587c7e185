/*
 * Picks which YouTube result to use for a standard entry. When the first result can be bought, its
 * track is fetched through the track provider, attached to that entry and returned, skipping the
 * base logic. Otherwise the base Selector decides using its fingerprint provider, comparer and
 * processing context.
 */
using System;
using taltarex.Downloader.YoutubeContentSearcher.Entries;
using taltarex.Downloader.YoutubeContentSearcher.Fingerprints;

namespace taltarex.Downloader.YoutubeContentSearcher
{
    public class SortTrackSelector : Selector
    {
        private ITrackProvider _trackProvider;


        public SortTrackSelector(ITrackProvider trackProvider, IFingerprintsProvider fingerprintsProvider, IFingerprintsComparer fingerprintsComparer, IProcessingContext processingContext)
            : base(fingerprintsProvider, fingerprintsComparer, processingContext)
        {
            if (trackProvider == null)
            {
                throw new System.ArgumentNullException("trackProvider");
            }

            this._trackProvider = trackProvider;
        }

        public override YoutubeVideoEntry Select(IStandardEntry standardEntry, YoutubeVideoEntry[] youtubeVideoEntries)
        {
            // An empty array raises ArgumentNullException just as a null one does.
            if (youtubeVideoEntries == null || youtubeVideoEntries.Length == 0)
            {
                throw new System.ArgumentNullException("youtubeVideoEntries");
            }

            // Only the first element is checked. The entry is changed in place, so the caller's
            // array sees the new LocalEntry.
            if (youtubeVideoEntries[0].CanBuyContent)
            {
                LocalEntry localEntry = this._trackProvider.ObtainTrack(youtubeVideoEntries[0]);
                youtubeVideoEntries[0].LocalEntry = localEntry;

                return youtubeVideoEntries[0];
            }

            return base.Select(standardEntry, youtubeVideoEntries);
        }
    }
}
