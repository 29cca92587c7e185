/*
 * Downloads a video page as text and sets CanBuyContent only when it contains this exact
 * click-to-buy description tag; any other markup, including different attributes, gives false.
 */
using System;

namespace taltarex.Downloader.YoutubeContentSearcher.YoutubeVideoPage
{
    internal class YoutubeVideoPageParser
    {
        private const string TagWithClickToBuy = @"<div id=""watch-description-content"" class=""click-to-buy"">";

        public YoutubeVideoPageInfo Parse(string videoPageUrl)
        {
            var info = new YoutubeVideoPageInfo();
            string videoPageContent = AudioExtractor.WebHelper.GetAllWebContentAsText(videoPageUrl, null);
            info.CanBuyContent = videoPageContent.Contains(TagWithClickToBuy);
            return info;
        }
    }
}
