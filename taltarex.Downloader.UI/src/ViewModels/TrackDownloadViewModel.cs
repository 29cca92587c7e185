/*
 * Drives the download of one track through search, queueing, downloading, pausing, stopping and
 * completion, and exposes each stage as bindable flags and commands. A start either enqueues the
 * track with the content load controller until content info arrives, or, when content is already
 * known, hands a Download to the download manager and then follows the downloader's State, Rate
 * and Progress changes. Command handlers and event callbacks take one shared lock, so flag changes
 * from commands and from notifications never interleave. Changes of the searching, queued,
 * downloading and paused flags are reported to the shared download state controller, whose
 * PauseAll, ResumeAll and CancelAll events are routed back into the same command handlers.
 * Finished downloads take their final path and size from the history storage, get fresh ID3 tags,
 * and can be shown in Explorer or copied elsewhere.
 */
namespace taltarex.Downloader.UI.ViewModels {
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;
    using System.Text;
    using System.Windows.Input;
    using Common.Commands;
    using Contexts;
    using Tools;
    using PluginCommons;
    using History;
    using Models;
    using NLog;
    using Search;
    using MyDownloader.Core;
    using YoutubeContentSearcher;
    using YoutubeContentSearcher.Entries;
    using System.Threading;
    using System.Threading.Tasks;
    using taltarex.Downloader.SCollector;
    using Id3;
    using Id3.Frames;

    public class TrackDownloadViewModel : UiSyncedViewModel {

        #region fields

        /// <summary>
        /// Assumed bitrate in bits per second (192 * 1024 = 196608), used only to estimate the size
        /// of tracks that have no history entry.
        /// </summary>
        private const double _averageBitrate = 192 * 1024;
        /// <summary>
        /// Fallback duration in seconds, used by the estimate when the track reports a zero
        /// duration.
        /// </summary>
        private const Int32 _averageDuration = 240;
        private DelegateCommand<String> _startDownloadCommand;
        private DelegateCommand _retryDownloadCommand;
        private DelegateCommand _pauseDownloadCommand;
        private DelegateCommand _stopDownloadCommand;
        private DelegateCommand _resumeDownloadCommand;
        private DelegateCommand _openFolderCommand;
        /// <summary>
        /// The active Download while the track is queued, downloading or paused in the downloader;
        /// null before a download is created and after DetachFromDownload.
        /// </summary>
        private Download _download;
        private readonly IDownloadManager _downloadManager;
        private Boolean _isDownloading;
        private Boolean _isPaused;
        private Boolean _isFinished;
        /// <summary>
        /// IsPausing and IsCancellation are set while a pause or stop request is still being
        /// processed, and both block further commands through CanAcceptCommands.
        /// </summary>
        private Boolean _isPausing;
        private Boolean _isQueued;
        private Boolean _isSearching;
        private Boolean _isCancellation;
        private Boolean _isFinishedWithError;
        private Boolean _isContentUnavailable;
        private Boolean _canAcceptCommands;
        private Double _progress;
        private Double _rate;
        private Double _fileSize;
        private readonly Track _track;
        private readonly IHistoryStorage _historyStorage;
        private readonly IContentLoadController _contentLoadController;
        private readonly DownloadStateController _downloadStateController;
        /// <summary>
        /// Last state reported to the download state controller, so RegisterMyState can pass the
        /// old and new state and skip reports when nothing changed.
        /// </summary>
        private DownloadStateController.DownloadState _previousState;
        private String _downloadingPath;
        private readonly IApplicationContext _applicationContext;
        /// <summary>
        /// Taken by every command handler and event callback so that flag changes from commands and
        /// from notifications are applied one at a time.
        /// </summary>
        private readonly Object _stateChangingLock;
        /// <summary>
        /// Query-string style track identity ("artist=...&amp;track=...") sent with statistics
        /// events; GetAdvancedDataString appends it after its own data.
        /// </summary>
        private String _trackDataString;

        #endregion

        #region constructor

        /// <summary>
        /// Wires the view model to the track, to the download state controller's global events and
        /// to the shared services, then sets the initial state from history: a track with a history
        /// entry starts finished with its stored path and size, while any other track shows an
        /// estimated size.
        /// </summary>
        public TrackDownloadViewModel(IApplicationContext applicationContext, Track track)
            : base(applicationContext.GlobalContext.MainDispatcher) {
                if (applicationContext == null) {
                    throw new ArgumentNullException("applicationContext");
                }
                _applicationContext = applicationContext;

                _track = track;
                // This subscription lets IsContentUnavailable be cleared when content info reaches
                // the track from elsewhere.
                _track.PropertyChanged += OnTrackPropertyChanged;

                _contentLoadController = applicationContext.DownloadContext.ContentLoadController;

                _downloadStateController = applicationContext.DownloadContext.DownloadStateController;
                _downloadStateController.PauseAll += OnDownloadStateControllerPauseAll;
                _downloadStateController.ResumeAll += OnDownloadStateControllerResumeAll;
                _downloadStateController.CancelAll += OnDownloadStateControllerCancelAll;
                // Idle matches all status flags being false, so the first RegisterMyState change
                // is reported as a transition from Idle.
                _previousState = DownloadStateController.DownloadState.Idle;

                _downloadManager = applicationContext.DownloadContext.DownloadManager;
                _historyStorage = applicationContext.HistoryContext.HistoryStorage;
                _stateChangingLock = new Object();

                // A history entry means the track is already on disk; its content info is appended
                // to the track as well as being used for the path and size.
                LocalContentInfo localContentInfo = _historyStorage.Find(track.NativeTrack);
                if (localContentInfo != null) {
                    IsFinished = true;
                    DownloadingFilePath = localContentInfo.Path;
                    _track.AppendContentInfo(new[] { localContentInfo });
                    FileSize = localContentInfo.Size;
                } else {
                    // Example: a 180-second track is estimated at 196608 * 180 / 8 = 4423680
                    // bytes.
                    FileSize = CalculateEstimatedSize();
                }

                _trackDataString = String.Format("artist={0}&track={1}", _track.NativeTrack.ArtistName, _track.Name);

                // With no pause or cancellation pending, this sets CanAcceptCommands to true.
                UpdateCanAcceptCommands();
        }

        #endregion

        #region public

        /// <summary>
        /// The four status flags IsDownloading, IsQueued, IsSearching and IsPaused each call
        /// RegisterMyState on change, so the global download state follows them; the other flags
        /// only raise PropertyChanged.
        /// </summary>
        public Boolean IsDownloading {
            get { return _isDownloading; }
            private set {
                if (_isDownloading == value) {
                    return;
                }
                _isDownloading = value;
                RegisterMyState("IsDownloading", value);
                NotifyPropertyChanged("IsDownloading");
            }
        }

        public Boolean IsQueued {
            get { return _isQueued; }
            set {
                if (_isQueued == value) {
                    return;
                }
                _isQueued = value;
                RegisterMyState("IsQueued", value);
                NotifyPropertyChanged("IsQueued");
            }
        }

        public Boolean IsSearching {
            get { return _isSearching; }
            private set {
                if (_isSearching == value) {
                    return;
                }
                _isSearching = value;
                RegisterMyState("IsSearching", value);
                NotifyPropertyChanged("IsSearching");
            }
        }

        public Boolean IsPaused {
            get { return _isPaused; }
            private set {
                if (value == _isPaused) {
                    return;
                }
                _isPaused = value;
                RegisterMyState("IsPaused", value);
                NotifyPropertyChanged("IsPaused");
            }
        }

        public Boolean IsFinished {
            get { return _isFinished; }
            private set {
                if (value == _isFinished) {
                    return;
                }
                _isFinished = value;
                NotifyPropertyChanged("IsFinished");
            }
        }

        public Boolean IsContentUnavailable {
            get { return _isContentUnavailable; }
            private set {
                if (_isContentUnavailable == value) {
                    return;
                }
                _isContentUnavailable = value;
                NotifyPropertyChanged("IsContentUnavailable");
            }
        }

        public Boolean IsFinishedWithError {
            get { return _isFinishedWithError; }
            private set {
                if (value == _isFinishedWithError) {
                    return;
                }
                _isFinishedWithError = value;
                NotifyPropertyChanged("IsFinishedWithError");
            }
        }

        public Boolean CanAcceptCommands {
            get { return _canAcceptCommands; }
            private set {
                if (_canAcceptCommands == value) {
                    return;
                }
                _canAcceptCommands = value;
                NotifyPropertyChanged("CanAcceptCommands");
            }
        }

        public Double Progress {
            get { return _progress; }
            private set {
                if (value == _progress) {
                    return;
                }
                _progress = value;
                NotifyPropertyChanged("Progress");
            }
        }

        public Double Rate {
            get { return _rate; }
            private set {
                if (value == _rate) {
                    return;
                }
                _rate = value;
                NotifyPropertyChanged("Rate");
            }
        }

        /// <summary>
        /// In bytes
        /// </summary>
        public Double FileSize {
            get { return _fileSize; }
            set {
                if (_fileSize == value) {
                    return;
                }
                _fileSize = value;
                NotifyPropertyChanged("FileSize");
            }
        }

        public String DownloadingFilePath {
            get { return _downloadingPath; }
            private set {
                if (value == _downloadingPath) {
                    return;
                }
                _downloadingPath = value;
                NotifyPropertyChanged("DownloadingFilePath");
            }
        }

        /// <summary>
        /// Commands are created lazily on first access; StartDownload passes its command parameter
        /// to StartDownloadExecute, which hands it to DownloadPathProvider.
        /// </summary>
        public ICommand StartDownload {
            get {
                if (_startDownloadCommand == null) {
                    _startDownloadCommand = new DelegateCommand<String>(StartDownloadExecute);
                }
                return _startDownloadCommand;
            }
        }

        public ICommand RetryDownload {
            get {
                if (_retryDownloadCommand == null) {
                    _retryDownloadCommand = new DelegateCommand(RetryDownloadExecute);
                }
                return _retryDownloadCommand;
            }
        }

        public ICommand PauseDownload {
            get {
                if (_pauseDownloadCommand == null) {
                    _pauseDownloadCommand = new DelegateCommand(PauseDownloadExecute);
                }
                return _pauseDownloadCommand;
            }
        }

        public ICommand StopDownload {
            get {
                if (_stopDownloadCommand == null) {
                    _stopDownloadCommand = new DelegateCommand(StopDownloadExecute);
                }
                return _stopDownloadCommand;
            }
        }

        public ICommand ResumeDownload {
            get {
                if (_resumeDownloadCommand == null) {
                    _resumeDownloadCommand = new DelegateCommand(ResumeDownloadExecute);
                }
                return _resumeDownloadCommand;
            }
        }

        public ICommand OpenFolder {
            get {
                if (_openFolderCommand == null) {
                    _openFolderCommand = new DelegateCommand(OpenFolderExecute);
                }
                return _openFolderCommand;
            }
        }

        /// <summary>
        /// Takes the path from DownloadingFilePath or, when that is empty, from the history entry,
        /// and returns its folder only if that folder exists on disk; otherwise returns null.
        /// </summary>
        public String GetFileFolderPathIfExist() {
            String folder = DownloadingFilePath;
            if (String.IsNullOrEmpty(folder)) {
                var entry = _historyStorage.Find(_track.NativeTrack);
                if (entry != null) {
                    folder = entry.Path;
                }
                else { return null; }
            }
            
            folder = Path.GetDirectoryName(folder);
            if (Directory.Exists(folder)) {
                return folder;
            }
            return null;
        }

        /// <summary>
        /// Does nothing unless the track is finished.
        /// </summary>
        public void CopyResultToFolder(String folder) {
            if (IsFinished) {
                TryCopyTrackToFolder(folder);
            }
        }

        #endregion

        #region properties

        /// <summary>
        /// Setting or clearing this recomputes CanAcceptCommands, so every command except
        /// OpenFolder is ignored while a pause is pending.
        /// </summary>
        private Boolean IsPausing {
            get { return _isPausing; }
            set {    
                if (_isPausing == value) {
                    return;
                }
                _isPausing = value;
                UpdateCanAcceptCommands();
            }
        }

        /// <summary>
        /// Set by a stop during searching and cleared by whichever content loader callback arrives
        /// for the track; commands are ignored until then.
        /// </summary>
        private Boolean IsCancellation {
            get { return _isCancellation; }
            set {
                if (_isCancellation == value) {
                    return;
                }
                _isCancellation = value;
                UpdateCanAcceptCommands();
            }
        }

        #endregion

        #region private

        /// <summary>
        /// Handles the content load controller dropping the track from its queue: a pending pause
        /// becomes Paused with no download yet, and a pending cancellation simply ends.
        /// </summary>
        private void OnContentLoadControllerTrackDequeued(ITrack track) {
            lock (_stateChangingLock) {
                // Only notifications about this view model's native track are handled; the
                // interface-typed comparison is by reference.
                if (track != _track.NativeTrack) {
                    return;
                }

                // Removing all three handlers pairs with the three subscriptions in
                // StartContentSearching, so only the first outcome of a search for this track is
                // handled.
                _contentLoadController.ContentInfoLoaded -= OnContentLoadControllerContentInfoLoaded;
                _contentLoadController.TrackLoadingErrorOccurred -= OnContentLoadControllerTrackLoadingErrorOccurred;
                _contentLoadController.TrackDequeued -= OnContentLoadControllerTrackDequeued;
                    
                IsSearching = false;

                if (IsPausing) {
                    IsPaused = true;
                    IsPausing = false;
                } else if (IsCancellation) {
                    IsCancellation = false;
                }
            }
        }

        /// <summary>
        /// A failed search marks the content unavailable and reports DownloadTrackNotAvailable; a
        /// pending pause ends with IsPaused false, unlike the dequeue case.
        /// </summary>
        private void OnContentLoadControllerTrackLoadingErrorOccurred(ITrack track, Exception exception) {
            lock (_stateChangingLock) {
                if (track != _track.NativeTrack) {
                    return;
                }

                _contentLoadController.ContentInfoLoaded -= OnContentLoadControllerContentInfoLoaded;
                _contentLoadController.TrackLoadingErrorOccurred -= OnContentLoadControllerTrackLoadingErrorOccurred;
                _contentLoadController.TrackDequeued -= OnContentLoadControllerTrackDequeued;
                    
                IsSearching = false;
                IsContentUnavailable = true;

                if (IsPausing) {
                    IsPaused = false;
                    IsPausing = false;
                } else if (IsCancellation) {
                    IsCancellation = false;
                }

                _applicationContext.StatisticsContext.Collector.CollectEvent(EventType.DownloadTrackNotAvailable,
                        _trackDataString);
            }
        }

        /// <summary>
        /// Ends a search: with no content info it behaves like a loading error; with content info
        /// it appends the infos to the track and then, unless a pause or stop was requested
        /// meanwhile, starts the download.
        /// </summary>
        private void OnContentLoadControllerContentInfoLoaded(ITrack track, IEnumerable<IContentInfo> contentInfos) {
            lock (_stateChangingLock) {
                if (track != _track.NativeTrack) {
                    return;
                }

                _contentLoadController.ContentInfoLoaded -= OnContentLoadControllerContentInfoLoaded;
                _contentLoadController.TrackLoadingErrorOccurred -= OnContentLoadControllerTrackLoadingErrorOccurred;
                _contentLoadController.TrackDequeued -= OnContentLoadControllerTrackDequeued;

                IsSearching = false;

                // A non-null but empty sequence also counts as no content, since FirstOrDefault
                // returns null for it.
                if (contentInfos == null || contentInfos.FirstOrDefault() == null) {
                    IsContentUnavailable = true;

                    if (IsPausing) {
                        IsPaused = false;
                        IsPausing = false;
                    } else if (IsCancellation) {
                        IsCancellation = false;
                    }

                    _applicationContext.StatisticsContext.Collector.CollectEvent(
                        EventType.DownloadTrackNotAvailable,
                        _trackDataString);
                } else {
                    IsContentUnavailable = false;
                    // Appending first is needed because StartDownloading reads the first entry of
                    // _track.ContentInfos.
                    _track.AppendContentInfo(contentInfos);

                    // A pause requested during the search leaves content known but no download, so
                    // IsPaused is set here without any downloader reporting it.
                    if (IsPausing) {
                        IsPaused = true;
                        IsPausing = false;
                        return;
                    }

                    if (IsCancellation) {
                        IsCancellation = false;
                        return;
                    }

                    StartDownloading();
                }
            }
        }

        /// <summary>
        /// Maps the downloader's State, Rate and Progress changes onto this view model's flags;
        /// notifications that arrive once _download is null are ignored.
        /// </summary>
        private void OnDownloaderPropertyChanged(Object sender, PropertyChangedEventArgs args) {
            lock (_stateChangingLock) {
                if (_download == null) {
                    return;
                }

                if (args.PropertyName == "State") {
                    if (_download.Downloader.State == ContentDownloaderState.Working) {
                        // DownloadTrackStartActual is sent here only when leaving the queue; a download
                        // that starts at once in StartDownloading sends it there instead, so each
                        // start is reported once.
                        if (IsQueued) {
                            CollectDownloadStartActualEvent();
                        }
                        IsQueued = false;
                        IsDownloading = true;
                        IsPaused = false;
                        IsPausing = false;
                    } else if (_download.Downloader.State == ContentDownloaderState.Paused) {
                        IsPaused = true;
                        IsPausing = false;
                        IsDownloading = false;
                    } else if (_download.Downloader.State == ContentDownloaderState.FinishedWithError) {
                        // A failed download is removed from the manager and detached, returning
                        // the flags to idle so the track can be started again.
                        _downloadManager.Remove(_download);
                        DetachFromDownload();
                        IsQueued = false;
                        IsDownloading = false;
                        IsPaused = false;
                        IsPausing = false;
                        Progress = 0;
                    } else if (_download.Downloader.State == ContentDownloaderState.Finished) {
                        // Captured before DetachFromDownload, because GetAdvancedDataString falls
                        // back to the plain track data once _download is null.
                        String advancedData = GetAdvancedDataString();

                        _downloadManager.Remove(_download);
                        DetachFromDownload();

                        // When a history entry exists it supplies the final path and size;
                        // otherwise the earlier DownloadingFilePath and estimated size stay.
                        LocalContentInfo localContentInfo = _historyStorage.Find(_track.NativeTrack);
                        if (localContentInfo != null) {
                            DownloadingFilePath = localContentInfo.Path;
                            _track.AppendContentInfo(new[] {localContentInfo});
                            FileSize = localContentInfo.Size;
                        }

                        IsFinished = true;
                        IsQueued = false;
                        IsDownloading = false;
                        IsPaused = false;
                        IsPausing = false;
                        Progress = 0;
                        // Runs after the flags are set and opens the file at DownloadingFilePath
                        // for writing.
                        WriteCorrectId3Tags();

                        _applicationContext.StatisticsContext.Collector.CollectEvent(EventType.DownloadTrackOk, advancedData);
                    } else if (_download.Downloader.State == ContentDownloaderState.Canceled) {
                        // Same capture as in the Finished branch, taken before DoStop detaches the
                        // download.
                        String advancedData = GetAdvancedDataString();

                        // A cancel reported by the downloader is treated as a failure:
                        // IsFinishedWithError is set, and DoStop removes the download and deletes
                        // the file at DownloadingFilePath.
                        IsFinishedWithError = true;
                        Progress = 0;
                        DoStop();

                        _applicationContext.StatisticsContext.Collector.CollectEvent(
                            EventType.DownloadTrackFailed, advancedData);
                    } 
                }
                else if (args.PropertyName == "Rate") {
                    // Rate and Progress updates are ignored once IsFinished is set.
                    if (!IsFinished) {
                        Rate = _download.Downloader.Rate;
                    }
                }
                else if (args.PropertyName == "Progress") {
                    if (!IsFinished) {
                        Progress = _download.Downloader.Progress;
                    }
                }
            }
        }

        /// <summary>
        /// Content info arriving from any source, such as the history lookup or a search, clears
        /// IsContentUnavailable; an empty list leaves the flag as it is.
        /// </summary>
        private void OnTrackPropertyChanged(Object sender, PropertyChangedEventArgs args) {
            lock (_stateChangingLock) {
                if (args.PropertyName == "ContentInfos") {
                    if (_track.ContentInfos != null && _track.ContentInfos.FirstOrDefault() != null) {
                        IsContentUnavailable = false;
                    }    
                }
            }
        }

        /// <summary>
        /// Asks DownloadPathProvider for the target path using the command parameter; an empty
        /// result abandons the start silently, after the error flag has been cleared. With no known
        /// content info the track is searched for first, otherwise the download begins at once.
        /// </summary>
        private void StartDownloadExecute(String path) {
            lock (_stateChangingLock) {
                if (!CanAcceptCommands || IsFinished || IsDownloading || IsPaused || IsQueued || IsSearching) {
                    return;
                }

                IsFinishedWithError = false;

                DownloadingFilePath = DownloadPathProvider.GetTrackDownloadPath(_applicationContext, _track,
                        path);

                if (String.IsNullOrEmpty(DownloadingFilePath)) {
                    return;
                }

                _applicationContext.StatisticsContext.Collector.CollectEvent(EventType.DownloadTrackStart,
                        _trackDataString);

                if (_track.ContentInfos == null || _track.ContentInfos.FirstOrDefault() == null) {
                    StartContentSearching();
                } else {
                    StartDownloading();
                }
            }
        }

        /// <summary>
        /// Same as StartDownloadExecute but reuses the DownloadingFilePath of the earlier attempt
        /// instead of asking DownloadPathProvider, so it does nothing for a track that never got a
        /// path.
        /// </summary>
        private void RetryDownloadExecute() {
            lock (_stateChangingLock) {
                if (!CanAcceptCommands || IsFinished || IsDownloading || IsPaused || IsQueued || IsSearching) { return; }

                IsFinishedWithError = false;
                if (String.IsNullOrEmpty(DownloadingFilePath))
                {
                    return;
                }

                _applicationContext.StatisticsContext.Collector.CollectEvent(EventType.DownloadTrackStart,
                        _trackDataString);

                if (_track.ContentInfos == null || _track.ContentInfos.FirstOrDefault() == null)
                {
                    StartContentSearching();
                }
                else
                {
                    StartDownloading();
                }
            }
        }

        /// <summary>
        /// Pauses whichever stage is active. An active download is paused on a background task and
        /// the flags finish changing when the downloader reports Paused; a queued download is
        /// forcibly removed and the track becomes Paused at once with no download; a search is
        /// removed from the content loader and completes in its callbacks.
        /// </summary>
        private void PauseDownloadExecute() {
            lock (_stateChangingLock) {
                if (!CanAcceptCommands || IsPaused || (!IsDownloading && !IsSearching && !IsQueued)) {
                    return;
                }

                // Blocks further commands until the pause takes effect; the queued branch clears
                // it again at once.
                IsPausing = true;

                if (IsDownloading) {
                    Task.Factory.StartNew(() => {
                        try {
                            _download.Downloader.Pause();
                        }
                        catch (Exception e) {
                            _logger.Error("Pause error: {0}", e.ToString());
                        }
                    });
                } else if (IsQueued) {
                    // Copied to a local because DetachFromDownload below sets _download to null,
                    // while the task may run later.
                    Download download = _download;
                    Task.Factory.StartNew(() => {
                        try {
                            _downloadManager.ForceRemove(download);
                        }
                        catch (Exception e) {
                            _logger.Error("ForceRemove error: {0}", e.ToString());
                        }
                    });
                    DetachFromDownload();
                    IsQueued = false;
                    IsPaused = true;
                    IsPausing = false;
                } else if (IsSearching) {
                    _contentLoadController.Remove(_track.NativeTrack);
                }
            }
        }

        private void ResumeDownloadExecute() {
            lock (_stateChangingLock) {
                if (!CanAcceptCommands || !IsPaused) {
                    return;
                }

                // A download paused by its downloader is resumed in place, and the flags change
                // when it reports Working. Without a download, the pause happened before one
                // existed, so the search or download starts anew.
                if (_download != null) {
                    _download.Downloader.Resume();
                } else if (_track.ContentInfos == null || _track.ContentInfos.FirstOrDefault() == null) {
                    IsPaused = false;
                    StartContentSearching();
                } else {
                    IsPaused = false;
                    StartDownloading();
                }
            }
        }

        /// <summary>
        /// Opens Explorer on the folder of a finished track; when the file itself exists the
        /// argument becomes "/select, " followed by the quoted path, so the file is selected in the
        /// window. Errors from starting Explorer are ignored.
        /// </summary>
        private void OpenFolderExecute() {
            lock (_stateChangingLock) {
                if (!IsFinished) {
                    return;
                }
                String folder = Path.GetDirectoryName(DownloadingFilePath);
                if (!String.IsNullOrEmpty(folder) && Directory.Exists(folder)) {
                    String fileArg = DownloadingFilePath;
                    String folderArg = folder;
                    if (File.Exists(fileArg)) {
                        fileArg = "\"" + fileArg + "\"";
                        folderArg = "/select, " + fileArg;
                    }
                    try { Process.Start("explorer.exe", folderArg); }
                    catch { }
                }
            }
        }

        /// <summary>
        /// Reports DownloadTrackCancel first, while _download still exists for
        /// GetAdvancedDataString. With a download, DoStop ends it; without one, a paused track
        /// simply leaves Paused, and a searching track is removed from the content loader with
        /// IsCancellation set until a callback clears it.
        /// </summary>
        private void StopDownloadExecute() {
            lock (_stateChangingLock) {
                if (!CanAcceptCommands || (!IsPaused && !IsQueued && !IsSearching && !IsDownloading)) {
                    return;
                }

                String advancedString = GetAdvancedDataString();
                _applicationContext.StatisticsContext.Collector.CollectEvent(EventType.DownloadTrackCancel,
                        advancedString);

                if (_download != null) {
                    DoStop();
                } else {
                    if (IsPaused) {
                        IsPaused = false;
                    } else {
                        IsCancellation = true;
                        _contentLoadController.Remove(_track.NativeTrack);
                    }
                }
            }
        }

        /// <summary>
        /// Called under the lock; subscribing before Enqueue means a result raised during Enqueue
        /// is not missed.
        /// </summary>
        private void StartContentSearching() {
            IsSearching = true;

            _contentLoadController.ContentInfoLoaded += OnContentLoadControllerContentInfoLoaded;
            _contentLoadController.TrackLoadingErrorOccurred += OnContentLoadControllerTrackLoadingErrorOccurred;
            _contentLoadController.TrackDequeued += OnContentLoadControllerTrackDequeued;

            _contentLoadController.Enqueue(_track.NativeTrack, false);
        }

        /// <summary>
        /// Requires _track.ContentInfos to be non-null, which callers check or have just filled,
        /// and uses only its first entry. A true result from Add is taken as queued, false as
        /// started at once. When the first entry is null nothing is added to the manager.
        /// </summary>
        private void StartDownloading() {
            _download = new Download {
                Info = _track.ContentInfos.FirstOrDefault()
            };
            _download.Track = _track.NativeTrack;

            if (_download.Info != null) {
                _download.TargetPath = DownloadingFilePath;
                if (_downloadManager.Add(_download)) {
                    IsQueued = true;
                }
                else {
                    IsDownloading = true;
                    CollectDownloadStartActualEvent();
                }

                _download.Downloader.PropertyChanged += OnDownloaderPropertyChanged;
            }
        }

        /// <summary>
        /// Detaches first so later downloader notifications are ignored, then force-removes and
        /// stops the download and deletes its file on a background task while the flags are reset
        /// immediately; errors inside the task are ignored.
        /// </summary>
        private void DoStop() {
            if (_download != null) {
                Download download = _download;
                DetachFromDownload();
                Task.Factory.StartNew(() => {
                                          try
                                          {
                                              _downloadManager.ForceRemove(download);
                                              download.Downloader.Stop();
                                              if (File.Exists(DownloadingFilePath)) {
                                                  WaitForFileAndDelete(DownloadingFilePath);
                                              }
                                          }
                                          catch { }
                                      });
                IsQueued = false;
                IsPaused = false;
                IsPausing = false;
                IsDownloading = false;
                Progress = 0;
            }
        }

        private void DetachFromDownload() {
            if (_download != null) {
                _download.Downloader.PropertyChanged -= OnDownloaderPropertyChanged;
                _download = null;
            }
        }

        /// <summary>
        /// Retries up to 40 times, sleeping 250 ms after each failed attempt, so a file that cannot
        /// yet be deleted gets about 40 * 250 = 10000 ms before giving up. The loop ends as soon as
        /// the file no longer exists.
        /// </summary>
        private void WaitForFileAndDelete(String file) {
            Int32 count = 0;
            while (count++ < 40) {
                try {
                    if (!File.Exists(file))
                        return;
                    File.Delete(DownloadingFilePath);
                }
                catch {
                    Thread.Sleep(250);
                }
            }
        }

        /// <summary>
        /// Bytes equal bits per second times seconds divided by 8. Example with zero duration:
        /// 196608 / 8 * 240 = 5898240 bytes.
        /// </summary>
        private Double CalculateEstimatedSize() {
            if (_track.Duration == TimeSpan.Zero) {
                return _averageBitrate / 8 * _averageDuration;
            }

            return _averageBitrate * _track.Duration.TotalSeconds / 8;
        }

        /// <summary>
        /// Commands are accepted only while no pause or cancellation is pending.
        /// </summary>
        private void UpdateCanAcceptCommands() {
            CanAcceptCommands = !_isPausing && !_isCancellation;
        }

        /// <summary>
        /// Uses DownloadingFilePath, or else the track's first content info when it is a
        /// LocalContentInfo, or else the history entry. The copy is named by
        /// DownloadPathProvider.GetTrackDefaultName, is skipped when source and destination resolve
        /// to the same full path compared ignoring case, and creates the target folder when needed.
        /// </summary>
        private void TryCopyTrackToFolder(String folder) {
            String path = DownloadingFilePath;

            if (String.IsNullOrEmpty(path)) {
                IContentInfo info = _track.ContentInfos.FirstOrDefault();
                if (info == null || !(info is LocalContentInfo)) {
                    info = _historyStorage.Find(_track.NativeTrack);
                }
                path = ((LocalContentInfo) info).Path;

                if (String.IsNullOrEmpty(path)) {
                    return;
                }
            }

            String destinationPath = Path.Combine(folder,
                DownloadPathProvider.GetTrackDefaultName(_track));

            if (String.Compare(Path.GetFullPath(path), Path.GetFullPath(destinationPath), true) == 0) {
                return;
            }

            try {
                if (!Directory.Exists(folder)) {
                    Directory.CreateDirectory(folder);
                }

                // File.Copy is called without overwrite, so an existing destination file makes it
                // throw; that and any other copy error is swallowed below.
                File.Copy(path, destinationPath);
            } catch (Exception) {
                //not handled
            }
        }

        /// <summary>
        /// Global pause, resume and cancel go through the ordinary command handlers, so the same
        /// guards and locking apply to each track.
        /// </summary>
        private void OnDownloadStateControllerPauseAll() {
            PauseDownloadExecute();
        }

        private void OnDownloadStateControllerResumeAll() {
            ResumeDownloadExecute();
        }

        private void OnDownloadStateControllerCancelAll() {
            StopDownloadExecute();
        }

        /// <summary>
        /// Maps the flags to one global state: searching, queued or downloading count as
        /// Dowloading, otherwise Paused or Idle, and only a change is reported. Example: pausing a
        /// queued track clears IsQueued first, reporting Dowloading to Idle, then sets IsPaused,
        /// reporting Idle to Paused.
        /// </summary>
        private void RegisterMyState(String name = null, Object value = null) {
            DownloadStateController.DownloadState state;
            if (IsSearching || IsQueued || IsDownloading) {
                state = DownloadStateController.DownloadState.Dowloading;
            } else if (IsPaused) {
                state = DownloadStateController.DownloadState.Paused;
            } else {
                state = DownloadStateController.DownloadState.Idle;
            }
            if (state != _previousState) {
                _downloadStateController.RegisterDownloadState(_previousState, state);
                _previousState = state;
            }
        }

        /// <summary>
        /// Without a download only the track data is returned. Otherwise builds "adat=" plus
        /// selector data, then "&amp;" and the track data. A YouTube downloader with a video entry
        /// adds its ContentSelectorInfo, CanBuyContent, TitleSimilarity to two decimals and
        /// DurationDifference, e.g. ",True,0.86," for a similarity of 0.856 in a culture using a
        /// decimal point; without an entry ContentSelectorInfo.MetadataEmpty is used, and any other
        /// downloader gets ContentSelectorInfo.PelriRenEntry.
        /// </summary>
        private String GetAdvancedDataString() {
            if (_download == null || _download.Downloader == null) {
                return _trackDataString;
            }

            YoutubeContentDownloader downloader = _download.Downloader as YoutubeContentDownloader;
            StringBuilder buffer = new StringBuilder("adat=");

            if (downloader != null) {
                YoutubeVideoEntry youtubeVideoEntry = downloader.YoutubeVideoEntry;
                if (youtubeVideoEntry == null) {
                    buffer.Append(ContentSelectorInfo.MetadataEmpty);
                } else {
                    buffer.Append(youtubeVideoEntry.ContentSelectorInfo);
                    buffer.AppendFormat(",{0},{1:F2},{2}", youtubeVideoEntry.CanBuyContent, youtubeVideoEntry.TitleSimilarity,
                        youtubeVideoEntry.DurationDifference);
                }
            } else {
                buffer.Append(ContentSelectorInfo.PelriRenEntry);
            }

            if (!String.IsNullOrEmpty(_trackDataString)) {
                buffer.Append("&");
                buffer.Append(_trackDataString);
            }

            return buffer.ToString();
        }

        /// <summary>
        /// Builds a tag from the track with artist, album and title in Unicode text encoding and
        /// the album year when known. All existing tags are deleted, including those addressed as
        /// versions (1, 0) and (1, 1), before the new tag is written as version (2, 3), replacing
        /// on conflict.
        /// </summary>
        private void WriteCorrectId3Tags() {
            using (Mp3File mp3 = new Mp3File(DownloadingFilePath, Mp3Permissions.Write)) {
                Id3Tag tag = new Id3Tag();
                if (tag.Artists.Value != null && tag.Artists.Value.Count > 0) {
                    tag.Artists.Value.Clear();
                }
                tag.Artists.Value.Add(_track.NativeTrack.ArtistName);
                tag.Artists.EncodingType = Id3TextEncoding.Unicode;
                tag.Album.Value = _track.Album.Name;
                tag.Album.EncodingType = Id3TextEncoding.Unicode;
                if (_track.Album.Year.HasValue) {
                    tag.Year.Value = _track.Album.Year;
                }
                tag.Title.Value = _track.Name;
                tag.Title.EncodingType = Id3TextEncoding.Unicode;
                mp3.DeleteAllTags();
                mp3.DeleteTag(1, 0);
                mp3.DeleteTag(1, 1);
                mp3.WriteTag(tag, 2, 3, WriteConflictAction.Replace);
            }
        }

        /// <summary>
        /// Marks the point where the download actually begins, as distinct from DownloadTrackStart,
        /// which is sent when a start or retry command is accepted, possibly before a search or
        /// queueing.
        /// </summary>
        private void CollectDownloadStartActualEvent() {
            _applicationContext.StatisticsContext.Collector.CollectEvent(EventType.DownloadTrackStartActual, _trackDataString);
        }

        #endregion

        /// <summary>
        /// Static NLog logger used by the background pause tasks to record failures.
        /// </summary>
        private static Logger _logger = LogManager.GetCurrentClassLogger();
    }
}
