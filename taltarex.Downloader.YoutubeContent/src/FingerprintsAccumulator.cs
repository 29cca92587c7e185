/*
 * Gathers entries with their fingerprints and decides when one of them should be chosen. If
 * StandardFingerprint is set and the new fingerprint is within the threshold of it, the new entry
 * is returned marked YoutubetWithStandard. Otherwise the new entry is compared with the stored
 * ones; a stored entry that is similar to it, and to one of its own recorded similar entries, is
 * returned marked Youtube3x3. If neither happens, the new entry is stored and null is returned.
 */
using System.Collections.Generic;
using taltarex.Downloader.YoutubeContentSearcher.Entries;
using taltarex.Downloader.YoutubeContentSearcher.Fingerprints;

namespace taltarex.Downloader.YoutubeContentSearcher
{
    /*
        O(n^2) complexity
    */
    public class FingerprintsAccumulator
    {
        private IFingerprintsComparer _fingerprintComparer;
        private float _differenceThreshold;
        private List<EntryInfo> _entryInfos;

        #region - - - - - - Constructors - - - - - -

        public FingerprintsAccumulator(IFingerprintsComparer fingerprintComparer, float differenceThreshold)
        {
            _fingerprintComparer = fingerprintComparer;
            _differenceThreshold = differenceThreshold;
            _entryInfos = new List<EntryInfo>();
        }

        #endregion

        #region - - - - - - Public methods - - - - - -

        public object StandardFingerprint { get; set; }

        public IEntry CheckAndAccumulate(IEntry entry, object fingerprint)
        {
            if (StandardFingerprint != null)
            {
                float currentDifference = _fingerprintComparer.Compare(fingerprint, StandardFingerprint);
                // The comparison is strict, and NaN differences fail it, so they never count as
                // similar.
                if (currentDifference < _differenceThreshold)
                {
                    entry.ContentSelectorInfo = ContentSelectorInfo.YoutubetWithStandard;
                    return entry;
                }
            }

            // The index the new entry will take in _entryInfos, recorded in earlier entries' lists
            // before it is actually added.
            int currentIndex = _entryInfos.Count;
            var currentInfo = new EntryInfo();
            currentInfo.Entry = entry;
            currentInfo.Fingerprint = fingerprint;
            currentInfo.SimilarEntryIndices = new List<int>();

            // O(n^2)
            for (int i = 0; i < _entryInfos.Count; i++)
            {
                EntryInfo similarEntryInfo = _entryInfos[i];
                float currentDifference = _fingerprintComparer.Compare(currentInfo.Fingerprint, similarEntryInfo.Fingerprint);
                if (currentDifference < _differenceThreshold)
                {
                    // Example: A is stored. B arrives, is similar to A, and is added to A's list.
                    // C arrives, is similar to A and also to B from A's list, so A is returned.
                    for (int j = 0; j < similarEntryInfo.SimilarEntryIndices.Count; j++)
                    {
                        currentDifference = _fingerprintComparer.Compare(currentInfo.Fingerprint,
                            _entryInfos[similarEntryInfo.SimilarEntryIndices[j]].Fingerprint);
                        
                        if (currentDifference < _differenceThreshold)
                        {
                            similarEntryInfo.Entry.ContentSelectorInfo = ContentSelectorInfo.Youtube3x3;
                            return similarEntryInfo.Entry;
                        }
                    }

                    // Without a matching pair, the new entry is still remembered as similar to
                    // this stored entry.
                    similarEntryInfo.SimilarEntryIndices.Add(currentIndex);
                }
            }

            _entryInfos.Add(currentInfo);
            return null;
        }

        #endregion

        #region - - - - - - Inner Classes - - - - - -

        /// <summary>
        /// SimilarEntryIndices holds _entryInfos positions of later entries that were found similar
        /// to this one.
        /// </summary>
        private class EntryInfo
        {
            public IEntry Entry;
            public object Fingerprint;
            public List<int> SimilarEntryIndices;
        }

        #endregion
    }
}
