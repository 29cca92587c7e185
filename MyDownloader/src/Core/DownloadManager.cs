using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using taltarex.Downloader.PluginCommons;
using taltarex.Tools;

namespace MyDownloader.Core
{
    /// <summary>
    /// Runs at most ActiveDownloadsMax downloads at once; the others wait in the queue in the
    /// order they were added and start as places come free. A paused download keeps its place,
    /// since it is resumed through its downloader and not through the manager.
    /// </summary>
    public class DownloadManager : IDownloadManager
    {
        /// <summary>
        /// The same number as the default of the user setting LimitOfFilesDownload.
        /// </summary>
        private const int ActiveDownloadsMax = 3;

        #region Var
        private readonly IDownloaderFactory _downloaderFactory;

        private readonly List<Download> _downloads = new List<Download>();

        private readonly List<Download> _queue = new List<Download>();

        /// <summary>
        /// Guards both lists; no event is raised while it is held.
        /// </summary>
        private readonly object _downloadsLock = new object();

        private double _progress;

        private long _transfered;

        private long _totalDownloadSize;

        private double _rate;

        private TimeSpan _left = TimeSpan.MaxValue;
        #endregion

        #region events

        public event GenericEventHandler<Download> DownloadAdded;

        public event PropertyChangedEventHandler PropertyChanged;

        #endregion

        #region ctor

        public DownloadManager(IDownloaderFactory downloaderFactory)
        {
            _downloaderFactory = downloaderFactory;
        }

        #endregion

        #region properties

        public double Progress
        {
            get { return _progress; }
            private set
            {
                if (_progress == value)
                {
                    return;
                }
                _progress = value;
                OnPropertyChanged("Progress");
            }
        }

        public long Transfered
        {
            get { return _transfered; }
            private set
            {
                if (_transfered == value)
                {
                    return;
                }
                _transfered = value;
                OnPropertyChanged("Transfered");
            }
        }

        public long TotalDownloadSize
        {
            get { return _totalDownloadSize; }
            private set
            {
                if (_totalDownloadSize == value)
                {
                    return;
                }
                _totalDownloadSize = value;
                OnPropertyChanged("TotalDownloadSize");
            }
        }

        public double Rate
        {
            get { return _rate; }
            private set
            {
                if (_rate == value)
                {
                    return;
                }
                _rate = value;
                OnPropertyChanged("Rate");
            }
        }

        public TimeSpan Left
        {
            get { return _left; }
            private set
            {
                if (_left == value)
                {
                    return;
                }
                _left = value;
                OnPropertyChanged("Left");
            }
        }

        #endregion

        #region public API

        public bool Add(Download download)
        {
            download.Downloader = _downloaderFactory.Create(download);
            download.Downloader.PropertyChanged += OnDownloaderPropertyChanged;

            bool isQueued;
            lock (_downloadsLock)
            {
                isQueued = CountActive() >= ActiveDownloadsMax;
                _downloads.Add(download);
                if (isQueued)
                {
                    _queue.Add(download);
                }
            }
            download.Downloader.IsQueued = isQueued;

            DownloadAdded.Raise(download);
            if (!isQueued)
            {
                download.Downloader.Start();
            }
            UpdateFigures();
            return isQueued;
        }

        public void Remove(Download download)
        {
            lock (_downloadsLock)
            {
                _downloads.Remove(download);
                _queue.Remove(download);
            }
            download.Downloader.PropertyChanged -= OnDownloaderPropertyChanged;

            StartQueued();
            UpdateFigures();
        }

        public void ForceRemove(Download download)
        {
            Remove(download);
            if (!IsEnded(download.Downloader))
            {
                download.Downloader.Stop();
            }
        }

        #endregion

        #region private methods

        private void OnDownloaderPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "State" && IsEnded((IContentDownloader)sender))
            {
                StartQueued();
            }
            UpdateFigures();
        }

        /// <summary>
        /// Takes the downloads to start out of the queue under the lock and starts them after it.
        /// </summary>
        private void StartQueued()
        {
            var starting = new List<Download>();
            lock (_downloadsLock)
            {
                while (_queue.Count > 0 && CountActive() < ActiveDownloadsMax)
                {
                    starting.Add(_queue[0]);
                    _queue.RemoveAt(0);
                }
            }

            foreach (Download download in starting)
            {
                download.Downloader.IsQueued = false;
                download.Downloader.Start();
            }
        }

        /// <summary>
        /// Call under the lock.
        /// </summary>
        private int CountActive()
        {
            return _downloads.Count(d => !_queue.Contains(d) && !IsEnded(d.Downloader));
        }

        private static bool IsEnded(IContentDownloader downloader)
        {
            return downloader.State == ContentDownloaderState.Finished
                || downloader.State == ContentDownloaderState.FinishedWithError
                || downloader.State == ContentDownloaderState.Canceled;
        }

        /// <summary>
        /// Progress is the mean of the downloaders' own, which each give from 0 to 100.
        /// </summary>
        private void UpdateFigures()
        {
            IContentDownloader[] downloaders;
            lock (_downloadsLock)
            {
                downloaders = _downloads.Select(d => d.Downloader).ToArray();
            }

            long transfered = downloaders.Sum(d => d.Transfered);
            long totalDownloadSize = downloaders.Sum(d => d.FileSize);
            double rate = downloaders.Sum(d => d.Rate);

            Progress = downloaders.Length == 0 ? 0 : downloaders.Average(d => d.Progress) / 100;
            Transfered = transfered;
            TotalDownloadSize = totalDownloadSize;
            Rate = rate;
            Left = rate > 0 ? TimeSpan.FromSeconds(Math.Max(0, totalDownloadSize - transfered) / 1024.0 / rate) : TimeSpan.MaxValue;
        }

        private void OnPropertyChanged(string propertyName)
        {
            PropertyChanged.Raise(this, new PropertyChangedEventArgs(propertyName));
        }

        #endregion
    }
}
