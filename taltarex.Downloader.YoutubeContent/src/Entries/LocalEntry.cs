/*
 * Holds a track's length and file path, which FpcalcFingerprintProvider passes to fpcalc and later
 * deletes.
 */
namespace taltarex.Downloader.YoutubeContentSearcher.Entries
{
    public class LocalEntry
    {
        public LocalEntry(int trackLength, string trackPath)
        {
            TrackLength = trackLength;
            TrackPath = trackPath;
        }

        public int TrackLength { get; private set; }

        public string TrackPath { get; private set; }
    }
}
