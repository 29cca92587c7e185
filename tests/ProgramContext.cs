using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Threading;
using MyDownloader.Core;
using taltarex.Downloader.UI.Contexts;
using taltarex.Downloader.UI.Contexts.Default;
using taltarex.Downloader.UI.Licensing;
using taltarex.Downloader.UI.ViewModels;
using Xunit;

namespace taltarex.Downloader.Tests
{
    /// <summary>
    /// The program's contexts as DefaultApplicationContext builds them, saving into a folder of the
    /// test's own through the user settings. Only the buy dialog, a WPF window, is the test's: it
    /// counts its showings and does what BuyDialog says the user does in it.
    /// </summary>
    public sealed class ProgramContext : IApplicationContext, IPaidFeaturesContext, IDisposable
    {
        private readonly DefaultApplicationContext _context;

        static ProgramContext()
        {
            // The downloads history lives in the user's application data: the tests keep theirs
            // apart, so that no earlier run's files count as downloaded.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Path.GetTempPath(), "taltarexTests", Guid.NewGuid().ToString()));
            // The YouTube downloader looks for its tools beside the program's exe; the EService's
            // Main gives the test host's domain one and returns at once.
            if (Assembly.GetEntryAssembly() == null)
            {
                AppDomain.CurrentDomain.ExecuteAssembly(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "taltarex.Downloader.EService.exe"));
            }
        }

        public ProgramContext()
        {
            _context = new DefaultApplicationContext();
            Folder = Path.Combine(Path.GetTempPath(), "taltarexTests", Guid.NewGuid().ToString());
            Directory.CreateDirectory(Folder);
            GlobalContext.UserSettings.SaveToFolder = Folder;
            GlobalContext.UserSettings.IsSaveToFolderAutomatically = true;
            BuyDialog = () => { };
        }

        public string Folder { get; private set; }

        public Action BuyDialog { get; set; }

        public int BuyDialogsShown { get; private set; }

        public IGlobalContext GlobalContext { get { return _context.GlobalContext; } }
        public ISearchContext SearchContext { get { return _context.SearchContext; } }
        public IDownloadContext DownloadContext { get { return _context.DownloadContext; } }
        public IPlaybackContext PlaybackContext { get { return _context.PlaybackContext; } }
        public IHistoryContext HistoryContext { get { return _context.HistoryContext; } }
        public IStatisticsContext StatisticsContext { get { return _context.StatisticsContext; } }
        public IPaidFeaturesContext PaidFeaturesContext { get { return this; } }

        public LicenseChecker LicenseChecker { get { return _context.PaidFeaturesContext.LicenseChecker; } }

        public void BuyAlbumDownloadFeature()
        {
            BuyDialogsShown++;
            BuyDialog();
        }

        /// <summary>A search as the search box runs it, once its albums are in.</summary>
        public SearchResultViewModel Search(string text)
        {
            var search = new SearchViewModel(this, SearchContext);
            search.SearchText = text;
            search.SearchCommand.Execute(null);
            Until(() => !search.IsSearching && search.SearchResultViewModel.Albums.Count > 0);
            return search.SearchResultViewModel;
        }

        public AlbumViewModel Album(SearchResultViewModel result, string name)
        {
            AlbumViewModel album = null;
            Until(() => (album = result.Albums.FirstOrDefault(a => a.AlbumName == name)) != null
                && album.Tracks.Count > 0 && album.Tracks.Count == album.AlbumModel.Tracks.Count);
            return album;
        }

        /// <summary>
        /// Calls the action on the thread that receives a download's first bytes, before it reads
        /// on, and holds that thread a while so that what the action asks of the downloader
        /// arrives first.
        /// </summary>
        public void OnFirstBytes(Action<Download> action, int holdMilliseconds = 1000)
        {
            DownloadContext.DownloadManager.DownloadAdded += download =>
            {
                int first = 0;
                PropertyChangedEventHandler handler = null;
                handler = (sender, args) =>
                {
                    if (args.PropertyName == "Progress" && Interlocked.Exchange(ref first, 1) == 0)
                    {
                        download.Downloader.PropertyChanged -= handler;
                        action(download);
                        Thread.Sleep(holdMilliseconds);
                    }
                };
                download.Downloader.PropertyChanged += handler;
            };
        }

        /// <summary>
        /// Runs the main dispatcher, as the program's window would, until the condition holds.
        /// </summary>
        public static void Until(Func<bool> condition, int seconds = 60)
        {
            DateTime deadline = DateTime.Now.AddSeconds(seconds);
            while (!condition())
            {
                Assert.True(DateTime.Now < deadline, "timed out");
                var frame = new DispatcherFrame();
                Dispatcher.CurrentDispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() => frame.Continue = false));
                Dispatcher.PushFrame(frame);
                Thread.Sleep(20);
            }
        }

        public void Dispose()
        {
            _context.Dispose();
            try
            {
                Directory.Delete(Folder, true);
            }
            catch (IOException)
            {
                // A download stopped in the background may still hold its file; the next run's
                // history skips what it left.
            }
        }
    }
}
