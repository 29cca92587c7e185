/*
 * Adds no members, so it carries only what the SearchRequest base holds.
 */
namespace taltarex.Downloader.UI.Search.Requests
{
    public class ContinueSearchRequest : SearchRequest
    {

    }
}
