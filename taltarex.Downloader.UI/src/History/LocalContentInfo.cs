/*
 * Holds information about content found locally: the track it belongs to, a provider id, a rank, a
 * size, a duration and a file path. It has no logic beyond storage. Each setter stores the new
 * value and raises PropertyChanged with the property's name only when the value differs from the
 * stored one, so bound views refresh only on real changes.
 */
using System;
using System.ComponentModel;
using taltarex.Downloader.PluginCommons;

namespace taltarex.Downloader.UI.History
{
    public class LocalContentInfo: taltarex.Downloader.PluginCommons.ILocalContentInfo, IContentInfo, INotifyPropertyChanged
    {
        private object _providerId;
        private double _rank;
        private long _size;
        private TimeSpan _duration;
        private string _path;
        private ITrack _track;


        public ITrack Track
        {
            get
            {
                return _track;
            }
            set
            {
                // Interface values compare by reference here, so a distinct track object with
                // identical data still counts as a change.
                if (_track == value)
                {
                    return;
                }
                _track = value;
                NotifyPropertyChanged("Track");
            }
        }

        public object ProviderId
        {
            get
            {
                return _providerId;
            }
            set
            {
                // == on object compares references, so two separately boxed equal numbers differ
                // and reassigning such an id raises the event again.
                if (_providerId == value)
                {
                    return;
                }
                _providerId = value;
                NotifyPropertyChanged("ProviderId");
            }
        }

        public double Rank
        {
            get
            {
                return _rank;
            }
            set
            {
                // Under double equality a NaN rank never equals itself, so setting NaN twice
                // notifies both times.
                if (_rank == value)
                {
                    return;
                }
                _rank = value;
                NotifyPropertyChanged("Rank");
            }
        }

        public long Size
        {
            get
            {
                return _size;
            }
            set
            {
                // Sizes compare by value, so writing the same byte count again raises nothing.
                if (_size == value)
                {
                    return;
                }
                _size = value;
                NotifyPropertyChanged("Size");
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

        public string Path
        {
            get
            {
                return _path;
            }
            set
            {
                if (_path == value)
                {
                    return;
                }
                _path = value;
                NotifyPropertyChanged("Path");
            }
        }

        #region INotifyPropertyChanged Members
        public event PropertyChangedEventHandler PropertyChanged;

        private void NotifyPropertyChanged(string attributeName)
        {
            // The event is null when nothing is subscribed, and raising is skipped in that case.
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(attributeName));
            }
        }
        #endregion
    }
}
