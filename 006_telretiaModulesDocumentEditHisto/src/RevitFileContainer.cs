/*
 * Reads chosen streams from a compound (Structured Storage) file such as a Revit model. It
 * validates the header, gathers FAT sector ids from the header and the DIFAT chain, and loads the
 * FAT. It then reads the directory chain and walks its entry tree, returning the bytes of each
 * stream whose slash-joined path passes include. Streams below the mini-stream cutoff come from a
 * lazily loaded mini stream, and every chain walk is bounded, so bad links throw
 * InvalidDataException instead of looping.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace telretia.Modules.DocumentEditHistory;

// Minimal reader for the Structured Storage container used by .rfa/.rvt files.
internal static class RevitFileContainer {
    private const ulong Signature = 0xE11AB1A1E011CFD0UL;
    private const uint EndOfChain = 0xFFFFFFFE;

    internal static Dictionary<string, byte[]> Read(string path, Func<string, bool> include) {
        using var file = new FileStream(path, FileMode.Open, FileAccess.Read,
            FileShare.Read, 65536, FileOptions.RandomAccess);
        var header = ReadAt(file, 0, 512);
        if (BitConverter.ToUInt64(header, 0) != Signature)
            throw new InvalidDataException("The file is not a compound file.");
        // Version 3 files keep only a 32-bit stream size, so EntrySize reads 4 bytes for them and
        // 8 bytes otherwise.
        var version3 = BitConverter.ToUInt16(header, 26) == 3;
        var shift = BitConverter.ToUInt16(header, 30);
        var miniShift = BitConverter.ToUInt16(header, 32);
        // Only 512- or 4096-byte sectors (shift 9 or 12) and 64-byte mini sectors are accepted.
        if ((shift != 9 && shift != 12) || miniShift != 6)
            throw new InvalidDataException("The compound file has an unsupported sector size.");
        var sectorSize = 1 << shift;
        var miniSectorSize = 1 << miniShift;
        var miniCutoff = BitConverter.ToUInt32(header, 56);
        var fatCount = BitConverter.ToInt32(header, 44);
        var difatCount = BitConverter.ToInt32(header, 72);
        if (fatCount < 0 || difatCount < 0 || (long)fatCount * sectorSize > file.Length ||
            (long)difatCount * sectorSize > file.Length)
            throw new InvalidDataException("The compound file header is invalid.");
        var fatIdsPerSector = sectorSize / 4;
        var fatIds = new List<uint>();
        // The header itself lists up to 109 FAT sector ids; any further ids come from the DIFAT
        // chain below.
        for (var i = 0; i < 109 && fatIds.Count < fatCount; i++)
            fatIds.Add(BitConverter.ToUInt32(header, 76 + 4 * i));
        var difat = BitConverter.ToUInt32(header, 68);
        // Each DIFAT sector holds sectorSize/4 - 1 FAT ids and the next DIFAT sector in its last
        // slot; with 512-byte sectors that is 127 ids and one link. Values from EndOfChain - 4
        // upward are markers, not sector numbers, and end the walk.
        for (var i = 0; i < difatCount && difat < EndOfChain - 4; i++) {
            // Sector n starts at (n + 1) << shift because the header occupies the first
            // sector-sized slot; with shift 9, sector 3 starts at byte 2048.
            var sector = ReadAt(file, (long)(difat + 1) << shift, sectorSize);
            for (var j = 0; j < fatIdsPerSector - 1 && fatIds.Count < fatCount; j++)
                fatIds.Add(BitConverter.ToUInt32(sector, 4 * j));
            difat = BitConverter.ToUInt32(sector, 4 * (fatIdsPerSector - 1));
        }
        // The FAT becomes one array of next-sector links, with sectorSize/4 entries per FAT
        // sector.
        var fat = new uint[fatIds.Count * fatIdsPerSector];
        for (var i = 0; i < fatIds.Count; i++) Buffer.BlockCopy(
            ReadAt(file, (long)(fatIds[i] + 1) << shift, sectorSize), 0, fat, i * sectorSize, sectorSize);
        // Counts a chain's sectors for streams whose size is not stored, such as the directory and
        // the mini FAT. A link past the FAT, or more steps than there are FAT entries, means a
        // broken or cyclic chain.
        long ChainLength(uint start) {
            long length = 0;
            for (var sector = start; sector < (EndOfChain - 4); sector = fat[sector]) {
                if (sector >= fat.Length)
                    throw new InvalidDataException("The compound file has an invalid sector chain.");
                if (++length > fat.Length)
                    throw new InvalidDataException("The compound file has a cyclic sector chain.");
            }
            return length;
        }
        var directoryStart = BitConverter.ToUInt32(header, 48);
        var directory = ReadChain(directoryStart, ChainLength(directoryStart) * sectorSize);
        if (directory.Length < 128)
            throw new InvalidDataException("The compound file has no directory.");
        byte[] miniStream = null;
        uint[] miniFat = null;

        // Reads size bytes along a chain, merging runs of consecutive sectors into one file read.
        // Example with 512-byte sectors: chain 5, 6, 7 and size 1500 grows the run to three
        // sectors, then reads min(1536, 1500) = 1500 bytes from offset 3072.
        byte[] ReadChain(uint start, long size) {
            if (size < 0 || size > file.Length || size > int.MaxValue)
                throw new InvalidDataException("A compound file stream has an invalid size.");
            var data = new byte[size];
            long copied = 0, iterations = 0;
            for (var sector = start; copied < size; ) {
                if (sector >= EndOfChain - 4 || sector >= fat.Length || ++iterations > fat.Length)
                    throw new InvalidDataException("A compound file stream ends early.");
                var chainStart = sector;
                long count = 1;
                while (copied + count * sectorSize < size && sector + 1 < fat.Length &&
                       fat[sector] == sector + 1) {
                    sector = fat[sector];
                    count++;
                    iterations++;
                }
                var bytes = (int)Math.Min(count * sectorSize, size - copied);
                file.Position = (long)(chainStart + 1) << shift;
                ReadExactly(file, data, copied, bytes);
                copied += bytes;
                // After a run, sector is the run's last sector, so this follows that sector's FAT
                // link.
                sector = fat[sector];
            }
            return data;
        }

        // Each directory entry is 128 bytes long, with its start sector at offset 116 and its size
        // at offset 120.
        long EntrySize(int entry) => version3 ?
            BitConverter.ToUInt32(directory, entry * 128 + 120) :
            BitConverter.ToInt64(directory, entry * 128 + 120);
        uint EntryStart(int entry) => BitConverter.ToUInt32(directory, entry * 128 + 116);
        int Link(int entry, int offset) => BitConverter.ToInt32(directory, entry * 128 + offset);
        // The first call loads the mini stream, whose chain and size belong to root entry 0, and
        // the mini FAT, whose first sector is at header offset 60; later calls reuse both.
        byte[] ReadSmall(uint start, long size) {
            if (miniStream == null) {
                miniStream = ReadChain(EntryStart(0), EntrySize(0));
                var miniFatStart = BitConverter.ToUInt32(header, 60);
                var data = miniFatStart < EndOfChain - 4 ?
                    ReadChain(miniFatStart, ChainLength(miniFatStart) * sectorSize) : new byte[0];
                miniFat = new uint[data.Length / 4];
                Buffer.BlockCopy(data, 0, miniFat, 0, data.Length);
            }
            if (size < 0 || size > miniStream.Length)
                throw new InvalidDataException("A compound file mini stream has an invalid size.");
            var result = new byte[size];
            long copied = 0, iterations = 0;
            for (var sector = start; copied < size; ) {
                if (sector >= EndOfChain - 4 || sector >= miniFat.Length || ++iterations > miniFat.Length)
                    throw new InvalidDataException("A compound file mini stream ends early.");
                var bytes = (int)Math.Min(miniSectorSize, size - copied);
                // Mini sector n lies at n * 64 within the mini stream; this check stops a copy
                // from running past its end.
                if ((ulong)sector * (ulong)miniSectorSize + (ulong)bytes > (ulong)miniStream.Length)
                    throw new InvalidDataException("A compound file mini stream ends early.");
                Buffer.BlockCopy(miniStream, (int)((ulong)sector * (ulong)miniSectorSize),
                    result, (int)copied, bytes);
                copied += bytes;
                sector = miniFat[sector];
            }
            return result;
        }

        var entries = new Dictionary<string, byte[]>();
        // Depth-first walk of the directory tree from the root's child link at offset 76. Sibling
        // links at offsets 68 and 72 share the parent's prefix, and the visited set stops cycles.
        var pending = new Stack<(int Entry,string Prefix)>();
        var visited = new HashSet<int>();
        pending.Push((Link(0, 76), string.Empty));
        while (pending.Count > 0) {
            var item = pending.Pop();
            // Links that read as negative or point past the end of the directory are skipped.
            if (item.Entry < 0 || (long)item.Entry * 128 >= directory.Length) continue;
            if (!visited.Add(item.Entry)) continue;
            pending.Push((Link(item.Entry, 68), item.Prefix));
            pending.Push((Link(item.Entry, 72), item.Prefix));
            // The stored name length counts bytes including a two-byte terminator, which is
            // dropped, and at most 62 bytes of UTF-16 are decoded.
            var nameLength = Math.Max(0, BitConverter.ToUInt16(directory, item.Entry * 128 + 64) - 2);
            var name = item.Prefix + Encoding.Unicode.GetString(directory, item.Entry * 128,
                Math.Min(nameLength, 62));
            var type = directory[item.Entry * 128 + 66];
            // Type 1 entries are storages whose children get the name plus a slash as prefix. Type
            // 2 entries are streams, read only if include accepts the full path; a later entry
            // with the same path replaces an earlier one.
            if (type == 1) pending.Push((Link(item.Entry, 76), name + "/"));
            else if (type == 2 && include(name)) {
                var size = EntrySize(item.Entry);
                // Sizes below the cutoff read from header offset 56 come from the mini stream, and
                // all others come from regular sectors.
                entries[name] = size < miniCutoff ? ReadSmall(EntryStart(item.Entry), size) :
                    ReadChain(EntryStart(item.Entry), size);
            }
        }
        return entries;
    }

    private static byte[] ReadAt(FileStream file, long offset, int length) {
        var data = new byte[length];
        file.Position = offset;
        ReadExactly(file, data, 0, length);
        return data;
    }
    /// <summary>
    /// Loops because one Read call may return fewer bytes than requested; a zero-byte read before
    /// the buffer is full throws.
    /// </summary>
    private static void ReadExactly(FileStream file, byte[] data, long offset, int length) {
        while (length > 0) {
            var read = file.Read(data, (int)offset, length);
            if (read <= 0) throw new EndOfStreamException("The compound file ends early.");
            offset += read;
            length -= read;
        }
    }
}
