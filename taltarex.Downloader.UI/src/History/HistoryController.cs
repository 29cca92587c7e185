/*
 * Records finished downloads in the history storage. The constructor subscribes to the download
 * manager, so each download added after construction is kept in a lock-guarded list. Its
 * downloader's property-change events are also watched. When the downloader's State reaches
 * Finished, the track is stored; on Canceled or FinishedWithError nothing is stored. In all three
 * cases the handler unsubscribes and drops the download from the list.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using taltarex.Downloader.PluginCommons;
using MyDownloader.Core;

namespace taltarex.Downloader.UI.History
{
    public class HistoryController
    {
        private readonly IHistoryStorage _historyStorage;
        private List<Download> _subscribingDownloads;
        private readonly object _subscribingDownloadsLock; 
        private readonly IDownloadManager _downloadManager;

        public HistoryController(IHistoryStorage historyStorage, IDownloadManager downloadManager)
        {
            _subscribingDownloadsLock = new object();
            _historyStorage = historyStorage;
            _subscribingDownloads = new List<Download>();
            _downloadManager = downloadManager;
            // Only downloads added after this subscription are tracked; ones already in the
            // manager are never seen.
            _downloadManager.DownloadAdded += OnDownloadAdded;
        }

        private void OnDownloadAdded(Download download)
        {
            lock (_subscribingDownloadsLock)
			{
                // The download is listed before the handler is attached, so the lookup in
                // OnDownloaderStateChanged can find it on the first State change.
                _subscribingDownloads.Add(download);
			}

            ((INotifyPropertyChanged)download.Downloader).PropertyChanged += OnDownloaderStateChanged;
        }

        private void OnDownloaderStateChanged(object sender, PropertyChangedEventArgs args)
        {
            // Only State changes matter; every other property notification is ignored.
            if (args.PropertyName != "State")
                return;

            var downloader = sender as IContentDownloader;
            if (downloader == null)
                return;

            Download download = null;
            lock (_subscribingDownloadsLock)
            {
                // Matches by the downloader instance, since interface == compares references; a
                // downloader not in the list is ignored.
                download = _subscribingDownloads.FirstOrDefault(x => x.Downloader == downloader);
            }
            
            if (download == null)
                return;

            // Any other state, such as one still in progress, keeps the subscription so later
            // changes are still seen.
            switch (downloader.State)
            {
                case ContentDownloaderState.Finished:
                    try
                    {
                        // Every exception is swallowed, including the InvalidOperationException
                        // that HistoryStorage.Add throws for an already stored track, so the
                        // unsubscribe and removal below still run.
                        _historyStorage.Add(download.Track, download.Info, download.TargetPath);
                    }
                    catch (Exception)
                    {
                    }

                    ((INotifyPropertyChanged)download.Downloader).PropertyChanged 
					         -= OnDownloaderStateChanged;

                    lock (_subscribingDownloadsLock)
                    {
                        _subscribingDownloads.Remove(download);
                    }
					break;
                // A canceled or failed download is not recorded; the code only stops watching it.
                case ContentDownloaderState.Canceled:
                case ContentDownloaderState.FinishedWithError:

                    ((INotifyPropertyChanged)download.Downloader).PropertyChanged
                             -= OnDownloaderStateChanged;

                    lock (_subscribingDownloadsLock)
                    {
                        _subscribingDownloads.Remove(download);
                    }
					break;
            }
        }
    }
}
