using taltarex.Downloader.PluginCommons;

namespace MyDownloader.Core
{
    public interface IDownloaderFactory
    {
        IContentDownloader Create(Download download);
    }
}
