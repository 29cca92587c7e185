using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using taltarex.Downloader.InfoSearch;
using taltarex.Downloader.InfoSearch.Models;
using taltarex.Downloader.PluginCommons;
using taltarex.Tools;

namespace taltarex.Downloader.UI.Search
{
    /// <summary>
    /// Searches last.fm's web service, whose XML is read through XmlFixerStreamReader. A query
    /// pages through track.search, and the result's NextSearchIndex is the page a continue asks
    /// for; an album request lists album.getinfo's tracks. Results fill in on a worker task.
    /// </summary>
    public class LastFmInfoSearcher : IInfoSearcher
    {
        private const string ServiceUrl = "http://ws.audioscrobbler.com/2.0/?api_key={0}&method={1}";
        private const string ApiKey = "YOUR_LASTFM_API_KEY";
        private const int ResultsPerPage = 30;

        private CancellationTokenSource _cancellationTokenSource;
        private string _query;
        private string _artist;
        private string _album;
        private SearchResult _searchResult;

        public event EventHandler<InfoSearcherCompletedEventArgs> Completed;

        public event EventHandler Cancelled;

        public event EventHandler<ErrorOccurredEventArgs> ErrorOccurred;

        public bool IsSearching { get; private set; }

        public ISearchResult Initialize(string query, ISearchResult previous = null)
        {
            var previousSearchResult = previous as SearchResult;
            _query = query;
            _searchResult = new SearchResult { NextSearchIndex = previousSearchResult == null ? 1 : previousSearchResult.NextSearchIndex };
            return _searchResult;
        }

        public ISearchResult Initialize(string artist, string album, IEnumerable<ITrack> tracks)
        {
            _query = null;
            _artist = artist;
            _album = album;
            _searchResult = new SearchResult();
            return _searchResult;
        }

        public void Start()
        {
            _cancellationTokenSource = new CancellationTokenSource();
            // Set before the task is queued, so the controller takes the tracks it adds.
            IsSearching = true;
            Task.Factory.StartNew(DoSearch);
        }

        public void Stop()
        {
            if (_cancellationTokenSource != null)
            {
                _cancellationTokenSource.Cancel();
            }
        }

        /// <summary>
        /// Fills what track.search leaves out; here nothing, so the tracks gather under their
        /// artist's unknown album.
        /// </summary>
        protected virtual void CompleteTrack(Track track)
        {
        }

        /// <summary>
        /// Calls a method of the web service ("track.search&amp;track=...") with the given key, or
        /// the program's own, and gives the answer's root element; a status other than "ok" throws.
        /// </summary>
        internal static XElement CallMethod(string method, string apiKey = null)
        {
            var request = WebRequest.Create(string.Format(ServiceUrl, apiKey ?? ApiKey, method));
            using (var response = request.GetResponse())
            using (var reader = new XmlFixerStreamReader(response.GetResponseStream()))
            {
                XElement root = XElement.Load(reader);
                if ((string)root.Attribute("status") != "ok")
                {
                    throw new WebException("last.fm: " + (string)root.Element("error"));
                }
                return root;
            }
        }

        private void DoSearch()
        {
            bool hasMoreResults;
            try
            {
                hasMoreResults = _query != null ? SearchTracks() : SearchAlbumTracks();
            }
            catch (Exception exception)
            {
                IsSearching = false;
                ErrorOccurred.Raise(this, new ErrorOccurredEventArgs(exception));
                return;
            }

            IsSearching = false;
            if (_cancellationTokenSource.IsCancellationRequested)
            {
                Cancelled.Raise(this, EventArgs.Empty);
            }
            else
            {
                Completed.Raise(this, new InfoSearcherCompletedEventArgs(hasMoreResults));
            }
        }

        private bool SearchTracks()
        {
            int page = _searchResult.NextSearchIndex;
            XElement results = CallMethod("track.search&track=" + Uri.EscapeDataString(_query) + "&page=" + page + "&limit=" + ResultsPerPage);

            foreach (XElement item in results.Descendants("track"))
            {
                if (_cancellationTokenSource.IsCancellationRequested)
                {
                    return false;
                }
                var track = new Track
                {
                    ArtistName = (string)item.Element("artist"),
                    TrackName = (string)item.Element("name")
                };
                CompleteTrack(track);
                _searchResult.Results.Add(track);
            }

            int total = (int)results.Descendants().First(x => x.Name.LocalName == "totalresults");
            _searchResult.NextSearchIndex = page + 1;
            return page * ResultsPerPage < total;
        }

        private bool SearchAlbumTracks()
        {
            XElement album = CallMethod("album.getinfo&artist=" + Uri.EscapeDataString(_artist) + "&album=" + Uri.EscapeDataString(_album));
            Match year = Regex.Match((string)album.Descendants("releasedate").FirstOrDefault() ?? string.Empty, @"\d{4}");

            foreach (XElement item in album.Descendants("track"))
            {
                _searchResult.Results.Add(new Track
                {
                    ArtistName = _artist,
                    AlbumName = _album,
                    AlbumYear = year.Success ? int.Parse(year.Value) : (int?)null,
                    TrackName = (string)item.Element("name"),
                    Duration = TimeSpan.FromSeconds((int)item.Element("duration"))
                });
            }
            return false;
        }
    }
}
