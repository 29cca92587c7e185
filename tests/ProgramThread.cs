using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Windows.Threading;
using Microsoft.Win32;
using taltarex.Downloader.UI.Contexts;
using taltarex.Downloader.UI.Contexts.Default;
using taltarex.Downloader.UI.Licensing;
using Xunit;
using SCollectorResources = taltarex.Downloader.SCollector.Properties.Resources;

namespace taltarex.Downloader.Tests
{
    /// <summary>
    /// The program's contexts, built as DefaultApplicationContext builds them, on a thread of their
    /// own that runs the dispatcher as the UI thread does. DefaultApplicationContext itself waits
    /// for the views its paid-features context opens; until then the licence checker is the
    /// program's own, behind an unpaid purchase dialog.
    /// </summary>
    public sealed class ProgramThread : IApplicationContext, IDisposable
    {
        private readonly DispatcherFrame _frame = new DispatcherFrame();
        private Dispatcher _dispatcher;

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
                    GlobalContext = new DefaultGlobalContext();
                    StatisticsContext = new DefaultStatisticsContext();
                    SearchContext = new DefaultSearchContext(this);
                    DownloadContext = new DefaultDownloadContext(this);
                    PlaybackContext = new DefaultPlaybackContext(DownloadContext.ContentLoadController);
                    HistoryContext = new DefaultHistoryContext(DownloadContext);
                    PaidFeaturesContext = new UnpaidFeatures(GlobalContext);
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

        public void Dispose()
        {
            PlaybackContext.Dispose();
            Invoke(() => _frame.Continue = false);
        }

        private class UnpaidFeatures : IPaidFeaturesContext
        {
            public UnpaidFeatures(IGlobalContext globalContext)
            {
                LicenseChecker = new LicenseChecker(new byte[32], new byte[16], globalContext);
            }

            public LicenseChecker LicenseChecker { get; private set; }

            public void BuyAlbumDownloadFeature()
            {
            }
        }
    }
}
