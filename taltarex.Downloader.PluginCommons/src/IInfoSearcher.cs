using System;
using System.Collections.Generic;
using taltarex.Tools;
namespace taltarex.Downloader.PluginCommons
{
    public interface IInfoSearcher
	{
		/// <summary>
		/// The returned result's Results collection is observable so it can fill in after Start.
		/// A previous result continues that search with its next page.
		/// </summary>
		ISearchResult Initialize(string query, ISearchResult previous = null);
        ISearchResult Initialize(string artist, string album, IEnumerable<ITrack> tracks);
        void Start();
		void Stop();

		bool IsSearching { get; }

        event EventHandler<InfoSearcherCompletedEventArgs> Completed;
        event EventHandler Cancelled;
        event EventHandler<ErrorOccurredEventArgs> ErrorOccurred;
	}
}
