/*
 * Builds the complete set of application contexts in its constructor and exposes them as read-only
 * properties. It passes itself to the search, download and paid-features contexts so they can
 * reach the other contexts through it. Dispose releases only the playback context.
 */
using System;
using taltarex.Downloader.UI.Search;

namespace taltarex.Downloader.UI.Contexts.Default
{
    internal class DefaultApplicationContext : IApplicationContext, IDisposable
    {
        public DefaultApplicationContext()
        {
            InitializeContext();
        }

        public IGlobalContext GlobalContext { get; private set; }

        public ISearchContext SearchContext { get; private set; }

        public IDownloadContext DownloadContext { get; private set; }

        public IPlaybackContext PlaybackContext { get; private set; }

        public IHistoryContext HistoryContext { get; private set; }

        public IStatisticsContext StatisticsContext { get; private set; }

        public IPaidFeaturesContext PaidFeaturesContext { get; private set; }

        private void InitializeContext()
        {
            // The global context must exist first, because the download context reads
            // GlobalContext.SystemSettings from this instance while it is being constructed.
            GlobalContext = new DefaultGlobalContext();
            StatisticsContext = new DefaultStatisticsContext();

            SearchContext = new DefaultSearchContext(this);
            DownloadContext = new DefaultDownloadContext(this);
            // Playback and history are built from the download context's controller and manager,
            // so they have to come after it.
            PlaybackContext = new DefaultPlaybackContext(DownloadContext.ContentLoadController);
            
            HistoryContext = new DefaultHistoryContext(DownloadContext);
            PaidFeaturesContext = new DefaultPaidFeaturesContext(this);
        }

        public void Dispose()
        {
            if (PlaybackContext != null)
            {
                PlaybackContext.Dispose();
                PlaybackContext = null;
            }

            GC.SuppressFinalize(this);
        }
    }
}
