/*
 * Obtains a LocalEntry for an entry and exposes Progress, with change notification through
 * INotifyPropertyChanged.
 */
using taltarex.Downloader.YoutubeContentSearcher.Entries;
using System.ComponentModel;

namespace taltarex.Downloader.YoutubeContentSearcher.Fingerprints {
    public interface ITrackProvider : INotifyPropertyChanged {
        double Progress { get; }
        LocalEntry ObtainTrack(IEntry entry);
    }
}
