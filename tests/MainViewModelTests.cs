using System;
using System.Linq;
using System.Threading;
using taltarex.Downloader.UI.ViewModels;
using Xunit;

namespace taltarex.Downloader.Tests
{
    /// <summary>
    /// The main window's view model as App makes it, over the program's contexts.
    /// </summary>
    [Collection("stub")]
    public class MainViewModelTests
    {
        private readonly StubServer _stub;

        public MainViewModelTests(StubServer stub)
        {
            _stub = stub;
        }

        private int NothingFoundEvents()
        {
            // Counts SearchNothingFound events the stub has received. They add up across tests, so
            // they are compared against a count taken before.
            return _stub.Queries("stats.tunesite.example").Count(q => (string)q["event"] == "SearchNothingFound");
        }

        [Fact]
        public void TheUpdateBannerShowsWhenTheUpdateServiceHasANewerVersion()
        {
            // The program is 1.0.0.0; the stub's newest release is 1.1.0.0.
            using (var program = new ProgramThread())
            {
                var main = program.Invoke(() => new MainViewModel(program));

                // The version check runs in the background, so the test waits instead of asserting
                // at once.
                program.WaitUntil(() => main.HasNewVersion);
            }
        }

        [Fact]
        public void TheHistoryTabRunsItsSearchWhenFirstShownAndTheTabsTakeTurnsBeingActive()
        {
            using (var program = new ProgramThread())
            {
                var main = program.Invoke(() => new MainViewModel(program));
                // The history search has not run before its tab is first shown.
                Assert.Null(program.Invoke(() => main.HistorySearchViewModel.SearchResultViewModel));

                // Index 1 is the history tab and 0 is the web search.
                program.Invoke(() => main.SelectedTabIndex = 1);

                program.WaitUntil(() => main.HistorySearchViewModel.SearchResultViewModel != null && main.HistorySearchViewModel.IsActive);
                Assert.False(program.Invoke(() => main.WebSearchViewModel.IsActive));
                // The history context's own cover validator watches the tab's result.
                Assert.NotNull(program.Invoke(() => program.HistoryContext.CoverValidator.SearchResult));
                // Every track in the history storage must show up in the result's albums.
                int downloaded = program.HistoryContext.HistoryStorage.Tracks.Count;
                program.WaitUntil(() => main.HistorySearchViewModel.SearchResultViewModel.Albums.Sum(a => a.Tracks.Count) == downloaded);

                program.Invoke(() => main.SelectedTabIndex = 0);

                program.WaitUntil(() => main.WebSearchViewModel.IsActive && !main.HistorySearchViewModel.IsActive);
            }
        }

        [Fact]
        public void ASearchThatFindsNothingIsReportedOnce()
        {
            using (var program = new ProgramThread())
            {
                var main = program.Invoke(() => new MainViewModel(program));
                int before = NothingFoundEvents();

                SearchTests.Search(program, main.WebSearchViewModel, "Nothing Like This");

                program.WaitUntil(() => main.IsSearchRequestNotNull && !main.HasSearchResult);
                var watch = System.Diagnostics.Stopwatch.StartNew();
                // Polls for up to 30 seconds for the report to arrive.
                while (NothingFoundEvents() == before && watch.ElapsedMilliseconds < 30000)
                {
                    Thread.Sleep(100);
                }
                // Then waits longer so that a second report, if one is sent, would be counted.
                Thread.Sleep(2000);
                Assert.Equal(before + 1, NothingFoundEvents());
            }
        }
    }
}
