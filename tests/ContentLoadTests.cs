using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using taltarex.Downloader.InfoSearch.Models;
using taltarex.Downloader.PluginCommons;
using Xunit;

namespace taltarex.Downloader.Tests
{
    /// <summary>
    /// The content load controller as DefaultDownloadContext makes it, against the service stub's
    /// VK and YouTube.
    /// </summary>
    [Collection("stub")]
    public class ContentLoadTests
    {
        public ContentLoadTests(StubServer stub)
        {
        }

        [Fact]
        public void ATracksSourcesComeFromVkAndYoutubeTogether()
        {
            using (var program = new ProgramThread())
            {
                var controller = program.DownloadContext.ContentLoadController;
                var track = new Track { ArtistName = "Mara Lind", TrackName = "Paper Moon", AlbumName = "Northern Lights", Duration = TimeSpan.FromSeconds(6) };
                var loaded = new ManualResetEventSlim();
                IEnumerable<IContentInfo> sources = null;
                controller.ContentInfoLoaded += (t, found) =>
                {
                    if (t == track)
                    {
                        sources = found;
                        loaded.Set();
                    }
                };

                controller.Enqueue(track);

                Assert.True(loaded.Wait(60000));
                Assert.Equal(new[] { "vk.com", "youtube.com" }, sources.Select(s => (string)s.ProviderId).Distinct().OrderBy(p => p));
                Assert.Equal(sources.OrderByDescending(s => s.Rank), sources);
            }
        }
    }
}
