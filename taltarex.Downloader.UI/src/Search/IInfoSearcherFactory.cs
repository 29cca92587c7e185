using taltarex.Downloader.PluginCommons;

namespace taltarex.Downloader.UI.Search
{
    /// <summary>
    /// Gives InfoSearchController a searcher for each request it starts.
    /// </summary>
    public interface IInfoSearcherFactory
    {
        IInfoSearcher Create();
    }
}
