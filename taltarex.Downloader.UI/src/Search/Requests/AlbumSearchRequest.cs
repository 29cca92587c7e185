/*
 * Describes an album search as a SearchRequest subtype: album and artist names plus the album's
 * tracks.
 */
using System.Collections.Generic;
using taltarex.Downloader.PluginCommons;

namespace taltarex.Downloader.UI.Search.Requests
{
    public class AlbumSearchRequest : SearchRequest
    {
        public string Album { get; set; }
        public string Artist { get; set; }
        public IEnumerable<ITrack> Tracks { get; set; }
    }
}
