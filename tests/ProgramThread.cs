using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Windows.Threading;
using Common.Mediator;
using Microsoft.Win32;
using taltarex.Downloader.UI.Contexts;
using taltarex.Downloader.UI.Contexts.Default;
using taltarex.Downloader.UI.Enums;
using taltarex.Downloader.UI.Licensing;
using Xunit;
using SCollectorResources = taltarex.Downloader.SCollector.Properties.Resources;

namespace taltarex.Downloader.Tests
{
    /// <summary>
    /// The program's contexts, as DefaultApplicationContext builds them, on a thread of their own
    /// that runs the dispatcher as the UI thread does. Only the buy dialog, a WPF window, is the
    /// test's: it counts its showings and closes with no key.
    /// </summary>
    public sealed class ProgramThread : IApplicationContext, IDisposable
    {
        private readonly DispatcherFrame _frame = new DispatcherFrame();
        private Dispatcher _dispatcher;
        private DefaultApplicationContext _context;

        static ProgramThread()
        {
            // The YouTube downloader looks for its tools beside the program's exe; the EService's
            // Main gives the test host's domain one and returns at once.
            if (Assembly.GetEntryAssembly() == null)
            {
                AppDomain.CurrentDomain.ExecuteAssembly(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "taltarex.Downloader.EService.exe"));
            }
        }

        /// <summary>
        /// Web searches go to the searcher of the given experiment case.
        /// </summary>
        public ProgramThread(string experimentCase = "case1")
        {
            using (var key = Registry.CurrentUser.CreateSubKey(SCollectorResources.RegistryPathSystemSettings))
            {
                key.SetValue(SCollectorResources.ExperimentNameKeyName, "BuyAlbumActual");
                key.SetValue(SCollectorResources.ExperimentCaseKeyName, experimentCase);
            }

            Exception error = null;
            var ready = new ManualResetEventSlim();
            var thread = new Thread(() =>
            {
                try
                {
                    _dispatcher = Dispatcher.CurrentDispatcher;
                    _context = new DefaultApplicationContext();
                    GlobalContext = _context.GlobalContext;
                    StatisticsContext = _context.StatisticsContext;
                    SearchContext = _context.SearchContext;
                    DownloadContext = _context.DownloadContext;
                    PlaybackContext = _context.PlaybackContext;
                    HistoryContext = _context.HistoryContext;
                    PaidFeaturesContext = new UnpaidFeatures(_context.PaidFeaturesContext.LicenseChecker);
                }
                catch (Exception e)
                {
                    error = e;
                }
                ready.Set();
                if (error == null)
                {
                    // A frame of its own: Mono's Dispatcher.Run shares one frame among all
                    // threads, so a dispatcher shut down before would end it at once.
                    Dispatcher.PushFrame(_frame);
                }
            });
            thread.IsBackground = true;
            thread.Start();
            ready.Wait();
            if (error != null)
            {
                throw error;
            }
        }

        public IGlobalContext GlobalContext { get; private set; }

        public ISearchContext SearchContext { get; private set; }

        public IDownloadContext DownloadContext { get; private set; }

        public IPlaybackContext PlaybackContext { get; private set; }

        public IHistoryContext HistoryContext { get; private set; }

        public IStatisticsContext StatisticsContext { get; private set; }

        public IPaidFeaturesContext PaidFeaturesContext { get; private set; }

        public int BuyDialogsShown
        {
            get { return ((UnpaidFeatures)PaidFeaturesContext).Shown; }
        }

        /// <summary>Runs on the UI thread, as a view's binding or command would.</summary>
        public T Invoke<T>(Func<T> action)
        {
            // Mono's Dispatcher.Invoke from another thread waits for a frame of its own that never
            // runs, so the call is queued and waited for here.
            T result = default(T);
            Exception error = null;
            var done = new ManualResetEventSlim();
            _dispatcher.BeginInvoke(DispatcherPriority.Normal, (Action)(() =>
            {
                try
                {
                    result = action();
                }
                catch (Exception e)
                {
                    error = e;
                }
                done.Set();
            }));
            Assert.True(done.Wait(60000), "the UI thread did not run the call");
            if (error != null)
            {
                ExceptionDispatchInfo.Capture(error).Throw();
            }
            return result;
        }

        public void Invoke(Action action)
        {
            Invoke(() =>
            {
                action();
                return true;
            });
        }

        /// <summary>Waits until the condition, read on the UI thread, holds.</summary>
        public void WaitUntil(Func<bool> condition, int timeoutMilliseconds = 60000)
        {
            var watch = Stopwatch.StartNew();
            while (!Invoke(condition))
            {
                Assert.True(watch.ElapsedMilliseconds < timeoutMilliseconds, "timed out");
                Thread.Sleep(100);
            }
        }

        /// <summary>
        /// What App does at exit: ApplicationClosing (cover validation and content loads stop),
        /// then the context goes.
        /// </summary>
        public void Dispose()
        {
            Invoke(() => Mediator<ApplicationGlobalMessage>.Instance.NotifyColleagues(ApplicationGlobalMessage.ApplicationClosing));
            _context.Dispose();
            Invoke(() => _frame.Continue = false);
        }

        private class UnpaidFeatures : IPaidFeaturesContext
        {
            public UnpaidFeatures(LicenseChecker licenseChecker)
            {
                LicenseChecker = licenseChecker;
            }

            public LicenseChecker LicenseChecker { get; private set; }

            public int Shown { get; private set; }

            public void BuyAlbumDownloadFeature()
            {
                Shown++;
            }
        }
    }
}
