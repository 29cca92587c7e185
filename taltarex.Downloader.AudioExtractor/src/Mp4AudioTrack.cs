using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace taltarex.Downloader.AudioExtractor
{
    /// <summary>
    /// The audio track of an MP4 file, read from the file's index (moov): where each of its
    /// chunks lies in the file, and the index of an audio-only file that holds those chunks.
    /// </summary>
    internal class Mp4AudioTrack
    {
        private const uint FtypSize = 24;
        private const uint MvhdSize = 108;

        private readonly uint _timeScale;
        private readonly uint _duration;
        private readonly uint _trackId;
        // The audio trak atom as it is in the source, and where its chunk offsets lie in it.
        private readonly byte[] _trak;
        private readonly int _chunkOffsets;
        private readonly bool _largeOffsets;

        /// <summary>
        /// The track's chunks in file order, packed back to back from 0 in the destination.
        /// </summary>
        public Chunk[] Chunks { get; private set; }

        /// <summary>
        /// Walks the top-level atoms, seeking over the others, and reads only the moov atom.
        /// </summary>
        public static Mp4AudioTrack Read(Stream source)
        {
            long position = 0;
            while (position < source.Length)
            {
                source.Position = position;
                byte[] header = ReadFully(source, 8);
                long size = ReadUInt32(header, 0);
                string type = Encoding.ASCII.GetString(header, 4, 4);
                int headerSize = 8;
                if (size == 1)
                {
                    size = (long)ReadUInt64(ReadFully(source, 8), 0);
                    headerSize = 16;
                }
                else if (size == 0)
                {
                    size = source.Length - position;
                }
                if (size < headerSize)
                {
                    throw new InvalidDataException("Atom " + type + " at " + position + " has a wrong size");
                }
                if (type == "moov")
                {
                    return new Mp4AudioTrack(ReadFully(source, size - headerSize));
                }
                position += size;
            }
            throw new InvalidDataException("The file has no index (moov)");
        }

        private Mp4AudioTrack(byte[] moov)
        {
            int mvhd = Find(moov, 0, moov.Length, "mvhd").Content;
            bool version1 = moov[mvhd] == 1;
            _timeScale = ReadUInt32(moov, mvhd + (version1 ? 20 : 12));
            _duration = version1 ? (uint)ReadUInt64(moov, mvhd + 24) : ReadUInt32(moov, mvhd + 16);

            foreach (Atom trak in Atoms(moov, 0, moov.Length))
            {
                if (trak.Type != "trak")
                {
                    continue;
                }
                Atom mdia = Find(moov, trak.Content, trak.End, "mdia");
                Atom hdlr = Find(moov, mdia.Content, mdia.End, "hdlr");
                if (Encoding.ASCII.GetString(moov, hdlr.Content + 8, 4) != "soun")
                {
                    continue;
                }
                int tkhd = Find(moov, trak.Content, trak.End, "tkhd").Content;
                _trackId = ReadUInt32(moov, tkhd + (moov[tkhd] == 1 ? 20 : 12));

                Atom minf = Find(moov, mdia.Content, mdia.End, "minf");
                Atom stbl = Find(moov, minf.Content, minf.End, "stbl");
                Atom offsets = FindOptional(moov, stbl.Content, stbl.End, "stco") ?? Find(moov, stbl.Content, stbl.End, "co64");
                _largeOffsets = offsets.Type == "co64";
                _chunkOffsets = offsets.Content + 8 - trak.Start;
                _trak = new byte[trak.End - trak.Start];
                Buffer.BlockCopy(moov, trak.Start, _trak, 0, _trak.Length);
                Chunks = ReadChunks(moov, Find(moov, stbl.Content, stbl.End, "stsz").Content,
                    Find(moov, stbl.Content, stbl.End, "stsc").Content, offsets.Content);
                return;
            }
            throw new InvalidDataException("The file has no audio track");
        }

        /// <summary>
        /// The sample-to-chunk table gives each run of chunks its sample count; a chunk's size is
        /// the sum of its samples' sizes.
        /// </summary>
        private Chunk[] ReadChunks(byte[] moov, int stsz, int stsc, int offsets)
        {
            uint fixedSampleSize = ReadUInt32(moov, stsz + 4);
            uint sampleCount = ReadUInt32(moov, stsz + 8);
            uint runCount = ReadUInt32(moov, stsc + 4);
            var chunks = new Chunk[ReadUInt32(moov, offsets + 4)];
            uint sample = 0;
            long destination = 0;
            int run = 0;
            for (int i = 0; i < chunks.Length; i++)
            {
                // Runs are numbered from chunk 1; a run lasts until the next one's first chunk.
                while (run + 1 < runCount && ReadUInt32(moov, stsc + 8 + 12 * (run + 1)) <= i + 1)
                {
                    run++;
                }
                uint samplesPerChunk = ReadUInt32(moov, stsc + 8 + 12 * run + 4);
                long size = 0;
                for (uint s = 0; s < samplesPerChunk; s++, sample++)
                {
                    if (sample >= sampleCount)
                    {
                        throw new InvalidDataException("The chunks hold more samples than the track has");
                    }
                    size += fixedSampleSize != 0 ? fixedSampleSize : ReadUInt32(moov, stsz + 12 + 4 * (int)sample);
                }
                long position = _largeOffsets
                    ? (long)ReadUInt64(moov, offsets + 8 + 8 * i)
                    : ReadUInt32(moov, offsets + 8 + 4 * i);
                chunks[i] = new Chunk { Position = position, Size = size, DestinationRelativePosition = destination };
                destination += size;
            }
            if (sample != sampleCount)
            {
                throw new InvalidDataException("The chunks hold fewer samples than the track has");
            }
            return chunks;
        }

        /// <summary>
        /// Writes ftyp, moov with the audio track alone, and the header of the mdat atom; the
        /// chunks, written right after in map order, fill that mdat.
        /// </summary>
        public void WriteIndex(Stream output)
        {
            uint moovSize = 8 + MvhdSize + (uint)_trak.Length;
            long dataStart = FtypSize + moovSize + 8;
            long dataSize = 0;

            var trak = (byte[])_trak.Clone();
            for (int i = 0; i < Chunks.Length; i++)
            {
                long offset = dataStart + Chunks[i].DestinationRelativePosition;
                if (_largeOffsets)
                {
                    Buffer.BlockCopy(Mp4Helper.UIntToBuffer((uint)(offset >> 32)), 0, trak, _chunkOffsets + 8 * i, 4);
                    Buffer.BlockCopy(Mp4Helper.UIntToBuffer((uint)offset), 0, trak, _chunkOffsets + 8 * i + 4, 4);
                }
                else
                {
                    Buffer.BlockCopy(Mp4Helper.UIntToBuffer((uint)offset), 0, trak, _chunkOffsets + 4 * i, 4);
                }
                dataSize += Chunks[i].Size;
            }

            Mp4Helper.WriteAtomHeader(output, "ftyp", FtypSize);
            Mp4Helper.WriteString(output, "M4A ");
            Mp4Helper.WriteUInt(output, 0);
            Mp4Helper.WriteString(output, "M4A ");
            Mp4Helper.WriteString(output, "mp42");

            Mp4Helper.WriteAtomHeader(output, "moov", moovSize);
            Mp4Helper.WriteAtomHeader(output, "mvhd", MvhdSize);
            // Version 0, no flags, no creation or modification time.
            Mp4Helper.WriteReservedZeroes(output, 12);
            Mp4Helper.WriteUInt(output, _timeScale);
            Mp4Helper.WriteUInt(output, _duration);
            Mp4Helper.WriteFixedPoint32(output, 1, 0);
            Mp4Helper.WriteFixedPoint16(output, 1, 0);
            Mp4Helper.WriteReservedZeroes(output, 10);
            Mp4Helper.WriteGeometryMatrix(output);
            Mp4Helper.WriteReservedZeroes(output, 24);
            Mp4Helper.WriteUInt(output, _trackId + 1);
            Mp4Helper.WriteBuffer(output, trak);

            Mp4Helper.WriteAtomHeader(output, "mdat", (uint)(8 + dataSize));
        }

        #region Atoms

        private class Atom
        {
            public string Type;
            public int Start;
            public int Content;
            public int End;
        }

        private static IEnumerable<Atom> Atoms(byte[] data, int start, int end)
        {
            while (start + 8 <= end)
            {
                int size = (int)ReadUInt32(data, start);
                if (size < 8 || start + size > end)
                {
                    throw new InvalidDataException("Atom at " + start + " of the index has a wrong size");
                }
                yield return new Atom { Type = Encoding.ASCII.GetString(data, start + 4, 4), Start = start, Content = start + 8, End = start + size };
                start += size;
            }
        }

        private static Atom FindOptional(byte[] data, int start, int end, string type)
        {
            foreach (Atom atom in Atoms(data, start, end))
            {
                if (atom.Type == type)
                {
                    return atom;
                }
            }
            return null;
        }

        private static Atom Find(byte[] data, int start, int end, string type)
        {
            Atom atom = FindOptional(data, start, end, type);
            if (atom == null)
            {
                throw new InvalidDataException("The index has no " + type + " atom");
            }
            return atom;
        }

        private static uint ReadUInt32(byte[] data, int offset)
        {
            if (offset < 0 || offset + 4 > data.Length)
            {
                throw new InvalidDataException("The index ends inside a table");
            }
            return (uint)(data[offset] << 24 | data[offset + 1] << 16 | data[offset + 2] << 8 | data[offset + 3]);
        }

        private static ulong ReadUInt64(byte[] data, int offset)
        {
            return (ulong)ReadUInt32(data, offset) << 32 | ReadUInt32(data, offset + 4);
        }

        private static byte[] ReadFully(Stream stream, long count)
        {
            var buffer = new byte[count];
            int total = 0;
            int read;
            while (total < count && (read = stream.Read(buffer, total, (int)(count - total))) > 0)
            {
                total += read;
            }
            if (total < count)
            {
                throw new InvalidDataException("The file ends inside its index");
            }
            return buffer;
        }

        #endregion
    }
}
