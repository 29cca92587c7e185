/*
 * Carries the details of one video found by a search as plain settable properties, with no logic
 * of its own, so the code that fills an instance decides what each value means and when it is set.
 */
using System;

namespace taltarex.Downloader.YoutubeContentSearcher.Entries
{
    public class YoutubeVideoEntry : IEntry
    {
        public string Url { get; set; }

        public string PlaybackUrl { get; set; }

        public TimeSpan Duration { get; set; }

        public LocalEntry LocalEntry { get; set; }

        public ContentSelectorInfo ContentSelectorInfo { get; set; }

        public string Title { get; set; }

        public bool CanBuyContent { get; set; }

        /// <summary>
        /// On the 0 to 1 scale of the similarity metric; set by the sorted provider.
        /// </summary>
        public double TitleSimilarity { get; set; }

        public int DurationDifference { get; set; }

        public bool NotSuitableByTitle { get; set; }

        public bool NotSuitableByDuration { get; set; }

        public int SearchResultIndex { get; set; }
    }
}
