using System;
using System.Text.RegularExpressions;

namespace taltarex.Downloader.AudioExtractor
{
    /// <summary>
    /// Finds the direct media link of a video in its watch page, whose player settings list the
    /// streams as url_encoded_fmt_stream_map: comma-separated query strings with type and url.
    /// </summary>
    public class YoutubeParser
    {
        private const string WatchUrl = "http://www.youtube.com/watch?v=";
        private static readonly Regex VideoId = new Regex(@"[?&]v=([^&#]+)");
        private static readonly Regex StreamMap = new Regex(@"""url_encoded_fmt_stream_map""\s*:\s*""([^""]*)""");

        private readonly WebHelper.WebContext _context;

        public YoutubeParser(WebHelper.WebContext context)
        {
            _context = context;
        }

        /// <summary>
        /// Takes a watch link, with or without the host, or a bare video id; returns the link of
        /// the first MP4 stream, or null when the page lists none.
        /// </summary>
        public string GetVideoLink(string watchLink)
        {
            Match id = VideoId.Match(watchLink);
            string page = WebHelper.GetAllWebContentAsText(WatchUrl + (id.Success ? id.Groups[1].Value : watchLink), _context);
            Match map = StreamMap.Match(page);
            if (!map.Success)
            {
                return null;
            }
            foreach (string stream in map.Groups[1].Value.Replace("\\u0026", "&").Split(','))
            {
                string type = null;
                string url = null;
                foreach (string field in stream.Split('&'))
                {
                    string[] pair = field.Split(new[] { '=' }, 2);
                    string value = pair.Length == 2 ? Uri.UnescapeDataString(pair[1]) : string.Empty;
                    if (pair[0] == "type")
                    {
                        type = value;
                    }
                    else if (pair[0] == "url")
                    {
                        url = value;
                    }
                }
                if (url != null && type != null && type.StartsWith("video/mp4"))
                {
                    return url;
                }
            }
            return null;
        }
    }
}
