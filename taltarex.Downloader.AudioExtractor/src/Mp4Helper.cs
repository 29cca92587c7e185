/*
 * Turns numbers and text into the big-endian byte layouts that MP4 atoms use, and writes them to a
 * stream. Each ToBuffer method builds a fixed-size array with the most significant byte first.
 * Each Write method passes one such array to a single Stream.Write at the stream's current
 * position, so callers build an atom by calling them in field order. WriteAtomHeader writes the
 * size before the name, which is the atom header layout.
 */
using System.IO;
using System.Text;

namespace taltarex.Downloader.AudioExtractor
{
    public static class Mp4Helper
    {
        /// <summary>
        /// Swaps the byte order of a 32-bit value. The four masked parts never overlap, so adding
        /// them gives the same result as OR-ing them; for example, 0x12345678 becomes 0x78563412.
        /// </summary>
        public static uint Reverse(uint value)
        {
            return ((value & 0x000000FF) << 24) + ((value & 0x0000FF00) << 8) + ((value & 0x00FF0000) >> 8) + ((value & 0xFF000000) >> 24);
        }

        /// <summary>
        /// Puts the high byte first, so 0x1234 yields { 0x12, 0x34 }.
        /// </summary>
        public static byte[] UShortToBuffer(ushort value)
        {
            byte[] buffer = new byte[2];
            buffer[1] = (byte)((value & 0x000000FF));
            buffer[0] = (byte)((value & 0x0000FF00) >> 8);
            return buffer;
        }

        public static byte[] UIntToBuffer(uint value)
        {
            byte[] buffer = new byte[4];
            buffer[3] = (byte)((value & 0x000000FF));
            buffer[2] = (byte)((value & 0x0000FF00) >> 8);
            buffer[1] = (byte)((value & 0x00FF0000) >> 16);
            buffer[0] = (byte)((value & 0xFF000000) >> 24);
            return buffer;
        }

        /// <summary>
        /// Builds a 16.16 value with the whole part in the first two bytes; for 1.5, pass 1 and
        /// 0x8000 to get 00 01 80 00. A negative whole part keeps its two's-complement bits, so -1
        /// gives FF FF in the first two bytes.
        /// </summary>
        public static byte[] FixedPoint32ToBuffer(short wholePart, ushort decimalPart)
        {
            byte[] buffer = new byte[4];
            buffer[1] = (byte)((wholePart & 0x00FF));
            buffer[0] = (byte)((wholePart & 0xFF00) >> 8);
            buffer[3] = (byte)((decimalPart & 0x00FF));
            buffer[2] = (byte)((decimalPart & 0xFF00) >> 8);
            return buffer;
        }

        /// <summary>
        /// Builds an 8.8 value; the sbyte cast keeps the two's-complement bits, so -1 becomes 0xFF.
        /// </summary>
        public static byte[] FixedPoint16ToBuffer(sbyte wholePart, byte decimalPart)
        {
            return new byte[] { (byte)wholePart, decimalPart };
        }

        public static void WriteBuffer(Stream stream, byte[] buffer)
        {
            stream.Write(buffer, 0, buffer.Length);
        }

        /// <summary>
        /// The name is written as its ASCII bytes with no length check or padding, so a
        /// four-character name gives the usual eight-byte header.
        /// </summary>
        public static void WriteAtomHeader(Stream stream, string name, uint size)
        {
            byte[] sizeBuffer = UIntToBuffer(size);
            stream.Write(sizeBuffer, 0, sizeBuffer.Length);
            byte[] atomNameBuffer = ASCIIEncoding.ASCII.GetBytes(name);
            stream.Write(atomNameBuffer, 0, atomNameBuffer.Length);
        }

        /// <summary>
        /// Writes no length prefix or terminator, and ASCII encoding turns any non-ASCII character
        /// into '?'.
        /// </summary>
        public static void WriteString(Stream stream, string value)
        {
            byte[] buffer = ASCIIEncoding.ASCII.GetBytes(value);
            stream.Write(buffer, 0, buffer.Length);
        }

        public static void WriteUShort(Stream stream, ushort value)
        {
            byte[] buffer = UShortToBuffer(value);
            stream.Write(buffer, 0, buffer.Length);
        }

        public static void WriteUInt(Stream stream, uint value)
        {
            byte[] buffer = UIntToBuffer(value);
            stream.Write(buffer, 0, buffer.Length);
        }

        public static void WriteFixedPoint32(Stream stream, short wholePart, ushort decimalPart)
        {
            byte[] buffer = FixedPoint32ToBuffer(wholePart, decimalPart);
            stream.Write(buffer, 0, buffer.Length);
        }

        public static void WriteFixedPoint16(Stream stream, sbyte wholePart, byte decimalPart)
        {
            byte[] buffer = FixedPoint16ToBuffer(wholePart, decimalPart);
            stream.Write(buffer, 0, buffer.Length);
        }

        /// <summary>
        /// A count of zero writes nothing.
        /// </summary>
        public static void WriteReservedZeroes(Stream stream, uint count)
        {
            byte[] zeroes = new byte[count];
            stream.Write(zeroes, 0, zeroes.Length);
        }

        /// <summary>
        /// Writes nine fixed-point values in row order, with 1 on the diagonal and 0 elsewhere, so
        /// the track is drawn without scaling, rotation or offset. The last column is 2.30 fixed
        /// point, so its 1 is 0x40000000.
        /// </summary>
        public static void WriteGeometryMatrix(Stream stream)
        {
            // Each 1 here is written as 00 01 00 00 in 16.16 form.
            WriteFixedPoint32(stream, 1, 0);
            WriteFixedPoint32(stream, 0, 0);
            WriteFixedPoint32(stream, 0, 0);
            WriteFixedPoint32(stream, 0, 0);

            WriteFixedPoint32(stream, 1, 0);
            WriteFixedPoint32(stream, 0, 0);
            WriteFixedPoint32(stream, 0, 0);
            WriteFixedPoint32(stream, 0, 0);

            WriteFixedPoint32(stream, 0x4000, 0);
        }
    }
}
