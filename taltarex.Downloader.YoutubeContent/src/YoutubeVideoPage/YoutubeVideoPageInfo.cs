/*
 * Carries the buy-link flag read from one video page.
 */
namespace taltarex.Downloader.YoutubeContentSearcher.YoutubeVideoPage
{
    internal class YoutubeVideoPageInfo
    {
        public bool CanBuyContent { get; set; }
    }
}
