using System;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using taltarex.Downloader.ContentSearch;
using taltarex.Downloader.PluginCommons;
using taltarex.Downloader.YoutubeContentSearcher;
using taltarex.Tools;
using Un4seen.Bass;

namespace taltarex.Downloader.Playback
{
    /// <summary>
    /// Plays one piece of web or local content at a time through BASS. Initialize opens the stream
    /// on a worker thread, because BASS blocks while it buffers a web stream. While a stream is
    /// open, a timer wakes every UpdateInterval to read its position, how much of it is downloaded
    /// and whether it has ended.
    /// </summary>
    public class SleeperPlayer : IContentPlayer, IDisposable
    {
        #region Constants

        private const int UpdateInterval = 200;

        #endregion

        #region Fields

        private readonly object _lock = new object();
        private readonly Timer _timer;

        private int _stream;
        private bool _isWebStream;

        // Each Initialize and Reset starts a new session, so a stream that opens for an earlier
        // one is freed at once.
        private int _session;

        private bool _isInitialization;
        private bool _isInitialized;
        private bool _isPlayed;
        private bool _isFinished;
        private TimeSpan _position;
        private TimeSpan _duration;
        private TimeSpan _downloaded;
        private double _volume = 100;

        #endregion

        public SleeperPlayer()
        {
            _timer = new Timer(OnTimerTick, null, Timeout.Infinite, Timeout.Infinite);
        }

        #region Properties

        public bool IsInitialization
        {
            get { return _isInitialization; }
            private set { SetProperty(ref _isInitialization, value, "IsInitialization"); }
        }

        public bool IsInitialized
        {
            get { return _isInitialized; }
            private set { SetProperty(ref _isInitialized, value, "IsInitialized"); }
        }

        public bool IsPlayed
        {
            get { return _isPlayed; }
            private set { SetProperty(ref _isPlayed, value, "IsPlayed"); }
        }

        public bool IsFinished
        {
            get { return _isFinished; }
            private set { SetProperty(ref _isFinished, value, "IsFinished"); }
        }

        public TimeSpan Position
        {
            get { return _position; }
            private set { SetProperty(ref _position, value, "Position"); }
        }

        public TimeSpan Duration
        {
            get { return _duration; }
            private set { SetProperty(ref _duration, value, "Duration"); }
        }

        public TimeSpan Downloaded
        {
            get { return _downloaded; }
            private set { SetProperty(ref _downloaded, value, "Downloaded"); }
        }

        /// <summary>
        /// A percentage, as the volume control gives it; BASS takes it as 0 to 1.
        /// </summary>
        public double Volume
        {
            get { return _volume; }
            set
            {
                lock (_lock)
                {
                    if (_stream != 0)
                    {
                        Bass.BASS_ChannelSetAttribute(_stream, BASSAttribute.BASS_ATTRIB_VOL, (float)(value / 100));
                    }
                    SetProperty(ref _volume, value, "Volume");
                }
            }
        }

        public IContentInfo CurrentContentInfo { get; private set; }

        #endregion

        #region Methods

        public void Initialize(IContentInfo contentInfo)
        {
            if (contentInfo == null)
            {
                throw new ArgumentNullException("contentInfo");
            }

            int session;
            lock (_lock)
            {
                Reset();
                session = _session;
                CurrentContentInfo = contentInfo;
                IsInitialization = true;
            }
            ThreadPool.QueueUserWorkItem(state => Open(contentInfo, session));
        }

        /// <summary>
        /// Frees the stream; the player is as new, with its volume kept.
        /// </summary>
        public void Reset()
        {
            lock (_lock)
            {
                _session++;
                _timer.Change(Timeout.Infinite, Timeout.Infinite);
                if (_stream != 0)
                {
                    Bass.BASS_StreamFree(_stream);
                    _stream = 0;
                }
                CurrentContentInfo = null;
                IsInitialization = false;
                IsInitialized = false;
                IsPlayed = false;
                IsFinished = false;
                Position = TimeSpan.Zero;
                Duration = TimeSpan.Zero;
                Downloaded = TimeSpan.Zero;
            }
        }

        /// <summary>
        /// A finished stream plays again from its start.
        /// </summary>
        public void Play()
        {
            lock (_lock)
            {
                if (!IsInitialized || IsPlayed)
                {
                    return;
                }
                if (!Bass.BASS_ChannelPlay(_stream, IsFinished))
                {
                    ErrorOccured.Raise(new InvalidOperationException("BASS error " + Bass.BASS_ErrorGetCode()));
                    return;
                }
                IsFinished = false;
                IsPlayed = true;
            }
        }

        public void Pause()
        {
            lock (_lock)
            {
                if (!IsPlayed)
                {
                    return;
                }
                Bass.BASS_ChannelPause(_stream);
                IsPlayed = false;
                UpdateState();
            }
        }

        /// <summary>
        /// A web stream can be sought only within what is downloaded.
        /// </summary>
        public void Seek(TimeSpan position)
        {
            lock (_lock)
            {
                if (!IsInitialized)
                {
                    return;
                }
                if (position > Downloaded)
                {
                    position = Downloaded;
                }
                Bass.BASS_ChannelSetPosition(_stream, position.TotalSeconds);
                IsFinished = false;
                UpdateState();
            }
        }

        /// <summary>
        /// Stops and goes back to the start.
        /// </summary>
        public void Stop()
        {
            lock (_lock)
            {
                if (!IsInitialized)
                {
                    return;
                }
                Bass.BASS_ChannelStop(_stream);
                Bass.BASS_ChannelSetPosition(_stream, 0d);
                IsPlayed = false;
                UpdateState();
            }
        }

        public void Dispose()
        {
            Reset();
            _timer.Dispose();
        }

        /// <summary>
        /// Runs on a worker thread. A stream that cannot be opened is reported through
        /// ErrorOccured after IsInitialization turns false.
        /// </summary>
        private void Open(IContentInfo contentInfo, int session)
        {
            var localContentInfo = contentInfo as ILocalContentInfo;
            string source = localContentInfo != null ? localContentInfo.Path : GetUrl(contentInfo);
            int stream = 0;
            if (localContentInfo != null)
            {
                stream = Bass.BASS_StreamCreateFile(source, 0, 0, BASSFlag.BASS_DEFAULT);
            }
            else if (source != null)
            {
                stream = Bass.BASS_StreamCreateURL(source, 0, BASSFlag.BASS_DEFAULT, null, IntPtr.Zero);
            }
            Exception error = stream == 0
                ? new InvalidOperationException(source == null ? "No address to play" : "BASS error " + Bass.BASS_ErrorGetCode() + " for " + source)
                : null;

            lock (_lock)
            {
                if (session != _session)
                {
                    if (stream != 0)
                    {
                        Bass.BASS_StreamFree(stream);
                    }
                    return;
                }
                if (error != null)
                {
                    IsInitialization = false;
                    ErrorOccured.Raise(error);
                    return;
                }

                _stream = stream;
                _isWebStream = localContentInfo == null;
                Bass.BASS_ChannelSetAttribute(_stream, BASSAttribute.BASS_ATTRIB_VOL, (float)(Volume / 100));
                Duration = TimeSpan.FromSeconds(Bass.BASS_ChannelBytes2Seconds(_stream, Bass.BASS_ChannelGetLength(_stream)));
                UpdateState();
                IsInitialized = true;
                IsInitialization = false;
                _timer.Change(UpdateInterval, UpdateInterval);
            }
        }

        /// <summary>
        /// VK gives the file's address; YouTube gives the media link of its top video, the only
        /// one that it looks up.
        /// </summary>
        private static string GetUrl(IContentInfo contentInfo)
        {
            var vkContentInfo = contentInfo as ContentInfo;
            if (vkContentInfo != null)
            {
                return vkContentInfo.Url;
            }
            var youtubeContentInfo = contentInfo as YoutubeContentInfo;
            if (youtubeContentInfo != null && youtubeContentInfo.YoutubeEntries != null)
            {
                return youtubeContentInfo.YoutubeEntries.Select(entry => entry.PlaybackUrl).FirstOrDefault();
            }
            return null;
        }

        private void OnTimerTick(object state)
        {
            lock (_lock)
            {
                if (_stream == 0)
                {
                    return;
                }
                UpdateState();
                if (IsPlayed && Bass.BASS_ChannelIsActive(_stream) == BASSActive.BASS_ACTIVE_STOPPED)
                {
                    IsPlayed = false;
                    IsFinished = true;
                }
            }
        }

        /// <summary>
        /// Downloaded is the share of the file that BASS has fetched, as playback time; a local
        /// file is there whole.
        /// </summary>
        private void UpdateState()
        {
            Position = TimeSpan.FromSeconds(Bass.BASS_ChannelBytes2Seconds(_stream, Bass.BASS_ChannelGetPosition(_stream)));
            if (!_isWebStream)
            {
                Downloaded = Duration;
                return;
            }
            long end = Bass.BASS_StreamGetFilePosition(_stream, BASSStreamFilePosition.BASS_FILEPOS_END);
            long downloaded = Bass.BASS_StreamGetFilePosition(_stream, BASSStreamFilePosition.BASS_FILEPOS_DOWNLOAD);
            Downloaded = end > 0 ? TimeSpan.FromTicks((long)(Duration.Ticks * Math.Min(1, (double)downloaded / end))) : Duration;
        }

        private void SetProperty<T>(ref T field, T value, string propertyName)
        {
            if (Equals(field, value))
            {
                return;
            }
            field = value;
            PropertyChanged.Raise(this, new PropertyChangedEventArgs(propertyName));
        }

        #endregion

        #region Events

        public event PropertyChangedEventHandler PropertyChanged;

        public event GenericEventHandler<Exception> ErrorOccured;

        #endregion
    }
}
