/*
 * Turns a source URI into a readable stream by resolving it to a direct video link and opening
 * that link as a web file stream.
 */
using System.IO;
using taltarex.Downloader.AudioExtractor;

namespace taltarex.Downloader.YoutubeContentSearcher
{
    public class SourceStreamProvider : ISourceStreamProvider
    {
        public Stream Create(string sourceUri)
        {            
            YoutubeParser parser = new YoutubeParser(null);

            string link = parser.GetVideoLink(sourceUri);
            WebFileStream stream = new WebFileStream(link, null, 200000);
            return stream;
        }
    }
}
