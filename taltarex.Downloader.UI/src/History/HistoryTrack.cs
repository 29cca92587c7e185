/*
 * Keeps a record of a downloaded track for the history list: its name, artist, album, year,
 * duration, file path and size. A record is built in one of two ways: from a plugin track plus the
 * downloaded file, whose length is read from disk, or from a HistoryTrack XML element. SaveToXml
 * writes the same attributes that the XML constructor reads, so the two form a round trip. A
 * property setter raises PropertyChanged only when the value really changes. A per-instance mutex
 * is held through Lock and Unlock while SaveToXml reads the properties.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Threading;
using System.Xml;
using taltarex.Downloader.PluginCommons;

namespace taltarex.Downloader.UI.History
{
    internal class HistoryTrack : ITrack, INotifyPropertyChanged
    {
        private string _trackName;
        private TimeSpan _duration;
        private string _artistName;
        private string _albumName;
        private int? _albumYear;
        private string _path;
        private long _size;
        /// <summary>
        /// Lock and Unlock wrap this mutex. A Mutex belongs to the thread that waited on it, so
        /// Unlock must run on that same thread. That thread may take it again, but must then
        /// release it once for each time it took it.
        /// </summary>
        private readonly Mutex _mutex = new Mutex();
        

        public HistoryTrack(ITrack track, IContentInfo contentInfo, string path)
        {
            // The setters run here too, but no handler can be attached yet, so no PropertyChanged
            // event reaches anyone.
            this.TrackName = track.TrackName;
            this.Duration = track.Duration;
            this.ArtistName = track.ArtistName;
            this.AlbumName = track.AlbumName;
            this.AlbumYear = track.AlbumYear;
            // FileInfo.Length reads the size from disk, so the file at path must already exist or
            // construction throws.
            FileInfo fi = new FileInfo(path);
            this.Size = fi.Length;
            this.Path = path;
        }

        /// <summary>
        /// Every attribute except TrackName, ArtistName and AlbumYear is required. A missing or
        /// empty one throws IOException from GetXmlAttriute.
        /// </summary>
        internal HistoryTrack(XmlElement childElement)
        {
            // Read directly because SaveToXml writes an empty string for a track or artist name
            // that is null or empty.
            TrackName = childElement.GetAttribute("TrackName");
            AlbumName = GetXmlAttriute(childElement, "AlbumName");
            ArtistName = childElement.GetAttribute("ArtistName");
            string value = childElement.GetAttribute("AlbumYear");
            // GetAttribute returns an empty string for an absent attribute, and that becomes null.
            // For example, "1999" becomes 1999, while text that is not a number throws
            // FormatException.
            AlbumYear = value != string.Empty ? Convert.ToInt32(value) : (int?) null;
            value = GetXmlAttriute(childElement, "Duration");
            // Parses the TimeSpan.ToString form that SaveToXml writes, for example "00:03:25" for
            // three minutes twenty-five seconds.
            Duration = TimeSpan.Parse(value);
            value = GetXmlAttriute(childElement, "Size");
            Size = Convert.ToInt64(value);
            Path = GetXmlAttriute(childElement, "Path");
        }

        #region ITrack Members

        public string TrackName
        {
            get
            {
                return _trackName;
            }
            set
            {
                // Equal values return early so listeners hear only of real changes. Every setter
                // below follows the same pattern.
                if (_trackName == value)
                {
                    return;
                }
                _trackName = value;
                NotifyPropertyChanged("TrackName");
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

        public string AlbumName
        {
            get
            {
                return _albumName;
            }
            set
            {
                if (_albumName == value)
                {
                    return;
                }
                _albumName = value;
                NotifyPropertyChanged("AlbumName");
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
                if (_size == value)
                {
                    return;
                }
                _size = value;
                NotifyPropertyChanged("Size");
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

        public int? AlbumYear
        {
            get
            {
                return _albumYear;
            }
            set
            {
                // Nullable comparison treats null as equal to null and unequal to any number, so
                // both clearing and setting the year notify.
                if (_albumYear == value)
                {
                    return;
                }
                _albumYear = value;
                NotifyPropertyChanged("AlbumYear");
            }
        }
        #endregion

        #region INotifyPropertyChanged Members
        public event PropertyChangedEventHandler PropertyChanged;

        public void Lock()
        {
            // Blocks until the calling thread owns the mutex.
            _mutex.WaitOne();
        }

        public void Unlock()
        {
            // Throws ApplicationException if the calling thread does not own the mutex.
            _mutex.ReleaseMutex();
        }

        public void SaveToXml(XmlElement element)
        {
            // CreateElement needs the owning document. This check runs before locking, so nothing
            // has to be released when it throws.
            if (element.OwnerDocument == null)
            {
                throw new InvalidOperationException("element.OwnerDocument is null. Could not create child element!");

            }
            try
            {
                Lock();
                XmlElement childElement = element.OwnerDocument.CreateElement("HistoryTrack");
                childElement.SetAttribute("TrackName", TrackName);
                // A null album is stored as "Unknown Album" so that the required AlbumName
                // attribute is present when the element is read back.
                string albumName = AlbumName != null ? AlbumName : "Unknown Album";
                childElement.SetAttribute("AlbumName", albumName);
                childElement.SetAttribute("ArtistName", ArtistName);
                // A null year is written as an empty string, which the XML constructor turns back
                // into null; 2004 is written as "2004".
                string year = AlbumYear != null ? AlbumYear.ToString() : string.Empty;
                childElement.SetAttribute("AlbumYear", year);
                childElement.SetAttribute("Duration", Duration.ToString());
                childElement.SetAttribute("Path", Path);
                childElement.SetAttribute("Size", Size.ToString());
                element.AppendChild(childElement);
            }
            finally
            {
                // Runs even if building the element throws, so the mutex is not left held.
                Unlock();
            }
        }

        private string GetXmlAttriute(XmlElement element, string attributeName)
        {
            string attribute = element.GetAttribute(attributeName);
            // A missing attribute comes back as an empty string, so missing and empty are rejected
            // alike.
            if (string.IsNullOrEmpty(attribute))
            {
                throw new IOException(String.Format("Attribute \"{0}\" wasn't found", attributeName));
            }
            return attribute;
        }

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
