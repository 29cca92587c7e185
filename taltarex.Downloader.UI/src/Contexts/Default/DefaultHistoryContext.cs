/*
 * Builds the download history context: a history storage bound to an XML file under the user's
 * roaming application data, an info search controller and a direct search controller that both
 * read that storage, a memory-only small cover validator, and a history controller tied to the
 * download manager. It also implements ISearchContext, so it can be used where a search context is
 * expected.
 */
using System;
using System.IO;
using taltarex.Downloader.InfoSearch;
using taltarex.Downloader.UI.History;
using taltarex.Downloader.UI.Search;
using taltarex.Downloader.UI.Tools;
using HistoryStorage = taltarex.Downloader.UI.History.HistoryStorage;

namespace taltarex.Downloader.UI.Contexts.Default
{
    internal class DefaultHistoryContext : IHistoryContext, ISearchContext
    {
        /// <summary>
        /// Not exposed; it is built from the storage and the download manager and then kept for the
        /// lifetime of the context.
        /// </summary>
        private HistoryController _historyController;

        public DefaultHistoryContext(IDownloadContext downloadContext)
        {
            if (downloadContext == null)
            {
                throw (new ArgumentNullException("downloadContext"));
            }
            InitializeContext(downloadContext);
        }

        public IInfoSearchController InfoSearchController { get; private set; }

        public ICoverValidator CoverValidator { get; private set; }

        public IHistoryStorage HistoryStorage { get; private set; }

        public DirectHistorySearchController DirectHistorySearchController { get; private set; }

        private void InitializeContext(IDownloadContext downloadContext)
        {
            HistoryStorage = new HistoryStorage();

            var provider = new InfoSearcherFactoryHistory(HistoryStorage);
            InfoSearchController = new InfoSearchController(provider);

            var coverWrapper = new CoverProviderWrapper(new taltarex.Models.CoverProvider(new taltarex.Models.CoverStorage(taltarex.Models.CoverStorage.CoverStorageMode.MemoryOnly), taltarex.Models.CoverProvider.CoverSize.Small, true));
            CoverValidator = new CoverValidator(coverWrapper);

            _historyController = new HistoryController(HistoryStorage, downloadContext.DownloadManager);

            {
                // The property is typed as the interface, so it is cast back to the concrete type
                // (the alias above selects UI.History.HistoryStorage) to call BindToFile; the cast
                // succeeds because the property was just assigned that type.
                var hs = HistoryStorage as HistoryStorage;
                hs.BindToFile(GetHistoryPath());
            }

            DirectHistorySearchController = new DirectHistorySearchController(HistoryStorage);
        }
        
        private string GetHistoryPath()
        {
            string historyDir = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            // The path resolves under the roaming AppData folder, for example
            // ...\AppData\Roaming\Pelriren\DownloadsHistory.xml.
            return Path.Combine(historyDir, "Pelriren", "DownloadsHistory.xml");
        }
    }
}
