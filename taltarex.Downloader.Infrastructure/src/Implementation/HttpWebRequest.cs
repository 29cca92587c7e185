using System;
using System.Net;
using taltarex.Downloader.Infrastructure.Abstract;

namespace taltarex.Downloader.Infrastructure.Implementation
{
    /// <summary>
    /// This name hides System.Net.HttpWebRequest, so the wrapped type is always fully qualified in
    /// this file.
    /// </summary>
    class HttpWebRequest : IHttpWebRequest
    {
        private readonly System.Net.HttpWebRequest _request;

        public HttpWebRequest(string url)
        {
            _request = (System.Net.HttpWebRequest)WebRequest.Create(url);
        }

        public Uri RequestUri
        {
            get { return _request.RequestUri; }
        }

        public WebResponse GetResponse()
        {
            return _request.GetResponse();
        }

        public int Timeout
        {
            get { return _request.Timeout; }
            set { _request.Timeout = value; }
        }

        public string UserAgent
        {
            get { return _request.UserAgent; }
            set { _request.UserAgent = value; }
        }
    }
}
