/*
 * A Track that also holds a track number and a Country, and each of them raises PropertyChanged
 * only when its value really changes. The searcher reads Country to choose where an album is
 * searched again.
 */
using taltarex.Downloader.InfoSearch.Models;

namespace taltarex.Downloader.UI.Search.Apple
{
    public class AppleTunesTrack : Track
    {        
        private int _trackNumber;
        public int TrackNumber
        {
            get
            {
                return _trackNumber;
            }
            set
            {
                // Setting an equal value returns early, so bindings see no event.
                if (_trackNumber == value)
                {
                    return;
                }
                _trackNumber = value;
                OnPropertyChanged("TrackNumber");
            }
        }

        private string _country;
        public string Country
        {
            get
            {
                return _country;
            }
            set
            {
                if (_country == value)
                {
                    return;
                }
                _country = value;
                OnPropertyChanged("Country");
            }
        }

    }
}
