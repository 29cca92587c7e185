/*
 * Abstraction of an HTTP request: target URI, timeout, user agent and fetching the response.
 */
using System;
using System.Net;

namespace taltarex.Downloader.Infrastructure.Abstract
{
    public interface IHttpWebRequest
    {
        Uri RequestUri { get; }
        WebResponse GetResponse();
        int Timeout { get; set; }
        string UserAgent { set; get; }
    }
}
