using System;
using System.Collections.Generic;
using System.IO;

namespace taltarex.Downloader.AudioExtractor
{
    /// <summary>
    /// Fetches the whole video through the chunks downloader, in blocks of bufferSize bytes, and
    /// copies its audio track out of that local copy into an audio-only MP4.
    /// </summary>
    public class LocalMp4VideoAudioExtractor : IMp4AudioExtractor
    {
        private readonly IChunksDownloader _chunksDownloader;
        private readonly int _bufferSize;

        public LocalMp4VideoAudioExtractor(IChunksDownloader chunksDownloader, int bufferSize = 200000)
        {
            _chunksDownloader = chunksDownloader;
            _bufferSize = bufferSize;
        }

        public void Extract(string url, Stream output)
        {
            long length;
            using (var source = new WebFileStream(new YoutubeParser(null).GetVideoLink(url), null, _bufferSize))
            {
                length = source.Length;
            }
            var blocks = new List<Chunk>();
            for (long position = 0; position < length; position += _bufferSize)
            {
                blocks.Add(new Chunk { Position = position, Size = Math.Min(_bufferSize, length - position), DestinationRelativePosition = position });
            }
            using (var video = new MemoryStream())
            {
                _chunksDownloader.Download(url, blocks.ToArray(), video);
                Mp4AudioTrack track = Mp4AudioTrack.Read(video);
                track.WriteIndex(output);
                foreach (Chunk chunk in track.Chunks)
                {
                    output.Write(video.GetBuffer(), (int)chunk.Position, (int)chunk.Size);
                }
            }
        }
    }
}
