using System.IO;
using System.Net;
using taltarex.Downloader.ContentSearch;

namespace mp3jamexe.WebBrowser
{
    /// <summary>
    /// Fetches pages as one browser would: the single instance sends one user agent and keeps the
    /// cookies that the sites set from one request to the next.
    /// </summary>
    public class WebBrowser
    {
        private const int RequestTimeout = 10000;

        private static readonly WebBrowser _instance = new WebBrowser();

        private readonly CookieContainer _cookies = new CookieContainer();
        private readonly string _userAgent = UserAgents.GetRandomUserAgents();

        private WebBrowser()
        {
        }

        public static WebBrowser Instance()
        {
            return _instance;
        }

        /// <summary>
        /// Returns the page as text, or null when it cannot be fetched.
        /// </summary>
        public string GetPage(string url)
        {
            try
            {
                using (var reader = new StreamReader(GetPageStream(url)))
                {
                    return reader.ReadToEnd();
                }
            }
            catch (WebException)
            {
                return null;
            }
        }

        /// <summary>
        /// The whole answer is read before this returns, so the caller gets a stream in memory and
        /// no connection stays open. A failed request throws its WebException.
        /// </summary>
        public Stream GetPageStream(string url)
        {
            var request = (HttpWebRequest)WebRequest.Create(url);
            request.UserAgent = _userAgent;
            request.CookieContainer = _cookies;
            request.Timeout = RequestTimeout;
            request.ReadWriteTimeout = RequestTimeout;

            var page = new MemoryStream();
            using (var response = request.GetResponse())
            using (var stream = response.GetResponseStream())
            {
                stream.CopyTo(page);
            }
            page.Position = 0;
            return page;
        }
    }
}
