namespace MyDownloader.Core.Extensions
{
    /// <summary>
    /// A part that the download context loads beside the manager.
    /// </summary>
    public interface IExtension
    {
    }
}
