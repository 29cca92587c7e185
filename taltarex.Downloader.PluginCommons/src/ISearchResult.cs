/*
 * Exposes search hits as an ObservableCollection, so bound views see tracks as they are added.
 */
using System.Collections.ObjectModel;
using taltarex.Tools;

namespace taltarex.Downloader.PluginCommons
{
    public interface ISearchResult
    { 
    	ObservableCollection<ITrack> Results { get; } 
    }
}
