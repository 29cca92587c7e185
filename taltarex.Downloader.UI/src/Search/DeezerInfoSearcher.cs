/*
 * Searches the Deezer web API for track metadata on a background task and reports the outcome
 * through events. A caller first calls one of two Initialize overloads: a free-text query,
 * optionally paging on from an earlier result, or an artist and album pair. It then calls Start.
 * DoSearchAction runs whichever search the set fields select, fills the shared SearchResult,
 * clears the inputs and raises Completed or Cancelled. Every HTTP call goes through GetResponse,
 * release years are cached per album for one search, and bracketed version tags are stripped from
 * track titles.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Interop;
using SharpJSON;

namespace taltarex.Downloader.UI.Search
{
    using taltarex.Downloader.InfoSearch;
    using taltarex.Downloader.PluginCommons;
    using taltarex.Tools;
    using System;
    using System.IO;
    using System.Net;
    using System.Text;
    using System.Threading;
    using System.Threading.Tasks;

    // ReSharper disable ConvertToAutoProperty
    // ReSharper disable ConvertToAutoPropertyWithPrivateSetter
    // ReSharper disable MemberCanBePrivate.Global

    public class DeezerInfoSearcher : IInfoSearcher
    {
        /// <summary>
        /// Each request URL is this base plus one of the path fragments below, with any user text
        /// escaped before it is appended.
        /// </summary>
        const string BaseUrl = "http://api.deezer.com/2.0/";
        const string SearchQuery = "search?q=";
        const string SearchAlbums = "search/album?q=";
        const string SearchAlbum = "album/";
        const string SearchIndex = "&index=";

        /// <summary>
        /// Page step for query searches: the next page starts at the current index plus this value.
        /// </summary>
        const int ElementsPerResult = 50;

        const int WebRequestMaxTries = 5;
        /// <summary>
        /// Milliseconds allowed for each single attempt, so one request can block for up to five
        /// times this across its retries.
        /// </summary>
        const int WaitingTimeout = 10000;

        /// <summary>
        /// Each Initialize takes a new source, so a Stop ends only the search it was called for.
        /// </summary>
        CancellationTokenSource _cancellationTokenSource = new CancellationTokenSource();

        /// <summary>
        /// Guards only the writes to IsSearching, which happen in Start and on the background task.
        /// </summary>
        readonly object _thisLock = new object();

        /// <summary>
        /// Maps an album title to its release year, and each Initialize resets it, so tracks of the
        /// same album in one search share a single album-detail request.
        /// </summary>
        Dictionary<string, int> _albumYears;
        string _query;
        string _artist;
        string _album;
        int _index;
        /// <summary>
        /// Null means there is no further page, which DoSearchAction publishes as -1.
        /// </summary>
        int? _nextIndex;
        SearchResult _searchResult;
        SearchResult _previousSearchResult;
        CancellationToken _cancellationToken;

        /// <summary>
        /// Matches each bracket group lazily, and the opening and closing brackets need not be the
        /// same kind. For example, "Song (Remastered) [Live]" yields "(Remastered)" and "[Live]".
        /// </summary>
        private Regex _trackNameRegex = new Regex(@"(\(|\[).*?(\]|\))", RegexOptions.IgnoreCase);

        /// <summary>
        /// A matched group is removed only if its lowercased text contains one of these substrings,
        /// so "(Remastered)" is removed through "remaster" while "[Live]" stays.
        /// </summary>
        private List<string> _versionsToReplace = new List<string>()
        {
            "album", "explicit", "clean", "reissue", "single", "remaster"
        };

        public event EventHandler<InfoSearcherCompletedEventArgs> Completed;

        public event EventHandler Cancelled;

        public event EventHandler<ErrorOccurredEventArgs> ErrorOccurred;

        public bool IsSearching { get; private set; }

        /// <summary>
        /// Returns the result object before any search runs; the background task fills it after
        /// Start, so callers keep this reference.
        /// </summary>
        public ISearchResult Initialize(string query, ISearchResult previousSearchResult = null)
        {
            _query = query;
            _previousSearchResult = previousSearchResult as SearchResult;
            // Paging resumes where the earlier result said the next page begins.
            _index = _previousSearchResult == null ? 0 : _previousSearchResult.NextSearchIndex;
            _cancellationTokenSource = new CancellationTokenSource();
            _cancellationToken = _cancellationTokenSource.Token;

            // The year cache is rebuilt here, so years are never reused from one search to the
            // next.
            _albumYears = new Dictionary<string, int>();

            _searchResult = new SearchResult();

            return _searchResult;
        }

        /// <summary>
        /// No _query is set here. Clean cleared it when the last search ended, so DoSearchAction
        /// takes the album branch.
        /// </summary>
        public ISearchResult Initialize(string artist, string album,
            IEnumerable<ITrack> currentAlbumTracks)
        {
            _album = album;
            _artist = artist;
            _cancellationTokenSource = new CancellationTokenSource();
            _cancellationToken = _cancellationTokenSource.Token;

            _previousSearchResult = null;
            _albumYears = new Dictionary<string, int>();

            _searchResult = new SearchResult();

            return _searchResult;
        }

        /// <summary>
        /// Call this only after an Initialize. IsSearching turns true before the task is queued, so
        /// the caller sees it at once.
        /// </summary>
        public void Start()
        {
            lock (_thisLock)
            {
                IsSearching = true;
            }
            // This continuation runs only when DoSearchAction itself throws; failures caught
            // inside GetTracks or GetAlbumTracks never reach it.
            Task.Factory.StartNew(DoSearchAction).ContinueWith(OnError, TaskContinuationOptions.OnlyOnFaulted);
        }

        public void Stop()
        {
            // This only signals the token. The task checks it between tracks and once at the end,
            // so a request already in progress still finishes.
            _cancellationTokenSource.Cancel();
        }

        public void OnError(Task t)
        {
            ErrorOccurred.Raise(this, new ErrorOccurredEventArgs(t.Exception));
        }

        private void DoSearchAction()
        {
            // Only a query search that reads its page sets the next index.
            _nextIndex = null;
            if (!string.IsNullOrEmpty(_query))
            {
                // From index 150 on, tracks held on the earlier result are moved in first and then
                // cleared there, so a later page cannot add them twice.
                if (_index >= 150 && _previousSearchResult.CachedTracks.Count != 0)
                {
                    foreach (var track in _previousSearchResult.CachedTracks)
                    {
                        _searchResult.Results.Add(track);
                    }
                    _previousSearchResult.CachedTracks.Clear();
                }
                GetTracks();
            }
            else if (!string.IsNullOrEmpty(_artist) && !string.IsNullOrEmpty(_album))
            {
                GetAlbumTracks();
            }

            // The inputs are cleared before any event is raised, so a handler that starts a new
            // search begins with only the fields its Initialize sets.
            Clean();
            lock (_thisLock)
            {
                IsSearching = false;
            }

            // Cancelled wins over Completed even when some tracks were already added; those tracks
            // stay in _searchResult.
            if (_cancellationToken.IsCancellationRequested)
            {
                Cancelled.Raise(this, null);
            }
            else
            {
                // Completed's flag tells handlers whether another page exists.
                _searchResult.NextSearchIndex = _nextIndex ?? -1;
                Completed.Raise(this, new InfoSearcherCompletedEventArgs(_nextIndex.HasValue));
            }
        }

        private void Clean()
        {
            _query = null;
            _artist = null;
            _album = null;
        }


        private void GetTracks()
        {
            try
            {
                // For example, query "a b" at index 50 gives ".../search?q=a%20b&index=50".
                string resp = GetResponse(BaseUrl + SearchQuery + Uri.EscapeDataString(_query) + SearchIndex + _index);
                JSONObject jsonResult = new JSONObject(resp);
                JSONArray array = jsonResult.GetJSONArray("data");

                int total = jsonResult.GetInt("total");
                // For example, with total 120, index 50 leaves 70 unread, which is more than 50,
                // so the next index is 100; at index 100 only 20 remain, so there is no next page.
                if (total - _index <= ElementsPerResult)
                {
                    _nextIndex = null;
                }
                else
                {
                    _nextIndex = _index + ElementsPerResult;
                }

                GetTracksFromResponse(array);
            }
            catch (Exception)
            {

            }
        }

        private void GetAlbumTracks()
        {
            try
            {
                // Makes a single album search on "artist album". Only the first result of type
                // "album" whose title equals _album exactly, with case counting, is used, because
                // the break below stops after it.
                string resp = GetResponse(BaseUrl + SearchAlbums + Uri.EscapeDataString(_artist + " " + _album));
                JSONObject jsonResult = new JSONObject(resp);
                JSONArray array = jsonResult.GetJSONArray("data");

                if (array == null || array.Length == 0)
                {
                    return;
                }

                for (int i = 0; i < array.Length; i++)
                {
                    JSONObject item = array.Get(i) as JSONObject;

                    if (item == null
                        || string.IsNullOrEmpty(item.GetString("type"))
                        || item.GetString("type") != "album")
                    {
                        continue;
                    }

                    string albumTitle = item.GetStringDefault("title");
                    if (string.IsNullOrEmpty(albumTitle)
                        || albumTitle != _album)
                    {
                        continue;
                    }

                    int albumId = item.GetInt("id");

                    // The album-detail response supplies both the track list and the release date.
                    resp = GetResponse(BaseUrl + SearchAlbum + albumId);
                    jsonResult = new JSONObject(resp);
                    int? year;

                    // This branch reads the cache but never stores the year it finds.
                    if (_albumYears.ContainsKey(_album))
                    {
                        year = _albumYears[_album];
                    }
                    else
                    {
                        year = GetAlbumYear(jsonResult);
                    }

                    JSONArray tracksArray = jsonResult.GetJSONObject("tracks").GetJSONArray("data");

                    for (int j = 0; j < tracksArray.Length; j++)
                    {
                        JSONObject track = tracksArray.Get(j) as JSONObject;

                        if (track == null
                            || string.IsNullOrEmpty(track.GetString("type"))
                            || track.GetString("type") != "track")
                        {
                            continue;
                        }

                        string trackName = track.GetString("title");

                        TimeSpan duration = TimeSpan.FromSeconds(track.GetInt("duration"));

                        // Artist and album names come from the caller's inputs, not from the API,
                        // so every track carries the names exactly as they were asked for.
                        taltarex.Downloader.InfoSearch.Models.Track t = new taltarex.Downloader.InfoSearch.Models.Track
                        {
                            ArtistName = _artist,
                            AlbumName = _album,
                            TrackName = PrepareTrackName(trackName),
                            AlbumYear = year,
                            Duration = duration
                        };

                        _searchResult.Results.Add(t);
                    }
                    break;
                }
            }
            catch (Exception)
            {

            }
        }

        private void GetTracksFromResponse(JSONArray responseArray)
        {
            // A Stop ends the page here, before the next track's album request.
            for (int i = 0; i < responseArray.Length && !_cancellationToken.IsCancellationRequested; i++)
            {
                JSONObject responseTrackObject = responseArray.Get(i) as JSONObject;

                if (responseTrackObject == null
                    || string.IsNullOrEmpty(responseTrackObject.GetString("type"))
                    || responseTrackObject.GetString("type") != "track")
                {
                    continue;
                }

                var track = new taltarex.Downloader.InfoSearch.Models.Track();

                var artistObj = (JSONObject)responseTrackObject.Get("artist");
                if (artistObj != null)
                {
                    track.ArtistName = artistObj.GetStringDefault("name");
                }

                var albumObj = (JSONObject)responseTrackObject.Get("album");
                if (albumObj != null)
                {
                    track.AlbumName = albumObj.GetStringDefault("title");

                    // Only albums with a parsed year are cached, so an album with no release date
                    // is requested again for each of its tracks.
                    if (_albumYears.ContainsKey(track.AlbumName))
                    {
                        track.AlbumYear = _albumYears[track.AlbumName];
                    }
                    else
                    {
                        var id = albumObj.GetStringDefault("id");

                        if (!string.IsNullOrEmpty(id))
                        {
                            var response = GetResponse(BaseUrl + SearchAlbum + id);
                            var albumDetailJson = new JSONObject(response);
                            var albumYear = GetAlbumYear(albumDetailJson);

                            track.AlbumYear = albumYear;
                            if (track.AlbumYear != null)
                            {
                                _albumYears.Add(track.AlbumName, track.AlbumYear.Value);
                            }
                        }
                    }
                }

                var title = responseTrackObject.GetStringDefault("title");

                track.TrackName = PrepareTrackName(title);
                // The duration is parsed as whole seconds. A value that does not parse throws out
                // to GetTracks' catch, which ends the page with the tracks added so far.
                track.Duration = TimeSpan.FromSeconds(int.Parse(responseTrackObject.GetStringDefault("duration")));

                _searchResult.Results.Add(track);
            }
        }

        /// <summary>
        /// For example, "Song (Album Version) [Live]" becomes "Song  [Live]" after the replace and
        /// is then trimmed only at its ends. Replace removes every copy of a matched group, not
        /// only the matched one.
        /// </summary>
        private string PrepareTrackName(string trackName)
        {
            var matches = _trackNameRegex.Matches(trackName);

            foreach (var match in matches)
            {
                var matchStr = match.ToString();
                var contains = _versionsToReplace.Any(matchStr.ToLowerInvariant().Contains);

                if (contains)
                {
                    trackName = trackName.Replace(matchStr, string.Empty);
                }
            }

            trackName = trackName.Trim();
            return trackName;
        }

        private string GetResponse(string requestUrl)
        {
            // Makes up to 5 attempts, each with a request of its own, pausing 50 ms between them.
            // After the last failure it raises ErrorOccurred and returns null.
            int tryCount = WebRequestMaxTries;
            // Stays null unless a whole response body was read.
            string responseData = null;
            while (tryCount > 0)
            {
                try
                {
                    HttpWebRequest httpWebRequest = (HttpWebRequest)WebRequest.Create(requestUrl);
                    httpWebRequest.Timeout = WaitingTimeout;
                    using (HttpWebResponse httpWebResponse = httpWebRequest.GetResponse() as HttpWebResponse)
                    {
                        using (StreamReader reader = new StreamReader(httpWebResponse.GetResponseStream()))
                        {
                            // The break runs only after a full read, so any exception while
                            // connecting or reading counts as one failed attempt.
                            responseData = reader.ReadToEnd();
                        }
                    }
                    break;
                }
                catch (Exception exception)
                {
                    tryCount--;
                    if (tryCount == 0)
                    {
                        ErrorOccurred.Raise(this, new ErrorOccurredEventArgs(exception));
                        break;
                    }
                    Thread.Sleep(ElementsPerResult);
                }
            }
            return responseData;
        }

        /// <summary>
        /// Takes the leading four characters of release_date as the year; a missing or empty date
        /// gives null.
        /// </summary>
        private static int? GetAlbumYear(JSONObject jsonObject)
        {
            string albumReleaseDate = jsonObject.GetStringDefault("release_date");

            int? result = null;

            if (!string.IsNullOrEmpty(albumReleaseDate))
            {
                albumReleaseDate = albumReleaseDate.Substring(0, 4);
                result = int.Parse(albumReleaseDate);
            }

            return result;
        }
    }
}
