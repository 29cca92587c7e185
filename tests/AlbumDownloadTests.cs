using System;
using System.IO;
using System.Linq;
using System.Threading;
using Microsoft.Win32;
using taltarex.Downloader.UI.ViewModels;
using Xunit;

namespace taltarex.Downloader.Tests
{
    /// <summary>
    /// Album downloads behind the licence gate, through the view models as the program joins them.
    /// Each test starts as a first start of the program, with its one free album.
    /// </summary>
    [Collection("stub")]
    public class AlbumDownloadTests : IDisposable
    {
        /// <summary>
        /// The licence state lives under this key. Deleting it makes every test a first start with
        /// the one free album.
        /// </summary>
        private const string LicenceKey = @"SOFTWARE\Classes\CLSID\{130F8154-E804-4BD5-A07B-35BE69039715}";
        private readonly DownloadSession _session;

        public AlbumDownloadTests(StubServer stub)
        {
            // Passing false means no exception is thrown when the key is already absent.
            Registry.CurrentUser.DeleteSubKeyTree(LicenceKey, false);
            _session = new DownloadSession();
            // As App does at start.
            Program.PaidFeaturesContext.LicenseChecker.UpdateLicense();
        }

        public void Dispose()
        {
            _session.Dispose();
        }

        private ProgramThread Program
        {
            get { return _session.Program; }
        }

        [Fact]
        public void TheFirstAlbumDownloadIsFreeAndFillsTheAlbumFolderWithEveryTrackAndTheCover()
        {
            // The search shows the album with the one track found; the album's own search brings
            // the others while it downloads.
            var album = _session.Album("Glass River", "Northern Lights");
            // Tracks belongs to the program thread, so it is read through Invoke.
            Assert.Equal(new[] { "Glass River" }, Program.Invoke(() => album.Tracks.Select(t => t.Track.Name).ToArray()));
            Assert.False(album.IsFreeDownloadExpired);

            Program.Invoke(() => album.DownloadCommand.Execute(null));

            // The artist and year in the folder name come from the search results, not from the
            // query text.
            string folder = Path.Combine(_session.Folder, "Mara Lind - 2004 Northern Lights");
            // cover.jpg may land after the last track, so it is part of the wait.
            Program.WaitUntil(() => album.IsDownloaded && album.DownloadedCount == 3 && File.Exists(Path.Combine(folder, "cover.jpg")), 120000);
            // The ordinal sort keeps the expected order the same under any culture.
            Assert.Equal(new[] { "Glass River.mp3", "Paper Moon.mp3", "Slow Tide.mp3", "cover.jpg" },
                Directory.GetFiles(folder).Select(Path.GetFileName).OrderBy(name => name, StringComparer.Ordinal));
            // The free album must never show the buy dialog. Taking it marks the free download as
            // used.
            Assert.Equal(0, Program.BuyDialogsShown);
            Assert.True(album.IsFreeDownloadExpired);
            Assert.False(album.IsDownloading);
        }

        /// <summary>
        /// Starts Northern Lights' download with its first transfer held after its first bytes
        /// until release is set; the other tracks are still searching or transferring.
        /// </summary>
        private AlbumViewModel StartHeld(ManualResetEventSlim release)
        {
            var album = _session.Album("Mara Lind", "Northern Lights");
            int started = 0;
            _session.OnFirstBytes(d =>
            {
                // Only the first transfer to report bytes is held. Later ones pass, so the album
                // is mid-download with its tracks in mixed states.
                if (Interlocked.Increment(ref started) == 1)
                {
                    // This blocks the thread raising the progress change until release is set.
                    release.Wait();
                }
            });
            Program.Invoke(() => album.DownloadCommand.Execute(null));
            // The caller pauses or cancels only once the album takes commands again.
            Program.WaitUntil(() => started > 0 && album.CanAcceptCommands);
            return album;
        }

        private TrackDownloadViewModel[] Tracks(AlbumViewModel album)
        {
            return Program.Invoke(() => album.Tracks.Select(t => t.TrackDownloadViewModel).ToArray());
        }

        private string[] Mp3s()
        {
            string folder = Path.Combine(_session.Folder, "Mara Lind - 2004 Northern Lights");
            return Directory.GetFiles(folder, "*.mp3").Select(Path.GetFileName).OrderBy(name => name, StringComparer.Ordinal).ToArray();
        }

        [Fact]
        public void APausedAlbumResumesEveryTrackToTheEnd()
        {
            var release = new ManualResetEventSlim();
            var album = StartHeld(release);

            // Pause is sent while the first transfer is still held, so that transfer must see the
            // pause when it is released.
            Program.Invoke(() => album.PauseCommand.Execute(null));
            release.Set();
            Program.WaitUntil(() => album.IsPaused);
            // A track that completed before the pause counts as finished rather than paused.
            Assert.All(Tracks(album), t => Assert.True(t.IsPaused || t.IsFinished));

            Program.Invoke(() => album.ResumeCommand.Execute(null));
            Program.WaitUntil(() => album.IsDownloaded && album.DownloadedCount == 3, 120000);
            Assert.False(album.IsPaused);
            Assert.Equal(new[] { "Glass River.mp3", "Paper Moon.mp3", "Slow Tide.mp3" }, Mp3s());
        }

        [Fact]
        public void ACancelledAlbumStopsEveryTrackAndLeavesNoPartialFile()
        {
            var release = new ManualResetEventSlim();
            var album = StartHeld(release);

            Program.Invoke(() => album.CancelCommand.Execute(null));
            release.Set();
            // Mp3s().Length == 0 also waits for partial files to be deleted.
            Program.WaitUntil(() => !album.IsDownloading && album.CanAcceptCommands && Mp3s().Length == 0);
            // Long enough for a transfer that had not stopped to write on.
            Thread.Sleep(1000);
            Assert.Empty(Mp3s());
            // Every track returns to its initial state, neither finished nor paused.
            Assert.All(Tracks(album), t => Assert.False(t.IsDownloading || t.IsSearching || t.IsPaused || t.IsFinished));
            Assert.False(album.IsDownloaded);
        }

        [Fact]
        public void AnAlbumWhoseTrackListIsRefilledCountsItsRelevantTrackOnce()
        {
            var found = new UI.Models.SearchResult();
            // Only this track gets true. It is the one relevant track the count must find.
            found.AppendTrack(new InfoSearch.Models.Track { ArtistName = "Mara Lind", AlbumName = "Northern Lights", TrackName = "Glass River" }, true);
            found.AppendTrack(new InfoSearch.Models.Track { ArtistName = "Mara Lind", AlbumName = "Northern Lights", TrackName = "Paper Moon" });
            var model = found.Albums.Single();
            var album = Program.Invoke(() => new AlbumViewModel(Program, model));

            // Clearing the collection and re-adding the same tracks must not count the relevant
            // one twice. This runs on the program thread, where the view model listens.
            Program.Invoke(() =>
            {
                var tracks = model.Tracks.ToList();
                model.Tracks.Clear();
                tracks.ForEach(model.Tracks.Add);
            });

            // The view model follows the collection, so the test waits until it holds both tracks
            // again.
            Program.WaitUntil(() => album.Tracks.Count == 2);
            Assert.Equal(1, Program.Invoke(() => album.RelevantTracksCount));
        }

        [Fact]
        public void TheNextAlbumDownloadStopsAtTheLicenceGateAndDownloadsNothing()
        {
            // The free album was taken on an earlier start.
            Program.PaidFeaturesContext.LicenseChecker.DecreaseFreeAlbumsCount();
            // This counts any download that reaches the manager. The gate must stop before that
            // happens.
            int added = 0;
            Program.DownloadContext.DownloadManager.DownloadAdded += download => added++;
            var album = _session.Album("Mara Lind", "City Hours");
            // With the free album used, the album shows as expired before any download starts.
            Assert.True(album.IsFreeDownloadExpired);

            // The buy dialog closes without a key.
            Program.Invoke(() => album.DownloadCommand.Execute(null));

            Assert.Equal(1, Program.BuyDialogsShown);
            Assert.False(album.IsDownloading);
            // No track search started either.
            Assert.All(Tracks(album), t => Assert.False(t.IsSearching));
            Assert.Equal(0, added);
            // Nothing is written, not even the album folder.
            Assert.Empty(Directory.GetFileSystemEntries(_session.Folder));
        }

        [Fact]
        public void AMadeUpKeyIsRefusedByTheBuyDialogAndStaysRefusedOnceAccepted()
        {
            // A made-up key. The test checks that it is stored but never counted as valid.
            const string key = "Q0hBUkxJRS1UQU5HTy0yMDI0LTAwMDE=";
            var dialog = Program.Invoke(() => new BuyAlbumDownloadFeatureViewModel(Program));
            Assert.True(dialog.IsKeyEmpty);

            Program.Invoke(() =>
            {
                // Key input is switched on before the key is typed.
                dialog.SwitchKeyWaitingCommand.Execute(null);
                dialog.Key = key;
            });
            Assert.True(dialog.IsKeyInputWaiting);
            Assert.False(dialog.IsKeyEmpty);
            // The key is judged as it is entered, before Accept.
            Assert.False(dialog.IsKeyValid);

            Program.Invoke(() => dialog.AcceptCommand.Execute(null));
            // Accept stores the key in settings even though it is invalid, and the licence checker
            // still refuses it.
            Assert.Equal(key, Program.GlobalContext.SystemSettings.DownloadAlbumLicenseKey);
            Assert.False(Program.PaidFeaturesContext.LicenseChecker.IsLicenseKeyValid);
        }
    }
}
