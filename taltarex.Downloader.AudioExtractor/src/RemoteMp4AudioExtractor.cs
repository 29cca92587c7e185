using System.IO;

namespace taltarex.Downloader.AudioExtractor
{
    /// <summary>
    /// Reads the index of the remote video through a seekable stream, then fetches only the
    /// chunks of its audio track and writes them behind a new index, as an audio-only MP4.
    /// </summary>
    public class RemoteMp4AudioExtractor : IMp4AudioExtractor
    {
        private readonly ISourceStreamProvider _sourceStreamProvider;
        private readonly IChunksDownloader _chunksDownloader;

        public RemoteMp4AudioExtractor(ISourceStreamProvider sourceStreamProvider, IChunksDownloader chunksDownloader)
        {
            _sourceStreamProvider = sourceStreamProvider;
            _chunksDownloader = chunksDownloader;
        }

        public void Extract(string url, Stream output)
        {
            Mp4AudioTrack track;
            using (Stream source = _sourceStreamProvider.Create(url))
            {
                track = Mp4AudioTrack.Read(source);
            }
            track.WriteIndex(output);
            _chunksDownloader.Download(url, track.Chunks, output);
        }
    }
}
