using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Threading;
using taltarex.Downloader.ContentSearch;
using taltarex.Downloader.PluginCommons;
using taltarex.Tools;

namespace MyDownloader.Core
{
    /// <summary>
    /// Saves a source's Url to Download.TargetPath over plain HTTP on a thread of its own. Pause
    /// and Stop are seen between two reads; Resume asks only for the bytes still missing.
    /// </summary>
    public class Downloader : IContentDownloader
    {
        private const int BufferSize = 8192;

        #region Var
        private readonly Download _download;

        private double _rate;

        private double _progress;

        private long _transfered;

        private TimeSpan _left = TimeSpan.MaxValue;

        private long _fileSize;

        private bool _isQueued;

        private ContentDownloaderState _state;

        private volatile bool _isPauseRequested;

        private volatile bool _isStopRequested;
        #endregion

        #region events

        public event GenericEventHandler<IContentDownloader> Finished;

        public event GenericEventHandler<Exception> ErrorOccured;

        public event PropertyChangedEventHandler PropertyChanged;

        #endregion

        #region ctor

        /// <summary>
        /// The size that the search found is shown until the server reports its own.
        /// </summary>
        public Downloader(Download download)
        {
            _download = download;
            _fileSize = download.Info.Size;
        }

        #endregion

        #region properties

        /// <summary>
        /// In kilobytes per second.
        /// </summary>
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

        /// <summary>
        /// From 0 to 100.
        /// </summary>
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

        public long FileSize
        {
            get { return _fileSize; }
            set
            {
                if (_fileSize == value)
                {
                    return;
                }
                _fileSize = value;
                OnPropertyChanged("FileSize");
            }
        }

        public bool IsQueued
        {
            get { return _isQueued; }
            set
            {
                if (_isQueued == value)
                {
                    return;
                }
                _isQueued = value;
                OnPropertyChanged("IsQueued");
            }
        }

        public ContentDownloaderState State
        {
            get { return _state; }
            private set
            {
                if (_state == value)
                {
                    return;
                }
                _state = value;
                OnPropertyChanged("State");
            }
        }

        #endregion

        #region public API

        /// <summary>
        /// A paused download goes on where it stopped; one that has already run is left alone.
        /// </summary>
        public void Start()
        {
            if (State == ContentDownloaderState.Paused)
            {
                Resume();
            }
            else if (State == ContentDownloaderState.Initial)
            {
                Run();
            }
        }

        /// <summary>
        /// The file is closed before the state turns Canceled; deleting it is left to the caller.
        /// </summary>
        public void Stop()
        {
            _isStopRequested = true;
            // With no transfer running nobody else would see the request.
            if (State == ContentDownloaderState.Initial || State == ContentDownloaderState.Paused)
            {
                State = ContentDownloaderState.Canceled;
            }
        }

        public void Pause()
        {
            if (State == ContentDownloaderState.Working)
            {
                _isPauseRequested = true;
            }
        }

        public void Resume()
        {
            if (State == ContentDownloaderState.Paused)
            {
                Run();
            }
        }

        #endregion

        #region private methods

        private void Run()
        {
            _isPauseRequested = false;
            _isStopRequested = false;
            State = ContentDownloaderState.Working;
            new Thread(Transfer) { IsBackground = true }.Start();
        }

        private void Transfer()
        {
            ContentDownloaderState result;
            try
            {
                result = Receive();
            }
            catch (Exception error)
            {
                Rate = 0;
                State = ContentDownloaderState.FinishedWithError;
                ErrorOccured.Raise(error);
                return;
            }

            Rate = 0;
            Left = result == ContentDownloaderState.Finished ? TimeSpan.Zero : TimeSpan.MaxValue;
            // State turns Finished before the event fires, so Finished handlers already see it.
            State = result;
            if (result == ContentDownloaderState.Finished)
            {
                Finished.Raise(this);
            }
        }

        /// <summary>
        /// Returns the state that the transfer ended in; the file and the response are closed by
        /// then.
        /// </summary>
        private ContentDownloaderState Receive()
        {
            var request = (HttpWebRequest)WebRequest.Create(((ContentInfo)_download.Info).Url);
            if (Transfered > 0)
            {
                request.AddRange(Transfered);
            }

            using (var response = (HttpWebResponse)request.GetResponse())
            {
                // A server that ignores the range sends the whole file again, so it is written
                // from the start.
                if (response.StatusCode != HttpStatusCode.PartialContent)
                {
                    Transfered = 0;
                }
                if (response.ContentLength > 0)
                {
                    FileSize = Transfered + response.ContentLength;
                }

                using (var source = response.GetResponseStream())
                using (var target = new FileStream(_download.TargetPath, Transfered == 0 ? FileMode.Create : FileMode.Append, FileAccess.Write, FileShare.Read))
                {
                    var buffer = new byte[BufferSize];
                    var watch = Stopwatch.StartNew();
                    long startedAt = Transfered;
                    while (true)
                    {
                        if (_isStopRequested)
                        {
                            return ContentDownloaderState.Canceled;
                        }
                        if (_isPauseRequested)
                        {
                            return ContentDownloaderState.Paused;
                        }

                        int count = source.Read(buffer, 0, buffer.Length);
                        if (count == 0)
                        {
                            return ContentDownloaderState.Finished;
                        }
                        target.Write(buffer, 0, count);
                        Transfered += count;
                        UpdateFigures(Transfered - startedAt, watch.Elapsed);
                    }
                }
            }
        }

        /// <summary>
        /// The rate counts only this run, so a pause does not lower it afterwards.
        /// </summary>
        private void UpdateFigures(long received, TimeSpan elapsed)
        {
            if (elapsed.TotalSeconds > 0)
            {
                Rate = received / 1024.0 / elapsed.TotalSeconds;
            }
            if (FileSize > 0)
            {
                Left = Rate > 0 ? TimeSpan.FromSeconds((FileSize - Transfered) / 1024.0 / Rate) : TimeSpan.MaxValue;
                Progress = Transfered * 100.0 / FileSize;
            }
        }

        private void OnPropertyChanged(string propertyName)
        {
            PropertyChanged.Raise(this, new PropertyChangedEventArgs(propertyName));
        }

        #endregion
    }
}
