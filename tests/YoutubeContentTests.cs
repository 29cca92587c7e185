using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using MyDownloader.Core;
using taltarex.Downloader.AudioExtractor;
using taltarex.Downloader.Infrastructure.Implementation;
using taltarex.Downloader.InfoSearch.Models;
using taltarex.Downloader.PluginCommons;
using taltarex.Downloader.YoutubeContentSearcher;
using taltarex.Downloader.YoutubeContentSearcher.YoutubeSorted;
using Xunit;

namespace taltarex.Downloader.Tests
{
    /// <summary>
    /// YouTube search and download through the classes as DefaultDownloadContext joins them,
    /// against the service stub's YouTube, iTunes and media hosts.
    /// </summary>
    [Collection("stub")]
    public class YoutubeContentTests
    {
        /// <summary>
        /// The MP4 behind the stub's media links. The extractor and the web stream are compared
        /// against it.
        /// </summary>
        private static readonly string Media = Path.Combine(StubServer.Root, "stubs", "media", "track.mp4");

        static YoutubeContentTests()
        {
            // YoutubeContentDownloadContext.Create looks for fpcalc beside the program's exe. The
            // test host's domain has no entry assembly until an exe runs in it: the EService's
            // Main returns at once without arguments.
            if (Assembly.GetEntryAssembly() == null)
            {
                AppDomain.CurrentDomain.ExecuteAssembly(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "taltarex.Downloader.EService.exe"));
            }
        }

        private readonly StubServer _stub;

        public YoutubeContentTests(StubServer stub)
        {
            _stub = stub;
        }

        private static Track GlassRiver()
        {
            return new Track { ArtistName = "Mara Lind", TrackName = "Glass River", AlbumName = "Northern Lights", Duration = TimeSpan.FromSeconds(6) };
        }

        internal static YoutubeContentInfo Search(ITrack track)
        {
            // Errors are rethrown so that callers see the searcher's own exception type. Single
            // fails unless exactly one source comes back.
            var searcher = new YoutubeContentSearcher.YoutubeContentSearcher(YoutubeContentSearchContext.CreateDefault(typeof(YoutubeSortedVideoEntriesProvider)));
            var done = new ManualResetEventSlim();
            IEnumerable<IContentInfo> found = null;
            Exception error = null;
            searcher.Completed += (sender, t, result) => { found = result; done.Set(); };
            searcher.ErrorOccured += (sender, e, t) => { error = e; done.Set(); };
            searcher.Start(track);
            Assert.True(done.Wait(30000));
            if (error != null)
            {
                throw error;
            }
            return (YoutubeContentInfo)found.Single();
        }

        private static string Tool(string program, string arguments)
        {
            // Output can only be redirected without the shell. It is read to the end before
            // WaitForExit, so a full pipe cannot block the tool.
            using (var process = Process.Start(new ProcessStartInfo(program, arguments) { UseShellExecute = false, RedirectStandardOutput = true }))
            {
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                Assert.Equal(0, process.ExitCode);
                return output;
            }
        }

        private static YoutubeContentDownloader StartDownload(Download download)
        {
            var context = YoutubeContentDownloadContext.Create(typeof(RemoteMp4AudioExtractor), typeof(FirstTrackSelector), false, 5);
            var downloader = new YoutubeContentDownloader(download, context);
            downloader.Start();
            return downloader;
        }

        private static void WaitForEnd(YoutubeContentDownloader downloader)
        {
            var watch = Stopwatch.StartNew();
            // Initial counts as still running because Start may return before the state changes.
            // The 60 s limit fails the test rather than hanging it.
            while (downloader.State == ContentDownloaderState.Initial || downloader.State == ContentDownloaderState.Working)
            {
                Assert.True(watch.ElapsedMilliseconds < 60000, "the download did not end");
                Thread.Sleep(50);
            }
        }

        [Fact]
        public void SearcherRanksTheTracksVideosFirstAndGivesTheFirstItsMediaLink()
        {
            YoutubeContentInfo info = Search(GlassRiver());

            Assert.Equal("youtube.com", info.ProviderId);
            // The standard entry comes from the iTunes search.
            Assert.Equal(TimeSpan.FromSeconds(6), info.Duration);
            Assert.Equal(new[] { "/watch?v=yt3011", "/watch?v=yt3022", "/watch?v=yt3012" }, info.YoutubeEntries.Select(e => e.Url));
            Assert.Equal(new[] { false, true, false }, info.YoutubeEntries.Select(e => e.CanBuyContent));
            // The first entry's title matches the track exactly.
            Assert.Equal(1.0, info.YoutubeEntries[0].TitleSimilarity);
            // Only the first entry is given its playback link.
            Assert.Equal("http://r1---sn-stub.googlevideo.com/videoplayback?id=yt3011&itag=18", info.YoutubeEntries[0].PlaybackUrl);
        }

        [Fact]
        public void SearcherReportsAnErrorForATrackWithNoVideos()
        {
            // The second's title, which the results page repeats, holds the result list's id.
            foreach (string title in new[] { "Nothing", "Lost in search-results" })
            {
                var track = new Track { ArtistName = "Nobody", TrackName = title, Duration = TimeSpan.FromSeconds(6) };
                // Both titles must fail with the searcher's exception, not come back empty.
                Assert.IsType<YoutubeContentSearcherException>(Record.Exception(() => Search(track)));
            }
        }

        [Fact]
        public void SearcherStoppedBeforeItsTaskRunsEndsCancelled()
        {
            var searcher = new YoutubeContentSearcher.YoutubeContentSearcher(YoutubeContentSearchContext.CreateDefault());
            var cancelled = new ManualResetEventSlim();
            searcher.Cancelled += (sender, e) => cancelled.Set();
            // The exclusive scheduler runs the search's task only after this one, so Stop comes first.
            Task.Factory.StartNew(() => { searcher.Start(GlassRiver()); searcher.Stop(); }, CancellationToken.None,
                TaskCreationOptions.None, new ConcurrentExclusiveSchedulerPair().ExclusiveScheduler).Wait();

            Assert.True(cancelled.Wait(10000));
            Assert.False(searcher.IsSearching);
        }

        [Fact]
        public void ItunesSearchesSendTheWholeArtistAndTitle()
        {
            // "ft" inside a word marks no guest, and '&' belongs to the title.
            var track = new Track { ArtistName = "Swift Current", TrackName = "Night & Day" };
            var infrastructure = new Infrastructure.Implementation.Infrastructure(new ProcessInfrastructure(), new NetworkInfrastructure());
            new ItunesStandardEntryProvider(infrastructure).GetEntry(track);
            new ItunesStandardEntriesProvider(infrastructure).GetEntry(track);

            var terms = _stub.Queries("itunes.apple.com").Select(q => (string)q["term"]).ToList();
            // Only the last two terms come from this test, because other tests share the stub's
            // query log.
            Assert.Equal(new[] { "Swift Current Night & Day", "Swift Current Night & Day" }, terms.Skip(terms.Count - 2));
        }

        [Fact]
        public void DownloaderSavesTheAudioAsMp3AndTakesAFreeNameWhenTheTargetExists()
        {
            Track track = GlassRiver();
            YoutubeContentInfo info = Search(track);
            string folder = Path.Combine(Path.GetTempPath(), "youtube-" + Guid.NewGuid());
            string target = Path.Combine(folder, "Mara Lind - Glass River.mp3");

            var paths = new List<string>();
            // The second run finds the first file at the target. The downloader then picks a free
            // name and writes it back into TargetPath.
            for (int i = 0; i < 2; i++)
            {
                var download = new Download { Info = info, Track = track, TargetPath = target };
                YoutubeContentDownloader downloader = StartDownload(download);
                WaitForEnd(downloader);
                Assert.Equal(ContentDownloaderState.Finished, downloader.State);
                paths.Add(download.TargetPath);
            }

            Assert.Equal(new[] { target, Path.Combine(folder, "Mara Lind - Glass River_1.mp3") }, paths);
            foreach (string path in paths)
            {
                // With nw=1:nk=1, ffprobe prints the bare values one per line: the codec first,
                // then the duration.
                string[] probe = Tool("ffprobe", "-v error -show_entries stream=codec_name:format=duration -of default=nw=1:nk=1 \"" + path + "\"").Split('\n');
                Assert.Equal("mp3", probe[0]);
                // The range allows a little over the 6 s source.
                Assert.InRange(double.Parse(probe[1], CultureInfo.InvariantCulture), 5.9, 6.15);
            }
            Directory.Delete(folder, true);
        }

        [Fact]
        public void DownloaderStopsOnStopAndWritesNothing()
        {
            Track track = GlassRiver();
            string folder = Path.Combine(Path.GetTempPath(), "youtube-" + Guid.NewGuid());
            var download = new Download { Info = Search(track), Track = track, TargetPath = Path.Combine(folder, "stopped.mp3") };

            YoutubeContentDownloader downloader = StartDownload(download);
            // Stop is called straight after Start, before anything can be written.
            downloader.Stop();
            WaitForEnd(downloader);

            Assert.Equal(ContentDownloaderState.Canceled, downloader.State);
            Assert.False(File.Exists(download.TargetPath));
        }

        [Fact]
        public void ExtractorWritesTheSourcesAudioTrackAlone()
        {
            string m4a = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".m4a");
            using (var output = File.Create(m4a))
            {
                // The using block closes the file before ffprobe and ffmpeg read it.
                new RemoteMp4AudioExtractor(new SourceStreamProvider(), new FastChunksDownloader(new ProcessingContext(), 5)).Extract("/watch?v=yt4012", output);
            }

            // The output holds exactly one stream, and it is audio.
            Assert.Equal("audio\n", Tool("ffprobe", "-v error -show_entries stream=codec_type -of default=nw=1:nk=1 \"" + m4a + "\""));
            // Packet by packet (timing, size and checksum), the same audio as the source's.
            string packets = "-v error -i \"{0}\" -map 0:a:0 -c copy -f framemd5 -";
            Assert.Equal(Tool("ffmpeg", string.Format(packets, Media)), Tool("ffmpeg", string.Format(packets, m4a)));
            File.Delete(m4a);
        }

        [Fact]
        public void WebFileStreamReadsAnyRangeOfTheRemoteFileAcrossItsBlocks()
        {
            byte[] file = File.ReadAllBytes(Media);
            using (var stream = new WebFileStream(new YoutubeParser(null).GetVideoLink("/watch?v=yt3011"), null, 1000))
            {
                Assert.Equal(file.Length, stream.Length);
                // Within one block, across blocks, back before the buffered block, past the end.
                foreach (var range in new[] { new[] { 10, 500 }, new[] { 53672, 3112 }, new[] { 999, 2 }, new[] { file.Length - 5, 100 } })
                {
                    stream.Seek(range[0], SeekOrigin.Begin);
                    var buffer = new byte[range[1]];
                    int read = stream.Read(buffer, 0, buffer.Length);
                    // A read stops at the end of the file: asking for 100 bytes at Length − 5
                    // reads 5.
                    Assert.Equal(Math.Min(range[1], file.Length - range[0]), read);
                    Assert.Equal(file.Skip(range[0]).Take(read), buffer.Take(read));
                    // The position moves on by exactly the bytes read.
                    Assert.Equal(range[0] + read, stream.Position);
                }
            }
        }
    }
}
