/*
 * Wraps a native ITrack for display by copying its name and duration into change-notifying
 * properties. It keeps them in sync by handling the native track's PropertyChanged event. It also
 * holds a back-reference to its Album, which SearchResult sets after construction, and a list of
 * content infos that AppendContentInfo keeps sorted by descending Rank. A native AlbumYear change
 * is written onto the owning Album, so the album's year follows whichever of its tracks last
 * reported one.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using taltarex.Downloader.PluginCommons;

namespace taltarex.Downloader.UI.Models
{
    /// <summary>
    /// Class Track intended to display track in UI
    /// </summary>
    public class Track
        : ModelBase
    {     
        #region Constructor

        /// <summary>
        /// The track argument must not be null, because its properties are read and its
        /// PropertyChanged event is subscribed straight away. That subscription carries later
        /// native changes into Name, Duration and Album.Year.
        /// </summary>
        public Track(ITrack track, bool isRelevant = false)
        {
            _track = track;
            Name = track.TrackName;
            Duration = track.Duration;
            IsRelevant = isRelevant;

            _track.PropertyChanged += OnNativeTrackPropertyChanged;

            _contentInfoList = new List<IContentInfo>();
        }

        #endregion
        
        #region Public properties

        public string Name
        {
            get
            {
                return _name;
            }
            set
            {
                if (_name == value)
                {
                    return;
                }
                _name = value;
                NotifyPropertyChanged("Name");
            }
        }

        public TimeSpan Duration
        {
            get
            {
                return _duration;
            }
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

        public Album Album
        {
            get
            {
                return _album;
            }
            set
            {
                if (_album == value)
                {
                    return;
                }
                _album = value;
                NotifyPropertyChanged("Album");
            }
        }

        public bool IsRelevant
        {
            get
            {
                return _isRelevant;
            }
            private set
            {
                if (_isRelevant == value)
                {
                    return;
                }
                _isRelevant = value;
                NotifyPropertyChanged("IsRelevant");
            }
        }

        /// <summary>
        /// Exposes the internal list through a read-only interface. Each AppendContentInfo swaps in
        /// a new sorted list, so callers should re-read this property after the ContentInfos
        /// notification.
        /// </summary>
        public IEnumerable<IContentInfo> ContentInfos
        {
            get
            {
                return _contentInfoList;
            }
        }

        public ITrack NativeTrack
        {
            get
            {
                return _track;
            }         
        }

        /// <summary>
        /// Merges the new infos with the existing ones and re-sorts the whole list by descending
        /// Rank. For example, existing ranks 5 and 2 plus a new 4 give 5, 4, 2. Ties keep their
        /// earlier order because OrderByDescending is a stable sort. A null argument throws from
        /// AddRange.
        /// </summary>
        public void AppendContentInfo(IEnumerable<IContentInfo> contentInfos)
        {
            if (_contentInfoList != null)
            {
                _contentInfoList.AddRange(contentInfos);
                _contentInfoList = _contentInfoList.OrderByDescending(item => item.Rank).ToList();
            }
            else
            {
                _contentInfoList = contentInfos.OrderByDescending(item => item.Rank)
                    .ToList();
            }

            // Raised even when the appended sequence is empty.
            NotifyPropertyChanged(ContentInfoPropertyName);
        }

        #endregion

        #region Private methods

        /// <summary>
        /// Matches the native track's property names as strings, and any other property change is
        /// ignored. The year is copied only while Album is set, so a year change that arrives while
        /// Album is null is not stored anywhere in this Track.
        /// </summary>
        private void OnNativeTrackPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            switch (e.PropertyName)
            {
                case TrackNamePropertyName: Name = _track.TrackName; break;
                case DurationPropertyName: Duration = _track.Duration; break;
                case AlbumYearPropertyName: 
                    if (this.Album != null)
                    {
                        // The native year may be null, and assigning it clears the album's year.
                        this.Album.Year = _track.AlbumYear;
                    }
                    break;   
            }
        }

        #endregion

        #region Private fields

        private string _name;     
        private TimeSpan _duration;
        private Album _album;
        private bool _isRelevant;
        private ITrack _track;
        private List<IContentInfo> _contentInfoList;

        private static readonly string ContentInfoPropertyName = "ContentInfos";

        private const string TrackNamePropertyName = "TrackName";
        private const string DurationPropertyName = "Duration";
        private const string AlbumYearPropertyName = "AlbumYear";
        
        #endregion
    }
}
