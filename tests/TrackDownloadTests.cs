using System;
using System.IO;
using System.Linq;
using System.Threading;
using taltarex.Downloader.UI.ViewModels;
using Xunit;

namespace taltarex.Downloader.Tests
{
    /// <summary>
    /// Track downloads through the view models as the program joins them: a search's track, its
    /// download view model and the download context's manager, content search and history.
    /// </summary>
    [Collection("stub")]
    public class TrackDownloadTests : IDisposable
    {
        private static readonly string Mp3 = Path.Combine(StubServer.Root, "stubs", "media", "track.mp3");
        private readonly ProgramContext _context = new ProgramContext();

        public TrackDownloadTests(StubServer stub)
        {
        }

        public void Dispose()
        {
            _context.Dispose();
        }

        private TrackViewModel GlassRiver()
        {
            var album = _context.Album(_context.Search("Mara Lind"), "Northern Lights");
            return album.Tracks.Single(t => t.Track.Name == "Glass River");
        }

        /// <summary>
        /// Waits for the finish; a command then waits for the view model's lock, which the finish
        /// holds until the tags are written, and is ignored by a finished track.
        /// </summary>
        private static void Finished(TrackDownloadViewModel download)
        {
            ProgramContext.Until(() => download.IsFinished);
            download.RetryDownload.Execute(null);
        }

        /// <summary>The audio frames of an MP3, without its tags.</summary>
        private static byte[] Audio(string path)
        {
            long start, end;
            using (var file = TagLib.File.Create(path))
            {
                start = file.InvariantStartPosition;
                end = file.InvariantEndPosition;
            }
            return File.ReadAllBytes(path).Skip((int)start).Take((int)(end - start)).ToArray();
        }

        [Fact]
        public void ATrackDownloadEndsAsAnMp3WithTheTracksTagsInTheAutomaticFolderAndInTheHistory()
        {
            var track = GlassRiver();
            var download = track.TrackDownloadViewModel;
            Assert.Empty(track.Track.ContentInfos);

            download.StartDownload.Execute(null);
            Finished(download);

            string path = Path.Combine(_context.Folder, "Glass River.mp3");
            Assert.Equal(path, download.DownloadingFilePath);
            Assert.Equal(Audio(Mp3), Audio(path));
            using (var file = TagLib.File.Create(path))
            {
                var tag = (TagLib.Id3v2.Tag)file.GetTag(TagLib.TagTypes.Id3v2);
                Assert.Equal(3, tag.Version);
                Assert.Equal(new[] { "Mara Lind" }, tag.Performers);
                Assert.Equal("Northern Lights", tag.Album);
                Assert.Equal(2004u, tag.Year);
                Assert.Equal("Glass River", tag.Title);
                Assert.Equal(TagLib.TagTypes.Id3v2, file.TagTypesOnDisk);
            }
            var stored = _context.HistoryContext.HistoryStorage.Find(track.Track.NativeTrack);
            Assert.Equal(path, stored.Path);
            Assert.False(download.IsDownloading);
            Assert.Equal(0, download.Progress);
        }

        [Fact]
        public void APausedDownloadKeepsItsPartAndResumesToTheWholeFile()
        {
            var download = GlassRiver().TrackDownloadViewModel;
            _context.OnFirstBytes(d => download.PauseDownload.Execute(null));

            download.StartDownload.Execute(null);
            ProgramContext.Until(() => download.IsPaused);
            Assert.False(download.IsDownloading);
            Assert.InRange(new FileInfo(download.DownloadingFilePath).Length, 1, new FileInfo(Mp3).Length - 1);

            download.ResumeDownload.Execute(null);
            Finished(download);
            Assert.False(download.IsPaused);
            Assert.Equal(Audio(Mp3), Audio(download.DownloadingFilePath));
        }

        [Fact]
        public void APausedYoutubeDownloadResumesInPlace()
        {
            var track = GlassRiver();
            // A source from YouTube's searcher, as playback leaves it on the track.
            track.Track.AppendContentInfo(new[] { YoutubeContentTests.Search(track.Track.NativeTrack) });
            var download = track.TrackDownloadViewModel;
            _context.OnFirstBytes(d => download.PauseDownload.Execute(null));

            download.StartDownload.Execute(null);
            ProgramContext.Until(() => download.IsPaused);
            download.ResumeDownload.Execute(null);
            Finished(download);

            Assert.Equal(new[] { "Glass River.mp3" }, Directory.GetFiles(_context.Folder).Select(Path.GetFileName));
            using (var file = TagLib.File.Create(download.DownloadingFilePath))
            {
                Assert.InRange(file.Properties.Duration.TotalSeconds, 5.5, 6.5);
            }
        }

        [Fact]
        public void StopRemovesThePartialFile()
        {
            var track = GlassRiver();
            var download = track.TrackDownloadViewModel;
            bool stopped = false;
            _context.OnFirstBytes(d =>
            {
                download.StopDownload.Execute(null);
                stopped = true;
            });

            download.StartDownload.Execute(null);
            ProgramContext.Until(() => stopped && !File.Exists(download.DownloadingFilePath));
            // Long enough for the stopped transfer to have written on, had it not stopped.
            Thread.Sleep(1000);
            Assert.Empty(Directory.GetFiles(_context.Folder));
            Assert.False(download.IsDownloading || download.IsPaused || download.IsFinished);
            Assert.Equal(0, download.Progress);
            Assert.Null(_context.HistoryContext.HistoryStorage.Find(track.Track.NativeTrack));
        }

        [Fact]
        public void PauseAllAndCancelAllReachEveryTrack()
        {
            var downloads = new DownloadsViewModel(_context);
            // Two tracks: all hosts reach the stub through one proxy, to which .NET keeps two
            // connections, and the waiting transfers hold them.
            var album = _context.Album(_context.Search("Mara Lind"), "City Hours");
            var tracks = album.Tracks.Select(t => t.TrackDownloadViewModel).ToList();
            Assert.Equal(2, tracks.Count);
            // Each transfer waits after its first bytes until every track has asked for a pause.
            var paused = new ManualResetEventSlim();
            int started = 0;
            _context.OnFirstBytes(d =>
            {
                Interlocked.Increment(ref started);
                paused.Wait();
            });

            tracks.ForEach(t => t.StartDownload.Execute(null));
            ProgramContext.Until(() => started == tracks.Count);
            Assert.True(downloads.IsWorking);
            Assert.Equal(_context.DownloadContext.DownloadManager.Progress * 100, downloads.DownloadsProgress);
            Assert.InRange(downloads.DownloadsProgress, 1, 99);

            downloads.PauseDownloadsCommand.Execute(null);
            paused.Set();
            ProgramContext.Until(() => tracks.All(t => t.IsPaused) && downloads.IsPaused);
            var files = tracks.Select(t => t.DownloadingFilePath).ToList();
            Assert.All(files, f => Assert.InRange(new FileInfo(f).Length, 1, new FileInfo(Mp3).Length - 1));

            downloads.CancelDownloadsCommand.Execute(null);
            ProgramContext.Until(() => !downloads.IsWorking && files.All(f => !File.Exists(f)));
            Assert.All(tracks, t => Assert.False(t.IsPaused || t.IsDownloading || t.IsFinished));
            Assert.Empty(Directory.GetFiles(_context.Folder));
        }
    }
}
