using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using taltarex.Downloader.PluginCommons;
using taltarex.Downloader.UI.Models;
using taltarex.Downloader.UI.Search;
using taltarex.Tools;

namespace taltarex.Downloader.UI.Playback
{
    /// <summary>
    /// Plays the program's tracks through the content players, which are picked by the provider id
    /// of the content. A track with no content is looked up through the content load controller
    /// first, and the content found is announced through ContentInfoFound. The current content
    /// player's property changes are raised as this player's own.
    /// </summary>
    internal class TrackPlayer : ITrackPlayer
    {
        #region Fields

        private readonly Dictionary<object, IContentPlayer> _players;
        private readonly IContentLoadController _contentLoadController;

        private IContentPlayer _contentPlayer;
        private Track _currentTrack;
        private double _volume;

        // The track whose content is being looked up, and whether Play waits for the content
        // player to be ready.
        private ITrack _loadingTrack;
        private bool _playWhenInitialized;

        #endregion

        public TrackPlayer(Dictionary<object, IContentPlayer> players, IContentLoadController contentLoadController)
        {
            _players = players;
            _contentLoadController = contentLoadController;
            PlaylistIterator = new PlaylistIterator();

            // Only the track asked for last waits at the front of the queue.
            _contentLoadController.KeepSingleHighestPriorityTrack = true;
            _contentLoadController.ContentInfoLoaded += OnContentInfoLoaded;
            _contentLoadController.TrackLoadingErrorOccurred += OnTrackLoadingErrorOccurred;
            _contentLoadController.TrackDequeued += OnTrackDequeued;

            // One player may serve several providers, so each is watched once.
            foreach (IContentPlayer player in players.Values.Distinct())
            {
                player.PropertyChanged += OnContentPlayerPropertyChanged;
                player.ErrorOccured += exception => OnContentPlayerErrorOccured(player, exception);
            }
        }

        #region Properties

        /// <summary>
        /// True while the track's content is looked up and while the content player opens it.
        /// </summary>
        public bool IsInitialization
        {
            get { return _loadingTrack != null || (_contentPlayer != null && _contentPlayer.IsInitialization); }
        }

        public bool IsInitialized
        {
            get { return _contentPlayer != null && _contentPlayer.IsInitialized; }
        }

        public bool IsPlayed
        {
            get { return _contentPlayer != null && _contentPlayer.IsPlayed; }
        }

        public bool IsFinished
        {
            get { return _contentPlayer != null && _contentPlayer.IsFinished; }
        }

        public TimeSpan Position
        {
            get { return _contentPlayer != null ? _contentPlayer.Position : TimeSpan.Zero; }
        }

        public TimeSpan Duration
        {
            get { return _contentPlayer != null ? _contentPlayer.Duration : TimeSpan.Zero; }
        }

        public TimeSpan Downloaded
        {
            get { return _contentPlayer != null ? _contentPlayer.Downloaded : TimeSpan.Zero; }
        }

        /// <summary>
        /// Goes to every content player, so the next one in use plays at the same level.
        /// </summary>
        public double Volume
        {
            get { return _volume; }
            set
            {
                _volume = value;
                foreach (IContentPlayer player in _players.Values.Distinct())
                {
                    player.Volume = value;
                }
                NotifyPropertyChanged("Volume");
            }
        }

        public PlaylistIterator PlaylistIterator { get; set; }

        /// <summary>
        /// A new track frees the content of the one before; its own content is opened on Play.
        /// The change is announced first, so the track before is seen leaving with its position,
        /// and the reset state that follows belongs to the new track.
        /// </summary>
        public Track CurrentTrack
        {
            get { return _currentTrack; }
            set
            {
                if (_currentTrack == value)
                {
                    return;
                }

                _currentTrack = value;
                PlaylistIterator.CurrentTrack = value;
                NotifyPropertyChanged("CurrentTrack");

                _playWhenInitialized = false;
                SetLoadingTrack(null);
                if (_contentPlayer != null)
                {
                    _contentPlayer.Reset();
                    _contentPlayer = null;
                }
            }
        }

        #endregion

        #region Methods

        /// <summary>
        /// Plays once the content is ready: the track's own, else the content that the load
        /// controller finds for it.
        /// </summary>
        public void Play()
        {
            if (CurrentTrack == null)
            {
                return;
            }
            if (IsInitialized)
            {
                _contentPlayer.Play();
                return;
            }

            _playWhenInitialized = true;
            if (IsInitialization)
            {
                return;
            }
            if (CurrentTrack.ContentInfos.FirstOrDefault() == null)
            {
                SetLoadingTrack(CurrentTrack.NativeTrack);
                _contentLoadController.Enqueue(CurrentTrack.NativeTrack, true);
            }
            else
            {
                InitializeContentPlayer(CurrentTrack.ContentInfos);
            }
        }

        public void Pause()
        {
            _playWhenInitialized = false;
            if (_contentPlayer != null)
            {
                _contentPlayer.Pause();
            }
        }

        public void Seek(TimeSpan position)
        {
            if (_contentPlayer != null)
            {
                _contentPlayer.Seek(position);
            }
        }

        public void Stop()
        {
            _playWhenInitialized = false;
            if (_contentPlayer != null)
            {
                _contentPlayer.Stop();
            }
        }

        public void Next()
        {
            PlayTrack(PlaylistIterator.NextTrack());
        }

        public void Previous()
        {
            PlayTrack(PlaylistIterator.PreviousTrack());
        }

        private void PlayTrack(Track track)
        {
            if (track == null)
            {
                return;
            }
            Stop();
            CurrentTrack = track;
            Play();
        }

        /// <summary>
        /// The first content, in the given order, whose provider has a player is opened; with
        /// none, the content is unavailable.
        /// </summary>
        private void InitializeContentPlayer(IEnumerable<IContentInfo> contentInfos)
        {
            IContentInfo contentInfo = contentInfos.FirstOrDefault(info => info.ProviderId != null && _players.ContainsKey(info.ProviderId));
            if (contentInfo == null)
            {
                ErrorOccured.Raise(this, new TrackPlayerException(TrackPlayerException.ErrorKind.ContentUnavailable));
                return;
            }
            _contentPlayer = _players[contentInfo.ProviderId];
            _contentPlayer.Initialize(contentInfo);
        }

        private void SetLoadingTrack(ITrack track)
        {
            if (_loadingTrack == track)
            {
                return;
            }
            _loadingTrack = track;
            NotifyPropertyChanged("IsInitialization");
        }

        private void NotifyPropertyChanged(string propertyName)
        {
            PropertyChanged.Raise(this, new PropertyChangedEventArgs(propertyName));
        }

        #endregion

        #region Event handlers

        private void OnContentInfoLoaded(ITrack track, IEnumerable<IContentInfo> contentInfos)
        {
            if (_loadingTrack == null || track != _loadingTrack)
            {
                return;
            }

            ContentInfoFound.Raise(this, contentInfos);
            // The content player takes over IsInitialization before the lookup ends. Nothing
            // found is content unavailable.
            InitializeContentPlayer((contentInfos ?? Enumerable.Empty<IContentInfo>()).OrderByDescending(info => info.Rank));
            SetLoadingTrack(null);
        }

        private void OnTrackLoadingErrorOccurred(ITrack track, Exception exception)
        {
            if (_loadingTrack == null || track != _loadingTrack)
            {
                return;
            }

            SetLoadingTrack(null);
            ErrorOccured.Raise(this, new TrackPlayerException(TrackPlayerException.ErrorKind.ContentUnavailable, exception));
        }

        /// <summary>
        /// A lookup taken out of the queue ends without content and without an error.
        /// </summary>
        private void OnTrackDequeued(ITrack track)
        {
            if (_loadingTrack == null || track != _loadingTrack)
            {
                return;
            }

            _playWhenInitialized = false;
            SetLoadingTrack(null);
        }

        private void OnContentPlayerPropertyChanged(object sender, PropertyChangedEventArgs args)
        {
            if (sender != _contentPlayer)
            {
                return;
            }

            NotifyPropertyChanged(args.PropertyName);
            if (args.PropertyName == "IsInitialized" && _contentPlayer.IsInitialized && _playWhenInitialized)
            {
                _playWhenInitialized = false;
                _contentPlayer.Play();
            }
        }

        private void OnContentPlayerErrorOccured(IContentPlayer player, Exception exception)
        {
            if (player != _contentPlayer)
            {
                return;
            }

            _playWhenInitialized = false;
            var error = player.IsInitialized ? TrackPlayerException.ErrorKind.PlaybackError : TrackPlayerException.ErrorKind.PlayerInitializationFailed;
            ErrorOccured.Raise(this, new TrackPlayerException(error, exception));
        }

        #endregion

        #region Events

        public event PropertyChangedEventHandler PropertyChanged;

        public event GenericEventHandler<object, Exception> ErrorOccured;

        public event GenericEventHandler<object, IEnumerable<IContentInfo>> ContentInfoFound;

        #endregion
    }
}
