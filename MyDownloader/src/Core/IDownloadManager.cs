using System;
using System.ComponentModel;
using taltarex.Tools;

namespace MyDownloader.Core
{
    public interface IDownloadManager : INotifyPropertyChanged
    {
        /// <summary>
        /// Gives the download its downloader and starts it. Returns true when it has to wait in
        /// the queue for a free place instead.
        /// </summary>
        bool Add(Download download);

        /// <summary>
        /// Drops a download and leaves its downloader as it is; the program calls it once the
        /// download has ended.
        /// </summary>
        void Remove(Download download);

        /// <summary>
        /// Drops a download in any state and stops it if it has not ended, so a queued one never
        /// starts.
        /// </summary>
        void ForceRemove(Download download);

        /// <summary>
        /// Raised before the download starts, so a handler sees all its state changes.
        /// </summary>
        event GenericEventHandler<Download> DownloadAdded;

        /// <summary>
        /// The share done over all downloads, from 0 to 1.
        /// </summary>
        double Progress { get; }

        /// <summary>
        /// In bytes.
        /// </summary>
        long Transfered { get; }

        /// <summary>
        /// In bytes.
        /// </summary>
        long TotalDownloadSize { get; }

        /// <summary>
        /// In kilobytes per second.
        /// </summary>
        double Rate { get; }

        /// <summary>
        /// TimeSpan.MaxValue while it cannot be told.
        /// </summary>
        TimeSpan Left { get; }
    }
}
