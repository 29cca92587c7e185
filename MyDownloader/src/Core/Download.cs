using taltarex.Downloader.PluginCommons;

namespace MyDownloader.Core
{
    /// <summary>
    /// One download: the source found for a track and the file it is saved to. The manager gives
    /// it its downloader when it is added.
    /// </summary>
    public class Download
    {
        public IContentInfo Info { get; set; }

        public ITrack Track { get; set; }

        /// <summary>
        /// A downloader may change it to the name it actually wrote.
        /// </summary>
        public string TargetPath { get; set; }

        public IContentDownloader Downloader { get; internal set; }
    }
}
