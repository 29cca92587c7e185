/*
 * Holds one search result for a YouTube download: provider id, rank, size, duration, the standard
 * entry, and the candidate YouTube entries that the downloader hands to its selector.
 */
namespace taltarex.Downloader.YoutubeContentSearcher
{
    using System;
    using System.ComponentModel;

    using Entries;

    using Infrastructure;

    using PluginCommons;

    public class YoutubeContentInfo : IContentInfo
    {
        #region events
        public event PropertyChangedEventHandler PropertyChanged;
        #endregion

        #region ctor

        /// <summary>
        /// All values are fixed here because every setter is private, so this class never raises
        /// PropertyChanged.
        /// </summary>
        public YoutubeContentInfo(object providerId, double rank, long size, TimeSpan duration, IStandardEntry standardEntry, YoutubeVideoEntry[] youtubeEntries)
        {
            ProviderId = providerId;
            Rank = rank;
            Size = size;
            Duration = duration;
            StandardEntry = standardEntry;
            YoutubeEntries = youtubeEntries;
        }


        #endregion

        #region properties

        public object ProviderId
        {
            get;
            private set;
        }

        public double Rank
        {
            get;
            private set;
        }

        public long Size
        {
            get;
            private set;
        }

        public TimeSpan Duration
        {
            get;
            private set;
        }

        public IStandardEntry StandardEntry
        {
            get;
            private set;
        }

        /// <summary>
        /// The array is stored by reference, so later changes the caller makes to it stay visible
        /// here.
        /// </summary>
        public YoutubeVideoEntry[] YoutubeEntries
        {
            get;
            private set;
        }
        #endregion
    }
}
