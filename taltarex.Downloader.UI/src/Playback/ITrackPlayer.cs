/*
 * Declares a track player: playback commands, stepping through a settable PlaylistIterator and
 * CurrentTrack, read-only progress state and a settable volume. Because it extends
 * INotifyPropertyChanged, views can bind to these properties.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using taltarex.Downloader.PluginCommons;
using taltarex.Downloader.UI.Models;
using taltarex.Tools;

namespace taltarex.Downloader.UI.Playback
{
    public interface ITrackPlayer: INotifyPropertyChanged
    {
        bool IsInitialization { get; }
        bool IsInitialized { get; }

        void Play();
        void Pause();
        void Seek(TimeSpan position);
        void Stop();

        void Next();
        void Previous();

        bool IsPlayed { get; }
        bool IsFinished { get; }
        TimeSpan Position { get; }
        TimeSpan Duration { get; }
        TimeSpan Downloaded { get; }
        double Volume { get; set; }

        PlaylistIterator PlaylistIterator { get; set; }
        Track CurrentTrack { get; set; }

        /// <summary>
        /// Every command returns void, so failures and found content info reach callers only
        /// through these events.
        /// </summary>
        event GenericEventHandler<object, Exception> ErrorOccured;
        event GenericEventHandler<object, IEnumerable<IContentInfo>> ContentInfoFound;
    }
}
