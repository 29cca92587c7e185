/*
 * Holds one album's display data for the UI: name, artist, optional year, cover image and its URL,
 * flags for a missing album or artist name, and an observable list of tracks. Every setter
 * compares the new value with the stored one and returns early when they are equal, so
 * NotifyPropertyChanged from ModelBase fires only on a real change. The two unknown flags have
 * private setters and are set only in the constructor, which SearchResult calls with them when a
 * track lacks an album or artist name.
 */
using System;
using System.Collections.ObjectModel;
using System.Drawing;

namespace taltarex.Downloader.UI.Models
{
    public class Album
        : ModelBase
    {
        #region Constructor


        /// <summary>
        /// Year defaults to null when no year is known. Tracks starts empty and is filled from
        /// outside, where SearchResult also sets each Track's Album back-reference.
        /// </summary>
        public Album(string name, string artistName, Nullable<Int32> year = null, bool isUnknownAlbum = false, bool isUnknownArtist = false)
        {
            Name = name;
            ArtistName = artistName;
            Year = year;
            IsUnknownAlbum = isUnknownAlbum;
            IsUnknownArtist = isUnknownArtist;

            Tracks = new ObservableCollection<Track>();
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
                // Strings compare by value here, and null and empty count as different, so
                // changing null to an empty string still raises a notification.
                if (_name == value)
                {
                    return;
                }
                _name = value;
                NotifyPropertyChanged("Name");
            }
        }

        public string ArtistName
        {
            get
            {
                return _artistName;
            }
            set
            {
                if (_artistName == value)
                {
                    return;
                }
                _artistName = value;
                NotifyPropertyChanged("ArtistName");
            }
        }

        public Nullable<Int32> Year
        {
            get
            {
                return _year;
            }
            set
            {
                if (_year == value)
                {
                    return;
                }
                _year = value;
                NotifyPropertyChanged("Year");
            }
        }

        public Bitmap Cover
        {
            get
            {
                return _cover;
            }
            set
            {
                // Bitmap is a reference type, so this compares references: assigning a different
                // Bitmap object with identical pixels still notifies.
                if (_cover == value)
                {
                    return;
                }
                _cover = value;
                NotifyPropertyChanged("Cover");
            }
        }

        public bool IsUnknownAlbum
        {
            get
            {
                return _isUnknownAlbum;
            }
            private set
            {
                if (_isUnknownAlbum == value)
                {
                    return;
                }
                _isUnknownAlbum = value;
                NotifyPropertyChanged("IsUnknownAlbum");
            }
        }

        public string UrlCover
        {
            get
            {
                return _urlCover;
            }
            set
            {
                if (_urlCover == value)
                {
                    return;
                }
                _urlCover = value;
                NotifyPropertyChanged("UrlCover");
            }
        }

        public bool IsUnknownArtist
        {
            get
            {
                return _isUnknownArtist;
            }
            private set
            {
                if (_isUnknownArtist == value)
                {
                    return;
                }
                _isUnknownArtist = value;
                NotifyPropertyChanged("IsUnknownArtist");
            }
        }

        /// <summary>
        /// The collection object is only assigned in the constructor, and only its contents change
        /// afterwards. ObservableCollection reports those additions itself, so this property raises
        /// no notification.
        /// </summary>
        public ObservableCollection<Track> Tracks
        {
            get;
            private set;
        }

        #endregion

        #region Private fields

        private string _name;
        private string _artistName;
        private Nullable<Int32> _year;
        private Bitmap _cover;
        private string _urlCover;
        private bool _isUnknownAlbum;
        private bool _isUnknownArtist;

        #endregion
    }
}
