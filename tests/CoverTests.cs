using System;
using System.Collections.Concurrent;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using taltarex.Downloader.InfoSearch;
using taltarex.Models;
using Xunit;

namespace taltarex.Downloader.Tests
{
    [Collection("stub")]
    public class CoverTests
    {
        /// <summary>
        /// Requests to this host are counted to tell a cache hit from a fetch.
        /// </summary>
        private const string ImageHost = "userserve-ak.last.fm";
        private readonly StubServer _stub;

        public CoverTests(StubServer stub)
        {
            _stub = stub;
        }

        /// <summary>What one lookup ends with: the image (null for none), "cancelled", "error" or "timeout".</summary>
        private static Task<object> GetCover(CoverProvider provider, string album, string artist)
        {
            var outcome = new TaskCompletionSource<object>();
            // With TrySetResult, the first outcome wins and later events are ignored.
            provider.Completed += (s, image) => outcome.TrySetResult(image);
            provider.Cancelled += (s, e) => outcome.TrySetResult("cancelled");
            provider.ErrorOccured += (s, e) => outcome.TrySetResult("error");
            // After 20 seconds the lookup resolves as "timeout", so a missing event fails the test
            // instead of hanging it.
            new CancellationTokenSource(20000).Token.Register(() => outcome.TrySetResult("timeout"));
            provider.GetCoverAsync(album, artist);
            return outcome.Task;
        }

        private int ImageRequests()
        {
            // The stub returns the requests it received for the host as a JSON array. Its length
            // is the count.
            return new JavaScriptSerializer().Deserialize<object[]>(_stub.Received(ImageHost)).Length;
        }

        [Fact]
        public async Task MemoryOnlyKeepsNothingOnDisk()
        {
            int before = ImageRequests();
            var memoryOnly = new CoverProvider(new CoverStorage(CoverStorage.CoverStorageMode.MemoryOnly), CoverProvider.CoverSize.Small, true);
            Assert.IsType<Bitmap>(await GetCover(memoryOnly, "Harbour", "The Lanterns"));
            Assert.IsType<Bitmap>(await GetCover(memoryOnly, "Harbour", "The Lanterns"));
            // The second lookup is served from memory: one fetch for two lookups.
            Assert.Equal(before + 1, ImageRequests());

            // A new storage of the same mode finds nothing left behind.
            var another = new CoverProvider(new CoverStorage(CoverStorage.CoverStorageMode.MemoryOnly), CoverProvider.CoverSize.Small, true);
            Assert.IsType<Bitmap>(await GetCover(another, "Harbour", "The Lanterns"));
            // The memory cache belongs to each storage instance, not to the mode.
            Assert.Equal(before + 2, ImageRequests());

            // The default storage keeps the image on disk for the next one.
            Assert.IsType<Bitmap>(await GetCover(new CoverProvider(new CoverStorage(), CoverProvider.CoverSize.Small, true), "Harbour", "The Lanterns"));
            // This is read after the first default lookup, because that lookup fetches or not
            // depending on what is already on disk.
            int afterDefault = ImageRequests();
            Assert.IsType<Bitmap>(await GetCover(new CoverProvider(new CoverStorage(), CoverProvider.CoverSize.Small, true), "Harbour", "The Lanterns"));
            Assert.Equal(afterDefault, ImageRequests());
        }

        [Fact]
        public async Task UnknownAlbumHasNoImageAndAReplacedLookupIsCancelled()
        {
            var provider = new CoverProvider(new CoverStorage(CoverStorage.CoverStorageMode.MemoryOnly), CoverProvider.CoverSize.Normal, true);
            // An album the service doesn't know completes with a null image, not an error.
            Assert.Null(await GetCover(provider, "No Such Album", "Mara Lind"));

            var outcomes = new BlockingCollection<object>();
            var replaced = new CoverProvider(new CoverStorage(CoverStorage.CoverStorageMode.MemoryOnly), CoverProvider.CoverSize.Normal, true);
            replaced.Completed += (s, image) => outcomes.Add(image);
            replaced.Cancelled += (s, e) => outcomes.Add("cancelled");
            replaced.GetCoverAsync("Northern Lights", "Mara Lind");
            // The second call replaces the first. One lookup ends cancelled and the other with a
            // Bitmap, in no fixed order, so the types are sorted before comparing.
            replaced.GetCoverAsync("City Hours", "Mara Lind");

            object one = null, other = null;
            Assert.True(outcomes.TryTake(out one, 20000) && outcomes.TryTake(out other, 20000));
            Assert.Equal(new[] { "Bitmap", "String" }, new[] { one, other }.Select(o => o.GetType().Name).OrderBy(n => n));
            // CoverUrl ends as the stub image of the lookup that completed.
            Assert.EndsWith("/302.jpg", replaced.CoverUrl);
        }
    }
}
