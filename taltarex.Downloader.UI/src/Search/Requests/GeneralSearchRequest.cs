/*
 * A SearchRequest subtype that adds a single Query string.
 */
namespace taltarex.Downloader.UI.Search.Requests
{
    public class GeneralSearchRequest : SearchRequest
    {
        public string Query { get; set; }
    }
}
