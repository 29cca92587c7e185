using System;
using taltarex.Tools;
namespace taltarex.Downloader.PluginCommons
{
    public interface IInfoSearcher
	{
		/// <summary>
		/// The returned result's Results collection is observable so it can fill in after Start.
		/// </summary>
		ISearchResult Initialize(string query,int? nextSearchIndex = null);
        ISearchResult Initialize(string artist, string album);
        void Start();
		void Stop();

		bool IsSearching { get; }

        event EventHandler<InfoSearcherCompletedEventArgs> Completed;
        event EventHandler Cancelled;
        event EventHandler<ErrorOccurredEventArgs> ErrorOccurred;
	}
}
