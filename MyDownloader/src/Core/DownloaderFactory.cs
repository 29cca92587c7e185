using System;
using System.Collections.Generic;
using taltarex.Downloader.PluginCommons;

namespace MyDownloader.Core
{
    /// <summary>
    /// Picks the downloader by the provider id of the download's source, e.g. "vk.com". A source
    /// of a provider without an entry throws KeyNotFoundException.
    /// </summary>
    public class DownloaderFactory : IDownloaderFactory
    {
        private readonly Dictionary<string, Func<Download, IContentDownloader>> _producers;

        public DownloaderFactory(Dictionary<string, Func<Download, IContentDownloader>> producers)
        {
            _producers = producers;
        }

        public IContentDownloader Create(Download download)
        {
            return _producers[(string)download.Info.ProviderId](download);
        }
    }
}
