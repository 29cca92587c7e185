/*
 * Holds the details of one content item (link, bitrate, size, duration, rank, provider id and
 * track) as plain settable properties, with no validation or derived values.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using taltarex.Downloader.PluginCommons;

namespace taltarex.Downloader.ContentSearch
{
    public class ContentInfo : IContentInfo, INotifyPropertyChanged
    {
        public int Bitrate { get ; set ; }
        public string Url { get; set; }
        public ITrack Track { get; set; }

        #region Implementation of INotifyPropertyChanged

        public event PropertyChangedEventHandler PropertyChanged;

        #endregion
        /// <summary>
        /// Typed as object, so any kind of value can serve as the provider id.
        /// </summary>
        public object ProviderId { get; set; }
        public double Rank { get ; set ; }
        public long Size { get ; set ; }
        public TimeSpan Duration { get ; set ; }
    }
}
