/*
 * Filters and ranks search results by how well each title and duration match the requested track.
 * Each GetEntries call first resets per-search state held in fields (the years to keep, the
 * processed "artist track" text and the set-aside list), then lets the base class parse the page.
 * The base class calls ProcessSearchResult once per result, which scores it and sets aside any
 * entry under the title or duration threshold, and then ProcessVideoEntries once, which sorts,
 * checks the top pages for a buy link, re-sorts and appends the set-aside entries last. Because
 * that state lives in fields, overlapping GetEntries calls on one instance would share it.
 */
using System.Collections.Generic;
using System.Text.RegularExpressions;
using SimMetrics.Net.API;
using SimMetrics.Net.Metric;
using System;
using System.Globalization;
using taltarex.Downloader.Infrastructure.Abstract;
using taltarex.Downloader.PluginCommons;
using taltarex.Downloader.YoutubeContentSearcher.Entries;
using taltarex.Downloader.YoutubeContentSearcher.YoutubeVideoPage;

namespace taltarex.Downloader.YoutubeContentSearcher.YoutubeSorted
{
    public class YoutubeSortedVideoEntriesProvider : YoutubeVideoEntriesProvider
    {
        private const string YoutubeDomain = "http://youtube.com";
        private const string YoutubeLanguagePreferences = "&gl=US&hl=en";

        /// <summary>
        /// Matches the words original, lyrics, official and translation, years 1900 to 2099, and
        /// runs of non-word characters or underscores; ProcessTitle turns each match into a space.
        /// </summary>
        private const string TitleReplaceToSpaces = @"(original)|(lyrics)|(official)|(translation)|((19|20)[\d]{2})|([\W_]+)";
        private const string TitleCollapsSpaces = @"\s{2,}";
        private const string TitleYear = @"(19|20)[\d]{2}";

        private ITrack _track;
        private AbstractStringMetric _levenstein = new Levenstein();
        private Regex _titleReplaceToSpaces;
        private Regex _titleCollapsSpaces;
        private Regex _titleYear;

        /// <summary>
        /// The processed "artist track" text that every candidate title is measured against; set in
        /// ProcessOriginalTrack.
        /// </summary>
        private string _originalTitleLowerProcessed;
        /// <summary>
        /// Years found in the requested artist and track; ProcessTitle keeps these in candidate
        /// titles instead of blanking them, so a matching year still counts toward similarity.
        /// </summary>
        private HashSet<string> _excludes;

        /// <summary>
        /// Entries that failed a threshold; kept so that they can still fill result slots after all
        /// suitable entries.
        /// </summary>
        private List<YoutubeVideoEntry> _notSuitableRecords;
        private YoutubeVideoPageParser _youtubeVideoPageParser;

        public YoutubeSortedVideoEntriesProvider(IInfrastructure infrastructure) : base(infrastructure)
        {
            _titleReplaceToSpaces = new Regex(TitleReplaceToSpaces);
            _titleCollapsSpaces = new Regex(TitleCollapsSpaces);
            _titleYear = new Regex(TitleYear);
            _youtubeVideoPageParser = new YoutubeVideoPageParser(); 
            _excludes = new HashSet<string>();

            _notSuitableRecords = new List<YoutubeVideoEntry>();
        }

        public override YoutubeVideoEntry[] GetEntries(ITrack track, int resultEntriesCount, int processingEntriesCount)
        {
            ProcessOriginalTrack(track);
            // Cleared before the base call, because the base parse calls ProcessSearchResult,
            // which adds to this list.
            _notSuitableRecords.Clear();
            return base.GetEntries(track, resultEntriesCount, processingEntriesCount);
        }

        protected override YoutubeVideoEntry ProcessSearchResult(ITrack track, int searchResultIndex, string videoPageLink, string title, TimeSpan duration)
        {
            string titleLower = title.ToLower(CultureInfo.InvariantCulture);
            string titleLowerProcessed = ProcessTitle(titleLower);
            // Levenshtein similarity between the processed texts, compared with the 0.5 threshold
            // below.
            double titleSimilarity = _levenstein.GetSimilarity(titleLowerProcessed, _originalTitleLowerProcessed);
            // Whole seconds between the track's length and the video's; e.g. 210 s against 245 s
            // gives 35, over the 30-second threshold. A video whose length failed to parse has
            // zero duration, so its difference equals the track length.
            int durationDifference = (int)Math.Round(Math.Abs(track.Duration.TotalSeconds - duration.TotalSeconds));

            var youtubeVideoEntry = new YoutubeVideoEntry
            {
                Url = videoPageLink,
                Title = title,
                Duration = duration,
                TitleSimilarity = titleSimilarity,
                DurationDifference = durationDifference,
                SearchResultIndex = searchResultIndex
            };
            // A failing entry is recorded with the reasons it failed and then dropped by returning
            // null; the base class still advances the result index for it.
            if (titleSimilarity < YoutubeVideoEntryComparer.TitleSimilarityThreshold || durationDifference > YoutubeVideoEntryComparer.DurationDifferenceThreshold)
            {
                youtubeVideoEntry.NotSuitableByTitle = titleSimilarity < YoutubeVideoEntryComparer.TitleSimilarityThreshold;
                youtubeVideoEntry.NotSuitableByDuration = durationDifference > YoutubeVideoEntryComparer.DurationDifferenceThreshold;
                _notSuitableRecords.Add(youtubeVideoEntry);
                return null;
            }
            return youtubeVideoEntry;
        }

        private void ProcessOriginalTrack(ITrack track)
        {
            _excludes.Clear();
            _track = track;
            // Built the same way as the search query, so the artist and track text are compared as
            // one string.
            string originalProcessed = track.ArtistName + " " + track.TrackName;
            string originalLower = originalProcessed.ToLower(CultureInfo.InvariantCulture);
            MatchCollection common = _titleYear.Matches(originalLower);
            foreach (Match commonMatch in common)
            {
                _excludes.Add(commonMatch.Value);
            }
            // The excludes are filled first, since ProcessTitle reads them.
            _originalTitleLowerProcessed = ProcessTitle(originalLower);
        }

        /// <summary>
        /// Example with no excludes: "artist - song (official video) 2010" becomes "artist song
        /// video  " (the separator runs, the word and the year each become spaces), then is trimmed
        /// and has space runs collapsed to "artist song video". If the track itself contains 2010,
        /// that year stays in the title.
        /// </summary>
        private string ProcessTitle(string titleLower)
        {
            string titleLowerProcessed = _titleReplaceToSpaces.Replace(titleLower, match =>
            {
                if (_excludes.Contains(match.Value))
                {
                    return match.Value;
                }
                else
                {
                    return " ";
                }

            });
            titleLowerProcessed = titleLowerProcessed.Trim();
            titleLowerProcessed = _titleCollapsSpaces.Replace(titleLowerProcessed, match => " ");
            return titleLowerProcessed;
        }

        protected override void ProcessVideoEntries(List<YoutubeVideoEntry> youtubeVideoEntries)
        {
            // The count covers every processed result, suitable or not, so result indexes from 0
            // to count-1 map to a search relevance from 1 down to 0.
            var youtubeVideoEntryComparer = new YoutubeVideoEntryComparer(youtubeVideoEntries.Count + _notSuitableRecords.Count);
            // First sort runs with CanBuyContent false everywhere, so only title, duration and
            // position decide which entries get their pages fetched.
            youtubeVideoEntries.Sort(youtubeVideoEntryComparer);

            // Only the top _resultEntriesCount entries (3 with the searcher's sorted counts) have
            // their video page downloaded, one request each.
            int actualEntriesCount = Math.Min(youtubeVideoEntries.Count, _resultEntriesCount);
            for (int currentEntryNumber = 0; currentEntryNumber < actualEntriesCount; currentEntryNumber++)
            {
                string videoPageUrl = YoutubeDomain + youtubeVideoEntries[currentEntryNumber].Url + YoutubeLanguagePreferences;
                YoutubeVideoPageInfo info = _youtubeVideoPageParser.Parse(videoPageUrl);
                youtubeVideoEntries[currentEntryNumber].CanBuyContent = info.CanBuyContent;
            }
            // Re-sorted so that the 0.1 buy-link weight can reorder the checked entries.
            youtubeVideoEntries.Sort(youtubeVideoEntryComparer);

            _notSuitableRecords.Sort(youtubeVideoEntryComparer);
            // Appended after all suitable entries, so the base class's cut to the result count
            // reaches set-aside entries only when there are too few suitable ones.
            youtubeVideoEntries.AddRange(_notSuitableRecords);
        }
    }
}
