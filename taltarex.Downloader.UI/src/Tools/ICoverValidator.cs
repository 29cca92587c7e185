/*
 * Declares a validator that checks covers for an assigned SearchResult between StartValidation and
 * StopValidation, with a read-only ICoverProvider.
 */
using taltarex.Downloader.PluginCommons;
using taltarex.Downloader.UI.Models;

namespace taltarex.Downloader.UI.Tools
{
    public interface ICoverValidator
    {
        void StartValidation();
        void StopValidation();
        SearchResult SearchResult { get; set; }
        ICoverProvider CoverProvider { get; }
        
    }
}
