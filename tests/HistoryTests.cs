using System;
using System.IO;
using System.Linq;
using System.Threading;
using taltarex.Downloader.InfoSearch.Models;
using taltarex.Downloader.UI.History;
using taltarex.Downloader.UI.Search;
using taltarex.Downloader.UI.Search.Requests;
using taltarex.Downloader.UI.ViewModels;
using Xunit;

namespace taltarex.Downloader.Tests
{
    /// <summary>
    /// The downloads history as the program joins it: the history context, its file, and the
    /// history tab's search view model as MainViewModel makes it.
    /// </summary>
    [Collection("stub")]
    public class HistoryTests
    {
        public HistoryTests(StubServer stub)
        {
        }

        [Fact]
        public void ADownloadedTrackShowsInTheDownloadsTabAndAnEmptyHistoryQueryListsAll()
        {
            // The history drops the entries whose file is gone, so an earlier test's entries go with it.
            var folder = Path.Combine(Path.GetTempPath(), "taltarex-history-test");
            if (Directory.Exists(folder))
            {
                Directory.Delete(folder, true);
            }
            using (var program = new ProgramThread())
            {
                var history = program.Invoke(() => new SearchViewModel(program, program.HistoryContext, true));
                // What MainViewModel does when the history tab is first shown.
                var tab = SearchTests.Search(program, history, () => history.SearchCommand.Execute(null));

                // What HistoryController does as downloads finish.
                Downloaded(program.HistoryContext.HistoryStorage, folder);

                program.WaitUntil(() => tab.Albums.Any(a => a.AlbumName == "Harbour" && a.Tracks.Any(t => t.Name == "Seventh Wave")));
                var all = SearchTests.Search(program, history, () => history.SearchCommand.Execute(null));
                int count = program.HistoryContext.HistoryStorage.Tracks.Count;
                program.WaitUntil(() => all.Albums.Sum(a => a.Tracks.Count) == count);
            }
            // The program's history is shared with the other tests: without their files the entries go.
            Directory.Delete(folder, true);
        }
    
        /// <summary>
        /// Files of the three Harbour and Northern Lights tracks in a folder of the test's own.
        /// </summary>
        private static Track[] Downloaded(IHistoryStorage storage, string folder)
        {
            Directory.CreateDirectory(folder);
            var tracks = new[]
            {
                new Track { ArtistName = "The Lanterns", AlbumName = "Harbour", TrackName = "Harbour Lights", Duration = TimeSpan.FromSeconds(6) },
                new Track { ArtistName = "The Lanterns", AlbumName = "Harbour", TrackName = "Seventh Wave", Duration = TimeSpan.FromSeconds(6) },
                new Track { ArtistName = "Mara Lind", AlbumName = "Northern Lights", TrackName = "Glass River", Duration = TimeSpan.FromSeconds(6) }
            };
            foreach (var track in tracks)
            {
                var path = Path.Combine(folder, track.TrackName + ".mp3");
                File.Copy(Path.Combine(StubServer.Root, "stubs", "media", "track.mp3"), path, true);
                storage.Add(track, null, path);
            }
            return tracks;
        }

        [Fact]
        public void TheHistoryFileKeepsEachTrackOnceAndDropsThoseWhoseFileIsGone()
        {
            var folder = Path.Combine(Path.GetTempPath(), "taltarex-history-file-test");
            var file = Path.Combine(folder, "history", "DownloadsHistory.xml");
            if (Directory.Exists(folder))
            {
                Directory.Delete(folder, true);
            }
            var storage = new HistoryStorage();
            storage.BindToFile(file);
            var tracks = Downloaded(storage, folder);
            Assert.Throws<InvalidOperationException>(() => storage.Add(tracks[0], null, Path.Combine(folder, "Harbour Lights.mp3")));

            File.Delete(Path.Combine(folder, "Seventh Wave.mp3"));
            var reloaded = new HistoryStorage();
            Assert.True(reloaded.BindToFile(file));

            Assert.Equal(new[] { "Harbour Lights", "Glass River" }, reloaded.Tracks.Select(t => t.TrackName));
            var local = reloaded.Find(tracks[2]);
            Assert.Equal("HistoryStorageProvider", local.ProviderId);
            Assert.Equal(Path.Combine(folder, "Glass River.mp3"), local.Path);
            Assert.Null(reloaded.Find(tracks[1]));
        }

        /// <summary>
        /// A history bound to no file keeps its tracks in memory; a bound one saves a track without
        /// artist so that it loads back with the entries after it, and saves the removal of its last
        /// track.
        /// </summary>
        [Fact]
        public void TheHistoryFileKeepsATrackWithoutArtistAndTheRemovalOfTheLastTrack()
        {
            var folder = Path.Combine(Path.GetTempPath(), "taltarex-history-save-test");
            var file = Path.Combine(folder, "DownloadsHistory.xml");
            if (Directory.Exists(folder))
            {
                Directory.Delete(folder, true);
            }
            var unbound = new HistoryStorage();
            var tracks = Downloaded(unbound, folder);
            Assert.Equal(3, unbound.Tracks.Count);

            var storage = new HistoryStorage();
            storage.BindToFile(file);
            storage.Add(new Track { AlbumName = "Harbour", TrackName = "Untitled", Duration = TimeSpan.FromSeconds(6) }, null, Path.Combine(folder, "Harbour Lights.mp3"));
            storage.Add(tracks[2], null, Path.Combine(folder, "Glass River.mp3"));
            var reloaded = new HistoryStorage();
            Assert.True(reloaded.BindToFile(file));
            Assert.Equal(new[] { "Untitled", "Glass River" }, reloaded.Tracks.Select(t => t.TrackName));

            reloaded.Remove(reloaded.Tracks[0]);
            reloaded.Remove(reloaded.Tracks[0]);
            var emptied = new HistoryStorage();
            Assert.True(emptied.BindToFile(file));
            Assert.Empty(emptied.Tracks);
        }

        /// <summary>
        /// A history query keeps the tracks whose artist, album or title holds any of its words, in
        /// any case and inside longer words, as the history context's search controller runs it.
        /// </summary>
        [Theory]
        [InlineData("LANTERN glass", "Harbour: Harbour Lights, Seventh Wave|Northern Lights: Glass River")]
        [InlineData("lights", "Harbour: Harbour Lights|Northern Lights: Glass River")]
        [InlineData("paper moon", "")]
        [InlineData("   ", "")]
        public void AHistoryQueryFindsTheTracksHoldingAnyOfItsWords(string query, string expected)
        {
            var folder = Path.Combine(Path.GetTempPath(), "taltarex-history-query-test");
            if (Directory.Exists(folder))
            {
                Directory.Delete(folder, true);
            }
            var storage = new HistoryStorage();
            storage.BindToFile(Path.Combine(folder, "DownloadsHistory.xml"));
            Downloaded(storage, folder);
            var controller = new InfoSearchController(new InfoSearcherFactoryHistory(storage));
            var result = new UI.Models.SearchResult();
            controller.Initialize(result);
            var request = new GeneralSearchRequest { Query = query };
            var done = new ManualResetEventSlim();
            request.Completed += (r, more) => done.Set();

            controller.Enqueue(request);

            Assert.True(done.Wait(10000));
            Assert.Equal(expected, string.Join("|", result.Albums.Select(a => a.Name + ": " + string.Join(", ", a.Tracks.Select(t => t.Name)))));
        }
    }
}
