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
        public const string LicenceKey = @"SOFTWARE\Classes\CLSID\{130F8154-E804-4BD5-A07B-35BE69039715}";
        private readonly ProgramContext _context;

        public AlbumDownloadTests(StubServer stub)
        {
            Registry.CurrentUser.DeleteSubKeyTree(LicenceKey, false);
            _context = new ProgramContext();
            // As App does at start.
            _context.LicenseChecker.UpdateLicense();
        }

        public void Dispose()
        {
            _context.Dispose();
        }

        [Fact]
        public void TheFirstAlbumDownloadIsFreeAndFillsTheAlbumFolderWithEveryTrackAndTheCover()
        {
            // The search shows the album with the one track found; the album's own search brings
            // the others while it downloads.
            var album = _context.Album(_context.Search("Glass River"), "Northern Lights");
            Assert.Equal(new[] { "Glass River" }, album.Tracks.Select(t => t.Track.Name));
            Assert.False(album.IsFreeDownloadExpired);

            album.DownloadCommand.Execute(null);

            string folder = Path.Combine(_context.Folder, "Mara Lind - 2004 Northern Lights");
            ProgramContext.Until(() => album.IsDownloaded && album.DownloadedCount == 3 && File.Exists(Path.Combine(folder, "cover.jpg")));
            Assert.Equal(new[] { "Glass River.mp3", "Paper Moon.mp3", "Slow Tide.mp3", "cover.jpg" },
                Directory.GetFiles(folder).Select(Path.GetFileName).OrderBy(name => name, StringComparer.Ordinal));
            Assert.Equal(0, _context.BuyDialogsShown);
            Assert.True(album.IsFreeDownloadExpired);
            Assert.False(album.IsDownloading);
        }

        /// <summary>
        /// Starts Northern Lights' download with its first transfer held after its first bytes
        /// until the returned event is set; the other tracks are still searching or transferring.
        /// </summary>
        private AlbumViewModel StartHeld(ManualResetEventSlim release)
        {
            var album = _context.Album(_context.Search("Mara Lind"), "Northern Lights");
            int started = 0;
            _context.OnFirstBytes(d =>
            {
                if (Interlocked.Increment(ref started) == 1)
                {
                    release.Wait();
                }
            });
            album.DownloadCommand.Execute(null);
            ProgramContext.Until(() => started > 0 && album.CanAcceptCommands);
            return album;
        }

        private string[] Mp3s(AlbumViewModel album)
        {
            string folder = Path.Combine(_context.Folder, "Mara Lind - 2004 Northern Lights");
            return Directory.GetFiles(folder, "*.mp3").Select(Path.GetFileName).OrderBy(name => name, StringComparer.Ordinal).ToArray();
        }

        [Fact]
        public void APausedAlbumResumesEveryTrackToTheEnd()
        {
            var release = new ManualResetEventSlim();
            var album = StartHeld(release);

            album.PauseCommand.Execute(null);
            release.Set();
            ProgramContext.Until(() => album.IsPaused);
            Assert.All(album.Tracks, t => Assert.True(t.TrackDownloadViewModel.IsPaused || t.TrackDownloadViewModel.IsFinished));

            album.ResumeCommand.Execute(null);
            ProgramContext.Until(() => album.IsDownloaded && album.DownloadedCount == 3);
            Assert.False(album.IsPaused);
            Assert.Equal(new[] { "Glass River.mp3", "Paper Moon.mp3", "Slow Tide.mp3" }, Mp3s(album));
        }

        [Fact]
        public void ACancelledAlbumStopsEveryTrackAndLeavesNoPartialFile()
        {
            var release = new ManualResetEventSlim();
            var album = StartHeld(release);

            album.CancelCommand.Execute(null);
            release.Set();
            ProgramContext.Until(() => !album.IsDownloading && album.CanAcceptCommands && Mp3s(album).Length == 0);
            // Long enough for a transfer that had not stopped to write on.
            Thread.Sleep(1000);
            Assert.Empty(Mp3s(album));
            Assert.All(album.Tracks, t => Assert.False(t.TrackDownloadViewModel.IsDownloading || t.TrackDownloadViewModel.IsSearching
                || t.TrackDownloadViewModel.IsPaused || t.TrackDownloadViewModel.IsFinished));
            Assert.False(album.IsDownloaded);
        }

        [Fact]
        public void TheNextAlbumDownloadStopsAtTheLicenceGateAndDownloadsNothing()
        {
            // The free album was taken on an earlier start.
            _context.LicenseChecker.DecreaseFreeAlbumsCount();
            int added = 0;
            _context.DownloadContext.DownloadManager.DownloadAdded += download => added++;
            var album = _context.Album(_context.Search("Mara Lind"), "City Hours");
            Assert.True(album.IsFreeDownloadExpired);

            // The buy dialog closes without a key.
            album.DownloadCommand.Execute(null);

            Assert.Equal(1, _context.BuyDialogsShown);
            Assert.False(album.IsDownloading);
            Assert.All(album.Tracks, t => Assert.False(t.TrackDownloadViewModel.IsSearching));
            Assert.Equal(0, added);
            Assert.Empty(Directory.GetFileSystemEntries(_context.Folder));
        }

        [Fact]
        public void AMadeUpKeyIsRefusedByTheBuyDialogAndStaysRefusedOnceAccepted()
        {
            const string key = "Q0hBUkxJRS1UQU5HTy0yMDI0LTAwMDE=";
            var dialog = new BuyAlbumDownloadFeatureViewModel(_context);
            Assert.True(dialog.IsKeyEmpty);

            dialog.SwitchKeyWaitingCommand.Execute(null);
            dialog.Key = key;
            Assert.True(dialog.IsKeyInputWaiting);
            Assert.False(dialog.IsKeyEmpty);
            Assert.False(dialog.IsKeyValid);

            dialog.AcceptCommand.Execute(null);
            Assert.Equal(key, _context.GlobalContext.SystemSettings.DownloadAlbumLicenseKey);
            Assert.False(_context.LicenseChecker.IsLicenseKeyValid);
        }
    }
}
