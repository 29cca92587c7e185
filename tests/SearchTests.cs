using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using taltarex.Downloader.InfoSearch.Models;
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
            Thread.Sleep(1100);
            program.Invoke(press);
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
            return program.Invoke(() => result.Albums.Select(a => a.AlbumName + ": " + string.Join(", ", a.Tracks.Select(t => t.Name))).ToArray());
        }

        [Fact]
        public void AWebSearchFillsAlbumsAndTracksAndAContinueAddsTheNextPage()
        {
            using (var program = new ProgramThread())
            {
                var search = WebSearch(program);
                var result = Search(program, search, "Aster Quartet");
                program.WaitUntil(() => result.Albums.Count == 1 && result.Albums[0].Tracks.Count == 50);
                Assert.Equal("Aster Quartet", program.Invoke(() => result.Albums[0].ArtistName));
                Assert.Equal("Miniature No. 50", program.Invoke(() => result.Albums[0].Tracks[49].Name));
                Assert.True(program.Invoke(() => result.CanContinueSearch));
                // The search context's cover validator finds the album's cover.
                program.WaitUntil(() => result.Albums[0].AlbumCover != null);

                // The view asks for more when the list is scrolled to its end.
                program.Invoke(() => result.IsNeedContinueSearching = true);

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
                program.WaitUntil(() => result.Albums.Count == 2 && result.Albums.All(a => a.Tracks.Count == 1));
                var album = program.Invoke(() => result.Albums.First(a => a.AlbumName == "Northern Lights"));

                program.Invoke(() => album.MoreTracksCommand.Execute(null));

                program.WaitUntil(() => album.Tracks.Count == 3);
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
                Assert.All(program.Invoke(() => result.Albums.ToArray()), a => Assert.True(a.WordsToHighlight == words && a.IsTracksInfoDownloaded));

                var tracks = program.Invoke(() => result.Albums.Select(a => a.Tracks[0]).ToArray());
                program.Invoke(() => result.Albums[0].SelectedTrack = tracks[0]);
                program.Invoke(() => result.Albums[1].SelectedTrack = tracks[1]);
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

                program.Invoke(() => search.SuggestCommand.Execute("Mara"));

                program.WaitUntil(() => search.Suggestions.Count > 0);
                Assert.Equal(new[] { "Mara Lind", "Mara Lind - Glass River", "Mara Lind - Paper Moon", "Mara Lind - Slow Tide", "Mara Lind - Night Bus" },
                    program.Invoke(() => search.Suggestions.Select(s => s.Text).ToArray()));
                Assert.Contains("Mara Lind - ", _stub.Received("suggestqueries.google.com"));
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
                Assert.False(program.Invoke(() => search.HasNextSearch));

                var back = Search(program, search, () => search.PreviousSearchCommand.Execute(null));
                Assert.Equal("Glass River", program.Invoke(() => search.SearchText));
                program.WaitUntil(() => back.Albums.Count == 2);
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
            using (var program = new ProgramThread("case0"))
            {
                var search = WebSearch(program);
                var result = Search(program, search, "Paper Moon");

                program.WaitUntil(() => result.Albums.Count == 1 && result.Albums[0].Tracks.Count == 1);
                Assert.Equal("Northern Lights: Paper Moon", Albums(program, result)[0]);
                Assert.Equal(TimeSpan.FromSeconds(6), program.Invoke(() => result.Albums[0].Tracks[0].Duration));
                Assert.Contains("track.getinfo", _stub.Received("ws.audioscrobbler.com"));
            }
        }

        [Fact]
        public void TracksWithAnAlbumButNoArtistShareTheirAlbum()
        {
            var result = new UI.Models.SearchResult();
            result.AppendTrack(new Track { AlbumName = "Harbour", TrackName = "Harbour Lights" });
            result.AppendTrack(new Track { AlbumName = "Harbour", TrackName = "Seventh Wave" });
            result.AppendTrack(new Track { TrackName = "Glass River" });

            Assert.Equal(new[] { "Harbour: Harbour Lights, Seventh Wave", "Unknown Album: Glass River" },
                result.Albums.Select(a => a.Name + ": " + string.Join(", ", a.Tracks.Select(t => t.Name))));
        }
    }
}
