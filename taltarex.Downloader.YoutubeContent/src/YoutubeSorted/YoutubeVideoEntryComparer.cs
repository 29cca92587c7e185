/*
 * Orders video entries best first by a weighted score: 0.4 title similarity, 0.1 duration
 * closeness, 0.1 buy-link presence and 0.4 position in the search results. The title and duration
 * thresholds here are also what the sorted provider uses to decide which entries are suitable.
 * Scores in the same 0.05 bucket compare equal.
 */
using System.Collections.Generic;
using System;
using taltarex.Downloader.YoutubeContentSearcher.Entries;

namespace taltarex.Downloader.YoutubeContentSearcher.YoutubeSorted
{
    internal class YoutubeVideoEntryComparer : IComparer<YoutubeVideoEntry>
    {
        public const double TitleSimilarityThreshold = 0.5;
        /// <summary>
        /// Seconds; a difference at or above this gives zero duration similarity.
        /// </summary>
        public const long DurationDifferenceThreshold = 30;

        private const double TotalSimilarityEpsilon = 0.05;

        private const double TitleSimilarityWeight = 0.4;
        private const double DurationSimilarityWeight = 0.1;
        private const double CanBuyContentWeight = 0.1;
        private const double SearchRelevanceWeight = 0.4;

        /// <summary>
        /// Number of processed search results; scales SearchResultIndex into a relevance from 1
        /// down to 0.
        /// </summary>
        private readonly int _entriesCount;

        public YoutubeVideoEntryComparer(int entriesCount)
        {
            _entriesCount = entriesCount;
        }

        public int Compare(YoutubeVideoEntry first, YoutubeVideoEntry second)
        {
            double titleSimilarityFirst = GetTitleSimilarity(first);
            double durationSimilarityFirst = GetDurationSimilarity(first);
            double canBuyContentPresenceFirst = GetCanBuyContentPresence(first);
            double searchRelevanceFirst = GetSearchRelevance(first);
            // Example with 10 entries: index 0, title 0.8, 6 s off, no buy link gives 0.32 + 0.08
            // + 0 + 0.4 = 0.80. Index 3, title 0.9, 0 s off, buy link gives 0.36 + 0.1 + 0.1 +
            // 0.267 = 0.827, which lands in bucket 17 against 16, so it sorts first.
            double totalSimilarityFirst = TitleSimilarityWeight * titleSimilarityFirst + DurationSimilarityWeight * durationSimilarityFirst + CanBuyContentWeight * canBuyContentPresenceFirst + SearchRelevanceWeight * searchRelevanceFirst;

            double titleSimilaritySeond = GetTitleSimilarity(second);
            double durationSimilaritySecond = GetDurationSimilarity(second);
            double canBuyContentPresenceSecond = GetCanBuyContentPresence(second);
            double searchRelevanceSecond = GetSearchRelevance(second);
            double totalSimilaritySecond = TitleSimilarityWeight * titleSimilaritySeond + DurationSimilarityWeight * durationSimilaritySecond + CanBuyContentWeight * canBuyContentPresenceSecond + SearchRelevanceWeight * searchRelevanceSecond;

            // Scores that round to the same multiple of 0.05 compare equal, so the order among close
            // entries is left to the sort while equality stays transitive.
            if (IsInEpsilonNeighborhood(totalSimilarityFirst, totalSimilaritySecond, TotalSimilarityEpsilon))
            {
                return 0;
            }
            // A higher score returns -1, so List.Sort places it earlier and yields a best-first
            // order.
            if (totalSimilarityFirst > totalSimilaritySecond)
            {
                return -1;
            }
            return 1;
        }

        private static bool IsInEpsilonNeighborhood(double x, double y, double epsilon)
        {
            // Buckets values by rounding to the nearest multiple of epsilon with Math.Round's
            // default to-even midpoint rule: 0.80 and 0.82 (16.0 and 16.4) share bucket 16, while
            // 0.824 and 0.826 fall into different buckets despite being closer.
            return Math.Round(x / epsilon) == Math.Round(y / epsilon);
        }

        private double GetTitleSimilarity(YoutubeVideoEntry entry)
        {
            return entry.TitleSimilarity;
        }

        private double GetDurationSimilarity(YoutubeVideoEntry entry)
        {
            // Example: 12 s gives 0.4 and a similarity of 0.6; 45 s is capped at 1 and gives 0.
            double normalizedDurationDifference = entry.DurationDifference / (double)DurationDifferenceThreshold;
            if (normalizedDurationDifference > 1)
            {
                normalizedDurationDifference = 1;
            }
            double durationSimilarity = 1.0 - normalizedDurationDifference;
            return durationSimilarity;
        }

        private double GetCanBuyContentPresence(YoutubeVideoEntry entry)
        {
            if (!entry.CanBuyContent)
            {
                return 0;
            }
            return 1;
        }

        private double GetSearchRelevance(YoutubeVideoEntry entry)
        {
            // With 10 entries, index 0 gives relevance 1, index 3 gives about 0.667 and index 9
            // gives 0.
            double entryNumber = entry.SearchResultIndex / (double)(_entriesCount - 1); //start from zero
            double searchRelevance = 1.0 - entryNumber;
            return searchRelevance;
        }
    }      
}
