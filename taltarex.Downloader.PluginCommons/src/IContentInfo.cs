/*
 * Describes one found piece of content by an untyped provider identifier, rank, size and duration.
 */
using System;
using System.ComponentModel;
namespace taltarex.Downloader.PluginCommons
{
    public interface IContentInfo: INotifyPropertyChanged
    {
        object ProviderId { get; }
        double Rank { get; }
        long Size { get; }
        TimeSpan Duration { get; }
    }
}
