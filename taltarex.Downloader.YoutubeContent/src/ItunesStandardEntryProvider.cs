/*
 * Finds the iTunes song search results that best match a track and exposes them as standard
 * entries with a preview URL and a duration. PrepareTrackInfo first normalises the names: featured
 * artists move from the artist into the title, a trailing word cut off with "..." is dropped, and
 * a few stylised artist spellings are mapped to plain ones. The normalised names form the search
 * query and are also what each result is scored against. A result is kept only when both its title
 * and its artist are close enough, and kept results are ranked by the average of the two scores.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using taltarex.Downloader.Infrastructure.Abstract;
using taltarex.Downloader.InfoSearch.Models;
using taltarex.Downloader.PluginCommons;
using taltarex.Downloader.YoutubeContentSearcher.Entries;
using SharpJSON;
using SimMetrics.Net.API;

namespace taltarex.Downloader.YoutubeContentSearcher
{
    public class ItunesStandardEntryProvider : IStandardEntryProvider
    {
        private const string BaseITunesUrl = "https://itunes.apple.com/search?entity=song&term=";

        private const int WaitingTimeout = 10 * 1000;

        private const string ITunesUserAgent = "iTunes/11.0.1 (Windows; Microsoft Windows 7 x64 Business Edition Service Pack 1 (Build 7601)) AppleWebKit/536.27.1";

        private AbstractStringMetric _metric = new SimMetrics.Net.Metric.Levenstein();

        private readonly IInfrastructure _infrastructure;

        /// <summary>
        /// Looked up with the exact, case-sensitive artist text left after the other normalising
        /// steps; a hit replaces the artist name.
        /// </summary>
        private readonly Dictionary<string, string> SpecialArtists = new Dictionary<string, string>
        {
            {"KoЯn", "Korn"},
            {"P!nk", "Pink"}
        };

        public ItunesStandardEntryProvider(IInfrastructure infrastructure)
        {
            _infrastructure = infrastructure;
        }

        /// <summary>
        /// Returns null when the search has no results, or when no result both passes the
        /// similarity filters and carries a preview URL.
        /// </summary>
        public IStandardEntry GetEntry(ITrack track)
        {
            var sortedResultsArray = GetSortedResultsArray(track);

            if (sortedResultsArray == null) return null;

            var entries = GetItunesStandardEntries(sortedResultsArray);

            var firstEntry = entries.FirstOrDefault();

            return firstEntry;

        }

        /// <summary>
        /// Returns entries for every result that passed the filters, best first. It returns null
        /// when iTunes gave no results, and an empty array when some came back but none passed.
        /// </summary>
        public ItunesStandardEntry[] GetEntries(Track track)
        {
            var sortedResultsArray = GetSortedResultsArray(track);

            if (sortedResultsArray == null) return null;

            var itunesStandardEntries = GetItunesStandardEntries(sortedResultsArray, needReturnFirst: false);

            return itunesStandardEntries;
        }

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
        /// With needReturnFirst, the loop stops at the first entry that has a preview URL, which
        /// after the sort is the best-ranked usable result. A failed duration read also clears the
        /// URL, so that result is skipped.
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

        private string GetResponseResult(ITrack track)
        {
            string artistName;
            string trackName;
            // The search term uses the normalised names, so the query and the scoring both see the
            // same text; each is escaped, so symbols such as '&', '#' and '+' stay part of the term.
            PrepareTrackInfo(track, out artistName, out trackName);

            var searchUri = string.Format(
                "{0}{1}+{2}",
                BaseITunesUrl,
                Uri.EscapeDataString(artistName),
                Uri.EscapeDataString(trackName));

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

        private void PrepareTrackInfo(ITrack track, out string artistName, out string trackName)
        {
            artistName = track.ArtistName.Trim();
            trackName = track.TrackName.Trim();
            // Everything from the first featuring marker to the end is treated as guest artists.
            // For example, "A ft B" gives the artist "A " and the title "T (feat. B)". The letter
            // markers must begin a word, and "ft" must be one, so "Daft Punk" stays whole.
            const string pattern = @"(\bf/|\bft\b|\bf\.|&|/).*";
            var matches = Regex.Matches(artistName, pattern, RegexOptions.IgnoreCase);

            // Because .* runs to the end of the line, a single-line name yields at most one match.
            // Remove(0, 2) drops a two-character marker such as "ft"; after a one-character "&" it
            // also drops the following space, so "A & B" gives the guest "B".
            if (matches.Count == 1)
            {
                var match = matches[0].ToString();
                if (!string.IsNullOrEmpty(match))
                {
                    artistName = artistName.Replace(match, "");
                    var feat = match.Remove(0, 2).Trim();
                    trackName += " (feat. " + feat + ")";
                }

            }

            // The greedy first .+ places the group at the last space before "...", so "Some Long
            // Ti..." becomes "Some Long". At least one character must come before that space.
            var originalArtistMatches = Regex.Matches(artistName, @".+( .+\.\.\.)");
            if (originalArtistMatches.Count == 1)
            {
                artistName = artistName.Replace(originalArtistMatches[0].Groups[1].ToString(), "");
            }

            // Applies the same trim to the title, after any "(feat. ...)" suffix has already been
            // appended.
            var trackNameMatches = Regex.Matches(trackName, @".+( .+\.\.\.)");
            if (trackNameMatches.Count == 1)
            {
                trackName = trackName.Replace(trackNameMatches[0].Groups[1].ToString(), "");
            }

            // This check runs after the other steps, so only an artist name left exactly equal to
            // a key, such as "P!nk", becomes "Pink".
            if (SpecialArtists.ContainsKey(artistName))
            {
                SpecialArtists.TryGetValue(artistName, out artistName);
            }
        }

        private JSONObject[] GetTracksSortedByNameSimilarity(ITrack track, JSONArray inputArray)
        {
            var dictionary = new Dictionary<JSONObject, double>();
            for (var i = 0; i < inputArray.Length; i++)
            {
                var itunesStandardEntryInformation = inputArray.Get(i) as JSONObject;
                // A result whose previewUrl cannot be read is skipped, instead of ending the whole
                // ranking with an exception.
                try
                {
                    var itunesStandardEntryUrl = itunesStandardEntryInformation.GetString("previewUrl");

                    if (string.IsNullOrEmpty(itunesStandardEntryUrl)) continue;
                }
                catch (Exception)
                {
                    continue;
                }

                var name = itunesStandardEntryInformation.GetString("trackName");

                if (string.IsNullOrEmpty(name)) continue;

                var artist = itunesStandardEntryInformation.GetString("artistName");

                if (string.IsNullOrEmpty(artist)) continue;

                string artistName;
                string trackName;
                // The prepared names are the same for every result. The extra Trim below removes
                // the trailing space left where a featuring part was cut off, as in "A ".
                PrepareTrackInfo(track, out artistName, out trackName);

                var nameMetric = _metric.GetSimilarity(name.ToLower(), trackName.ToLower().Trim());
                var artistMetric = _metric.GetSimilarity(artist.ToLower(), artistName.ToLower().Trim());

                // Both scores must reach 0.6. SimMetrics' Levenstein similarity is one minus the
                // edit distance over the longer length, so "pink" against "pinks" scores 0.8. A
                // title at 0.95 with an artist at 0.5 is dropped, while scores of 0.9 and 0.7 pass
                // with a ranking score of 0.8.
                if(nameMetric < 0.6 || artistMetric < 0.6)
                    continue;

                var metric = (nameMetric + artistMetric)/2;

                dictionary.Add(itunesStandardEntryInformation, metric);
            }

            var array = new JSONObject[dictionary.Count];
            // OrderByDescending is stable, so results with equal averages keep the order in which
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
