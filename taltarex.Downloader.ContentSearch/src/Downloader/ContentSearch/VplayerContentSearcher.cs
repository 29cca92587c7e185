/*
 * Searches one music site for a single track and reports matching download links through events.
 * Start marks the searcher busy, gives it a fresh result list and runs StartInternal on a task.
 * That path builds an escaped "artist title" keyword, fetches the search page once to collect
 * cookies and again with them, and scrapes result rows with a regex. It keeps rows whose
 * normalized artist and title equal the track's, picks one by duration distance, resolves its URL
 * through 302 redirects and adds one ContentInfo. The busy flag is cleared before Completed or
 * ErrorOccured is raised, and contentInfos is shared between Start and the worker.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using taltarex.Downloader.PluginCommons;
using taltarex.Tools;
using System.Threading.Tasks;

namespace taltarex.Downloader.ContentSearch
{
    public class VplayerContentSearcher : IContentSearcher
    {
        private const string MobileSearchUrlTemplate = "http://vpleer.ru/music/{0}/";
        private const string MobileSearchRootTemplate = "http://vpleer.ru/music/{0}/";
        /// <summary>
        /// Milliseconds, used for both Timeout and ReadWriteTimeout in PrepareCookies and GetPage;
        /// CheckForRedirection keeps the request defaults.
        /// </summary>
        private const int WebTimeout = 5 * 1000;

        /// <summary>
        /// Set inside the lock in Start and on the success path of StartInternal, and read by
        /// IsSearching.
        /// </summary>
        private bool _isSearching;
        private List<IContentInfo> contentInfos = new List<IContentInfo>();



        private object _thisLock = new object();

        #region Implementation of IContentSearcher

        
        public void Start(ITrack track)
        {
            // A start while a search runs is refused; each search reports a list of its own.
            lock (_thisLock)
            {
                if (_isSearching)
                    throw new InvalidOperationException("Cannot start new search because previous one hasn't completed yet");

                // Set inside the same lock before the task is queued, so a second Start can never
                // slip in between the check and the launch.
                _isSearching = true;
                contentInfos = new List<IContentInfo>();

                // Start returns at once; the track goes to StartInternal as the task state, and
                // results arrive later through the events on a worker thread.
                Task.Factory.StartNew(StartInternal, track);
            }
        }

        public void Stop()
        {
        }

        public bool IsSearching
        {
            get { return _isSearching; }
        }

        public event GenericEventHandler<IContentSearcher, ITrack, IEnumerable<IContentInfo>> Completed;
        


        public event EventHandler Cancelled;

        public event GenericEventHandler<IContentSearcher, Exception, ITrack> ErrorOccured;
            

        private void NotifyOnCompleted(ITrack track)
        {
            // The list passed holds zero or one entry, because FillContentInfo runs at most once
            // per search.
            EventsHelper.Raise(Completed, this, track, contentInfos);
        }

        private void NotifyOnError(Exception exception, ITrack track)
        {
             EventsHelper.Raise(ErrorOccured, this, exception, track);
        }

        #endregion

        #region Infrastracture
        /// <summary>
        /// Requests the same address the search later reads and discards the body; the cookies the
        /// site sets are returned for GetPage. A CookieContainer must be set, or HttpWebRequest
        /// leaves response.Cookies empty.
        /// </summary>
        private CookieCollection PrepareCookies(string keyword)
        {
            string address = string.Format(MobileSearchUrlTemplate, keyword);

            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(address);
            request.Timeout = WebTimeout;
            request.ReadWriteTimeout = WebTimeout;
            request.UserAgent = _userAgent;
            request.CookieContainer = new CookieContainer();

            using (var response = (HttpWebResponse)request.GetResponse())
            {
                if (response.StatusCode == HttpStatusCode.OK)
                {
                    using (var sr = new StreamReader(response.GetResponseStream()))
                    {
                        sr.ReadToEnd();
                        return response.Cookies;
                    }
                }
                else
                {
                    throw new Exception("VplayerContentSearcher: PrepareCookies failed, because esponse.StatusCode=" + response.StatusCode);
                }
            }

        }

        /// <summary>
        /// One scraped result row; TimeDelta is the absolute difference in seconds between its
        /// duration and the requested track's.
        /// </summary>
        private class VpleerTrack
        {
            public string Artist;
            public string TrackName;

            public TimeSpan Duration;
            public double TimeDelta;

            public string Url;
        }

        
        #endregion

        #region Main search methods

        /// <summary>
        /// When no row matches, Completed is still raised, with an empty list. Any failure on the
        /// way ends in ErrorOccured instead.
        /// </summary>
        private void StartInternal(object state)
        {
            var track = state as ITrack;
            try
            {
                var vpleerTrack = ObtainTrackUrl(track);
                if (vpleerTrack != null)
                {
                    FillContentInfo(vpleerTrack, track);
                }

                lock (_thisLock)
                {
                    _isSearching = false;
                }

                NotifyOnCompleted(track);
            }
            catch (Exception e)
            {
                _isSearching = false;
                NotifyOnError(e, track);
            }
        }

           
       
        /// <summary>
        /// Cookies are attached only when a collection is given; the whole response body is
        /// returned as text.
        /// </summary>
        private static string GetPage(string url, CookieCollection cookieCollection)
        {
            string result = null;
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
            request.UserAgent = _userAgent;
            request.Timeout = WebTimeout;
            request.ReadWriteTimeout = WebTimeout;

            HttpWebResponse response;
            
            if (cookieCollection != null)
            {
                request.CookieContainer = new CookieContainer();
                request.CookieContainer.Add(cookieCollection);
            }

            using (response = (HttpWebResponse)request.GetResponse())
            using (var sr= new StreamReader(response.GetResponseStream()))
            {
                result = sr.ReadToEnd();
            }
            return result;
        }

        /// <summary>
        /// The regex captures group 2 as the play() arguments, 3 as the bold ausong text, 4 as the
        /// auname text and 5 as the time text. Null is returned when nothing matches or no row
        /// falls within the band; any exception becomes a new one with a fixed message.
        /// </summary>
        private VpleerTrack ObtainTrackId(string searchPageContent, ITrack track)
        {
            try
            {
                var matches = Regex.Matches(searchPageContent, @"(<li id=""audio.*?"" class=""music"">[\w\W]*?onclick=""return play\((.*?)\).*?<span class=""ausong""><b>(.*?)</b>.*?class=""auname"">(.*?)</span>.*?<div class=""time"">(.*?)</div>.*?<div class=""lyrics"">)", RegexOptions.Singleline);
                
                var tracks = ParseTracks(track, matches);

                if (tracks.Count != 0)
                {
                    double avgDelta = tracks.Average(x => x.TimeDelta);
                    // With a large average distance, the first row within a third of the average
                    // is taken. Example: deltas 60, 150, 300 give an average of 170 and a band of
                    // 56.7; 60 is 110 away, 150 is 20 away, so 150 wins.
                    if (avgDelta > 90)
                    {
                        var selectedTrack = tracks.FirstOrDefault(x => Math.Abs(x.TimeDelta - avgDelta) < avgDelta / 3);

                        if (selectedTrack != null)
                        {
                            return selectedTrack;
                        }
                    }
                    else
                    {
                        // Otherwise the smallest distance is taken, and the first row wins on a
                        // tie.
                        double minDelta = tracks.Min(x => x.TimeDelta);
                        var selectedTrack = tracks.FirstOrDefault(x => x.TimeDelta == minDelta);

                        if (selectedTrack != null)
                        {
                            return selectedTrack;
                        }
                    }
                }
            }
            catch (Exception)
            {
                throw new Exception("Obtaining trackId failed");
            }

            return null;
        }

        private List<VpleerTrack> ParseTracks(ITrack track, MatchCollection matches)
        {
            var tracks = new List<VpleerTrack>();

            foreach (Match match in matches)
            {
                var artist = match.Groups[3].ToString();
                var trackName = match.Groups[4].ToString();
                var pageDuration = match.Groups[5].ToString();
                // Rows of an hour or more show the hours as well.
                var duration = TimeSpan.ParseExact(pageDuration, new[] { "m\\:ss", "h\\:mm\\:ss" }, CultureInfo.InvariantCulture);
                // Example: a page time of "3:45" is 225 s; against a 210 s track the delta is 15.
                var timeDelta = Math.Abs((duration - track.Duration).TotalSeconds);

                var trackArtistName = track.ArtistName;
                var trackTrackName = track.TrackName;
                NormalizeStrings(ref trackArtistName, ref trackTrackName, ref artist, ref trackName);

                // The comparison ignores case and runs on the normalized copies, so punctuation
                // and spacing differences do not block a match.
                if (string.Compare(artist, trackArtistName, true) == 0 && string.Compare(trackName, trackTrackName, true) == 0)
                {
                    var url = match.Groups[2].ToString();
                    // The URL is the second play() argument, so a row with only one argument
                    // throws here and ends the search in an error.
                    var urlParts = url.Split(',');
                    string  urlToSong = urlParts.ToArray()[1];
                    urlToSong = urlToSong.Substring(2, (urlParts.ToArray()[1].Length) - 3);//cutting the quotes, and beginning parenthesis
                    // Turns HTML-escaped "&amp;" back into "&" so the query string is usable.
                    urlToSong = urlToSong.Replace("amp;", "");

                    // Relative paths are prefixed with the site root.
                    if (!urlToSong.Contains("http"))
                    {
                        urlToSong = string.Format("http://vpleer.ru{0}", urlToSong);
                    }

                    var vpleerTrack = new VpleerTrack { Artist = artist, TrackName = trackName, Duration = duration, TimeDelta = timeDelta, Url = urlToSong };
                    tracks.Add(vpleerTrack);
                }
            }

            return tracks;
        }

        /// <summary>
        /// All four strings lose the same characters, spaces included, so "AC/DC" and "ACDC"
        /// compare equal. A null name would throw here.
        /// </summary>
        private static void NormalizeStrings(ref string trackArtistName, ref string trackTrackName, ref string artist, ref string trackName)
        {
            var forbidenChars = new List<string>{"'", "/", "\\", "-", "!", "?", " "};
            foreach (var letter in forbidenChars)
            {
                trackArtistName = trackArtistName.Replace(letter, string.Empty);
                trackTrackName = trackTrackName.Replace(letter, string.Empty);
                artist = artist.Replace(letter, string.Empty);
                trackName = trackName.Replace(letter, string.Empty);
            }
        }

        private void FillContentInfo(VpleerTrack vpleerTrack, ITrack track)
        {
            // The rank is 0.3 times one minus the relative duration error. Example: 225 s against
            // 210 s gives 15/210 ≈ 0.071, so the rank is about 0.279. It goes below zero when the
            // difference exceeds the track's own length.
            double rank = 0.3 * (1 - Math.Abs(vpleerTrack.Duration.TotalSeconds - track.Duration.TotalSeconds) / track.Duration.TotalSeconds);
          
            // Bitrate and Size are fixed figures rather than values read from the file; only Url
            // and Duration come from the scraped row.
            var contentInfo = new ContentInfo
            {
                Url = CheckForRedirection(vpleerTrack.Url),
                Bitrate = 192*1024,
                Duration = vpleerTrack.Duration,
                ProviderId = "vk.com",
                Rank = rank,
                Size = 3 * 1024 * 1024,
                Track = track,
            };

            contentInfos.Add(contentInfo);
        }

       
        /// <summary>
        /// The cookie fetch must come before the page fetch, because GetPage sends the cookies it
        /// returns. Any failure is rethrown with a fixed message.
        /// </summary>
        private VpleerTrack ObtainTrackUrl(ITrack track)
        {
            try
            {
                var keyword = BuildKeywordByTrack(track);
                var cookieCollection = PrepareCookies(keyword);
                var address = string.Format(MobileSearchRootTemplate, keyword);
                var searchPageContent = GetPage(address, cookieCollection);
               
                return ObtainTrackId(searchPageContent, track);
            }
            catch (Exception)
            {
                throw new Exception("Obtaining trackId failed");
            }
        }

        /// <summary>
        /// Artist and title are joined by one space and escaped as a whole, so "Daft Punk" and "One
        /// More Time" become "Daft%20Punk%20One%20More%20Time".
        /// </summary>
        private string BuildKeywordByTrack(ITrack track)
        {
            return Uri.EscapeDataString(track.ArtistName + " " + track.TrackName);
        }

        /// <summary>
        /// With automatic redirects off, each 302 response is followed recursively through its
        /// Location header. Any other status returns the last URL as it is.
        /// </summary>
        private string CheckForRedirection(string url)
        {
            var request = (HttpWebRequest)WebRequest.Create(url);

            request.Method = "GET";
            request.AllowAutoRedirect = false;

            using (var response = (HttpWebResponse)request.GetResponse()) 
            {
                if (response.StatusCode == HttpStatusCode.Found)
                {
                    return CheckForRedirection(response.Headers[HttpResponseHeader.Location]);
                }
            }

            return url;
        }

        #endregion

        /// <summary>
        /// Picked once when the type is initialized and shared by every instance and request.
        /// </summary>
        private static string _userAgent = UserAgents.GetRandomUserAgents();

    }
}
