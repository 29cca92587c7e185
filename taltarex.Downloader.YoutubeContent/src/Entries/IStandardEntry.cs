namespace taltarex.Downloader.YoutubeContentSearcher.Entries
{
    /// <summary>
    /// A reference recording of the track (such as a store preview) that candidates are judged
    /// against.
    /// </summary>
    public interface IStandardEntry : IEntry
    {
    }
}
