/*
 * Declares a download that callers drive through Start, Stop, Pause and Resume. Its lifecycle is
 * tracked in ContentDownloaderState, and it reports rate, progress, bytes transferred and time
 * left, announcing property changes through INotifyPropertyChanged. Finished hands the downloader
 * itself to handlers.
 */
using System;
using System.ComponentModel;
using taltarex.Tools;

namespace taltarex.Downloader.PluginCommons
{
    public enum ContentDownloaderState
    {
        Initial,
        Working,
        Paused,
        Finished,
        FinishedWithError,
        Canceled
    }

    public interface IContentDownloader: INotifyPropertyChanged
    {
        void Start();
        void Stop();
        void Pause();
        void Resume();

        double Rate { get; }
        double Progress { get; }
        long Transfered { get; }
        TimeSpan Left { get; }
        long FileSize { get; set; }
        bool IsQueued { get; set; }
        ContentDownloaderState State { get; }

        event GenericEventHandler<IContentDownloader> Finished;
        event GenericEventHandler<Exception> ErrorOccured;
    }
}
