/*
 * Holds one track's metadata for the plugin ITrack interface and reports changes through
 * INotifyPropertyChanged. Every setter compares the new value with the stored one and returns
 * early when they are equal. Otherwise it stores the value and calls OnPropertyChanged with the
 * property's name. Assigning an unchanged value therefore raises no event.
 */
using taltarex.Tools;
using System;
using System.ComponentModel;

namespace taltarex.Downloader.InfoSearch.Models
{
    public class Track : PluginCommons.ITrack, INotifyPropertyChanged
    {
        private string _artistName;
        private string _trackName;
        private TimeSpan _duration;
        private string _albumName;
        /// <summary>
        /// Nullable, so an unknown year stays distinct from year 0.
        /// </summary>
        private int? _albumYear;
        public event PropertyChangedEventHandler PropertyChanged;

        public Track()
        { }

        public string TrackName
        {
            get { return _trackName; }
            set
            {
                // String == compares contents, so assigning an equal string held in a different
                // instance raises nothing.
                if (_trackName == value)
                    return;
                _trackName = value;
                // This literal must match the property name exactly, or bound listeners watching
                // TrackName are not told of the change.
                OnPropertyChanged("TrackName");
            }
        }

        public TimeSpan Duration
        {
            get { return _duration; }
            set
            {
                if (_duration == value)
                    return;
                _duration = value;
                OnPropertyChanged("Duration");
            }
        }

        public string ArtistName
        {
            get { return _artistName; }
            set
            {
                if (_artistName == value)
                    return;
                _artistName = value;
                OnPropertyChanged("ArtistName");
            }
        }

        public string AlbumName
        {
            get { return _albumName; }
            set
            {
                if (_albumName == value)
                    return;
                _albumName = value;
                OnPropertyChanged("AlbumName");
            }
        }

        public int? AlbumYear
        {
            get { return _albumYear; }
            set
            {
                // With int? equality, null == null is true and null == 2001 is false, so null to
                // 2001 raises once and 2001 again raises nothing.
                if (_albumYear == value)
                    return;
                _albumYear = value;
                OnPropertyChanged("AlbumYear");
            }
        }

        /// <summary>
        /// Protected, so derived types can raise changes for their own properties.
        /// </summary>
        protected void OnPropertyChanged(string propertyName)
        {
            EventsHelper.Raise(PropertyChanged, this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
