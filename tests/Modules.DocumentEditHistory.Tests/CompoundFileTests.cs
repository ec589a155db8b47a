/*
 * Builds a minimal compound file in memory, writes it to a temp .rvt path and reads it back with
 * RevitFileContainer.Read. Read returns each stream its name filter accepts, keyed by its storage
 * path. Build lays out a version 3 file by hand: header, FAT, directory, one stream in regular
 * sectors, a mini stream and its mini FAT. An optional callback can corrupt the FAT before it is
 * written. Each test instance gets its own path, deleted in Dispose.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using telretia.Modules.DocumentEditHistory;
using Xunit;

namespace Modules.DocumentEditHistory.Tests
{
    /// <summary>The collector's own compound-file reader, on a small file built here.</summary>
    public sealed class CompoundFileTests : IDisposable
    {
        /// <summary>
        /// Special FAT values of the compound file format: a free sector, end of chain, and a
        /// sector that holds the FAT itself.
        /// </summary>
        private const uint Free = 0xFFFFFFFF, End = 0xFFFFFFFE, FatSector = 0xFFFFFFFD;
        private readonly string _path = Path.Combine(Path.GetTempPath(), "deh-cfb-" + Guid.NewGuid().ToString("N") + ".rvt");

        public void Dispose() { File.Delete(_path); }

        /// <summary>
        /// Version 3, 512-byte sectors: 0 FAT, 1 directory, 2-9 the stream "Global/Latest" (4096
        /// bytes), 10 the mini stream holding "BasicFileInfo" (100 bytes), 11 the mini FAT.
        /// </summary>
        private static byte[] Build(byte[] large, byte[] small, Action<uint[]> damageFat = null)
        {
            var file = new byte[512 * 13];
            void U16(int at, int v) => BitConverter.GetBytes((ushort)v).CopyTo(file, at);
            void U32(int at, uint v) => BitConverter.GetBytes(v).CopyTo(file, at);
            // The 512-byte header comes before sector 0, so sector n starts at (n + 1) * 512. For
            // example, sector 11 starts at 6144, and the 13 blocks of file cover the header plus
            // sectors 0 to 11.
            int Sector(int n) => (n + 1) * 512;
            BitConverter.GetBytes(0xE11AB1A1E011CFD0UL).CopyTo(file, 0);
            // Minor and major version, byte order, sector shift 9 (512 bytes) and mini sector
            // shift 6 (64 bytes).
            U16(24, 0x3E); U16(26, 3); U16(28, 0xFFFE); U16(30, 9); U16(32, 6);
            // One FAT sector, the directory at sector 1, a mini stream cutoff of 4096 and one mini
            // FAT sector at 11. The 4096-byte stream is not below the cutoff, so it lives in
            // regular sectors, while the 100-byte one goes to the mini stream.
            U32(44, 1); U32(48, 1); U32(56, 4096); U32(60, 11); U32(64, 1); U32(68, End); U32(72, 0);
            // In the header's DIFAT, the first entry names sector 0 as the only FAT sector and the
            // other 108 are free.
            for (int i = 0; i < 109; i++) U32(76 + 4 * i, i == 0 ? 0 : Free);
            var fat = Enumerable.Repeat(Free, 128).ToArray();
            fat[0] = FatSector; fat[1] = End;
            // Chains sectors 2 to 9 into one run of 8 sectors, 4096 bytes, for Global/Latest.
            for (uint s = 2; s < 9; s++) fat[s] = s + 1;
            fat[9] = End; fat[10] = End; fat[11] = End;
            damageFat?.Invoke(fat);
            for (int i = 0; i < 128; i++) U32(Sector(0) + 4 * i, fat[i]);
            void Entry(int index, string name, byte type, int left, int right, int child, uint start, uint size)
            {
                // Directory entries are 128 bytes each, four to a sector.
                int at = Sector(1) + index * 128;
                Encoding.Unicode.GetBytes(name).CopyTo(file, at);
                // The name length is in bytes and includes the two-byte terminator, so "Global"
                // gives 14.
                U16(at + 64, (name.Length + 1) * 2);
                file[at + 66] = type;
                // -1 cast to uint is 0xFFFFFFFF, which means no sibling or child.
                U32(at + 68, (uint)left); U32(at + 72, (uint)right); U32(at + 76, (uint)child);
                U32(at + 116, start); U32(at + 120, size);
            }
            // The root's child is Global, a storage. Global's right sibling is BasicFileInfo,
            // which therefore sits at the root, and Global's child is Latest, giving the path
            // Global/Latest. The root's start 10 and size 128 place the mini stream in sector 10
            // as two 64-byte mini sectors.
            Entry(0, "Root Entry", 5, -1, -1, 1, 10, 128);
            Entry(1, "Global", 1, -1, 2, 3, 0, 0);
            Entry(2, "BasicFileInfo", 2, -1, -1, -1, 0, (uint)small.Length);
            Entry(3, "Latest", 2, -1, -1, -1, 2, (uint)large.Length);
            large.CopyTo(file, Sector(2));
            small.CopyTo(file, Sector(10));
            var miniFat = Enumerable.Repeat(Free, 128).ToArray();
            // BasicFileInfo takes mini sectors 0 and 1, since 100 bytes need two 64-byte mini
            // sectors.
            miniFat[0] = 1; miniFat[1] = End;
            for (int i = 0; i < 128; i++) U32(Sector(11) + 4 * i, miniFat[i]);
            return file;
        }

        [Fact]
        public void ReadsTheIncludedStreamsFromSectorsAndTheMiniStream()
        {
            var large = Enumerable.Range(0, 4096).Select(i => (byte)(i * 7)).ToArray();
            var small = Enumerable.Range(0, 100).Select(i => (byte)(255 - i)).ToArray();
            File.WriteAllBytes(_path, Build(large, small));

            // Every name passes this filter, so both streams come back, each matching its source
            // bytes exactly.
            Dictionary<string, byte[]> streams = RevitFileContainer.Read(_path, name => name != "Ignored");
            Assert.Equal(new[] { "BasicFileInfo", "Global/Latest" }, streams.Keys.OrderBy(x => x, StringComparer.Ordinal));
            Assert.Equal(large, streams["Global/Latest"]);
            Assert.Equal(small, streams["BasicFileInfo"]);
            // No stream path starts with "Partitions/", so the result is empty rather than null.
            Assert.Empty(RevitFileContainer.Read(_path, name => name.StartsWith("Partitions/", StringComparison.Ordinal)));
        }

        [Fact]
        public void RefusesADamagedFile()
        {
            var large = new byte[4096];
            var small = new byte[100];
            // A link beyond the FAT in the middle of the large stream's chain.
            File.WriteAllBytes(_path, Build(large, small, fat => fat[5] = 5000));
            // The filter accepts every stream, so the read follows the damaged chain and must
            // throw.
            Assert.Throws<InvalidDataException>(() => RevitFileContainer.Read(_path, _ => true));

            var noSignature = Build(large, small);
            // Zeroing the first byte breaks the eight-byte signature while the rest of the file
            // stays valid.
            noSignature[0] = 0;
            File.WriteAllBytes(_path, noSignature);
            Assert.Throws<InvalidDataException>(() => RevitFileContainer.Read(_path, _ => true));
        }
    }
}
