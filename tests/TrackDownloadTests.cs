using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using taltarex.Downloader.UI.ViewModels;
using Xunit;

namespace taltarex.Downloader.Tests
{
    /// <summary>
    /// Track downloads through the view models as the program joins them: a web search's track,
    /// its download view model, the downloads bar and the download context's manager, content
    /// search and history.
    /// </summary>
    [Collection("stub")]
    public class TrackDownloadTests : IDisposable
    {
        /// <summary>
        /// The source file that every finished download must reproduce. Its size also bounds a
        /// partial file from above.
        /// </summary>
        private static readonly string Mp3 = Path.Combine(StubServer.Root, "stubs", "media", "track.mp3");
        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets its own session and
        /// download folder, and Dispose ends them.
        /// </summary>
        private readonly DownloadSession _session = new DownloadSession();
        private readonly StubServer _stub;

        public TrackDownloadTests(StubServer stub)
        {
            _stub = stub;
        }

        public void Dispose()
        {
            _session.Dispose();
        }

        private ProgramThread Program
        {
            get { return _session.Program; }
        }

        private TrackViewModel GlassRiver()
        {
            var album = _session.Album("Mara Lind", "Northern Lights");
            return Program.Invoke(() => album.Tracks.Single(t => t.Track.Name == "Glass River"));
        }

        /// <summary>
        /// Waits for the finish; a command then waits for the view model's lock, which the finish
        /// holds until the tags are written, and is ignored by a finished track.
        /// </summary>
        private void Finished(TrackDownloadViewModel download)
        {
            Program.WaitUntil(() => download.IsFinished);
            Program.Invoke(() => download.RetryDownload.Execute(null));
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
            // The bytes between the invariant positions are compared, not whole files. Tags
            // written by the download then don't stop the audio from matching the source.
            return File.ReadAllBytes(path).Skip((int)start).Take((int)(end - start)).ToArray();
        }

        /// <summary>The statistics data of Glass River's finished downloads from a video.</summary>
        private string[] VideoDownloadsReported()
        {
            // The stub collects queries from every test in the collection. Only finished-download
            // events whose data ends with this artist and track count here.
            return _stub.Queries("stats.tunesite.example").Where(q => (string)q["event"] == "DownloadTrackOk").Select(q => (string)q["data"])
                .Where(data => Regex.IsMatch(data, @"^adat=\w+,.*&artist=Mara Lind&track=Glass River$")).ToArray();
        }

        [Fact]
        public void ATrackDownloadEndsAsAnMp3WithTheTracksTagsInTheAutomaticFolderAndInTheHistory()
        {
            var track = GlassRiver();
            var download = track.TrackDownloadViewModel;
            // No source is attached yet, so the download has to find one itself. The YouTube test
            // below hands it one instead.
            Assert.Empty(track.Track.ContentInfos);

            Program.Invoke(() => download.StartDownload.Execute(null));
            Finished(download);

            string path = Path.Combine(_session.Folder, "Glass River.mp3");
            Assert.Equal(path, download.DownloadingFilePath);
            Assert.Equal(Audio(Mp3), Audio(path));
            using (var file = TagLib.File.Create(path))
            {
                var tag = (TagLib.Id3v2.Tag)file.GetTag(TagLib.TagTypes.Id3v2);
                // Only ID3v2.3 is accepted, and the check on disk below rules out any other tag
                // type in the file.
                Assert.Equal(3, tag.Version);
                Assert.Equal(new[] { "Mara Lind" }, tag.Performers);
                Assert.Equal("Northern Lights", tag.Album);
                Assert.Equal(2004u, tag.Year);
                Assert.Equal("Glass River", tag.Title);
                Assert.Equal(TagLib.TagTypes.Id3v2, file.TagTypesOnDisk);
            }
            // The history keeps the path the download finally wrote, the same one the view model
            // reports.
            Assert.Equal(path, Program.HistoryContext.HistoryStorage.Find(track.Track.NativeTrack).Path);
            Assert.False(download.IsDownloading);
            // A finished download shows 0, not 100, once it is no longer downloading.
            Assert.Equal(0, download.Progress);
        }

        [Fact]
        public void APausedDownloadKeepsItsPartAndResumesToTheWholeFile()
        {
            var download = GlassRiver().TrackDownloadViewModel;
            // The pause is issued from the transfer's first bytes. The part then holds at least
            // one byte and cannot yet hold the whole file, which the range below checks.
            _session.OnFirstBytes(d => Program.Invoke(() => download.PauseDownload.Execute(null)));

            Program.Invoke(() => download.StartDownload.Execute(null));
            Program.WaitUntil(() => download.IsPaused);
            Assert.False(download.IsDownloading);
            Assert.InRange(new FileInfo(download.DownloadingFilePath).Length, 1, new FileInfo(Mp3).Length - 1);

            Program.Invoke(() => download.ResumeDownload.Execute(null));
            Finished(download);
            Assert.False(download.IsPaused);
            Assert.Equal(Audio(Mp3), Audio(download.DownloadingFilePath));
        }

        [Fact]
        public void APausedYoutubeDownloadResumesInPlaceAndItsVideosFiguresAreReported()
        {
            var track = GlassRiver();
            // A source from YouTube's searcher, as playback leaves it on the track.
            var source = YoutubeContentTests.Search(track.Track.NativeTrack);
            // With this source already on the track, the download takes the video rather than
            // searching.
            Program.Invoke(() => track.Track.AppendContentInfo(new[] { source }));
            var download = track.TrackDownloadViewModel;
            _session.OnFirstBytes(d => Program.Invoke(() => download.PauseDownload.Execute(null)));

            Program.Invoke(() => download.StartDownload.Execute(null));
            Program.WaitUntil(() => download.IsPaused);
            Program.Invoke(() => download.ResumeDownload.Execute(null));
            Finished(download);

            // The resumed video download leaves exactly one file under the track's name, so no
            // second name and no leftover part.
            Assert.Equal(new[] { "Glass River.mp3" }, Directory.GetFiles(_session.Folder).Select(Path.GetFileName));
            using (var file = TagLib.File.Create(download.DownloadingFilePath))
            {
                // The 6 s track; the range absorbs rounding in the reported length.
                Assert.InRange(file.Properties.Duration.TotalSeconds, 5.5, 6.5);
            }
            // Whether the video can be bought, its title's similarity and its length's difference.
            Program.WaitUntil(() => VideoDownloadsReported().Any());
            Assert.All(VideoDownloadsReported(), data => Assert.Matches(@"^adat=\w+,(True|False),\d+[.,]\d\d,-?\d+&", data));
        }

        [Fact]
        public void StopRemovesThePartialFile()
        {
            var track = GlassRiver();
            var download = track.TrackDownloadViewModel;
            bool stopped = false;
            _session.OnFirstBytes(d =>
            {
                Program.Invoke(() => download.StopDownload.Execute(null));
                // The flag is set only after Stop has run, so the wait below cannot pass before
                // the stop.
                stopped = true;
            });

            Program.Invoke(() => download.StartDownload.Execute(null));
            Program.WaitUntil(() => stopped && !File.Exists(download.DownloadingFilePath));
            // Long enough for the stopped transfer to have written on, had it not stopped.
            Thread.Sleep(1000);
            Assert.Empty(Directory.GetFiles(_session.Folder));
            // A stopped download is in none of the states and has no progress or history entry.
            Assert.False(download.IsDownloading || download.IsPaused || download.IsFinished);
            Assert.Equal(0, download.Progress);
            Assert.Null(Program.HistoryContext.HistoryStorage.Find(track.Track.NativeTrack));
        }

        [Fact]
        public void ATrackThatNoSourceHasEndsUnavailableAndLeavesNothing()
        {
            // An album whose single track the stub gives no source for.
            var album = _session.Album("Hollow Pines", "Unreleased");
            var download = Program.Invoke(() => album.Tracks.Single().TrackDownloadViewModel);

            Program.Invoke(() => download.StartDownload.Execute(null));
            Program.WaitUntil(() => download.IsContentUnavailable);

            Assert.False(download.IsSearching || download.IsDownloading || download.IsFinished);
            Assert.Empty(Directory.GetFiles(_session.Folder));
        }

        [Fact]
        public void PauseAllAndCancelAllReachEveryTrack()
        {
            var downloads = Program.Invoke(() => new DownloadsViewModel(Program));
            var album = _session.Album("Mara Lind", "Northern Lights");
            var tracks = Program.Invoke(() => album.Tracks.Select(t => t.TrackDownloadViewModel).ToList());
            // Each transfer waits after its first bytes until every track has asked for a pause.
            var paused = new ManualResetEventSlim();
            int started = 0;
            _session.OnFirstBytes(d =>
            {
                Interlocked.Increment(ref started);
                // This blocks the transfer thread, so no file grows past its first bytes while
                // progress is read.
                paused.Wait();
            });

            Program.Invoke(() => tracks.ForEach(t => t.StartDownload.Execute(null)));
            // Every track must be holding its part before progress is read. Only then does the
            // bar's total lie strictly between 1 and 99.
            Program.WaitUntil(() => started == tracks.Count);
            Assert.True(downloads.IsWorking);
            // The bar shows the manager's fraction as a percentage, for example 0.37 as 37.
            Assert.Equal(Program.DownloadContext.DownloadManager.Progress * 100, downloads.DownloadsProgress);
            Assert.InRange(downloads.DownloadsProgress, 1, 99);

            Program.Invoke(() => downloads.PauseDownloadsCommand.Execute(null));
            // The transfers are released only after the pause command, so each one resumes into a
            // pause.
            paused.Set();
            Program.WaitUntil(() => tracks.All(t => t.IsPaused) && downloads.IsPaused);
            var files = tracks.Select(t => t.DownloadingFilePath).ToList();
            Assert.All(files, f => Assert.InRange(new FileInfo(f).Length, 1, new FileInfo(Mp3).Length - 1));

            Program.Invoke(() => downloads.CancelDownloadsCommand.Execute(null));
            // Cancel must delete every part file as well as end the work.
            Program.WaitUntil(() => !downloads.IsWorking && files.All(f => !File.Exists(f)));
            Assert.All(tracks, t => Assert.False(t.IsPaused || t.IsDownloading || t.IsFinished));
            Assert.Empty(Directory.GetFiles(_session.Folder));
        }
    }
}
