using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using taltarex.Downloader.ContentSearch;
using taltarex.Downloader.InfoSearch.Models;
using Xunit;

namespace taltarex.Downloader.Tests
{
    [Collection("stub")]
    public class VkContentSearchTests
    {
        private readonly StubServer _stub;

        public VkContentSearchTests(StubServer stub)
        {
            _stub = stub;
        }

        /// <summary>
        /// Every source must report this size, the size of the file the stub serves.
        /// </summary>
        public static readonly long Mp3Size = new FileInfo(Path.Combine(StubServer.Root, "stubs", "media", "track.mp3")).Length;

        /// <summary>The sources that one search reports, or the error it reports instead.</summary>
        public static List<ContentInfo> Search(string artist, string title, int seconds, out Exception error)
        {
            var track = new Track { ArtistName = artist, TrackName = title, Duration = TimeSpan.FromSeconds(seconds) };
            var outcome = new TaskCompletionSource<object>();
            var searcher = new VkContentSearcher();
            // TrySetResult lets whichever event comes first decide the outcome; a later one is
            // ignored.
            searcher.Completed += (s, t, infos) => outcome.TrySetResult(infos.Cast<ContentInfo>().ToList());
            searcher.ErrorOccured += (s, e, t) => outcome.TrySetResult(e);
            searcher.Start(track);
            Assert.True(outcome.Task.Wait(30000));
            error = outcome.Task.Result as Exception;
            var sources = outcome.Task.Result as List<ContentInfo>;
            // On error the source list is null, so the check runs over an empty list.
            Assert.All(sources ?? new List<ContentInfo>(), c => Assert.Same(track, c.Track));
            return sources;
        }

        [Fact]
        public void FindsATracksSourcesRankedByDurationWithTheirSizes()
        {
            Exception error;
            var sources = Search("Mara Lind", "Glass River", 6, out error);

            Assert.Null(error);
            // Five copies: 9, 6, 12, 5 and a second 6 s one; the duplicate goes and the top three stay.
            Assert.Equal(new[] { 6.0, 5, 9 }, sources.Select(c => c.Duration.TotalSeconds));
            // The exact 6 s copy gets 0.5. The 5 s copy is off by 1 of the wanted 6, giving 0.5 ×
            // 5/6 ≈ 0.417. The 9 s copy gets 0.25.
            Assert.Equal(new[] { 0.5, 0.5 * (1 - 1 / 6.0), 0.25 }, sources.Select(c => c.Rank));
            Assert.All(sources, c => Assert.Equal(Mp3Size, c.Size));
            Assert.All(sources, c => Assert.Equal("vk.com", c.ProviderId));
            // The bitrates follow the ranked order above.
            Assert.Equal(new[] { 128, 160, 96 }, sources.Select(c => c.Bitrate));
        }

        [Fact]
        public void WithoutAWantedLengthEveryMatchIsReportedUnranked()
        {
            Exception error;
            var sources = Search("Mara Lind", "Glass River", 0, out error);

            // With no wanted length, the copies keep the service's order and the duplicate stays.
            Assert.Equal(new[] { 9.0, 6, 12, 5, 6 }, sources.Select(c => c.Duration.TotalSeconds));
            Assert.All(sources, c => Assert.Equal(0, c.Rank));
        }

        [Fact]
        public void UnknownTrackEndsWithNoSourcesAfterEveryKeyIsTried()
        {
            Exception error;
            var sources = Search("Nobody", "Nothing Here", 200, out error);

            // No error is reported: an empty answer is retried like a refused key, then the
            // search completes with nothing.
            Assert.Null(error);
            Assert.Empty(sources);
            // The query text is the artist and title joined by a space.
            var searches = _stub.Queries("api.vk.com").Where(q => (string)q["q"] == "Nobody Nothing Here").ToList();
            // Five searches with keys from the player parameters, then six with the key server's.
            Assert.Equal(11, searches.Count);
            // Each of the 11 searches used a different token, so no key was tried twice.
            Assert.Equal(11, searches.Select(q => q["access_token"]).Distinct().Count());
        }

        [Fact]
        public void CopiesAreDuplicatesOnlyWithTheSameNamesAndLength()
        {
            var comparer = new VkEntryComparer();
            var copy = new VkEntry { ArtistName = "Mara Lind", TrackName = "Glass River", Duration = 6 };
            // This differs from the copy only in letter case.
            var shouted = new VkEntry { ArtistName = "MARA LIND", TrackName = "GLASS RIVER", Duration = 6 };

            Assert.False(comparer.Equals(copy, new VkEntry { ArtistName = "Mara Lind", TrackName = "Paper Moon", Duration = 6 }));
            Assert.True(comparer.Equals(copy, shouted));
            // Equal entries must hash alike, or distinct-filtering would keep both.
            Assert.Equal(comparer.GetHashCode(copy), comparer.GetHashCode(shouted));
        }

        [Fact]
        public void ZvukoffSearchSendsTheWholeNameInItsQuery()
        {
            var failed = new TaskCompletionSource<Exception>();
            var searcher = new ZvukoffContentSearcher();
            searcher.ErrorOccured += (s, e, t) => failed.TrySetResult(e);
            searcher.Start(new Track { ArtistName = "Salt & Cedar", TrackName = "Low Road" });

            // The stub has no service for the site: the search fails after its first request.
            Assert.True(failed.Task.Wait(30000));
            var request = _stub.Queries("m.zaycev.net").Single();
            // The '&' stays inside the parameter's value instead of splitting the query.
            Assert.Equal("Salt & Cedar Low Road", request["query_search"]);
        }
    }
}
