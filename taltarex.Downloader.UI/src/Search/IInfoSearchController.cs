/*
 * Declares a controller that is given a SearchResult through Initialize and works through a queue
 * of SearchRequest items. Requests can be added, optionally at high priority, or removed, and
 * errors surface through ErrorOccurred.
 */
using System.Collections.Generic;
using taltarex.Downloader.PluginCommons;
using taltarex.Downloader.UI.Models;
using taltarex.Downloader.UI.Search.Requests;
using taltarex.Tools;

namespace taltarex.Downloader.UI.Search
{
    public interface IInfoSearchController
    {
        void Initialize(SearchResult searchResult);
        void Reset();

        IEnumerable<SearchRequest> Queue { get; }
        void Enqueue(SearchRequest request , bool highPriority=false);
        void Dequeue(SearchRequest request);

        bool IsEnabled { get; set; }

        event GenericEventHandler<System.Exception> ErrorOccurred;

    }
}
