using taltarex.Downloader.PluginCommons;

namespace taltarex.Downloader.UI.Search
{
    /// <summary>
    /// Gives ContentLoadController a searcher for each track it starts.
    /// </summary>
    public interface IContentSearcherFactory
    {
        IContentSearcher Create();
    }
}
