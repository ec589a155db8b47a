/*
 * Splits a byte payload into blocks and encodes each block as a bit grid: data rows first, then
 * check rows in which every column carries a shift-register checksum of its own data bits. Each
 * block also stores, just before its check rows, how many whole bytes of its data area are unused,
 * so Decode can recover the exact length. The static constructor fixes the code thresholds and
 * block sizes once, and Encode and Decode both depend on them, so every full encoded block is
 * BlockSize bytes. Decode does not check the checksums directly: it re-encodes what it recovered
 * and rejects the stream unless the result matches byte for byte.
 */
using System;
using System.IO;
using System.Linq;

namespace telretia.Modules.StartPage
{
    internal static class RevitStreamCode
    {
        /// <summary>
        /// Smallest column count of any grid; narrow blocks keep exactly this many columns and use
        /// fewer rows instead.
        /// </summary>
        private const int Columns = 65;
        private static readonly Code[] Codes;
        /// <summary>
        /// MaxData[i] and MaxEncoded[i] are the largest data and encoded sizes for which Pick still
        /// returns Codes[i+1].
        /// </summary>
        private static readonly long[] MaxData;
        private static readonly long[] MaxEncoded;
        private static readonly long BlockData;
        private static readonly long BlockSize;

        static RevitStreamCode()
        {
            // Ordered from the widest check register to the narrowest; Pick gives higher indexes
            // to smaller blocks and falls back to index 0.
            Codes = new[]
            {
                new Code(11, 0x500, 2047, 2),
                new Code(9, 0x110, 511, 2),
                new Code(7, 0x60, 127, 2),
                new Code(6, 0x30, 63, 2),
                new Code(5, 0x14, 31, 2),
                new Code(4, 0xC, 15, 2),
                new Code(3, 0x5, 7, 2),
                new Code(2, 0x3, 3, 4),
            };

            MaxData = new long[Codes.Length - 1];
            MaxEncoded = new long[Codes.Length - 1];

            for (var i = 0; i < MaxData.Length; i++)
            {
                var current = Codes[i];
                var next = Codes[i + 1];
                var checkColumns = (long)Math.Ceiling(current.Width / ((double)next.Width / next.MaxRows));
                // Takes the wider code's data capacity for checkColumns full rows, less one byte,
                // and uses the narrower code's encoded size for that data as the switch-over
                // limit.
                MaxEncoded[i] = EncodedSize(next, DataBytes(current, (checkColumns * Columns + 7 >> 3) - 1));
                MaxData[i] = DataBytes(next, MaxEncoded[i]);
            }

            // A full block is the grid for as much data as 0x10000 encoded bytes can carry, and
            // BlockData is what that grid holds.
            var maxCode = Pick(MaxEncoded, 0x10000);
            BlockSize = EncodedSize(maxCode, DataBytes(maxCode, 0x10000));
            BlockData = DataBytes(Pick(MaxEncoded, BlockSize), BlockSize);
        }

        internal static byte[] Encode(byte[] payload)
        {
            using (var result = new MemoryStream())
            {
                // An empty payload yields an empty stream, and only the last block can be shorter
                // and get a narrower code.
                for (long offset = 0; offset < payload.Length; offset += BlockData)
                {
                    var block = EncodeBlock(payload, offset, Math.Min(BlockData, payload.Length - offset));
                    result.Write(block, 0, block.Length);
                }

                return result.ToArray();
            }
        }

        internal static byte[] Decode(byte[] stream)
        {
            using (var payload = new MemoryStream())
            {
                // A shorter tail is decoded with the code that Pick chooses for its own encoded
                // size.
                for (long offset = 0; offset < stream.Length; offset += BlockSize)
                {
                    var size = Math.Min(BlockSize, stream.Length - offset);
                    var code = Pick(MaxEncoded, size);
                    var bits = DataBits(code, size);
                    // The last CountBits bits of the data area hold the count of unused whole
                    // bytes, least significant bit first.
                    var index = offset * 8 + bits - code.CountBits;
                    long extra = 0;

                    for (var i = 0; i < code.CountBits; i++)
                    {
                        extra |= (long)Bit(stream, index + i) << i;
                    }

                    // For the two-bit code, a 1-byte payload gives a 25-byte block with 65 data
                    // bits and CountBits 4, so the length is (61 >> 3) - 6 = 1.
                    var length = ((bits - code.CountBits) >> 3) - extra;
                    if (length < 0 || length > size)
                    {
                        throw new InvalidDataException(string.Format("Invalid stream block at {0}.", offset));
                    }

                    payload.Write(stream, (int)offset, (int)length);
                }

                var decoded = payload.ToArray();
                // Re-encoding also checks the check rows and the padding, which are not examined
                // above.
                if (!Encode(decoded).SequenceEqual(stream))
                {
                    throw new InvalidDataException("The stream uses an unknown coding.");
                }

                return decoded;
            }
        }

        private static byte[] EncodeBlock(byte[] source, long offset, long count)
        {
            var code = Pick(MaxData, count);
            // Size reserves room for count * 8 + CountBits bits, so the count bits land on zeros
            // and flipping them sets them.
            Size(code, count, false, out var rows, out var columns);
            var capacity = (rows - code.Width) * columns;
            var bytes = new byte[rows * columns + 7 >> 3];
            Array.Copy(source, offset, bytes, 0, count);

            var padding = (capacity - count * 8 - code.CountBits) >> 3;
            var paddingBit = capacity - code.CountBits;
            for (var i = 0; i < code.CountBits; i++, paddingBit++)
            {
                if ((padding & (1L << i)) != 0)
                {
                    Flip(bytes, paddingBit);
                }
            }

            var checks = new uint[columns];
            // Each column runs its own reflected shift register over its bits, with bit % columns
            // picking the column; the count bits are included.
            for (long bit = 0; bit < capacity; bit++)
            {
                var previous = checks[bit % columns];
                checks[bit % columns] = ((Bit(bytes, bit) ^ (int)previous) & 1) == 1
                    ? (previous >> 1) ^ code.Polynomial
                    : previous >> 1;
            }

            for (long column = 0; column < columns; column++)
            {
                for (var i = 0; i < code.Width; i++)
                {
                    if ((checks[column] & (1u << i)) != 0)
                    {
                        // Check bit i of a column goes into check row i of that column.
                        Flip(bytes, capacity + i * columns + column);
                    }
                }
            }

            return bytes;
        }

        /// <summary>
        /// Scans from the narrowest code and returns the first Codes[i] whose limits[i-1] is at
        /// least size.
        /// </summary>
        private static Code Pick(long[] limits, long size)
        {
            for (var i = limits.Length; i >= 1; i--)
            {
                if (limits[i - 1] >= size)
                {
                    return Codes[i];
                }
            }

            return Codes[0];
        }

        /// <summary>
        /// With encoded true, finds the grid that fits in a given encoded byte count; with false,
        /// finds the smallest grid that holds that many data bytes plus CountBits. Above 65, the
        /// column count is always 65 plus a multiple of ColumnStep, rounded down for encoded sizes
        /// and up for data.
        /// </summary>
        private static void Size(Code code, long bytes, bool encoded, out long rows, out long columns)
        {
            var bits = bytes * 8;
            if (encoded)
            {
                columns = bits / code.MaxRows;
                if (columns > Columns)
                {
                    columns -= (columns - Columns) % code.ColumnStep;
                }

                if (columns >= Columns)
                {
                    rows = code.MaxRows;
                    return;
                }

                rows = bits / Columns;
                columns = Columns;
                return;
            }

            bits += code.CountBits;
            var dataRows = code.MaxRows - code.Width;
            if (bits <= dataRows * Columns)
            {
                // For the two-bit code, 1 byte gives 12 bits, so the grid is 3 rows by 65 columns:
                // 195 bits, or 25 bytes.
                rows = (bits + Columns - 1) / Columns + code.Width;
                columns = Columns;
                return;
            }

            columns = (bits - 1 + dataRows) / dataRows;
            var extra = (columns - Columns) % code.ColumnStep;
            if (extra != 0)
            {
                columns += code.ColumnStep - extra;
            }

            rows = code.MaxRows;
        }

        private static long DataBits(Code code, long encoded)
        {
            Size(code, encoded, true, out var rows, out var columns);
            // Zero when the grid has fewer rows than check rows.
            return rows < code.Width ? 0 : (rows - code.Width) * columns;
        }

        private static long DataBytes(Code code, long encoded)
        {
            var bits = DataBits(code, encoded);
            // Whole bytes left after the count bits, or zero if the count alone does not fit.
            return bits <= code.CountBits ? 0 : (bits - code.CountBits) >> 3;
        }

        private static long EncodedSize(Code code, long data)
        {
            Size(code, data, false, out var rows, out var columns);
            return rows * columns + 7 >> 3;
        }

        private static int Bit(byte[] bytes, long index)
        {
            // Bits run least significant first within each byte, and Flip uses the same order.
            return bytes[index >> 3] >> (int)(index & 7) & 1;
        }

        private static void Flip(byte[] bytes, long index)
        {
            bytes[index >> 3] ^= (byte)(1 << (int)(index & 7));
        }

        /// <summary>
        /// Width is both the register length and the number of check rows.
        /// </summary>
        private sealed class Code
        {
            internal readonly int Width;
            internal readonly int MaxRows;
            internal readonly int ColumnStep;
            internal readonly int CountBits;
            internal readonly uint Polynomial;

            internal Code(int width, uint polynomial, int maxRows, int columnStep)
            {
                Width = width;
                Polynomial = polynomial;
                MaxRows = maxRows;
                ColumnStep = columnStep;

                // CountBits is the smallest n with 2^n at least the byte size of a MaxRows by
                // ColumnStep grid, or of 65 bits if that is larger; for the two-bit code that size
                // is 9, so n is 4.
                var maximum = Math.Max(maxRows * columnStep, Columns) + 7 >> 3;
                for (long bit = 1; bit < maximum; bit *= 2)
                {
                    CountBits++;
                }
            }
        }
    }
}
