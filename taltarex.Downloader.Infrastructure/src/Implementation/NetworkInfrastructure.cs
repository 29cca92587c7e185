/*
 * Creates a new HttpWebRequest for the given URL on each call, with no caching.
 */
using taltarex.Downloader.Infrastructure.Abstract;

namespace taltarex.Downloader.Infrastructure.Implementation
{
    public class NetworkInfrastructure : INetworkInfrastructure
    {
        public IHttpWebRequest Create(string url)
        {
            return new HttpWebRequest(url);
        }
    }
}
