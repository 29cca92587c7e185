/*
 * Drives the play, pause and seek controls for one track row, using the single player shared
 * through the playback context. Each instance listens to the player's PropertyChanged and acts
 * only when the player's current track has the same NativeTrack reference as its own; when the
 * current track changes to another track or to none, the row resets. The row subscribes to the
 * player's error and content-found events only while it is active. Playback statistics reach the
 * collector as one start event followed by at most one finished or error event, gated by
 * _acceptFinishedEvent.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Common.Commands;
using taltarex.Downloader.PluginCommons;
using taltarex.Downloader.UI.Contexts;
using taltarex.Downloader.UI.History;
using taltarex.Downloader.UI.Models;
using taltarex.Downloader.UI.Playback;
using System.Windows.Input;
using System.ComponentModel;
using taltarex.Downloader.SCollector;
using taltarex.Downloader.UI.ViewModels; 


namespace taltarex.Downloader.UI.ViewModels
{
    public class TrackPlaybackViewModel : UiSyncedViewModel
    {
        private Models.Track _track;
        private DelegateCommand _playCommand;
        private DelegateCommand _pauseCommand;
        private DelegateCommand _seekBeginCommand;
        private DelegateCommand<Double> _seekEndCommand;
        /// <summary>
        /// Records whether playback was running when a seek drag began, so that
        /// SeekEndCommandExecute knows to resume it.
        /// </summary>
        private bool _needResumeAfterSeek;
        /// <summary>
        /// Playback position as a percentage, 0 to 100, of the track's duration.
        /// </summary>
        private Double _progress;
        /// <summary>
        /// Percent position of the last seek. It is subtracted from Progress when judging whether
        /// enough of the track was heard, and reset when Progress returns to 0.
        /// </summary>
        private Double _lastSeekPosition;
       

        private bool _isPlayed;
        private bool _isFinished;
        private bool _isFailed;
        private bool _isBusy;
        private bool _isActive;
        private bool _isContentUnavailable;
        /// <summary>
        /// True from a recorded start event until the first finished or error event, so only one
        /// closing event is recorded per start.
        /// </summary>
        private bool _acceptFinishedEvent;

        private readonly ITrackPlayer _trackPlayer;
        private IApplicationContext _applicationContext;
        /// <summary>
        /// Payload sent with every statistics event; e.g. artist A and track B give
        /// artist=A&amp;track=B.
        /// </summary>
        private string _trackDataString;

        public TrackPlaybackViewModel(IApplicationContext applicationContext, Track track)
            : base(applicationContext.GlobalContext.MainDispatcher)
        {
            _track = track;
            _track.PropertyChanged += TrackPropertyChanged;
            _trackPlayer = applicationContext.PlaybackContext.Player;
            _trackPlayer.PropertyChanged += TrackPlayerOnPropertyChanged;
            _applicationContext = applicationContext;

            _trackDataString = String.Format("artist={0}&track={1}", _track.NativeTrack.ArtistName, _track.Name);
        }

        /// <summary>
        /// Only the player's CurrentTrack notifications change this value. Becoming active
        /// subscribes to error and content-info events and becoming inactive removes them; the
        /// equality check keeps the handlers from being added twice.
        /// </summary>
        public bool IsActive
        {
            get { return _isActive; }
            private set
            {
                if (_isActive == value)
                    return;
                _isActive = value;

                if (_isActive)
                {
                    _trackPlayer.ErrorOccured += TrackPlayerOnErrorOccured;
                    _trackPlayer.ContentInfoFound += TrackPlayerContentInfoFound;
                }
                else
                {
                    _trackPlayer.ErrorOccured -= TrackPlayerOnErrorOccured;
                    _trackPlayer.ContentInfoFound -= TrackPlayerContentInfoFound;
                }

                NotifyPropertyChanged("IsActive");
            }

        }

        public bool IsPlayed
        {
            get { return _isPlayed; }
            private set
            {
                if (_isPlayed == value)
                    return;
                _isPlayed = value;
                NotifyPropertyChanged("IsPlayed");
            }
        }

        public bool IsFinished
        {
            get { return _isFinished; }
            private set
            {
                if (_isFinished == value)
                    return;
                _isFinished = value;
                NotifyPropertyChanged("IsFinished");
            }
        }

        public bool IsFailed
        {
            get { return _isFailed; }
            private set
            {
                if (_isFailed == value)
                    return;
                _isFailed = value;
                NotifyPropertyChanged("IsFailed");
            }
        }

        public bool IsBusy
        {
            get { return _isBusy; }
            private set
            {
                if (_isBusy == value)
                    return;
                _isBusy = value;
                NotifyPropertyChanged("IsBusy");
            }

        }

        public bool IsContentUnavailable
        {
            get { return _isContentUnavailable; }
            private set
            {
                if (_isContentUnavailable == value)
                    return;
                _isContentUnavailable = value;
                NotifyPropertyChanged("IsContentUnavailable");
            }
        }

        public Double Progress
        {
            get { return _progress; }
            set
            {
                if (_progress == value)
                    return;
                _progress = value;
                // Setting 0 also clears _lastSeekPosition, so a new run is measured from the
                // start.
                if (_progress == 0)
                    _lastSeekPosition = 0;
                NotifyPropertyChanged("Progress");
            }
        }

        public Track TrackModel
        {
            get
            {
                return _track;
            }
        }

        public ICommand PlayCommand
        {
            get
            {
                if (_playCommand == null)
                {
                    _playCommand = new DelegateCommand(PlayExecute);
                }
                return _playCommand;
            }
        }

        public ICommand PausePlay
        {
            get
            {
                if (_pauseCommand == null)
                {
                    _pauseCommand = new DelegateCommand(PauseExecute);
                }
                return _pauseCommand;
            }
        }

        public ICommand SeekEndCommand
        {
            get
            {
                if (_seekEndCommand == null)
                {
                    _seekEndCommand = new DelegateCommand<Double>(SeekEndCommandExecute);
                }
                return _seekEndCommand;
            }
        }

        public ICommand SeekBeginCommand
        {
            get
            {
                if (_seekBeginCommand == null)
                {
                    _seekBeginCommand = new DelegateCommand(SeekBeginCommandExecute);
                }
                return _seekBeginCommand;
            }
        }

        private void PlayExecute()
        {
            // Ignored while the track is playing or the player is initialising.
            if (IsPlayed || IsBusy)
                return;

            // For an inactive row the player is stopped and pointed at this track. IsActive
            // becomes true later, when the player's CurrentTrack notification reaches
            // TrackPlayerOnPropertyChanged.
            if (!IsActive)
            {
                _trackPlayer.Stop();
                _trackPlayer.CurrentTrack = _track;
                // The start event is recorded only when switching to this track, so resuming after
                // a pause records no second start.
                CollectPlaybackStartEvent();
            }

            _trackPlayer.Play();
        }

        private void PauseExecute()
        {
            // Pause applies only to the active row while it is playing and not initialising.
            if (!IsPlayed || IsBusy || !IsActive)
                return;

            _trackPlayer.Pause();
        }

        private void SeekEndCommandExecute(Double position)
        {
            
            if (!IsActive || IsBusy)
                return;

            // A zero duration gives no time to map a percentage onto, so the seek is dropped.
            if (_trackPlayer.Duration == TimeSpan.Zero)
                return;

            if (position < 0)
            {
                position = 0;
            }
            else if (position > 100)
            {
                position = 100;
            }

            _lastSeekPosition = position;

            // Converts percent to time: with a 200 s duration, position 25 seeks to 200 × 25 / 100
            // = 50 s. Out-of-range values were clamped first, e.g. 130 becomes 100.
            _trackPlayer.Seek(TimeSpan.FromSeconds(_trackPlayer.Duration.TotalSeconds * position / 100));

            // Resumes only if playback was running when SeekBeginCommandExecute paused it.
            if (_needResumeAfterSeek)
            {
                _needResumeAfterSeek = false;
                _trackPlayer.Play();
            }
        }


        private void SeekBeginCommandExecute()
        {
            if (!IsActive || IsBusy)
                return;

            // Read before pausing, so it reflects the state at the start of the drag.
            _needResumeAfterSeek = IsPlayed;
            _trackPlayer.Pause();
        }

        private void TrackPlayerOnPropertyChanged(object sender, PropertyChangedEventArgs propertyChangedEventArgs)
        {
            
            // Rows are matched by NativeTrack reference and not by the Track wrapper, so any
            // wrapper around the same native track counts as this row.
            if (_trackPlayer.CurrentTrack != null && ReferenceEquals(_track.NativeTrack, _trackPlayer.CurrentTrack.NativeTrack))
            {
                if (propertyChangedEventArgs.PropertyName == "IsInitialization")
                {
                    IsBusy = _trackPlayer.IsInitialization;
                }
                else if (propertyChangedEventArgs.PropertyName == "IsPlayed")
                {
                    IsPlayed = _trackPlayer.IsPlayed;
                }
                else if (propertyChangedEventArgs.PropertyName == "IsFinished")
                {
                    // The finish event uses Progress before anything resets it, so it reflects how
                    // far playback got.
                    CollectPlaybackFinishedEvent(Progress);
                    IsFinished = _trackPlayer.IsFinished;
                }
                else if (propertyChangedEventArgs.PropertyName == "Position")
                {
                    if (_trackPlayer.Duration != TimeSpan.Zero)
                        Progress = (_trackPlayer.Position.TotalSeconds / _trackPlayer.Duration.TotalSeconds) * 100.0;
                    else
                        Progress = 0;
                }
                else if (propertyChangedEventArgs.PropertyName == "CurrentTrack")
                {
                    // When the player switches to this track, the row becomes active and
                    // subscribes its error and content handlers.
                    if (!IsActive)
                        IsActive = true;
                }
            }
            else
            {
                if (propertyChangedEventArgs.PropertyName == "CurrentTrack")
                {
                    // Within this branch the test always holds, so any CurrentTrack change away
                    // from this track resets the row. Rows that never started playback record
                    // nothing, because CollectPlaybackFinishedEvent checks _acceptFinishedEvent.
                    if (_trackPlayer.CurrentTrack != null && !ReferenceEquals(_track.NativeTrack, _trackPlayer.CurrentTrack.NativeTrack)
                        || _trackPlayer.CurrentTrack == null)
                    {
                        // The closing statistics event is computed from Progress before Progress
                        // is cleared below.
                        CollectPlaybackFinishedEvent(Progress);
                        IsActive = false;
                        IsPlayed = false;
                        IsBusy = false;
                        IsFinished = false;
                        Progress = 0;
                    }
                }
            }
        }

        private void TrackPlayerOnErrorOccured(object sender, Exception exception)
        {
            // Maps the error to a statistics event: a ContentUnavailable player error also marks
            // the row unavailable, and every other error counts as a generic playback error.
            var playerException = exception as TrackPlayerException;

            if (playerException != null)
            {
                if (playerException.Error == TrackPlayerException.ErrorKind.ContentUnavailable)
                {
                    IsContentUnavailable = true;
                    CollectPlaybackErrorEvent(EventType.PlaybackTrackNotAvailable);
                }
                else
                {
                    CollectPlaybackErrorEvent(EventType.PlaybackError);
                }
            }
            else
            {
                CollectPlaybackErrorEvent(EventType.PlaybackError);
            }

            // Playback flags are cleared, but IsActive is left unchanged, so the row keeps its
            // subscriptions.
            IsBusy = false;
            IsPlayed = false;
            IsFinished = false;

        }

        private void TrackPlayerContentInfoFound(object sender, IEnumerable<IContentInfo> info)
        {
            // Only a non-empty result is appended. A null or empty list leaves the unavailable
            // flag as it is.
            if (info != null && info.FirstOrDefault() != null)
            {
                _track.AppendContentInfo(info);
                IsContentUnavailable = false;
            }
        }

        private void TrackPropertyChanged(object sender, PropertyChangedEventArgs args)
        {
            // Clears the unavailable mark whenever content infos appear on the track, by any route
            // and not only through the player event.
            if (args.PropertyName == "ContentInfos" && _track.ContentInfos != null && _track.ContentInfos.FirstOrDefault() != null)
            {
                IsContentUnavailable = false;
            }
        }

        private void CollectPlaybackStartEvent()
        {
            // The first content info decides between local and remote. An empty list yields null,
            // which is counted as remote.
            if (_track.ContentInfos.FirstOrDefault() is LocalContentInfo)
            {
                _applicationContext.StatisticsContext.Collector.CollectEvent(EventType.PlaybackStartLocal,_trackDataString);
            }
            else
            {
                _applicationContext.StatisticsContext.Collector.CollectEvent(EventType.PlaybackStartRemote, _trackDataString);
            }

            _acceptFinishedEvent = true;
        }

        private void CollectPlaybackFinishedEvent(double position)
        {
            if (!_acceptFinishedEvent)
                return;

            // E.g. a last seek at 30 with Progress 85 gives 55, so PlaybackEnough is recorded;
            // Progress 75 gives 45, so PlaybackShort. Without seeking, _lastSeekPosition is 0 and
            // Progress alone is compared with 50.
            if (position - _lastSeekPosition >= 50)
                _applicationContext.StatisticsContext.Collector.CollectEvent(EventType.PlaybackEnough, _trackDataString);
            else
                _applicationContext.StatisticsContext.Collector.CollectEvent(EventType.PlaybackShort, _trackDataString);

            _acceptFinishedEvent = false;
        }

        private void CollectPlaybackErrorEvent(EventType eventType)
        {
            // Shares its gate with the finished event, so once an error is recorded, a later
            // finish or track switch records nothing.
            if (!_acceptFinishedEvent)
                return;

            _applicationContext.StatisticsContext.Collector.CollectEvent(eventType, _trackDataString);

            _acceptFinishedEvent = false;
        }
    }
}
