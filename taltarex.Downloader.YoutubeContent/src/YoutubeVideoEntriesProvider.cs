/*
 * Downloads the site's search results page for a track and turns it into an array of video
 * entries. GetEntries stores the two counts in fields, requests the page through the
 * infrastructure's network layer and parses the results element with a regex. Parsing calls the
 * virtual ProcessSearchResult once per result and ProcessVideoEntries once, then cuts the list to
 * the result count and resolves a playback URL for the first entry only. The base hooks keep every
 * result in page order, and subclasses override them to filter and rank. Null is returned when the
 * page has no results element.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using HtmlAgilityPack;
using taltarex.Downloader.AudioExtractor;
using taltarex.Downloader.Infrastructure.Abstract;
using taltarex.Downloader.PluginCommons;
using taltarex.Downloader.YoutubeContentSearcher.Entries;

namespace taltarex.Downloader.YoutubeContentSearcher
{
    public class YoutubeVideoEntriesProvider : IYoutubeVideoEntriesProvider
    {
        private const string YoutubeBaseUrl = "http://www.youtube.com/results?search_query=";

        private readonly IInfrastructure _infrastructure;

        /// <summary>
        /// Set at the start of each GetEntries and read by subclass overrides during that same
        /// call.
        /// </summary>
        protected int _resultEntriesCount;
        protected int _processingEntriesCount;

        /// <summary>
        /// Appended after the escaped query text to fix region, language and result type.
        /// </summary>
        private string YoutubeSearchArguments = "&gl=US&hl=en&search_type=videos&suggested_categories=10&uni=3";

        public YoutubeVideoEntriesProvider(IInfrastructure infrastructure)
        {
            _infrastructure = infrastructure;
        }

        public virtual YoutubeVideoEntry[] GetEntries(ITrack track, int resultEntriesCount, int processingEntriesCount)
        {
            // Stored before parsing, because ParseSearchResultPage and the subclass hooks read
            // these fields.
            _resultEntriesCount = resultEntriesCount;
            _processingEntriesCount = processingEntriesCount;
            string searchResultPageContent = GetSearchResults(track);
            YoutubeVideoEntry[] youtubeVideoEntries = ParseSearchResultPage(track, searchResultPageContent);
            return youtubeVideoEntries;
        }

        protected virtual YoutubeVideoEntry ProcessSearchResult(ITrack track, int searchResultIndex, string videoPageLink, string title, TimeSpan duration)
        {
            var youtubeVideoEntry = new YoutubeVideoEntry
            {
                Url = videoPageLink,
                Title = title,
                Duration = duration,
                SearchResultIndex = searchResultIndex
            };
            return youtubeVideoEntry;
        }

        protected virtual void ProcessVideoEntries(List<YoutubeVideoEntry> youtubeVideoEntries)
        {
        }

        private string GetSearchResults(ITrack track)
        {
            string requestUrl = BuildRequestUrl(track);
            IHttpWebRequest request = _infrastructure.NetworkInfrastructure.Create(requestUrl);
            string searchResultPageContent = string.Empty;
            // Network and read failures are not caught here; they propagate to the searcher, which
            // reports them through ErrorOccured.
            using (WebResponse response = request.GetResponse())
            {
                using (var reader = new StreamReader(response.GetResponseStream()))
                {
                    searchResultPageContent = reader.ReadToEnd();
                }
            }
            return searchResultPageContent;
        }

        private string BuildRequestUrl(ITrack track)
        {
            // Artist and track are escaped separately and joined by a literal space.
            string requestUrl = YoutubeBaseUrl + System.Uri.EscapeDataString(track.ArtistName) + " " + System.Uri.EscapeDataString(track.TrackName) + YoutubeSearchArguments;
            return requestUrl;
        }

        private YoutubeVideoEntry[] ParseSearchResultPage(ITrack track, string searchResultPageContent)
        {
            List<YoutubeVideoEntry> videoEntries = new List<YoutubeVideoEntry>();
            
            var doc = new HtmlDocument();
            doc.Load(new StringReader(searchResultPageContent));
            //it seems there is no results
            if (!searchResultPageContent.Contains("search-results"))
            {
                return null;
            }
            // The text may hold the phrase with no element of that id, which counts as no results.
            searchResultPageContent = doc.GetElementbyId("search-results")?.InnerHtml;
            
            if (string.IsNullOrEmpty(searchResultPageContent))
            {
                return null;
            }

            // Each match spans one result block: group 2 is the m:ss time, group 3 the title
            // attribute and group 4 the /watch link. The lazy gaps keep each match from running
            // into the next result.
            MatchCollection matchCollection = Regex.Matches(searchResultPageContent, @"(?<=item-views="")([^""]*)[\w\W]*?(?<=video-time"">)(\d+:\d+)[\w\W]*?<a.*?((?<=title="")[^""]*)[\w\W]*?((?<=href="")/watch[^""]*)[\w\W]*?class="".*?yt-user-name.*?>([^<]*)", RegexOptions.Singleline);
            int entryNumber = 0;
            foreach (Match match in matchCollection)
            {
                string title = match.Groups[3].ToString();
                // A URL already taken is skipped without advancing entryNumber, so duplicates do
                // not use up the processing count.
                if (videoEntries.Any(x => x.Url == match.Groups[4].ToString()))
                {
                    continue;
                }
                TimeSpan duration;
                // If parsing fails, duration stays TimeSpan.Zero and the entry is still processed.
                TimeSpan.TryParseExact(match.Groups[2].ToString(), "m\\:ss", CultureInfo.InvariantCulture, out duration);
                string videoPageLink = match.Groups[4].ToString();
                if (string.IsNullOrEmpty(videoPageLink))
                {
                    continue;
                }
                var titleDoc = new HtmlDocument();
                titleDoc.Load(new StringReader(title));
                // Decoded twice so titles that arrive double-escaped, such as "&amp;amp;", end up
                // as plain "&".
                string titleValue = WebUtility.HtmlDecode(WebUtility.HtmlDecode(title));

                // entryNumber counts every processed result, including ones the override rejects,
                // so SearchResultIndex reflects page position.
                var youtubeVideoEntry = ProcessSearchResult(track, entryNumber, videoPageLink, titleValue, duration);
                entryNumber++;
                if (youtubeVideoEntry != null)
                {
                    videoEntries.Add(youtubeVideoEntry);
                }
                // Stops once _processingEntriesCount results have been processed, e.g. after 10
                // with the sorted counts.
                if (entryNumber == _processingEntriesCount)
                {
                    break;
                }
            }
            // The hook runs before the cut, so the subclass's ordering decides which entries
            // survive.
            ProcessVideoEntries(videoEntries);
            YoutubeVideoEntry[] suitableVideoEntries = CutVideoEntriesList(videoEntries, _resultEntriesCount);
            if (suitableVideoEntries.Length > 0)
            {
                // Only the top entry gets a playback URL; the rest keep none.
                SetPlaybackUrl(suitableVideoEntries[0]);
            }
            return suitableVideoEntries;
            
        }

        private void SetPlaybackUrl(YoutubeVideoEntry youtubeVideoEntry)
        {
            var youtubeParser = new AudioExtractor.YoutubeParser(null);
            string playbackUrl = youtubeParser.GetVideoLink(youtubeVideoEntry.Url);
            youtubeVideoEntry.PlaybackUrl = playbackUrl;
        }

        /// <summary>
        /// Copies the first resultEntriesCount entries: 7 entries cut to 3 keeps indexes 0 to 2,
        /// and 2 entries give an array of 2.
        /// </summary>
        private YoutubeVideoEntry[] CutVideoEntriesList(List<YoutubeVideoEntry> youtubeVideoEntries, int resultEntriesCount)
        {
            int actualEntriesCount = Math.Min(youtubeVideoEntries.Count, resultEntriesCount);
            YoutubeVideoEntry[] cutVideoEntries = new YoutubeVideoEntry[actualEntriesCount];
            for (int currentEntryNumber = 0; currentEntryNumber < actualEntriesCount; currentEntryNumber++)
            {
                cutVideoEntries[currentEntryNumber] = youtubeVideoEntries[currentEntryNumber];
            }
            return cutVideoEntries;
        }
    }
}
