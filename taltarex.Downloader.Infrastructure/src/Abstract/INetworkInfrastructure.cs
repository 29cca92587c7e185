/*
 * Factory that turns a URL string into a request object.
 */
namespace taltarex.Downloader.Infrastructure.Abstract
{
    public interface INetworkInfrastructure
    {
        IHttpWebRequest Create(string url);
    }
}
