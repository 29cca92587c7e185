/*
 * Extends content info with a Path for content held locally.
 */
using taltarex.Tools;

namespace taltarex.Downloader.PluginCommons
{
    public interface ILocalContentInfo: IContentInfo
    {
       string  Path { get; }
    }
}
