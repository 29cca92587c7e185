using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text;
using taltarex.Downloader.AudioExtractor;
using Xunit;

namespace taltarex.Downloader.Tests
{
    /// <summary>
    /// The extractor's reading of an MP4 index, on small files built here: which bytes are the
    /// audio chunks, where the new index puts them, and the refusal of an index that doesn't hold
    /// together.
    /// </summary>
    public class Mp4IndexTests
    {
        /// <summary>
        /// Serves the built file as the remote source, whatever URI is asked for.
        /// </summary>
        private sealed class FileSource : ISourceStreamProvider
        {
            public byte[] File;
            public Stream Create(string sourceUri) { return new MemoryStream(File); }
        }

        /// <summary>Copies the chunks out of the same file, as a downloader fetches them.</summary>
        private sealed class CopyingDownloader : IChunksDownloader
        {
            public byte[] File;
            public Chunk[] Chunks;
            public double Progress { get { return 0; } }
            public event PropertyChangedEventHandler PropertyChanged;

            public void Download(string uri, Chunk[] chunksMap, Stream destination)
            {
                Chunks = chunksMap;
                foreach (Chunk chunk in chunksMap)
                {
                    // Chunks are written in map order, back to back in the destination.
                    destination.Write(File, (int)chunk.Position, (int)chunk.Size);
                }
            }

            public byte[] ChunkBytes()
            {
                // The audio bytes the chunk map selects from the source file.
                return Chunks.SelectMany(c => File.Skip((int)c.Position).Take((int)c.Size)).ToArray();
            }
        }

        private static byte[] Box(string type, params byte[][] content)
        {
            byte[] body = content.SelectMany(c => c).ToArray();
            // A box's size counts its own 8-byte header of size and four-letter type, so an empty
            // box is 8 bytes.
            return U32((uint)body.Length + 8).Concat(Encoding.ASCII.GetBytes(type)).Concat(body).ToArray();
        }

        private static byte[] U32(params uint[] values)
        {
            // Big-endian, as MP4 box fields are.
            return values.SelectMany(v => new[] { (byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v }).ToArray();
        }

        private static byte[] Trak(string handler, uint id, byte[] stsz, byte[] stsc, byte[] offsets)
        {
            // tkhd carries version/flags, two times and the track id. hdlr carries version/flags
            // and a zero word, then the handler type, then three reserved words.
            return Box("trak", Box("tkhd", U32(0, 0, 0, id)), Box("mdia", Box("hdlr", U32(0, 0), Encoding.ASCII.GetBytes(handler), U32(0, 0, 0)),
                Box("minf", Box("stbl", stsz, stsc, offsets))));
        }

        private static int[] SampleSizes(bool fixedSize)
        {
            // Variable sizes are 1 to 6 bytes. Fixed sizes are all 8.
            return Enumerable.Range(1, 6).Select(i => fixedSize ? 8 : i).ToArray();
        }

        /// <summary>Sample i is byte i + 1, repeated for its size.</summary>
        private static byte[] Audio(bool fixedSize)
        {
            // Variable sizes give 1, 2, 2, 3, 3, 3 and so on, 21 bytes in all. Fixed sizes give 48
            // bytes.
            return SampleSizes(fixedSize).SelectMany((size, i) => Enumerable.Repeat((byte)(i + 1), size)).ToArray();
        }

        /// <summary>
        /// ftyp, then moov and mdat in either order. mdat holds five video bytes (0xEE) before each
        /// audio chunk; the chunks hold 2, 2, 1 and 1 of the six samples, as the stsc runs
        /// (first chunk 1: 2 samples, first chunk 3: 1 sample) say.
        /// </summary>
        private static byte[] Build(bool moovFirst = true, bool largeOffsets = false, bool fixedSize = false,
            uint[] stscRuns = null, uint sampleCount = 6, string audioHandler = "soun")
        {
            int[] sizes = SampleSizes(fixedSize);
            var mdat = new List<byte>();
            var chunkStarts = new List<long>();
            foreach (int[] chunk in new[] { new[] { 0, 1 }, new[] { 2, 3 }, new[] { 4 }, new[] { 5 } })
            {
                // Five 0xEE bytes before each chunk keep the chunks from touching in mdat.
                mdat.AddRange(Enumerable.Repeat((byte)0xEE, 5));
                // This is the chunk's offset inside mdat's body, made absolute with dataStart
                // below. With variable sizes the offsets are 5, 13, 25 and 35.
                chunkStarts.Add(mdat.Count);
                foreach (int sample in chunk)
                {
                    mdat.AddRange(Enumerable.Repeat((byte)(sample + 1), sizes[sample]));
                }
            }
            // A fixed-size stsz sets sample size 8 and lists no sizes. Otherwise the sample size
            // is 0, with one entry per sample. sampleCount can differ from the six samples built.
            byte[] stsz = fixedSize ? Box("stsz", U32(0, 8, sampleCount)) : Box("stsz", U32(0, 0, sampleCount), U32(sizes.Select(s => (uint)s).ToArray()));
            // The runs are triples of first chunk, samples per chunk and description index.
            uint[] runs = stscRuns ?? new uint[] { 1, 2, 1, 3, 1, 1 };
            // The entry count is the number of triples.
            byte[] stsc = Box("stsc", U32(0, (uint)runs.Length / 3), U32(runs));
            // moov is built twice: once to measure its length and once with the real data offset.
            // Its length does not depend on that offset.
            Func<long, byte[]> moov = dataStart => Box("moov", Box("mvhd", U32(0, 0, 0, 1000, 6000)),
                Trak("vide", 1, Box("stsz", U32(0, 5, 1)), Box("stsc", U32(0, 1, 1, 1, 1)), Box("stco", U32(0, 1, (uint)dataStart))),
                Trak(audioHandler, 2, stsz, stsc, largeOffsets
                    ? Box("co64", U32(0, 4), chunkStarts.SelectMany(o => U32(0, (uint)(dataStart + o))).ToArray())
                    : Box("stco", U32(0, 4), U32(chunkStarts.Select(o => (uint)(dataStart + o)).ToArray()))));
            byte[] ftyp = Box("ftyp", Encoding.ASCII.GetBytes("isom"), U32(0));
            // mdat's data starts after ftyp, then moov if it comes first, then mdat's 8-byte
            // header.
            long start = ftyp.Length + (moovFirst ? moov(0).Length : 0) + 8;
            byte[] mdatBox = Box("mdat", mdat.ToArray());
            return moovFirst ? ftyp.Concat(moov(start)).Concat(mdatBox).ToArray() : ftyp.Concat(mdatBox).Concat(moov(start)).ToArray();
        }

        private static byte[] Extract(byte[] file, CopyingDownloader downloader)
        {
            var output = new MemoryStream();
            // FileSource ignores the URI.
            new RemoteMp4AudioExtractor(new FileSource { File = file }, downloader).Extract("/watch?v=x", output);
            return output.ToArray();
        }

        [Theory]
        [InlineData(true, false, false)]
        [InlineData(false, false, false)]
        [InlineData(false, true, false)]
        [InlineData(true, false, true)]
        public void AudioChunksFollowTheSampleTablesAndTheNewIndexPointsAtThem(bool moovFirst, bool largeOffsets, bool fixedSize)
        {
            byte[] file = Build(moovFirst, largeOffsets, fixedSize);
            var downloader = new CopyingDownloader { File = file };
            byte[] m4a = Extract(file, downloader);

            int[] sizes = SampleSizes(fixedSize);
            // With variable sizes, the chunks are 3, 7, 5 and 6 bytes.
            Assert.Equal(new long[] { sizes[0] + sizes[1], sizes[2] + sizes[3], sizes[4], sizes[5] }, downloader.Chunks.Select(c => c.Size));
            // The chunks are packed end to end in the output, at 0, 3, 10 and 15 for variable
            // sizes.
            Assert.Equal(new long[] { 0, sizes[0] + sizes[1], sizes.Take(4).Sum(), sizes.Take(5).Sum() }, downloader.Chunks.Select(c => c.DestinationRelativePosition));
            Assert.Equal(Audio(fixedSize), downloader.ChunkBytes());

            // The written file's own index finds the same samples in it, and maps it onto itself.
            var again = new CopyingDownloader { File = m4a };
            // Extracting the output again returns it unchanged, because its chunks are already
            // contiguous.
            Assert.Equal(m4a, Extract(m4a, again));
            Assert.Equal(Audio(fixedSize), again.ChunkBytes());
        }

        public static IEnumerable<object[]> BrokenFiles()
        {
            byte[] file = Build(moovFirst: false);
            // Only ftyp and mdat, with no moov.
            yield return new object[] { "no index", Box("ftyp", Encoding.ASCII.GetBytes("isom"), U32(0)).Concat(Box("mdat", new byte[10])).ToArray() };
            // moov is last, so cutting ten bytes truncates the index.
            yield return new object[] { "index cut short", file.Take(file.Length - 10).ToArray() };
            yield return new object[] { "no audio track", Build(audioHandler: "text") };
            // stsz declares five samples while the chunks need six.
            yield return new object[] { "chunks ask for more samples", Build(sampleCount: 5) };
            // One sample per chunk covers only four of the six samples.
            yield return new object[] { "chunks hold fewer samples", Build(stscRuns: new uint[] { 1, 1, 1 }) };
        }

        [Theory]
        [MemberData(nameof(BrokenFiles))]
        public void AnIndexThatDoesNotHoldTogetherIsRefusedBeforeAnythingIsFetched(string broken, byte[] file)
        {
            var downloader = new CopyingDownloader { File = file };
            Assert.Throws<InvalidDataException>(() => Extract(file, downloader));
            // A null map shows that Download was never called.
            Assert.True(downloader.Chunks == null, broken);
        }
    }
}
