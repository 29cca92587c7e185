using System.Collections.ObjectModel;
using taltarex.Downloader.PluginCommons;

namespace taltarex.Downloader.UI.History
{
    /// <summary>
    /// The downloaded tracks, each with the local file it was saved to.
    /// </summary>
    public interface IHistoryStorage
    {
        ObservableCollection<ITrack> Tracks { get; }

        /// <summary>
        /// The local copy of the track, or null when it was never downloaded.
        /// </summary>
        LocalContentInfo Find(ITrack track);

        void Add(ITrack track, IContentInfo contentInfo, string path);
    }
}
