using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using taltarex.Downloader.InfoSearch.Models;
using taltarex.Downloader.PluginCommons;
using taltarex.Downloader.UI.Search;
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
    
        /// <summary>
        /// VK finds nothing for an unknown track and YouTube fails on it: the track still loads,
        /// with no sources, and frees the one search place for the track queued after it.
        /// </summary>
        [Fact]
        public void ATrackThatOneSourceFailsOnLoadsEmptyAndTheNextTrackGetsItsTurn()
        {
            using (var program = new ProgramThread())
            {
                var controller = program.DownloadContext.ContentLoadController;
                var unknown = new Track { ArtistName = "Zzyzx", TrackName = "Qwxv", Duration = TimeSpan.FromSeconds(6) };
                var known = new Track { ArtistName = "The Lanterns", TrackName = "Harbour Lights", AlbumName = "Harbour", Duration = TimeSpan.FromSeconds(6) };
                var loaded = new Dictionary<ITrack, IEnumerable<IContentInfo>>();
                var bothLoaded = new CountdownEvent(2);
                controller.ContentInfoLoaded += (t, found) =>
                {
                    loaded[t] = found;
                    bothLoaded.Signal();
                };
                controller.TrackLoadingErrorOccurred += (t, e) => bothLoaded.Signal();

                controller.Enqueue(unknown);
                controller.Enqueue(known);

                Assert.True(bothLoaded.Wait(60000));
                Assert.Empty(loaded[unknown]);
                Assert.NotEmpty(loaded[known]);
            }
        }

        /// <summary>
        /// The urgent track (the one to play) is taken out by hand, and the next one to play comes.
        /// </summary>
        [Fact]
        public void AnUrgentTrackTakenOutLeavesTheQueueToTheNextOne()
        {
            var controller = new ContentLoadController(new ContentSearcherDelegatedFactory(() => null), 1) { KeepSingleHighestPriorityTrack = true };
            var queued = new Track { TrackName = "Night Bus" };
            var played = new Track { TrackName = "Paper Moon" };
            var next = new Track { TrackName = "Slow Tide" };

            controller.Enqueue(queued);
            controller.Enqueue(played, true);
            controller.Remove(played);
            controller.Enqueue(next, true);

            Assert.Equal(new ITrack[] { next, queued }, controller.TracksQueue);
        }
    }
}
