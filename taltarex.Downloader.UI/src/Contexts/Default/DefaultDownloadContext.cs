/*
 * Sets up downloading: a download manager whose factory picks a downloader by site host, the list
 * of protocol extensions, and a content load controller that searches through an aggregate of
 * per-site content searchers. Which sites take part is read from system settings, and a flag with
 * no value counts as enabled. Construction throws if no searcher factory results, and its last
 * step deletes a temporary cache folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using taltarex.Downloader.ContentSearch;
using taltarex.Downloader.PluginCommons;
using taltarex.Downloader.UI.Search;
using taltarex.Downloader.UI.Settings;
using taltarex.Downloader.UI.Tools;
using MyDownloader.Core;
using MyDownloader.Core.Extensions;
using MyDownloader.Extension.Protocols;
using DownloaderFactory = MyDownloader.Core.DownloaderFactory;
using DownloadManager = MyDownloader.Core.DownloadManager;

namespace taltarex.Downloader.UI.Contexts.Default
{
    internal class DefaultDownloadContext : IDownloadContext
    {
        /// <summary>
        /// Passed to the ContentLoadController together with the aggregating searcher factory.
        /// </summary>
        private const int ActiveContentSearchersMax = 1;

        /// <summary>
        /// Kept so the site flags in GlobalContext.SystemSettings can be read each time the
        /// searcher factories are listed, not just at construction.
        /// </summary>
        private readonly IApplicationContext _applicationContext;

        public DefaultDownloadContext(IApplicationContext applicationContext)
        {
            _applicationContext = applicationContext;
            InitializeContext();
        }
        
        public IDownloadManager DownloadManager { get; private set; }

        public List<IExtension> Extension { get; private set; }

        public IContentLoadController ContentLoadController { get; private set; }

        public DownloadStateController DownloadStateController { get; private set; }

        private void InitializeContext()
        {
            DownloadManager = new DownloadManager(CreateDownloaderFactory());
            // The list starts with a single entry, the HTTP/FTP protocol extension.
            Extension = new List<IExtension>
            {
                new HttpFtpProtocolExtension()
            };

            IEnumerable<IContentSearcherFactory> factories = GetContentSearcherFactories();

            // When both site flags are false the list is empty and construction fails here; this
            // list is used only for the check and is not handed to the controller.
            if (factories == null || factories.FirstOrDefault() == null)
            {
                throw new ContextInitializationException("DefaultDownloadContext", "Content searchers not found");
            }

            // The controller receives a factory that builds a new aggregator on each Create call,
            // so the site flags are read again at that time rather than taken from the list
            // checked above.
            var contentSearcherDelegatedFactory = new ContentSearcherDelegatedFactory(CreateContentSearchAggregator);
            ContentLoadController = new ContentLoadController(contentSearcherDelegatedFactory, ActiveContentSearchersMax)
            {
                IsEnabled = true
            };

            DownloadStateController = new DownloadStateController();

            ClearCacheFolder();
        }

        private IEnumerable<IContentSearcherFactory> GetContentSearcherFactories()
        {
            var factories = new List<IContentSearcherFactory>();

            SystemSettings systemSettings = _applicationContext.GlobalContext.SystemSettings;
            // A null flag counts as enabled; only an explicit false leaves the site out.
            if (systemSettings.IsVkContentEnabled ?? true)
            {
                factories.Add(InitializeVkContentSearcherFactory());
            }
            if (systemSettings.IsYoutubeContentEnabled ?? true)
            {
                factories.Add(InitializeYoutubeContentSearcherFactory());
            }

            return factories;
        }

        private IContentSearcher CreateContentSearchAggregator()
        {
            return new ContentSearchAggregator(CreateContentSearchers());
        }

        private IEnumerable<IContentSearcher> CreateContentSearchers()
        {
            var result = new List<IContentSearcher>();

            // Each call lists the factories again and creates one searcher per enabled site, for
            // example two searchers when both flags are null or true.
            foreach (IContentSearcherFactory factory in GetContentSearcherFactories())
            {
                result.Add(factory.Create());
            }

            return result;
        }
       
        private IContentSearcherFactory InitializeVkContentSearcherFactory()
        {
            // The lambda defers construction, so each Create on the returned factory yields a new
            // VkContentSearcher.
            Func<IContentSearcher> producerFunc = () =>
            {
                return new VkContentSearcher();
            };

            return new ContentSearcherDelegatedFactory(producerFunc);
        }

        private IContentSearcherFactory InitializeYoutubeContentSearcherFactory()
        {
            Func<IContentSearcher> producerFunc = () =>
            {
                YoutubeContentSearcher.YoutubeContentSearchContext context = YoutubeContentSearcher.YoutubeContentSearchContext.CreateDefault(typeof(YoutubeContentSearcher.YoutubeSorted.YoutubeSortedVideoEntriesProvider));
                var searcher = new YoutubeContentSearcher.YoutubeContentSearcher(context);
                // The context is created with the sorted video entries provider type, and standard
                // entry searching is switched off on every new searcher.
                searcher.IsStandardEntrySearchingEnabled = false;
                return searcher;
            };

            return new ContentSearcherDelegatedFactory(producerFunc);
        }

        private IDownloaderFactory CreateDownloaderFactory()
        {
            // Downloaders are chosen by host key: "vk.com" downloads go to the core Downloader and
            // "youtube.com" downloads to a YouTube downloader built with its own download context.
            return new DownloaderFactory(new Dictionary<string, Func<Download, IContentDownloader>>
            { 
                { 
                    "vk.com", 
                    downloadInfo => new MyDownloader.Core.Downloader(downloadInfo) 
                },
                {
                    "youtube.com",
                    downloadInfo => 
                    {
                        // A new download context is created for each youtube.com download, from
                        // the remote MP4 audio extractor type and the first-track selector type.
                        YoutubeContentSearcher.YoutubeContentDownloadContext context = null;
                        context = YoutubeContentSearcher.YoutubeContentDownloadContext.Create(typeof(AudioExtractor.RemoteMp4AudioExtractor), typeof(YoutubeContentSearcher.FirstTrackSelector), false, 5);
                        return new YoutubeContentSearcher.YoutubeContentDownloader(downloadInfo, context);
                    }
                },
            }
            );
        }

        /// <summary>
        /// This deletes %TEMP%\pelriRenTemp and everything in it at every startup. If a file is
        /// locked, the exception from Directory.Delete leaves the constructor.
        /// </summary>
        private void ClearCacheFolder()
        {
            var tempPath = Path.GetTempPath();
            var cachePath = Path.Combine(tempPath, "pelriRenTemp");
            if (Directory.Exists(cachePath))
            {
                Directory.Delete(cachePath, true);
            }
        }
    }
}
