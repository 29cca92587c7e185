using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Web.Script.Serialization;
using taltarex.Downloader.InfoSearch.Models;
using taltarex.Downloader.UI.ViewModels;
using Xunit;

namespace taltarex.Downloader.Tests
{
    /// <summary>
    /// Playback as the program joins it: the playback context's player under the track and
    /// player view models, with found tracks' sources from the service stub's VK and YouTube, and
    /// the downloads history's files.
    /// </summary>
    [Collection("stub")]
    public class PlaybackTests
    {
        private readonly StubServer _stub;

        public PlaybackTests(StubServer stub)
        {
            _stub = stub;
        }

        /// <summary>The player bar, as MainViewModel makes it.</summary>
        private static PlaybackViewModel PlayerBar(ProgramThread program)
        {
            return program.Invoke(() => new PlaybackViewModel(program));
        }

        /// <summary>
        /// The tracks of a web search, in the search result's order: albums as found, each album's
        /// tracks in its order.
        /// </summary>
        private static TrackPlaybackViewModel[] Found(ProgramThread program, string text, int count)
        {
            var result = SearchTests.Search(program, SearchTests.WebSearch(program), text);
            program.WaitUntil(() => result.Albums.Sum(a => a.Tracks.Count) == count);
            return program.Invoke(() => result.Albums
                .SelectMany(a => a.AlbumModel.Tracks.Select(t => a.Tracks.Single(shown => shown.Track == t).TrackPlaybackViewModel))
                .ToArray());
        }

        /// <summary>
        /// Copies of the stub's media as downloaded files of an album of this run's own (the
        /// history file is the program's, shared with other runs), put into the history as a
        /// finished download puts them, then listed by the history tab.
        /// </summary>
        private static TrackViewModel[] Downloaded(ProgramThread program, string folder, params string[] media)
        {
            string album = "Playback " + Guid.NewGuid().ToString("N");
            Directory.CreateDirectory(folder);
            for (int i = 0; i < media.Length; i++)
            {
                var track = new Track { ArtistName = "Mara Lind", AlbumName = album, TrackName = "Take " + i, Duration = TimeSpan.FromSeconds(6) };
                string path = Path.Combine(folder, track.TrackName + Path.GetExtension(media[i]));
                File.Copy(Path.Combine(StubServer.Root, "stubs", "media", media[i]), path);
                program.Invoke(() => program.HistoryContext.HistoryStorage.Add(track, null, path));
            }
            var history = program.Invoke(() => new SearchViewModel(program, program.HistoryContext, true));
            var tab = SearchTests.Search(program, history, () => history.SearchCommand.Execute(null));
            program.WaitUntil(() => tab.Albums.Any(a => a.AlbumName == album && a.Tracks.Count == media.Length));
            return program.Invoke(() => tab.Albums.First(a => a.AlbumName == album).Tracks.OrderBy(t => t.Name).ToArray());
        }

        private int Requests(string host, Func<Dictionary<string, object>, bool> match)
        {
            return new JavaScriptSerializer().Deserialize<List<Dictionary<string, object>>>(_stub.Received(host)).Count(match);
        }

        private static object Query(Dictionary<string, object> request, string name)
        {
            object value;
            ((Dictionary<string, object>)request["query"]).TryGetValue(name, out value);
            return value;
        }

        [Fact]
        public void AFoundTrackPlaysPausesSeeksAndResumes()
        {
            using (var program = new ProgramThread())
            {
                var bar = PlayerBar(program);
                var track = Found(program, "Mara Lind Paper Moon", 1)[0];

                program.Invoke(() => track.PlayCommand.Execute(null));

                program.WaitUntil(() => track.IsPlayed && track.Progress > 10);
                Assert.True(bar.IsReady && bar.IsPlayed);
                Assert.Equal("Mara Lind", bar.ArtistName);
                Assert.Equal("Paper Moon", bar.TrackName);
                Assert.True(bar.Progress > 10);

                program.Invoke(() => track.PausePlay.Execute(null));
                program.WaitUntil(() => !track.IsPlayed && !bar.IsPlayed);
                double paused = track.Progress;
                Thread.Sleep(500);
                Assert.Equal(paused, track.Progress);

                // The progress bar's drag: a pause where it starts, a seek where it ends.
                program.Invoke(() => track.SeekBeginCommand.Execute(null));
                program.Invoke(() => track.SeekEndCommand.Execute(75.0));
                Assert.Equal(75, track.Progress, 1);
                Assert.False(track.IsPlayed);

                program.Invoke(() => track.PlayCommand.Execute(null));
                program.WaitUntil(() => track.IsPlayed && track.Progress > 80);
                program.WaitUntil(() => track.IsFinished && !track.IsPlayed);
                Assert.Equal(100, bar.Progress, 1);

                // Once finished it plays again from the start.
                program.Invoke(() => track.PlayCommand.Execute(null));
                program.WaitUntil(() => track.IsPlayed && track.Progress < 50);
            }
        }

        [Fact]
        public void NextAndPreviousFollowTheSearchResultsOrder()
        {
            using (var program = new ProgramThread())
            {
                var bar = PlayerBar(program);
                var order = Found(program, "Mara Lind", 5);
                Func<int> playing = () => Array.FindIndex(order, t => t.IsActive && t.IsPlayed);

                // With nothing played yet, next starts at the first track.
                program.Invoke(() => bar.NextTrackCommand.Execute(null));
                program.WaitUntil(() => playing() == 0);
                Assert.True(bar.HasNext);
                Assert.False(bar.HasPrevious);

                for (int i = 1; i < order.Length; i++)
                {
                    program.Invoke(() => bar.NextTrackCommand.Execute(null));
                    program.WaitUntil(() => playing() == i);
                    Assert.False(order[i - 1].IsActive || order[i - 1].IsPlayed);
                }
                Assert.False(bar.HasNext);
                Assert.True(bar.HasPrevious);

                // Back over the border of the albums (Northern Lights holds three of the five).
                program.Invoke(() => bar.PrevTrackCommand.Execute(null));
                program.WaitUntil(() => playing() == 3);
                program.Invoke(() => bar.PrevTrackCommand.Execute(null));
                program.WaitUntil(() => playing() == 2);
            }
        }

        [Fact]
        public void ALocalFileFromTheDownloadsHistoryPlaysWithoutASearch()
        {
            var folder = Path.Combine(Path.GetTempPath(), "taltarex-playback-" + Guid.NewGuid().ToString("N"));
            try
            {
                using (var program = new ProgramThread())
                {
                    var track = Downloaded(program, folder, "track.mp3")[0].TrackPlaybackViewModel;
                    var source = program.Invoke(() => track.TrackModel.ContentInfos.First());
                    Assert.Equal("HistoryStorageProvider", source.ProviderId);

                    program.Invoke(() => track.PlayCommand.Execute(null));

                    program.WaitUntil(() => track.IsPlayed && track.Progress > 5);
                    Assert.Equal(6.034, program.PlaybackContext.Player.Duration.TotalSeconds, 3);
                    Assert.Equal(0, Requests("api.vk.com", r => ((string)Query(r, "q") ?? "").Contains(track.TrackModel.Name)));
                }
            }
            finally
            {
                Directory.Delete(folder, true);
            }
        }

        [Fact]
        public void ATrackWithNoSourceReportsItsContentUnavailable()
        {
            using (var program = new ProgramThread())
            {
                var bar = PlayerBar(program);
                var track = Found(program, "Hollow Pines Quiet Static", 1)[0];

                program.Invoke(() => track.PlayCommand.Execute(null));

                program.WaitUntil(() => track.IsContentUnavailable);
                Assert.False(track.IsBusy || track.IsPlayed);
                Assert.False(bar.IsReady);
            }
        }

        [Fact]
        public void TheVolumeIsKeptInTheUserSettings()
        {
            // A level of this run's own: the settings are the program's, shared with other runs.
            double level = 20 + new Random().Next(60);
            using (var program = new ProgramThread())
            {
                var bar = PlayerBar(program);

                // The wheel can push it past the ends: it stays within 0 to 100.
                program.Invoke(() => bar.Volume = 130);
                Assert.Equal(100, bar.Volume);
                Assert.Equal(100, program.GlobalContext.UserSettings.VolumeLevel);

                program.Invoke(() => bar.Volume = level);
            }
            using (var program = new ProgramThread())
            {
                var bar = PlayerBar(program);

                Assert.Equal(level, bar.Volume);
                Assert.Equal(level, program.PlaybackContext.Player.Volume);
            }
        }

        /// <summary>
        /// VK's only copy is 3 s off the track's length, so YouTube's video ranks first: its media
        /// link is fetched whole (the MP4's index is at its end) and played.
        /// </summary>
        [Fact]
        public void TheBestRankedSourcePlaysAYoutubeVideosMedia()
        {
            using (var program = new ProgramThread())
            {
                var track = Found(program, "Ferro Kite Copper Sky", 1)[0];

                program.Invoke(() => track.PlayCommand.Execute(null));

                program.WaitUntil(() => track.IsPlayed && track.Progress > 5);
                Assert.Equal(new[] { "youtube.com", "vk.com" }, program.Invoke(() => track.TrackModel.ContentInfos.Select(c => (string)c.ProviderId).ToArray()));
                Assert.Equal(TimeSpan.FromSeconds(6), program.PlaybackContext.Player.Duration);
                Assert.Equal(program.PlaybackContext.Player.Duration, program.PlaybackContext.Player.Downloaded);
                Assert.Equal(1, Requests("r1---sn-stub.googlevideo.com", r => (string)Query(r, "id") == "yt6021"));
            }
        }

        /// <summary>
        /// A file gone since the history listed it fails to open: a playback error, not missing
        /// content, and the next play opens it again once it is back.
        /// </summary>
        [Fact]
        public void AFileThatCannotBeOpenedFailsUntilItIsBack()
        {
            var folder = Path.Combine(Path.GetTempPath(), "taltarex-playback-" + Guid.NewGuid().ToString("N"));
            try
            {
                using (var program = new ProgramThread())
                {
                    var bar = PlayerBar(program);
                    var track = Downloaded(program, folder, "track.mp3")[0].TrackPlaybackViewModel;
                    string path = program.Invoke(() => ((UI.History.LocalContentInfo)track.TrackModel.ContentInfos.First()).Path);
                    File.Move(path, path + ".away");

                    program.Invoke(() => track.PlayCommand.Execute(null));

                    program.WaitUntil(() => !track.IsBusy);
                    Thread.Sleep(300);
                    Assert.False(track.IsPlayed || track.IsContentUnavailable || bar.IsReady);

                    File.Move(path + ".away", path);
                    program.Invoke(() => track.PlayCommand.Execute(null));

                    program.WaitUntil(() => track.IsPlayed && bar.IsReady);
                }
            }
            finally
            {
                Directory.Delete(folder, true);
            }
        }

        /// <summary>
        /// A second track asked for while the first still opens is the one that plays; the
        /// first's stream, opened late, is dropped.
        /// </summary>
        [Fact]
        public void OnlyTheTrackAskedForLastPlays()
        {
            var folder = Path.Combine(Path.GetTempPath(), "taltarex-playback-" + Guid.NewGuid().ToString("N"));
            try
            {
                using (var program = new ProgramThread())
                {
                    var tracks = Downloaded(program, folder, "track.mp3", "track.mp4").Select(t => t.TrackPlaybackViewModel).ToArray();

                    program.Invoke(() =>
                    {
                        tracks[0].PlayCommand.Execute(null);
                        tracks[1].PlayCommand.Execute(null);
                    });

                    program.WaitUntil(() => tracks[1].IsPlayed && tracks[1].Progress > 10);
                    Assert.False(tracks[0].IsActive || tracks[0].IsPlayed);
                    // The MP4's length, not the MP3's.
                    Assert.Equal(TimeSpan.FromSeconds(6), program.PlaybackContext.Player.Duration);
                }
            }
            finally
            {
                Directory.Delete(folder, true);
            }
        }
    }
}
