using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using MyDownloader.Core;
using taltarex.Downloader.ContentSearch;
using taltarex.Downloader.PluginCommons;
using Xunit;

namespace taltarex.Downloader.Tests
{
    [Collection("stub")]
    public class DownloadManagerTests : IDisposable
    {
        /// <summary>
        /// This is static so the search runs once for the class, because xUnit makes a new instance
        /// for every test.
        /// </summary>
        private static List<ContentInfo> _sources;
        private readonly List<string> _files = new List<string>();
        private readonly byte[] _mp3 = File.ReadAllBytes(Path.Combine(StubServer.Root, "stubs", "media", "track.mp3"));

        public DownloadManagerTests(StubServer stub)
        {
            if (_sources == null)
            {
                Exception error;
                _sources = VkContentSearchTests.Search("Mara Lind", "Glass River", 6, out error);
            }
        }

        public void Dispose()
        {
            // File.Delete does not throw for a path that was never created.
            _files.ForEach(File.Delete);
        }

        /// <summary>
        /// As DefaultDownloadContext builds it, with the VK downloader only. A download made with
        /// an action gets it called as its first bytes arrive.
        /// </summary>
        private DownloadManager CreateManager()
        {
            var manager = new DownloadManager(new DownloaderFactory(new Dictionary<string, Func<Download, IContentDownloader>>
            {
                { "vk.com", download => new MyDownloader.Core.Downloader(download) }
            }));
            manager.DownloadAdded += d =>
            {
                Action<IContentDownloader> action;
                // Downloads with no action registered get no handler.
                if (!_onFirstBytes.TryGetValue(d, out action)) return;
                // first is kept per download, so the action runs on that download's first progress
                // change only.
                bool first = true;
                d.Downloader.PropertyChanged += (s, e) =>
                {
                    if (e.PropertyName == "Progress" && first)
                    {
                        first = false;
                        action(d.Downloader);
                    }
                };
            };
            return manager;
        }

        /// <summary>
        /// Keyed by Download instance. CreateDownload fills it before Add, and it is read when
        /// DownloadAdded fires.
        /// </summary>
        private readonly Dictionary<Download, Action<IContentDownloader>> _onFirstBytes = new Dictionary<Download, Action<IContentDownloader>>();

        private Download CreateDownload(IContentInfo source, Action<IContentDownloader> onFirstBytes = null)
        {
            // Each download gets a unique temp path, recorded for deletion in Dispose.
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".mp3");
            _files.Add(path);
            // Every download shares the first result's track. Only Info differs.
            var download = new Download { Info = source, Track = _sources[0].Track, TargetPath = path };
            if (onFirstBytes != null) _onFirstBytes[download] = onFirstBytes;
            return download;
        }

        /// <summary>Three downloads that pause as they begin, so they keep every place.</summary>
        private List<Download> AddPaused(DownloadManager manager)
        {
            // Each download pauses on its first bytes, keeping its place taken while it transfers
            // nothing.
            var paused = _sources.Select(source => CreateDownload(source, d => d.Pause())).ToList();
            // Add returns false when the download starts at once instead of queueing.
            Assert.All(paused, d => Assert.False(manager.Add(d)));
            paused.ForEach(d => WaitFor(d, ContentDownloaderState.Paused));
            return paused;
        }

        private static void WaitFor(Download download, ContentDownloaderState state)
        {
            var reached = new ManualResetEventSlim();
            // The handler is subscribed before the check below, so a change between the two is not
            // missed.
            download.Downloader.PropertyChanged += (s, e) => { if (download.Downloader.State == state) reached.Set(); };
            // On timeout, the message reports the state that was reached.
            Assert.True(download.Downloader.State == state || reached.Wait(20000), "state " + download.Downloader.State);
        }

        [Fact]
        public void AFourthDownloadWaitsInTheQueueUntilAPlaceIsFree()
        {
            var manager = CreateManager();
            var paused = AddPaused(manager);
            var waiting = CreateDownload(_sources[0]);

            // All three places are taken, so the fourth download is queued and has not started.
            Assert.True(manager.Add(waiting));
            Assert.True(waiting.Downloader.IsQueued);
            Assert.Equal(ContentDownloaderState.Initial, waiting.Downloader.State);

            // Finishing one paused download frees the place the queued one then takes.
            paused[0].Downloader.Start();
            WaitFor(paused[0], ContentDownloaderState.Finished);
            WaitFor(waiting, ContentDownloaderState.Finished);
            Assert.False(waiting.Downloader.IsQueued);
            Assert.Equal(_mp3, File.ReadAllBytes(waiting.TargetPath));
        }

        [Fact]
        public void FailedStoppedAndForceRemovedDownloadsGiveUpTheirPlaces()
        {
            var manager = CreateManager();
            var paused = AddPaused(manager);
            var errors = new List<Exception>();
            manager.DownloadAdded += d => d.Downloader.ErrorOccured += e => { lock (errors) errors.Add(e); };
            // The stub answers this URL with 404, which must end the download with an error.
            var failing = CreateDownload(new ContentInfo { Url = "http://cs1.vk.me/u301/audios/1.mp3", ProviderId = "vk.com" });
            var waiting = CreateDownload(_sources[0]);
            var removed = CreateDownload(_sources[1]);
            Assert.True(manager.Add(failing));
            Assert.True(manager.Add(waiting));
            Assert.True(manager.Add(removed));

            // A queued download taken out is canceled without starting.
            manager.ForceRemove(removed);
            Assert.Equal(ContentDownloaderState.Canceled, removed.Downloader.State);

            // Stopping a paused download cancels it at once and frees its place for the next.
            paused[0].Downloader.Stop();
            Assert.Equal(ContentDownloaderState.Canceled, paused[0].Downloader.State);
            // Only one place is free, so waiting can finish only after failing gives up its place.
            WaitFor(failing, ContentDownloaderState.FinishedWithError);
            WaitFor(waiting, ContentDownloaderState.Finished);

            // There is exactly one error, and it carries the HTTP response.
            Assert.Equal(HttpStatusCode.NotFound, ((HttpWebResponse)((WebException)errors.Single()).Response).StatusCode);
            // A download removed before it starts never created its file.
            Assert.False(File.Exists(removed.TargetPath));
            // The other paused downloads are left untouched.
            Assert.All(paused.Skip(1), d => Assert.Equal(ContentDownloaderState.Paused, d.Downloader.State));
        }
    }
}
