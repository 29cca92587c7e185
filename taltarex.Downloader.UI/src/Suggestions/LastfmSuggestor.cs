using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using taltarex.Downloader.UI.Search;
using taltarex.Interface;
using taltarex.Tools;

namespace taltarex.Independent
{
    /// <summary>
    /// Suggests artists, albums and tracks for what is typed so far, from last.fm's artist.search,
    /// album.search and track.search. Each request runs on a worker; only the newest one reports
    /// through SuggestionsUpdated, and a failed one reports nothing.
    /// </summary>
    public class LastfmSuggestor
    {
        private const int SuggestionsPerKind = 5;

        private readonly string _apiKey;
        private int _requestNumber;

        /// <summary>
        /// A null key asks with the program's own.
        /// </summary>
        public LastfmSuggestor(string apiKey)
        {
            _apiKey = apiKey;
        }

        /// <summary>
        /// The query it answers and the suggestions, artists first.
        /// </summary>
        public event GenericEventHandler<object, string, List<taltarex.Interface.Common>> SuggestionsUpdated;

        public void GetSuggestions(string query)
        {
            int number = Interlocked.Increment(ref _requestNumber);
            Task.Factory.StartNew(() =>
            {
                var suggestions = new List<taltarex.Interface.Common>();
                try
                {
                    foreach (XElement item in Search("artist", query))
                    {
                        suggestions.Add(new Artist((string)item.Element("name")));
                    }
                    foreach (XElement item in Search("album", query))
                    {
                        suggestions.Add(new Album { RelatedArtist = new Artist((string)item.Element("artist")), AlbumName = (string)item.Element("name") });
                    }
                    foreach (XElement item in Search("track", query))
                    {
                        suggestions.Add(new Track { RelatedArtist = new Artist((string)item.Element("artist")), TrackName = (string)item.Element("name") });
                    }
                }
                catch (Exception)
                {
                    return;
                }

                if (number == _requestNumber)
                {
                    SuggestionsUpdated.Raise(this, query, suggestions);
                }
            });
        }

        private IEnumerable<XElement> Search(string kind, string query)
        {
            string method = kind + ".search&" + kind + "=" + Uri.EscapeDataString(query) + "&limit=" + SuggestionsPerKind;
            return LastFmInfoSearcher.CallMethod(method, _apiKey).Descendants(kind);
        }
    }
}
