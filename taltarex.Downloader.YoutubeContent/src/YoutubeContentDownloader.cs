/*
 * Turns one queued download into a finished file. Start builds and runs a background task that
 * asks the context's selector to pick a YouTube entry for the content's standard entry. The task
 * then either re-encodes the selected track to MP3 with BASS and LAME or moves it beside the
 * target path under a free name. Progress and state go out through PropertyChanged, and the
 * outcome through Finished or ErrorOccured. Track provider progress is blended with conversion
 * progress in UpdateProgress. Pause, Resume and Stop forward to the shared processing context.
 */
using System.Runtime.InteropServices;
using Un4seen.Bass;
using Un4seen.Bass.AddOn.Aac;
using Un4seen.Bass.Misc;

namespace taltarex.Downloader.YoutubeContentSearcher
{
    using System;
    using System.ComponentModel;
    using System.IO;
    using System.Linq;
    using System.Threading.Tasks;

    using Entries;

    using Infrastructure;

    using MyDownloader.Core;

    using PluginCommons;

    using Tools;

    public class YoutubeContentDownloader : IContentDownloader
    {
        /// <summary>
        /// LAME_UseCustomOptionsOnly is set, so this string is the whole option set passed to LAME.
        /// The -b 256 option asks for a 256 kbit/s bitrate.
        /// </summary>
        private const string EncoderLameCustomOptions = "-h --noreplaygain -b 256 --priority 0";

        #region Var
        private const double ExponentDegree = -0.7;

        private double _rate;

        private double _progress;

        private long _transfered;

        private TimeSpan _left;

        private long _fileSize;

        private bool _isQueued;

        private ContentDownloaderState _state;

        private Download _downloadInfo;

        private YoutubeContentDownloadContext _downloadContext;

        private YoutubeContentInfo _contentInfo;

        /// <summary>
        /// Holds the entry chosen by the selector. It is null until the task has run Select, and it
        /// is exposed through YoutubeVideoEntry.
        /// </summary>
        private YoutubeVideoEntry _result;

        /// <summary>
        /// Initialize creates this task without starting it, and Start starts it, so each call to
        /// Start builds a fresh task.
        /// </summary>
        private Task _selectorTask;

        /// <summary>
        /// Holds the fraction of the source decoded during MP3 conversion, computed as decodedBytes
        /// / length. It stays 0 when no conversion runs.
        /// </summary>
        private double _convertProgress;
        #endregion

        #region events

        public event GenericEventHandler<IContentDownloader> Finished;

        public event GenericEventHandler<Exception> ErrorOccured;

        public event PropertyChangedEventHandler PropertyChanged;

        #endregion

        #region ctor

        public YoutubeContentDownloader(Download downloadInfo, YoutubeContentDownloadContext downloadContext)
        {
            State = ContentDownloaderState.Initial;
            _downloadInfo = downloadInfo;

            _downloadContext = downloadContext;
            // Progress reported by the track provider arrives through this handler and feeds the
            // combined Progress value.
            _downloadContext.TrackProvider.PropertyChanged += this.OnTrackProviderPropertyChanged;
        }
        #endregion

        #region properties

        public double Rate
        {
            get
            {
                return _rate;
            }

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

        public double Progress
        {
            get
            {
                return _progress;
            }

            // Like every setter here, this one returns early on an unchanged value, so
            // PropertyChanged fires only on a real change.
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
            get
            {
                return _transfered;
            }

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
            get
            {
                return _left;
            }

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
            get
            {
                return _fileSize;
            }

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
            get
            {
                return _isQueued;
            }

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
            get
            {
                return _state;
            }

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

        public YoutubeVideoEntry YoutubeVideoEntry
        {
            get
            {
                return _result;
            }
        }
        #endregion

        #region public API

        /// <summary>
        /// Initialize must run first because it creates the task. The task runs the whole select,
        /// save and notify sequence off the caller's thread.
        /// </summary>
        public void Start()
        {
            Initialize();

            _selectorTask.Start();
        }

        /// <summary>
        /// Nothing here touches the task itself. Only the processing context is told to cancel, and
        /// the task sees this only where it consults that context, such as CheckProcessState in the
        /// conversion loop.
        /// </summary>
        public void Stop()
        {
            _downloadContext.DownloadProcessingContext.Cancel();
        }

        /// <summary>
        /// State becomes Paused at once, whether or not the work has yet reached a point where it
        /// consults the context.
        /// </summary>
        public void Pause()
        {
            _downloadContext.DownloadProcessingContext.Pause();
            State = ContentDownloaderState.Paused;
        }

        public void Resume()
        {
            _downloadContext.DownloadProcessingContext.Resume();
            State = ContentDownloaderState.Working;
        }

        #endregion

        #region private methods

        private void Initialize()
        {
            // This is an 'as' cast. If Info is not a YoutubeContentInfo, _contentInfo is null, and
            // the Select call inside the task throws into the FinishedWithError path.
            _contentInfo = _downloadInfo.Info as YoutubeContentInfo;

            // LongRunning hints that the scheduler should give this blocking work its own thread
            // instead of a pool thread.
            _selectorTask = new Task(
                () =>
                    {
                        State = ContentDownloaderState.Working;
                        try
                        {
                            _result = _downloadContext.Selector.Select(
                                _contentInfo.StandardEntry,
                                _contentInfo.YoutubeEntries);

                            // Without a selected entry there is nothing to save, with or without
                            // conversion.
                            if (_result == null)
                            {
                                throw new Exception("No video entry has been selected");
                            }

                            // TargetPath may point into a folder that does not exist yet. The
                            // folder is created before the encoder writes there or File.Move
                            // places a file there.
                            var outputFolder = Path.GetDirectoryName(_downloadInfo.TargetPath);
                            if (!Directory.Exists(outputFolder))
                            {
                                Directory.CreateDirectory(outputFolder);
                            }

                            // ConvertToMp3 decides between re-encoding into an MP3 at the target
                            // path and keeping the downloaded container unchanged.
                            if (_downloadContext.ConvertToMp3)
                            {
                                ConvertOutputToMp3(_result.LocalEntry.TrackPath, _downloadInfo.TargetPath);
                            }
                            else
                            {
                                // original file extension
                                var fileExtension = Path.GetExtension(_result.LocalEntry.TrackPath);

                                // change output file path extension
                                var localOutputFileName = Path.GetFileNameWithoutExtension(_downloadInfo.TargetPath);
                                var newOutputFilePath = Path.Combine(outputFolder, $"{localOutputFileName}{fileExtension}");
                                // Name collisions get a numeric suffix. For example, target
                                // C:\music\song.mp3 with a downloaded .m4a tries song.m4a, then
                                // song_1.m4a, then song_2.m4a, until a name is free.
                                var fileIndex = 1;
                                while (File.Exists(newOutputFilePath))
                                {
                                    newOutputFilePath = Path.Combine(outputFolder, $"{localOutputFileName}_{fileIndex}{fileExtension}");
                                    fileIndex++;
                                }

                                // The move consumes the downloaded file, so LocalEntry.TrackPath
                                // no longer names an existing file afterwards.
                                File.Move(_result.LocalEntry.TrackPath, newOutputFilePath);

                                // TargetPath is rewritten so Finished handlers see the real file
                                // name and extension rather than the requested ones.
                                _downloadInfo.TargetPath = newOutputFilePath;
                            }

                            State = ContentDownloaderState.Finished;
                            if(Finished!=null)
                            {
                                Finished(this);
                                State = ContentDownloaderState.Finished;
                            }
                        }
                        catch (OperationCanceledException)
                        {
                            // On cancellation Finished is still raised, but before State turns
                            // Canceled, so handlers see the earlier state.
                            if (Finished != null)
                            {
                                Finished(this);
                            }

                            State = ContentDownloaderState.Canceled;
                        }
                        catch (Exception error)
                        {
                            // State is set to FinishedWithError before ErrorOccured fires, so handlers see
                            // it.
                            State = ContentDownloaderState.FinishedWithError;
                            if (ErrorOccured != null)
                            {
                                ErrorOccured(error);
                            }
                        }
                        // This runs after whichever of the success, cancellation or error branches
                        // completed, so the cache is cleared however the task ended.
                        _downloadContext.CacheController.ClearCache();
                    }, 
                    TaskCreationOptions.LongRunning);
        }

        /// <summary>
        /// Decodes the source file with the BASS AAC add-on and passes the samples through LAME
        /// into an MP3, updating conversion progress on every block.
        /// </summary>
        private void ConvertOutputToMp3(string sourceFile, string destinationPath)
        {
            // A collision-free name is chosen first and stored in TargetPath, so the file actually
            // written is the one that gets reported.
            DestinationPath(ref destinationPath);

            _downloadInfo.TargetPath = destinationPath;

            // create a decoding stream channel from a mp4 file 
            int stream = BassAac.BASS_AAC_StreamCreateFile(sourceFile, 0, 0,
                BASSFlag.BASS_SAMPLE_FLOAT | BASSFlag.BASS_STREAM_DECODE);

            // check for errors
            if (stream == 0)
            {
                // get the error code
                BASSError errorCode = Bass.BASS_ErrorGetCode();
                // BASS signals failure by returning a 0 handle. The error code is added to the
                // message, which reaches ErrorOccured through the task's catch.
                throw new Exception("BASS stream creating has been finished with error: " + errorCode);
            }

            // allocate some memory for decoding processing 
            IntPtr buffer = Marshal.AllocCoTaskMem(65535);

            // The finally frees the decode buffer and the BASS stream even when the encoder fails
            // to start or the loop throws.
            try
            {
                // EncoderLAME is bound to the decoding stream, so data pulled from that stream by
                // BASS_ChannelGetData is passed to the encoder.
                using (var encoderLame = new EncoderLAME(stream))
                {
                    encoderLame.LAME_UseCustomOptionsOnly = true;

                    // encoder params
                    encoderLame.LAME_CustomOptions = EncoderLameCustomOptions;

                    // output encoding stream to a mp3 file 
                    encoderLame.InputFile = null;
                    // InputFile is left null and OutputFile is set, so the encoder takes its input
                    // from the channel and writes the MP3 to destinationPath.
                    encoderLame.OutputFile = destinationPath;

                    // start encoding as specified of the above options 
                    if (!encoderLame.Start(null, IntPtr.Zero, false))
                    {
                        throw new Exception("LAME encoder starting has been finished with error: " + Bass.BASS_ErrorGetCode());
                    }

                    // loop until the whole stream has been decoded
                    long length = Bass.BASS_ChannelGetLength(stream);
                    // Byte counts accumulate across passes. For example, after 76 full reads of
                    // 65,535 bytes from a 10,000,000-byte stream, 4,980,660 / 10,000,000 gives
                    // about 0.498.
                    long decodedBytes = 0;
                    // A decode stream stays BASS_ACTIVE_PLAYING until its end is reached, so the
                    // loop ends once the source is used up.
                    while (Bass.BASS_ChannelIsActive(stream) == BASSActive.BASS_ACTIVE_PLAYING)
                    {
                        // Polling on every block lets a pause or cancel on the processing context
                        // take effect during the conversion, not only after it.
                        _downloadContext.DownloadProcessingContext.CheckProcessState();

                        // decode data from a stream to memory
                        decodedBytes += Bass.BASS_ChannelGetData(stream, buffer, 65535);

                        _convertProgress = (double)decodedBytes / length;
                        UpdateProgress();
                    }

                    // Encoding is stopped while the stream is still alive. The stream itself is
                    // freed only afterwards, in the finally.
                    encoderLame.Stop();
                }
            }
            finally
            {
                Marshal.FreeCoTaskMem(buffer);
                Bass.BASS_StreamFree(stream);
            }
        }

        private void OnTrackProviderPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (sender != null && e.PropertyName == "Progress")
            {
                UpdateProgress();
            }
        }

        /// <summary>
        /// Progress is on a 0 to 100 scale, and with conversion the track provider and the
        /// conversion each get half. For example, provider 1.0 and conversion 0.4 give 50 + 20 =
        /// 70; without conversion, provider 0.3 gives 30.
        /// </summary>
        private void UpdateProgress()
        {
            this.Progress = _downloadContext.ConvertToMp3
                ? _downloadContext.TrackProvider.Progress * 50 + _convertProgress * 50
                : _downloadContext.TrackProvider.Progress * 100;
        }

        private void OnPropertyChanged(string fieldName)
        {
            if (this.PropertyChanged != null)
            {
                this.PropertyChanged(this, new PropertyChangedEventArgs(fieldName));
            }
        }

        /// <summary>
        /// Replaces destinationPath in place with the first free name. fileInfo keeps the original
        /// name, so suffixes do not stack: if song.mp3 is taken it tries song_1.mp3, then
        /// song_2.mp3, never song_1_1.mp3.
        /// </summary>
        private  void DestinationPath(ref string destinationPath)
        {
            var fileInfo = new FileInfo(destinationPath);
            var fileIndex = 1;
            while (File.Exists(destinationPath))
            {
                var fileName = $"{fileInfo.Name.Replace(".mp3", string.Empty)}_{fileIndex}.mp3";
                destinationPath = Path.Combine(fileInfo.DirectoryName, fileName);
                fileIndex++;
            }
        }

        #endregion
    }
}
