using System;
using System.Linq;
using System.Xml.Linq;
using taltarex.Downloader.InfoSearch.Models;

namespace taltarex.Downloader.UI.Search
{
    /// <summary>
    /// A last.fm search that also asks track.getinfo for each track found, so that the tracks come
    /// with their album and duration.
    /// </summary>
    public class AdvancedLastFmInfoSearcher : LastFmInfoSearcher
    {
        protected override void CompleteTrack(Track track)
        {
            XElement info = CallMethod("track.getinfo&artist=" + Uri.EscapeDataString(track.ArtistName) + "&track=" + Uri.EscapeDataString(track.TrackName)).Element("track");
            track.Duration = TimeSpan.FromMilliseconds((int)info.Element("duration"));
            track.AlbumName = (string)info.Descendants("title").FirstOrDefault();
        }
    }
}
