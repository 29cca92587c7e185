/*
 * Looks up a track in the iTunes song search and turns the hits into entries that carry a preview
 * URL and a duration. Both public methods take the same path: the artist and title are sent as an
 * HTTP query, and the JSON "results" array is parsed. Results lacking a preview URL or track name
 * are dropped, and the rest are ordered by how closely their track name matches the requested
 * title. GetEntry builds only the best entry, while GetEntries builds all of them in that order.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using taltarex.Downloader.Infrastructure.Abstract;
using taltarex.Downloader.InfoSearch.Models;
using taltarex.Downloader.PluginCommons;
using taltarex.Downloader.YoutubeContentSearcher.Entries;
using SharpJSON;
using SimMetrics.Net.API;

namespace taltarex.Downloader.YoutubeContentSearcher
{

    public class ItunesStandardEntriesProvider
    {
        private const string BaseITunesUrl = "https://itunes.apple.com/search?entity=song&term=";

        /// <summary>
        /// Assigned to the request's Timeout. 10 * 1000 is 10000, which is ten seconds when Timeout
        /// counts milliseconds, as WebRequest does.
        /// </summary>
        private const int WaitingTimeout = 10 * 1000;

        private const string ITunesUserAgent = "iTunes/11.0.1 (Windows; Microsoft Windows 7 x64 Business Edition Service Pack 1 (Build 7601)) AppleWebKit/536.27.1";

        /// <summary>
        /// Compares titles by Levenshtein edit distance; a higher similarity means a closer title,
        /// and the descending sort below relies on that direction.
        /// </summary>
        private AbstractStringMetric _metric = new SimMetrics.Net.Metric.Levenstein();

        private readonly IInfrastructure _infrastructure;

        public ItunesStandardEntriesProvider(IInfrastructure infrastructure)
        {
            _infrastructure = infrastructure;
        }

        /// <summary>
        /// Returns null when the search has no results, and also when none of the sorted results
        /// yields a preview URL, because FirstOrDefault on an empty array gives null.
        /// </summary>
        public ItunesStandardEntry GetEntry(ITrack track)
        {
            var sortedResultsArray = GetSortedResultsArray(track);

            if (sortedResultsArray == null) return null;

            var entries = GetItunesStandardEntries(sortedResultsArray);

            var firstEntry = entries.FirstOrDefault();

            return firstEntry;

        }

        /// <summary>
        /// Unlike GetEntry, this returns an empty array rather than null when results exist but
        /// none survives the filters; null still means the search returned nothing.
        /// </summary>
        public ItunesStandardEntry[] GetEntries(Track track)
        {
            var sortedResultsArray = GetSortedResultsArray(track);

            if (sortedResultsArray == null) return null;

            var itunesStandardEntries = GetItunesStandardEntries(sortedResultsArray, needReturnFirst: false);

            return itunesStandardEntries;
        }

        /// <summary>
        /// Neither the request nor the JSON parse is wrapped in a try, so network and parse errors
        /// reach the caller of GetEntry or GetEntries.
        /// </summary>
        private JSONObject[] GetSortedResultsArray(ITrack track)
        {
            var responseResult = GetResponseResult(track);

            var jsonObject = new JSONObject(responseResult);

            var resultNodes = jsonObject.Get("results") as JSONArray;

            if (resultNodes.Length == 0) return null;

            var sortedArray = GetTracksSortedByNameSimilarity(track, resultNodes);
            return sortedArray;
        }

        /// <summary>
        /// Walks the results in similarity order, so with needReturnFirst the first entry that has
        /// a preview URL is the best-scoring usable one, and the loop stops there.
        /// </summary>
        private ItunesStandardEntry[] GetItunesStandardEntries(JSONObject[] sortedArray, bool needReturnFirst = true)
        {
            var iTunesStandardEntryUrl = string.Empty;

            TimeSpan iTunesStandardEntryDuration = new TimeSpan();

            var itunesStandardEntries = new List<ItunesStandardEntry>();
            for (int i = 0; i < sortedArray.Length; i++)
            {
                var itunesStandardEntry = new ItunesStandardEntry();

                try
                {
                    iTunesStandardEntryUrl = sortedArray[i].GetString("previewUrl");
                    iTunesStandardEntryDuration = TimeSpan.FromMilliseconds(sortedArray[i].GetInt("trackTimeMillis"));
                }
                catch (Exception)
                {
                    // Resetting both values keeps a half-read result from being added with a
                    // partial value, for example one where the URL was read but the duration
                    // failed.
                    iTunesStandardEntryUrl = string.Empty;
                    iTunesStandardEntryDuration = new TimeSpan();
                }

                if (!string.IsNullOrEmpty(iTunesStandardEntryUrl))
                {
                    itunesStandardEntry.Url = iTunesStandardEntryUrl;
                    itunesStandardEntry.Duration = iTunesStandardEntryDuration;
                    itunesStandardEntries.Add(itunesStandardEntry);

                    if (needReturnFirst) break;
                }
            }

            return itunesStandardEntries.ToArray();
        }

        /// <summary>
        /// Only spaces are trimmed from the names, and the whole response body is returned as one
        /// string for JSONObject to parse.
        /// </summary>
        private string GetResponseResult(ITrack track)
        {
            // Artist and title are escaped each and joined with '+', so symbols such as '&', '#'
            // and '+' stay part of the term.
            var searchUri = string.Format(
                "{0}{1}+{2}",
                BaseITunesUrl,
                Uri.EscapeDataString(track.ArtistName.Trim(' ')),
                Uri.EscapeDataString(track.TrackName.Trim(' ')));

            var request = _infrastructure.NetworkInfrastructure.Create(searchUri);
            request.Timeout = WaitingTimeout;
            request.UserAgent = ITunesUserAgent;

            var htmlResult = string.Empty;

            using (var response = request.GetResponse() as HttpWebResponse)
            {
                using (var responseStream = new StreamReader(response.GetResponseStream()))
                {
                    htmlResult = responseStream.ReadToEnd();
                }
            }

            return htmlResult;
        }

        private JSONObject[] GetTracksSortedByNameSimilarity(ITrack track, JSONArray inputArray)
        {
            var dictionary = new Dictionary<JSONObject, double>();
            for (var i = 0; i < inputArray.Length; i++)
            {
                var itunesStandardEntryInformation = inputArray.Get(i) as JSONObject;
                var itunesStandardEntryUrl = itunesStandardEntryInformation.GetString("previewUrl");

                if (string.IsNullOrEmpty(itunesStandardEntryUrl)) continue;

                var name = itunesStandardEntryInformation.GetString("trackName");

                if (string.IsNullOrEmpty(name)) continue;

                // Both sides are lowercased so case differences cost nothing; the artist name is
                // not scored here.
                var metric = _metric.GetSimilarity(name.ToLower(), track.TrackName.ToLower());

                dictionary.Add(itunesStandardEntryInformation, metric);
            }

            var array = new JSONObject[dictionary.Count];
            // OrderByDescending is stable, so results with equal scores keep the order in which
            // iTunes returned them.
            var sortedByValues = dictionary.OrderByDescending(x => x.Value);
            for (int i = 0; i < dictionary.Count; i++)
            {
                array[i] = sortedByValues.ElementAt(i).Key;
            }

            return array;
        }
    }
}
