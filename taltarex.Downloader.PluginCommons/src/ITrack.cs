/*
 * Describes a track's name, duration, artist and album. AlbumYear is nullable, so a missing year
 * is null rather than a sentinel number.
 */
using System;
using System.ComponentModel;
using taltarex.Tools;
namespace taltarex.Downloader.PluginCommons
{
    public interface ITrack: INotifyPropertyChanged
    {
        string TrackName { get; }
        TimeSpan Duration { get; }
        string ArtistName { get; }
        string AlbumName { get; }
        int? AlbumYear { get; }
    }
}
