/*
 * Searches a mobile music site for a track and reports one content entry holding its download
 * address. Start marks the searcher busy under a lock and runs StartInternal on a task. That task
 * builds a keyword from artist and title, loads the search root page to collect cookies, fetches
 * the results with them, takes the first track id from the HTML, then asks the download endpoint
 * for the URL. The entry goes into the list for this search and is raised through Completed, while
 * any exception goes to ErrorOccured instead. The busy flag is cleared in both cases.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using taltarex.Downloader.PluginCommons;
using taltarex.Tools;
using System.Net;
using System.IO;
using System.Text.RegularExpressions;
namespace taltarex.Downloader.ContentSearch
{
    public class ZvukoffContentSearcher : IContentSearcher
    {
        #region Implementation of IContentSearcher

        private const string MobileSearchUrlTemplate = "http://m.zaycev.net/mobile/tracks/search/?query_search={0}&place=&order=&tag=&utf8=true&page=1&items=9";
        private const string MobileSearchRootTemplate = "http://m.zaycev.net/search.html?query_search={0}&utf8=true";

        /// <summary>
        /// Picked once per process by the static initializer and shared by every request of every
        /// instance, so the cookie page, search page and download request all present the same
        /// client.
        /// </summary>
        private static string _userAgent = UserAgents.GetRandomUserAgentsMobile();

        /// <summary>
        /// Replaced on each Start, and Completed hands this same list to listeners.
        /// </summary>
        private List<IContentInfo> contentInfos = new List<IContentInfo>();

        public void Start(ITrack track)
        {
            lock (_thisLock)
            {
                if (_isSearching)
                    throw new InvalidOperationException("Cannot start new search because previous one hasn't completed yet");

                // Set here, under the lock, so a second Start before the task runs is refused; each
                // search reports a list of its own.
                _isSearching = true;
                contentInfos = new List<IContentInfo>();

                // The track travels as the task's state object and StartInternal casts it back.
                Task.Factory.StartNew(this.StartInternal, track);
            }
        }

        public void Stop()
        {
        }

        public bool IsSearching
        {
            get { return _isSearching; }
        }

        #region Private

        #region Fields

        private bool _isSearching;

        private object _thisLock = new object();

        #endregion

        #region Notify

        private void NotifyOnCompleted(ITrack track)
        {
            Completed.Raise(this, track, contentInfos);
        }

        private void NotifyOnError(Exception exception, ITrack track)
        {
            ErrorOccured.Raise(this, exception, track);
        }

        #endregion

        #region Event Handlers

        /// <summary>
        /// The body is read and dropped, since this request only collects the cookies the server
        /// sets. A fresh CookieContainer has to be attached, because HttpWebResponse.Cookies is
        /// left empty when the request has none.
        /// </summary>
        private CookieCollection PrepareCookies(string keyword)
        {
            CookieCollection ret;
            string pageUrl = String.Format(MobileSearchRootTemplate, keyword);
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(pageUrl);

            req.UserAgent = _userAgent;

            req.CookieContainer = new CookieContainer();

            using (var resp = (HttpWebResponse)req.GetResponse())
            {
                using (var str = new StreamReader(resp.GetResponseStream()))
                {
                    str.ReadToEnd();
                    ret = resp.Cookies;
                }
            }
            return ret;

        }

        /// <summary>
        /// The flag is cleared before either event is raised, so a handler may call Start again
        /// from inside Completed or ErrorOccured.
        /// </summary>
        private void StartInternal(object state)
        {
            var track = state as ITrack;
            try
            {
                var trackUrl = ObtainTrackUrl(track);

                FillContentInfo(trackUrl, track);

                lock (_thisLock)
                {
                    _isSearching = false;
                }

                NotifyOnCompleted(track);
            }

            catch (Exception e)
            {
                lock (_thisLock)
                {
                    _isSearching = false;
                }

                NotifyOnError(e, track);
            }

        }


        #endregion

        #region LowLevelSearching

        /// <summary>
        /// A synchronous GET with the shared user agent. Cookies are sent only when a collection is
        /// given. Network failures and error statuses throw from GetResponse and end up in the
        /// catch of StartInternal.
        /// </summary>
        private static string GetPage(string url, CookieCollection cookieCollection)
        {
            string responseBody = null;
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);

            req.UserAgent = _userAgent;

            if (cookieCollection != null)
            {
                //adding cookes for request
                req.CookieContainer = new CookieContainer();
                req.CookieContainer.Add(cookieCollection);
            }

            using (var resp = (HttpWebResponse)req.GetResponse())
            {
                using (var str = new StreamReader(resp.GetResponseStream()))
                {
                    responseBody = str.ReadToEnd();
                }
            }

            return responseBody;
        }

        /// <summary>
        /// The lazy group stops at the first closing quote, and Match returns the earliest list
        /// item, so only the top search result is used. A page with no such item throws.
        /// </summary>
        private string ObtainTrackId(string searchPageContent)
        {
            var match = Regex.Match(searchPageContent, "<li data-trackid=\"(.+?)\"", RegexOptions.Singleline);
            if (match.Success)
                return match.Groups[1].ToString();
            throw new Exception("Obtaining trackId failed");
        }

        private string ObtainTrackUrl(string trackId, CookieCollection cookieCollection)
        {
            var pageContent = GetPage("http://m.zaycev.net/download/url?id=" + trackId, cookieCollection);
            var match = Regex.Match(pageContent, "\"url\":\"http://(.+?)\"", RegexOptions.IgnoreCase);
            if (match.Success)
                return match.Groups[1].ToString();
            throw new Exception("Obtaining track url failed");
        }


        private void FillContentInfo(string url, ITrack track)
        {
            // Only Url and Track come from the search, and every other field is a fixed value.
            var ci = new ContentInfo() { Url = "http://" + url, Bitrate = 196608, Duration = TimeSpan.FromSeconds(100), ProviderId = "vk.com", Rank = 1d, Size = 3145728L, Track = track };
            contentInfos.Add(ci);
        }

        #endregion

        #endregion

        /// <summary>
        /// The cookies must be fetched before the search and download requests, and both of those
        /// reuse the same collection.
        /// </summary>
        private string ObtainTrackUrl(ITrack track)
        {
            var keyword = BuildKeywordByTrack(track);
            var cookieCollection = PrepareCookies(keyword);
            var searchPageUrl = String.Format(MobileSearchUrlTemplate, keyword);
            var pageBody = GetPage(searchPageUrl, cookieCollection);
            var trackId = ObtainTrackId(pageBody);
            var trackUrl = ObtainTrackUrl(trackId, cookieCollection);
            return trackUrl;
        }

        private string BuildKeywordByTrack(ITrack track)
        {
            // Artist and title are joined by one space and escaped for the URL templates.
            return Uri.EscapeDataString(track.ArtistName + " " + track.TrackName);
        }

        /// <summary>
        /// Raised on the task's thread with the list built for this search.
        /// </summary>
        public event GenericEventHandler<IContentSearcher, ITrack, IEnumerable<IContentInfo>> Completed;

        public event EventHandler Cancelled;

        public event GenericEventHandler<IContentSearcher, Exception, ITrack> ErrorOccured;

        #endregion
    }
}
