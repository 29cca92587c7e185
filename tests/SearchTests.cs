using System;
using System.Collections.ObjectModel;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using taltarex.Downloader.InfoSearch.Models;
using taltarex.Downloader.PluginCommons;
using taltarex.Downloader.UI.Search;
using taltarex.Downloader.UI.Search.Apple;
using taltarex.Downloader.UI.Search.Requests;
using taltarex.Downloader.UI.ViewModels;
using Xunit;

namespace taltarex.Downloader.Tests
{
    /// <summary>
    /// The web search tab's view models as MainViewModel makes them, against the service stub's
    /// Deezer, last.fm and Google suggest.
    /// </summary>
    [Collection("stub")]
    public class SearchTests
    {
        private readonly StubServer _stub;

        public SearchTests(StubServer stub)
        {
            _stub = stub;
        }

        internal static SearchViewModel WebSearch(ProgramThread program)
        {
            return program.Invoke(() => new SearchViewModel(program, program.SearchContext, false));
        }

        /// <summary>
        /// Types the text and presses search; back and forward go through their commands. The
        /// view model takes one search a second, as a person clicks.
        /// </summary>
        internal static SearchResultViewModel Search(ProgramThread program, SearchViewModel search, Action press)
        {
            // A little over a second between presses, so that no press falls inside the one-second
            // window the view model keeps after the previous search.
            Thread.Sleep(1100);
            program.Invoke(press);
            // The result is read only once IsSearching has fallen, so it is the one this press
            // produced.
            program.WaitUntil(() => !search.IsSearching);
            return program.Invoke(() => search.SearchResultViewModel);
        }

        internal static SearchResultViewModel Search(ProgramThread program, SearchViewModel search, string text)
        {
            return Search(program, search, () =>
            {
                search.SearchText = text;
                search.SearchCommand.Execute(null);
            });
        }

        private static string[] Albums(ProgramThread program, SearchResultViewModel result)
        {
            // Each album reads as "Album: track, track" and is built on the program thread, where
            // the collections change.
            return program.Invoke(() => result.Albums.Select(a => a.AlbumName + ": " + string.Join(", ", a.Tracks.Select(t => t.Name))).ToArray());
        }

        [Fact]
        public void AWebSearchFillsAlbumsAndTracksAndAContinueAddsTheNextPage()
        {
            using (var program = new ProgramThread())
            {
                var search = WebSearch(program);
                var result = Search(program, search, "Aster Quartet");
                // The first page is one album of 50 tracks; Tracks[49] is therefore the last of
                // them.
                program.WaitUntil(() => result.Albums.Count == 1 && result.Albums[0].Tracks.Count == 50);
                Assert.Equal("Aster Quartet", program.Invoke(() => result.Albums[0].ArtistName));
                Assert.Equal("Miniature No. 50", program.Invoke(() => result.Albums[0].Tracks[49].Name));
                // More pages remain after the first, which is what lets the continue below do
                // anything.
                Assert.True(program.Invoke(() => result.CanContinueSearch));
                // The search context's cover validator finds the album's cover.
                program.WaitUntil(() => result.Albums[0].AlbumCover != null);

                // The view asks for more when the list is scrolled to its end.
                program.Invoke(() => result.IsNeedContinueSearching = true);

                // The next page adds a second album of two tracks, after which nothing is left to
                // continue.
                program.WaitUntil(() => result.Albums.Count == 2 && result.Albums[1].Tracks.Count == 2);
                Assert.Equal("Encores: Evening Song, Last Light", Albums(program, result)[1]);
                program.WaitUntil(() => !result.CanContinueSearch);
            }
        }

        [Fact]
        public void AnAlbumsMoreTracksAddsItsOtherTracks()
        {
            using (var program = new ProgramThread())
            {
                var search = WebSearch(program);
                var result = Search(program, search, "Glass River");
                // Each album starts with only the track that matched.
                program.WaitUntil(() => result.Albums.Count == 2 && result.Albums.All(a => a.Tracks.Count == 1));
                var album = program.Invoke(() => result.Albums.First(a => a.AlbumName == "Northern Lights"));

                program.Invoke(() => album.MoreTracksCommand.Execute(null));

                // MoreTracksCommand fetches the album's other tracks, taking it from one track to
                // three.
                program.WaitUntil(() => album.Tracks.Count == 3);
                // Album order is kept, and City Hours stays at its one track.
                Assert.Equal(new[] { "Northern Lights: Glass River, Paper Moon, Slow Tide", "City Hours: Glass River" }, Albums(program, result));
            }
        }

        [Fact]
        public void AResultsFirstAlbumsAreSetUpAsAddedOnesAndShareOneSelection()
        {
            using (var program = new ProgramThread())
            {
                var found = new UI.Models.SearchResult();
                found.AppendTrack(new InfoSearch.Models.Track { ArtistName = "Mara Lind", AlbumName = "Northern Lights", TrackName = "Glass River" });
                found.AppendTrack(new InfoSearch.Models.Track { ArtistName = "Mara Lind", AlbumName = "City Hours", TrackName = "Glass River" });
                var words = new ObservableCollection<string> { "Glass" };

                var result = program.Invoke(() => new SearchResultViewModel(program, found, words, true));
                program.WaitUntil(() => result.Albums.Count == 2 && result.Albums.All(a => a.Tracks.Count == 1));
                // Albums present when the view model is made get the very collection of words
                // passed in, not a copy, and count as having their tracks.
                Assert.All(program.Invoke(() => result.Albums.ToArray()), a => Assert.True(a.WordsToHighlight == words && a.IsTracksInfoDownloaded));

                var tracks = program.Invoke(() => result.Albums.Select(a => a.Tracks[0]).ToArray());
                // Both selections are made one after the other, so the second must clear the
                // first.
                program.Invoke(() => result.Albums[0].SelectedTrack = tracks[0]);
                program.Invoke(() => result.Albums[1].SelectedTrack = tracks[1]);
                // The result's selection follows the latest album selection, and the other album's
                // selection is cleared.
                Assert.Same(tracks[1], program.Invoke(() => result.SelectedTrack));
                Assert.Null(program.Invoke(() => result.Albums[0].SelectedTrack));
            }
        }

        [Fact]
        public void APartialNameGetsSuggestions()
        {
            using (var program = new ProgramThread())
            {
                var search = WebSearch(program);

                // The partial text goes in as the command's parameter, not through SearchText.
                program.Invoke(() => search.SuggestCommand.Execute("Mara"));

                program.WaitUntil(() => search.Suggestions.Count > 0);
                Assert.Equal(new[] { "Mara Lind", "Mara Lind - Glass River", "Mara Lind - Paper Moon", "Mara Lind - Slow Tide", "Mara Lind - Night Bus" },
                    program.Invoke(() => search.Suggestions.Select(s => s.Text).ToArray()));
                // The stub must also have been asked for the first suggestion followed by " - ",
                // the text the track suggestions are listed under.
                Assert.Contains("Mara Lind - ", _stub.Received("suggestqueries.google.com"));
                // Highlights holds only the typed part, not the whole suggestion.
                Assert.Equal(new[] { "Mara" }, program.Invoke(() => search.Suggestions[0].Highlights.ToArray()));
            }
        }

        [Fact]
        public void BackAndForwardGoBetweenTwoQueries()
        {
            using (var program = new ProgramThread())
            {
                var search = WebSearch(program);
                Search(program, search, "Glass River");
                Search(program, search, "Harbour");
                // After two fresh searches there is nothing ahead to go forward to.
                Assert.False(program.Invoke(() => search.HasNextSearch));

                // Back goes through the same one-second wait, and it puts the earlier query back
                // into SearchText.
                var back = Search(program, search, () => search.PreviousSearchCommand.Execute(null));
                Assert.Equal("Glass River", program.Invoke(() => search.SearchText));
                program.WaitUntil(() => back.Albums.Count == 2);
                // Going back makes the later query reachable again.
                Assert.True(program.Invoke(() => search.HasNextSearch));

                var forward = Search(program, search, () => search.NextSearchCommand.Execute(null));
                Assert.Equal("Harbour", program.Invoke(() => search.SearchText));
                program.WaitUntil(() => forward.Albums.Count == 1);
                Assert.Equal("Harbour: Harbour Lights, Seventh Wave", Albums(program, forward)[0]);
                Assert.False(program.Invoke(() => search.HasNextSearch));
            }
        }
    
        /// <summary>
        /// Users kept in the older experiment case search last.fm, whose XML goes through the
        /// fixing reader; each track found is completed with its album and length.
        /// </summary>
        [Fact]
        public void TheOlderExperimentCaseSearchesLastFm()
        {
            // "case0" puts the program in the older experiment case, in which searching goes to
            // last.fm.
            using (var program = new ProgramThread("case0"))
            {
                var search = WebSearch(program);
                var result = Search(program, search, "Paper Moon");

                program.WaitUntil(() => result.Albums.Count == 1 && result.Albums[0].Tracks.Count == 1);
                Assert.Equal("Northern Lights: Paper Moon", Albums(program, result)[0]);
                // The length is filled in by track.getinfo, not by the search itself.
                Assert.Equal(TimeSpan.FromSeconds(6), program.Invoke(() => result.Albums[0].Tracks[0].Duration));
                Assert.Contains("track.getinfo", _stub.Received("ws.audioscrobbler.com"));
            }
        }

        [Fact]
        public void TracksWithAnAlbumButNoArtistShareTheirAlbum()
        {
            // SearchResult groups tracks without a program thread.
            var result = new UI.Models.SearchResult();
            result.AppendTrack(new Track { AlbumName = "Harbour", TrackName = "Harbour Lights" });
            result.AppendTrack(new Track { AlbumName = "Harbour", TrackName = "Seventh Wave" });
            result.AppendTrack(new Track { TrackName = "Glass River" });

            // Tracks that share an album name share that album even with no artist; a track with
            // no album goes under "Unknown Album".
            Assert.Equal(new[] { "Harbour: Harbour Lights, Seventh Wave", "Unknown Album: Glass River" },
                result.Albums.Select(a => a.Name + ": " + string.Join(", ", a.Tracks.Select(t => t.Name))));
        }

        /// <summary>How a searcher's search ended, in the order the searcher told.</summary>
        private static BlockingCollection<string> Ends(IInfoSearcher searcher)
        {
            var ends = new BlockingCollection<string>();
            // Each ending is recorded as a string, so the tests can compare endings in the order
            // they came.
            searcher.Completed += (s, e) => ends.Add(e.HasMoreResults ? "completed, more" : "completed");
            searcher.Cancelled += (s, e) => ends.Add("cancelled");
            searcher.ErrorOccurred += (s, e) => ends.Add(e.Exception.Message);
            return ends;
        }

        private static string Next(BlockingCollection<string> ends)
        {
            string end;
            // Waits up to 60 s for the next ending, so a search that never ends fails the test
            // instead of hanging it.
            Assert.True(ends.TryTake(out end, 60000), "the search did not end");
            return end;
        }

        /// <summary>
        /// A Completed handler starts an album search, as the searcher invites; then a stopped
        /// search, and one more on the same searcher.
        /// </summary>
        [Fact]
        public void TheDeezerSearcherTakesOneSearchAfterAnother()
        {
            var searcher = new DeezerInfoSearcher();
            var ends = Ends(searcher);
            ISearchResult album = null;
            EventHandler<InfoSearcherCompletedEventArgs> next = null;
            next = (s, e) =>
            {
                // Unsubscribed first, so that the album search's own Completed does not start yet
                // another search.
                searcher.Completed -= next;
                album = searcher.Initialize("Mara Lind", "Northern Lights", null);
                searcher.Start();
            };
            searcher.Completed += next;

            searcher.Initialize("Aster Quartet");
            searcher.Start();
            // The first ending is the artist search, with more pages left; the second is the album
            // search started from the handler.
            Assert.Equal("completed, more", Next(ends));
            Assert.Equal("completed", Next(ends));
            Assert.Equal(new[] { "Glass River", "Paper Moon", "Slow Tide" }, album.Results.Select(t => t.TrackName));

            searcher.Initialize("Glass River");
            searcher.Start();
            // Stopped straight after starting, the search ends as cancelled, not completed.
            searcher.Stop();
            Assert.Equal("cancelled", Next(ends));
            // The same searcher still takes a new search after a cancel.
            var found = searcher.Initialize("Glass River");
            searcher.Start();
            Assert.Equal("completed", Next(ends));
            // "Glass River" is on two albums, Northern Lights and City Hours.
            Assert.Equal(2, found.Results.Count);
        }

        /// <summary>
        /// The store searcher with no application context: a search, an album search from its
        /// tracks, each passed back when it has ended, and a stopped search passed back.
        /// </summary>
        [Fact]
        public void TheStoreSearcherTakesOneSearchAfterAnother()
        {
            // Made with a null application context, so the searcher must work without one.
            var searcher = new AppleTunesInfoSearcher(null);
            var ends = Ends(searcher);
            var found = searcher.Initialize("Mara Lind");
            searcher.Start();
            Assert.Equal("completed, more", Next(ends));

            // The store's other albums of that name are left out.
            var album = searcher.Initialize("Mara Lind", "Northern Lights", found.Results);
            searcher.Start();
            Assert.Equal("completed", Next(ends));
            Assert.Equal(new[] { "Mara Lind: Northern Lights" }, album.Results.Select(t => t.ArtistName + ": " + t.AlbumName).Distinct());
            // Passing back a result that has ended completes it again rather than searching anew.
            searcher.Initialize(null, album);
            searcher.Start();
            Assert.Equal("completed", Next(ends));

            var stopped = searcher.Initialize("Mara Lind");
            searcher.Start();
            searcher.Stop();
            Assert.Equal("cancelled", Next(ends));
            // A result whose search was stopped ends as cancelled again when passed back.
            searcher.Initialize(null, stopped);
            searcher.Start();
            Assert.Equal("cancelled", Next(ends));
            // After that cancel the searcher is left idle.
            Assert.False(searcher.IsSearching);
        }

        /// <summary>
        /// The program's search controller with a general request and more album requests than
        /// its five searchers: each that ends hands its place to a waiting one, and each request is
        /// told once how its own search ended.
        /// </summary>
        [Fact]
        public void EachEndedSearchIsToldToItsOwnRequest()
        {
            using (var program = new ProgramThread())
            {
                var controller = program.SearchContext.InfoSearchController;
                controller.Initialize(new UI.Models.SearchResult());
                // One general request and seven album requests, more than the controller's five
                // searchers.
                var names = new[] { "Mara Lind", "Northern Lights", "City Hours", "Harbour", "Encores", "Album 5", "Album 6", "Album 7" };
                var told = new ConcurrentQueue<string>();
                foreach (var name in names)
                {
                    SearchRequest request = name == names[0] ? (SearchRequest)new GeneralSearchRequest { Query = name }
                        : new AlbumSearchRequest { Artist = names[0], Album = name };
                    // Each handler enqueues its own name, so a report sent to the wrong request,
                    // or sent twice, changes the list.
                    request.Completed += (r, more) => told.Enqueue(name);
                    request.Cancelled += r => told.Enqueue(name);
                    request.ErrorOccurred += (r, e) => told.Enqueue(name);
                    controller.Enqueue(request);
                }

                Assert.True(SpinWait.SpinUntil(() => told.Count >= names.Length, 60000));
                // The extra wait lets any late second report arrive before the comparison.
                Thread.Sleep(500);
                // Sorted, as requests end in no fixed order; equal sorted lists mean each request
                // was told exactly once.
                Assert.Equal(names.OrderBy(n => n), told.OrderBy(n => n));
            }
        }

        /// <summary>
        /// A reader that takes the text block by block, each into the buffer after the last.
        /// </summary>
        [Fact]
        public void TheFixingReaderFixesEachBlockThatIsRead()
        {
            // U+0001 is not allowed in XML 1.0, so the reader has to replace it.
            var xml = "<Name>Last\u0001Track</Name>";
            using (var reader = new XmlFixerStreamReader(new MemoryStream(Encoding.UTF8.GetBytes(xml))))
            {
                // The buffer is exactly the input's length, so the fixed text must keep the same
                // length.
                var text = new char[xml.Length];
                int read = 0, n;
                // At most 8 chars per read, each placed after the last, so the 23-char text comes
                // in as blocks of 8, 8 and 7 when every read is full.
                while ((n = reader.Read(text, read, Math.Min(8, text.Length - read))) > 0)
                {
                    read += n;
                }
                // Each block is fixed: the control char becomes a space and the element names are
                // lowercased.
                Assert.Equal("<name>Last Track</name>", new string(text));
            }
        }
    }
}
