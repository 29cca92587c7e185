/*
 * Subscribes in the constructor to the shared player and its playlist iterator, and turns their
 * change notifications into bindable read-only properties through private setters. Commands go the
 * other way, calling Play, Pause, Next and Previous on that same player. Volume is the one value
 * driven by the UI: its setter clamps it and pushes it into both the player and user settings.
 * HasNext, HasPrevious and Volume get starting values in the constructor. IsReady, IsPlayed, the
 * names, Duration and Progress keep their defaults until the player raises a matching
 * notification.
 */
using System;
using System.ComponentModel;
using System.Windows.Input;
using System.Windows.Threading;
using Common.Commands;
using taltarex.Downloader.UI.Contexts;
using taltarex.Downloader.UI.Playback;

namespace taltarex.Downloader.UI.ViewModels
{
    /// <summary>
    /// Mirrors the shared ITrackPlayer's state into bindable properties and forwards the play,
    /// pause, next and previous commands to it.
    /// </summary>
    class PlaybackViewModel : UiSyncedViewModel
    {
        /// <summary>
        /// Created lazily by the command getters and then kept, so every read of a command property
        /// returns the same instance.
        /// </summary>
        private DelegateCommand _playCommand;
        private DelegateCommand _pauseCommand;

        /// <summary>
        /// Mirror the player's IsPlayed and IsInitialized. Both start false and change only in
        /// TrackPlayerOnPropertyChanged, and together they gate PlayCommandExecute and
        /// PauseCommandExecute.
        /// </summary>
        private bool _isPlayed;
        private bool _isReady;

        /// <summary>
        /// Duration and Progress stay at zero until the player reports Duration or Position, while
        /// _volume is filled from user settings in the constructor.
        /// </summary>
        private TimeSpan _duration;
        private double _progress;
        private double _volume;

        private string _artistName;
        private string _trackName;

        private IApplicationContext _applicationContext;

        /// <summary>
        /// Read once from PlaybackContext in the constructor. Every command and handler afterwards
        /// uses this reference, so the view model stays tied to that player instance.
        /// </summary>
        private ITrackPlayer _trackPlayer;

        public PlaybackViewModel(IApplicationContext applicationContext)
            : base(applicationContext.GlobalContext.MainDispatcher)
        {
            if (applicationContext == null)
            {
                throw new ArgumentNullException("applicationContext");
            }

            _applicationContext = applicationContext;
            _trackPlayer = _applicationContext.PlaybackContext.Player;
            _trackPlayer.PropertyChanged += TrackPlayerOnPropertyChanged;

            // HasNext and HasPrevious start from the iterator's current values and follow its
            // change notifications.
            _trackPlayer.PlaylistIterator.PropertyChanged += OnPlaylistIteratorPropertyChanged;
            // Without this read, both flags would stay false until the iterator next reports a
            // change.
            HasNext = _trackPlayer.PlaylistIterator.HasNextTrack;
            HasPrevious = _trackPlayer.PlaylistIterator.HasPreviousTrack;
            // Assigned through the property so the saved level is clamped, passed to the player
            // and written back to settings.
            Volume = _applicationContext.GlobalContext.UserSettings.VolumeLevel;
        }

        /// <summary>
        /// The private setter leaves the player handler as the only writer, so bindings can read
        /// readiness but not force it.
        /// </summary>
        public bool IsReady
        {
            get
            {
                return _isReady;
            }
            private set
            {
                if (_isReady == value)
                {
                    return;
                }

                _isReady = value;
                NotifyPropertyChanged("IsReady");
            }
        }

        public bool IsPlayed
        {
            get
            {
                return _isPlayed;
            }
            private set
            {
                if (_isPlayed == value)
                {
                    return;
                }

                _isPlayed = value;
                NotifyPropertyChanged("IsPlayed");
            }
        }


        private bool _hasNext;
        public bool HasNext
        {
            get
            {
                return _hasNext;
            }
            private set
            {
                if (_hasNext == value)
                {
                    return;
                }

                _hasNext = value;
                NotifyPropertyChanged("HasNext");
            }
        }

        private bool _hasPrevious;
        public bool HasPrevious
        {
            get
            {
                return _hasPrevious;
            }
            private set
            {
                if (_hasPrevious == value)
                {
                    return;
                }

                _hasPrevious = value;
                NotifyPropertyChanged("HasPrevious");
            }
        }

        /// <summary>
        /// Strings compare by content here, so a new track by the same artist raises no ArtistName
        /// notification.
        /// </summary>
        public string ArtistName
        {
            get { return _artistName; }
            private set
            {
                if (_artistName == value)
                    return;

                _artistName = value;
                NotifyPropertyChanged("ArtistName");
            }
        }

        public string TrackName
        {
            get { return _trackName; }
            private set
            {
                if (_trackName == value)
                    return;

                _trackName = value;
                NotifyPropertyChanged("TrackName");
            }
        }

        public double Volume
        {
            get { return _volume; }
            set
            {
                // Compared before clamping. Setting 130 stores 100, and setting 130 again runs the
                // setter once more because 130 differs from 100.
                if (_volume == value)
                {
                    return;
                }

                _volume = value;
                // Kept within 0 to 100: 130 becomes 100 and -5 becomes 0. The clamped value goes
                // to both the player and user settings.
                if (_volume > 100)
                {
                    _volume = 100;
                }
                else if (_volume < 0)
                {
                    _volume = 0;
                }

                // The player gets the clamped value first and user settings second, so the level
                // saved here stays within 0 to 100 for the next constructor to read back.
                _trackPlayer.Volume = _volume;

                _applicationContext.GlobalContext.UserSettings.VolumeLevel = _volume;

                // Raised after clamping, so a binding that sent 130 reads back 100.
                NotifyPropertyChanged("Volume");
            }
        }

        /// <summary>
        /// Unlike the other mirrored values, this setter is public, yet within this class only the
        /// player's Duration notification writes it.
        /// </summary>
        public TimeSpan Duration
        {
            get { return _duration; }
            set
            {
                if (_duration == value)
                {
                    return;
                }

                _duration = value;
                NotifyPropertyChanged("Duration");
            }
        }

        /// <summary>
        /// Percentage of the current track played, in 0 to 100 while Position stays within
        /// Duration. It is written only from the Position notification.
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
                NotifyPropertyChanged("Progress");
            }
        }

        public ICommand PlayCommand
        {
            get
            {
                if (_playCommand == null)
                {
                    _playCommand = new DelegateCommand(PlayCommandExecute);
                }

                return _playCommand;
            }
        }

        public ICommand PauseCommand
        {
            get
            {
                if (_pauseCommand == null)
                {
                    _pauseCommand = new DelegateCommand(PauseCommandExecute);
                }

                return _pauseCommand;
            }
        }

        private DelegateCommand _prevTrackCommand;
        public ICommand PrevTrackCommand
        {
            get
            {
                if (_prevTrackCommand == null)
                {
                    _prevTrackCommand = new DelegateCommand(PrevTrackCommandExecute);
                }

                return _prevTrackCommand;
            }
        }
        
        private DelegateCommand _nextTrackCommand;
        public ICommand NextTrackCommand
        {
            get
            {
                if (_nextTrackCommand == null)
                {
                    _nextTrackCommand = new DelegateCommand(NextTrackCommandExecute);
                }

                return _nextTrackCommand;
            }
        }

        private void PlayCommandExecute()
        {
            // Does nothing until the player is ready, or while it is already playing.
            if (IsPlayed == false && IsReady)
            {
                // IsPlayed is not set here. The flag changes only once the player raises its own
                // IsPlayed notification.
                _trackPlayer.Play();
            }
        }

        private void PauseCommandExecute()
        {
            // Only pauses a ready player that is playing.
            if (IsPlayed && IsReady)
            {
                _trackPlayer.Pause();
            }
        }

        private void NextTrackCommandExecute()
        {
            // Next and previous are forwarded without checking HasNext or HasPrevious.
            _trackPlayer.Next();
        }

        private void PrevTrackCommandExecute()
        {
            // Forwarded as is, so what happens at the first track is decided by the player.
            _trackPlayer.Previous();
        }

        /// <summary>
        /// Each notification name updates only its own mirrored values, and any name not tested
        /// below is ignored.
        /// </summary>
        void TrackPlayerOnPropertyChanged(object sender, PropertyChangedEventArgs propertyChangedEventArgs)
        {
            var player = sender as ITrackPlayer;

            // A sender that is not an ITrackPlayer is ignored, and every mirrored value keeps its
            // last state.
            if (player == null)
            {
                return;
            }

            // Three states: initialized with a track, a track present but not yet initialized, and
            // no track. In the first, CurrentTrack is read as set. In the second, the names show
            // while IsReady stays false.
            if (propertyChangedEventArgs.PropertyName == "IsInitialized")
            {
                // Only this branch can set IsReady to true. The other branches, and the
                // CurrentTrack case, set it false.
                if (player.IsInitialized)
                {
                    ArtistName = player.CurrentTrack.NativeTrack.ArtistName;
                    TrackName = player.CurrentTrack.Name;
                    IsReady = true;
                }
                else if (!player.IsInitialized && player.CurrentTrack != null)
                {
                    ArtistName = player.CurrentTrack.NativeTrack.ArtistName;
                    TrackName = player.CurrentTrack.Name;
                    IsReady = false;
                }
                else
                {
                    // Both names are cleared to empty strings rather than null.
                    ArtistName = string.Empty;
                    TrackName = string.Empty;
                    IsReady = false;
                }

                
            }
            else if (propertyChangedEventArgs.PropertyName == "IsPlayed")
            {
                // Copied straight from the player, and this is the only place IsPlayed changes.
                IsPlayed = player.IsPlayed;
            }
            else if (propertyChangedEventArgs.PropertyName == "Duration")
            {
                Duration = player.Duration;
            }
            else if (propertyChangedEventArgs.PropertyName == "Position")
            {
                // A zero duration would make the ratio NaN or infinite, so Progress keeps its last
                // value instead. Progress is a percentage: 45 s of 180 s gives 25.
                if (_trackPlayer.Duration != TimeSpan.Zero)
                {
                    Progress = (_trackPlayer.Position.TotalSeconds / _trackPlayer.Duration.TotalSeconds) * 100;
                }
            }
            else
            if (propertyChangedEventArgs.PropertyName == "CurrentTrack")
            {
                // Only the no-track case is handled here. A new track's names are picked up when
                // IsInitialized changes.
                if (!player.IsInitialized && player.CurrentTrack == null)
                {
                    ArtistName = string.Empty;
                    TrackName = string.Empty;
                    IsReady = false;
                }
            }
        }

        /// <summary>
        /// The new values are read from the player's current iterator rather than from the sender,
        /// and any other iterator property is ignored.
        /// </summary>
        private void OnPlaylistIteratorPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "HasNextTrack")
            {
                HasNext = _trackPlayer.PlaylistIterator.HasNextTrack;
            }
            else if (e.PropertyName == "HasPreviousTrack")
            {
                HasPrevious = _trackPlayer.PlaylistIterator.HasPreviousTrack;
            }
        }
    }
}
