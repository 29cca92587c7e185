/*
 * Mutable data holder implementing IStandardEntry: a URL, a duration, an attached local track and
 * a content selector value.
 */
using System;

namespace taltarex.Downloader.YoutubeContentSearcher.Entries
{
    public class ItunesStandardEntry : IStandardEntry
    {
        #region - - - - - - Auto property - - - - - -

        public string Url { get; set; }
        public TimeSpan Duration { get; set; }
        public LocalEntry LocalEntry { get; set; }
        public ContentSelectorInfo ContentSelectorInfo { get; set; }

        #endregion
    }
}
