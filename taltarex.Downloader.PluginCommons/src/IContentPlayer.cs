/*
 * Declares a player loaded with one IContentInfo through Initialize, with flags for initialization
 * in progress and done, and controls for play, pause, seek and stop. Position, Duration and
 * Downloaded are all TimeSpans, and errors arrive through ErrorOccured.
 */
using System;
using System.ComponentModel;
using taltarex.Tools;
namespace taltarex.Downloader.PluginCommons
{
    public interface IContentPlayer: INotifyPropertyChanged
    {
        void Initialize(IContentInfo contentInfo);
        void Reset();

        bool IsInitialization { get; }
        bool IsInitialized { get; }

        void Play();
        void Pause();
        void Seek(TimeSpan position);
        void Stop();

        bool IsPlayed { get; }
        bool IsFinished { get; }

        TimeSpan Position { get; }
        TimeSpan Duration { get; }
        TimeSpan Downloaded { get; }
        double Volume { get; set;  }

        IContentInfo CurrentContentInfo { get; }
        event GenericEventHandler<Exception> ErrorOccured;
    }
}
