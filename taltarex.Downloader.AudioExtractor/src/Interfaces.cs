using System.ComponentModel;
using System.IO;

namespace taltarex.Downloader.AudioExtractor
{
    /// <summary>
    /// One run of bytes to fetch: Size bytes at Position in the source, to be placed at
    /// DestinationRelativePosition in the joined result.
    /// </summary>
    public class Chunk
    {
        public long Position { get; set; }
        public long Size { get; set; }
        public long DestinationRelativePosition { get; set; }
    }

    /// <summary>
    /// Fetches the chunks of a source and writes them, joined in map order, to the destination;
    /// Progress runs from 0 to 1.
    /// </summary>
    public interface IChunksDownloader : INotifyPropertyChanged
    {
        void Download(string uri, Chunk[] chunksMap, Stream destination);
        double Progress { get; }
    }

    public interface ISourceStreamProvider
    {
        Stream Create(string sourceUri);
    }

    /// <summary>
    /// Writes the audio of the video behind a watch link to the output as an audio-only MP4.
    /// </summary>
    public interface IMp4AudioExtractor
    {
        void Extract(string url, Stream output);
    }
}
