/*
 * Declares a controller that holds a queue of tracks whose content info is loaded, exposed as a
 * read-only sequence. Enqueue can place a track at highest priority, and loaded info, dequeues and
 * load errors are each reported per track through events.
 */
using System.Collections.Generic;
using taltarex.Downloader.PluginCommons;
using taltarex.Tools;

namespace taltarex.Downloader.UI.Search
{
    public interface IContentLoadController
    {
        bool IsEnabled { get; }
        IEnumerable<ITrack> TracksQueue { get; }
        bool KeepSingleHighestPriorityTrack { get; set; }

        void Enqueue(ITrack track,bool highestPriority=false);
        void Remove(ITrack track);

        void Clear();
        void CancellAll();

        event GenericEventHandler<ITrack, IEnumerable<IContentInfo>> ContentInfoLoaded;
        event GenericEventHandler<ITrack> TrackDequeued;
        event GenericEventHandler<ITrack,System.Exception> TrackLoadingErrorOccurred;

    }
}
