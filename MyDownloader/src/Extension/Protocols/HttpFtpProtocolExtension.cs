using MyDownloader.Core.Extensions;

namespace MyDownloader.Extension.Protocols
{
    /// <summary>
    /// The protocol part of the download context's extensions. Downloader reads its sources over
    /// HTTP itself, so nothing is set up here.
    /// </summary>
    public class HttpFtpProtocolExtension : IExtension
    {
    }
}
