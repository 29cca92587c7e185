/*
 * Each Create call returns a new LastFmInfoSearcher; the factory keeps no state of its own.
 */
using taltarex.Downloader.PluginCommons;
using taltarex.Downloader.UI.History;

namespace taltarex.Downloader.UI.Search
{
    public class InfoSearcherFactoryWeb : IInfoSearcherFactory
    {
        public IInfoSearcher Create()
        {
            return new LastFmInfoSearcher();
        }
    }
}
