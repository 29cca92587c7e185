using System;
using System.IO;
using System.Linq;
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
        private static readonly string HistoryFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Pelriren", "DownloadsHistory.xml");

        public HistoryTests(StubServer stub)
        {
        }

        [Fact]
        public void AFinishedDownloadIsInTheHistoryFileAndTabAndAnEmptyHistoryQueryListsAll()
        {
            // The history drops the entries whose file is gone, so an earlier run's leaves with it.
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
                var search = SearchTests.WebSearch(program);
                var result = SearchTests.Search(program, search, "Seventh Wave");
                program.WaitUntil(() => result.Albums.Count == 1 && result.Albums[0].Tracks.Count == 1);
                var download = program.Invoke(() => result.Albums[0].Tracks[0].TrackDownloadViewModel);

                program.Invoke(() => download.StartDownload.Execute(folder));

                program.WaitUntil(() => download.IsFinished, 120000);
                var file = Path.Combine(folder, "Seventh Wave.mp3");
                Assert.True(File.Exists(file));
                Assert.Contains(file, File.ReadAllText(HistoryFile));
                program.WaitUntil(() => tab.Albums.Any(a => a.AlbumName == "Harbour" && a.Tracks.Any(t => t.Name == "Seventh Wave")));

                var all = SearchTests.Search(program, history, () => history.SearchCommand.Execute(null));
                int count = program.HistoryContext.HistoryStorage.Tracks.Count;
                program.WaitUntil(() => all.Albums.Sum(a => a.Tracks.Count) == count);
            }
        }
    }
}
