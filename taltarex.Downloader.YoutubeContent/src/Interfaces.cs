/*
 * Declares the search contracts: providers return candidate YoutubeVideoEntry arrays and a
 * standard entry for an ITrack, and a selector picks one candidate against that standard.
 */
using taltarex.Downloader.PluginCommons;
using taltarex.Downloader.YoutubeContentSearcher.Entries;
using System.ComponentModel;
namespace taltarex.Downloader.YoutubeContentSearcher {
    public interface IYoutubeVideoEntriesProvider {
        YoutubeVideoEntry[] GetEntries(ITrack track, int resultEntriesCount, int processingEntriesCount);
    }
    public interface IStandardEntryProvider {
        IStandardEntry GetEntry(ITrack track);
    }
    public interface ICacheble {
        void ClearCache();
    }
    public interface IProcessingContext {
        void Pause();
        void Resume();
        void Cancel();
        void CheckProcessState();
        bool IsPaused {
            get;
            set;
        }
    }
    public interface ISelector : INotifyPropertyChanged {
        YoutubeVideoEntry Select(IStandardEntry standardEntry, YoutubeVideoEntry[] youtubeVideoEntries);
        /// <summary>
        /// EntriesAnalyzed is read-only here; INotifyPropertyChanged lets observers learn when it
        /// changes.
        /// </summary>
        int EntriesAnalyzed { get; }
    }
}
