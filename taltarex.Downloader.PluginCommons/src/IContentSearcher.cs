/*
 * Declares a content search for an ITrack. Completed and ErrorOccured both pass the searcher and
 * the track along with the results or exception, letting handlers match outcomes to requests.
 */
using taltarex.Tools;
using System;
using System.Collections.Generic;

namespace taltarex.Downloader.PluginCommons
{
    public interface IContentSearcher
    {
        void Start(ITrack track);
        void Stop();

        bool IsSearching { get; }

        event GenericEventHandler<IContentSearcher, ITrack, IEnumerable<IContentInfo>> Completed;
        event EventHandler Cancelled;
        event GenericEventHandler<IContentSearcher, Exception, ITrack> ErrorOccured;
    }
}
