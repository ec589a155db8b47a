/*
 * Turns raw stream bytes into decoded record trees in stages. Paged streams are first cut down to
 * their payload bytes, and then one or more gzip members are inflated and checked. Partition
 * streams are further split into segments and then into length-framed records keyed by owner id. A
 * class schema is parsed from its own stream into tagged class definitions with flattened field
 * lists, and a walker uses it to read a record body field by field, queueing pointed-to objects
 * for later. ES blocks inside records are skipped by measuring them against field layouts gathered
 * from an already decoded tree.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;

namespace telretia.Modules.DocumentEditHistory
{
    /// <summary>
    /// Stateless byte-level helpers shared by partition, global-stream and schema reading.
    /// </summary>
    internal static class RevitFileCoding
    {
        /// <summary>
        /// Sizes used by Unpage: each full stored page is PageStored bytes, of which only the first
        /// PagePayload are kept; LaneBits and CodewordBits size the final short page.
        /// </summary>
        private const int PagePayload = 64896, PageStored = 65249, LaneBits = 2036, CodewordBits = 2047;
        /// <summary>
        /// Lookup table for the standard reflected CRC-32 (polynomial 0xEDB88320), the checksum
        /// gzip stores in each member trailer; it is built once, when the class is first used.
        /// </summary>
        private static readonly uint[] CrcTable = Enumerable.Range(0, 256).Select(n => { uint v = (uint)n; for (int i = 0; i < 8; i++) v = (v & 1u) != 0 ? 0xEDB88320u ^ (v >> 1) : v >> 1; return v; }).ToArray();
        /// <summary>
        /// Keeps the first PagePayload bytes of every full page. For a trailing short page of
        /// partial bytes, it looks for an odd n in 1..255 with ceil(n*CodewordBits/8) == partial;
        /// if one is found, only ceil(n*LaneBits/8) bytes are kept, otherwise the whole short page
        /// is copied. Example: partial 256 matches n = 1 ((2047+7)&gt;&gt;3 = 256), so (2036+7)/8 =
        /// 255 bytes are kept.
        /// </summary>
        internal static byte[] Unpage(byte[] raw)
        {
            // size stays 0 when the length is an exact multiple of PageStored, so no tail is
            // written.
            int pages = raw.Length / PageStored, partial = raw.Length % PageStored, size = 0;
            // size becomes -1 when no n fits, which selects the copy-whole-tail branch below; only
            // odd n are tried.
            if (partial > 0) { size = -1; for (int n = 1; n <= 255; n += 2) if ((n * CodewordBits + 7) >> 3 == partial) { size = n; break; } }
            var stream = new MemoryStream(raw.Length);
            for (int i = 0; i < pages; i++) stream.Write(raw, i * PageStored, PagePayload);
            // Rounds n*LaneBits bits up to whole bytes.
            if (size > 0) stream.Write(raw, pages * PageStored, (int)((size * LaneBits + 7L) / 8));
            else if (size < 0) stream.Write(raw, pages * PageStored, partial);
            return stream.ToArray();
        }
        /// <summary>
        /// Decodes one gzip member that fills exactly length bytes at offset. It skips a fixed
        /// 10-byte header, inflates the raw deflate data between that header and the 8-byte
        /// trailer, then compares the trailer's little-endian CRC-32 and size with the output. The
        /// header must carry no optional fields, because exactly 10 bytes are skipped.
        /// </summary>
        internal static byte[] Inflate(byte[] data, int offset, int length)
        {
            byte[] value = InflateCore(data, offset + 10, length - 18);
            // The trailer holds the CRC first and the uncompressed length last.
            uint crc = BitConverter.ToUInt32(data, offset + length - 8), expected = BitConverter.ToUInt32(data, offset + length - 4);
            if (value.Length != expected || Crc32(value) != crc) throw new InvalidDataException($"gzip member at 0x{offset:X} has a wrong checksum.");
            return value;
        }
        /// <summary>
        /// For a member whose end is not known: inflates from just past the 10-byte header to the
        /// end of the array, and makes no CRC or length check.
        /// </summary>
        internal static byte[] InflateOpen(byte[] data, int offset) { return InflateCore(data, offset + 10, data.Length - offset - 10); }
        private static byte[] InflateCore(byte[] data, int offset, int length)
        {
            // Four times the input size is only the starting capacity; the MemoryStream grows as
            // needed.
            using (var output = new MemoryStream(length * 4)) { using (var deflate = new DeflateStream(new MemoryStream(data, offset, length), CompressionMode.Decompress)) deflate.CopyTo(output); return output.ToArray(); }
        }
        /// <summary>
        /// Table-driven CRC-32 that starts from all ones and inverts the final value.
        /// </summary>
        private static uint Crc32(byte[] data) { uint value = uint.MaxValue; foreach (byte item in data) value = CrcTable[(value ^ item) & 0xFF] ^ (value >> 8); return ~value; }
        /// <summary>
        /// After unpaging, skips 8 bytes plus the 10-byte gzip header and inflates the rest without
        /// a trailer check.
        /// </summary>
        internal static byte[] DecodeGlobal(byte[] raw) { return InflateOpen(Unpage(raw), 8); }
        /// <summary>
        /// One length-framed record from a partition. Owner is the id read before the record, and
        /// ClassTag is the first two bytes of the body, or 0 when the body is shorter; the walker
        /// reads those same two bytes as the class tag.
        /// </summary>
        internal sealed class PartitionRecord { internal ulong Owner; internal byte[] Body; internal ushort ClassTag { get { return Body.Length < 2 ? (ushort)0 : BitConverter.ToUInt16(Body, 0); } } }
        /// <summary>
        /// Headers receive records from groups whose value is 101, and Bodies those whose value is
        /// 102. IdWidth records whether owners were read as 4-byte or 8-byte ids.
        /// </summary>
        internal sealed class Partition { internal int IdWidth; internal List<PartitionRecord> Headers = new List<PartitionRecord>(), Bodies = new List<PartitionRecord>(); }
        /// <summary>
        /// Tries 4-byte owner ids first. If parsing throws an invalid-data or argument error, such
        /// as BitConverter reading past the end, it reparses the same unpaged bytes with 8-byte
        /// ids; any other exception is passed on.
        /// </summary>
        internal static Partition ReadPartition(byte[] raw)
        {
            byte[] payload = Unpage(raw);
            try { return ReadPartition(payload, 4); } catch (Exception e) when (e is InvalidDataException || e is ArgumentException) { return ReadPartition(payload, 8); }
        }
        /// <summary>
        /// Expects the first two 32-bit words to be 9 and 0. The next block is 6 bytes, with the
        /// 32-bit footprint at +2. A non-zero footprint adds 2 bytes here and 16 more after tail. A
        /// zero footprint with tail all ones means the partition has no segments, and an empty
        /// result is returned.
        /// </summary>
        private static Partition ReadPartition(byte[] p, int idWidth)
        {
            if (BitConverter.ToUInt32(p, 0) != 9 || BitConverter.ToUInt32(p, 4) != 0) throw new InvalidDataException("Unexpected partition header.");
            var read = new Partition { IdWidth = idWidth };
            int o = 8;
            uint footprint = BitConverter.ToUInt32(p, o + 2); o += 6;
            if (footprint != 0) o += 2;
            uint tail = BitConverter.ToUInt32(p, o); o += 4;
            if (footprint == 0 && tail == uint.MaxValue) return read;
            if (footprint != 0) o += 16;
            // The first segment's 16-bit marker becomes the value that every later segment must
            // begin with.
            ushort marker = BitConverter.ToUInt16(p, o);
            MemoryStream current = null;
            uint groupType = 0;
            // Segment layout: marker (2), flags (4), total (4), stored (4), check (4), the value
            // at +18 (4), and 4 more bytes. Then come stored-8 bytes of gzip data and a footer
            // whose 32-bit word at +2 repeats stored. The next segment starts 6 bytes after the
            // footer. A segment with zero flags, total, stored and check ends the loop.
            while (true)
            {
                if (BitConverter.ToUInt16(p, o) != marker) throw new InvalidDataException($"Segment marker expected at 0x{o:X}.");
                uint flags = BitConverter.ToUInt32(p, o + 2), total = BitConverter.ToUInt32(p, o + 6), stored = BitConverter.ToUInt32(p, o + 10), check = BitConverter.ToUInt32(p, o + 14);
                if (flags == 0 && total == 0 && stored == 0 && check == 0) break;
                uint segmentGroupType = BitConverter.ToUInt32(p, o + 18);
                // The gzip data starts 26 bytes into the segment, and the low two bits of flags
                // give the kind.
                int payload = o + 26, kind = (int)flags & 3;
                // Kinds 0 and 2 open a new group. The value at +18 decides whether the group is
                // kept (101 or 102); for any other value, current stays null and the group's
                // segments are passed over.
                if (kind == 0 || kind == 2) { groupType = segmentGroupType; current = segmentGroupType == 101 || segmentGroupType == 102 ? new MemoryStream() : null; }
                // Each segment in a kept group is a complete gzip member, and its inflated bytes
                // are appended, so one group's records may span several segments.
                if (current != null) { byte[] part = Inflate(p, payload, (int)stored - 8); current.Write(part, 0, part.Length); }
                int footer = payload + (int)stored - 8;
                if (BitConverter.ToUInt32(p, footer + 2) != stored) throw new InvalidDataException($"Segment check at 0x{footer:X} does not match.");
                o = footer + 6;
                // Kinds 0 and 1 close the group and split the gathered bytes into records. Kind 0
                // both opens and closes, so a one-segment group is read at once; kind 2 opens
                // without closing, and kind 3 only appends.
                if (kind == 0 || kind == 1)
                    if (current != null)
                    {
                        // Records of value 101 carry no 4-byte field before their length; those of
                        // value 102 do, and it is skipped.
                        ReadRecords(current.ToArray(), idWidth, groupType != 101, groupType == 101 ? read.Headers : read.Bodies);
                        current = null;
                    }
            }
            return read;
        }
        /// <summary>
        /// Each record is laid out as the owner id (idWidth bytes), an optional 4 skipped bytes, a
        /// 32-bit length, the body, and the same length repeated as a footer. Reading stops at the
        /// end of the data, or at an all-ones owner with length 0. Example with idWidth 4 and no
        /// checksum: a 10-byte body takes 4 + 4 + 10 + 4 = 22 bytes.
        /// </summary>
        private static void ReadRecords(byte[] d, int idWidth, bool checksum, List<PartitionRecord> records)
        {
            int i = 0;
            ulong terminator = idWidth == 8 ? ulong.MaxValue : uint.MaxValue;
            while (i < d.Length)
            {
                ulong owner = idWidth == 8 ? BitConverter.ToUInt64(d, i) : BitConverter.ToUInt32(d, i); i += idWidth;
                // At least 8 more bytes must remain: checksum and length, or length and footer.
                // The exact bound is checked once the length is known.
                if (i + 8 > d.Length) throw new InvalidDataException("Truncated partition record.");
                if (checksum) i += 4;
                int length = BitConverter.ToInt32(d, i); i += 4;
                // The footer must fit as well, even for the terminator record.
                if (length < 0 || i + length + 4 > d.Length) throw new InvalidDataException("Bad partition record length.");
                if (owner == terminator && length == 0) break;
                byte[] body = new byte[length]; Buffer.BlockCopy(d, i, body, 0, length); i += length;
                if (BitConverter.ToInt32(d, i) != length) throw new InvalidDataException("Partition record footer does not match.");
                i += 4;
                records.Add(new PartitionRecord { Owner = owner, Body = body });
            }
        }
    }

    /// <summary>
    /// Class definitions parsed from the schema stream, keyed by a tag assigned by reading order.
    /// The first class read gets 12 and each later one the next number, including classes defined
    /// inline.
    /// </summary>
    internal sealed class RevitFileSchema
    {
        internal readonly Dictionary<int, ClassDef> Classes = new Dictionary<int, ClassDef>();
        /// <summary>
        /// BaseTag is 0 when the class has no base. AllFields lists the fields of the root base
        /// first and the class's own fields last, while Ancestry names the class first and then its
        /// bases upward.
        /// </summary>
        internal sealed class ClassDef { internal int Tag, BaseTag; internal string Name; internal List<FieldDef> Fields = new List<FieldDef>(); internal FieldDef[] AllFields; internal string[] Ancestry; }
        /// <summary>
        /// Kind is the first type byte and Modifier the second. The high nibble of Modifier picks a
        /// plain value (0), a fixed array (1) or a counted container (5, 6). ClassRef is -1 unless
        /// the type names a class.
        /// </summary>
        internal sealed class FieldType { internal byte Kind, Modifier; internal uint? ArrayCount; internal FieldType Inner; internal int ClassRef = -1; }
        /// <summary>
        /// GuidKeyed marks the field that the walker reads as an ES blob pointer instead of by its
        /// type.
        /// </summary>
        internal sealed class FieldDef { internal string Name, OwnerClass; internal FieldType Type; internal bool GuidKeyed; }
        /// <summary>
        /// Unpages and inflates the whole stream with no trailer check, then reads classes one
        /// after another, each preceded by a 16-bit zero separator. Reading stops once only zero
        /// bytes, or fewer than two bytes, remain. After that, every class gets its ancestry and
        /// flattened field list, and the buffer is released.
        /// </summary>
        internal static RevitFileSchema Load(byte[] formatsLatest)
        {
            byte[] schema = RevitFileCoding.InflateOpen(RevitFileCoding.Unpage(formatsLatest), 0);
            var read = new RevitFileSchema { _d = schema };
            while (read._p + 2 <= schema.Length)
            {
                // A run of zeros to the end is taken as padding rather than another class.
                int p = read._p; while (p < schema.Length && schema[p] == 0) p++;
                if (p == schema.Length) break;
                if (BitConverter.ToUInt16(schema, read._p) != 0) throw new InvalidDataException($"Schema separator expected at 0x{read._p:X}.");
                read._p += 2;
                read.ReadClass(-1);
            }
            // Chains are resolved only once every class, including those defined inline, is in
            // Classes.
            foreach (var item in read.Classes.Values)
            {
                List<ClassDef> chain = read.Chain(item.Tag);
                item.Ancestry = chain.Select(x => x.Name).ToArray();
                // Reversed so that the root base's fields come first and the class's own fields
                // come last.
                chain.Reverse(); item.AllFields = chain.SelectMany(x => x.Fields).ToArray();
            }
            read._d = null;
            return read;
        }
        /// <summary>
        /// Follows BaseTag links upward from the class itself. It stops at tag 0, at a tag not in
        /// Classes, or at a tag already seen, so a cycle cannot loop forever.
        /// </summary>
        private List<ClassDef> Chain(int tag)
        {
            var result = new List<ClassDef>(); var seen = new HashSet<int>();
            while (tag != 0 && Classes.TryGetValue(tag, out ClassDef item) && seen.Add(tag)) { result.Add(item); tag = item.BaseTag; }
            return result;
        }

        /// <summary>
        /// _d and _p are the buffer and cursor used only during Load; _nextTag hands out tags in
        /// reading order, starting at 12.
        /// </summary>
        private byte[] _d; private int _p, _nextTag = 12;
        private ushort U16() { var value = BitConverter.ToUInt16(_d, _p); _p += 2; return value; }
        private uint U32() { var value = BitConverter.ToUInt32(_d, _p); _p += 4; return value; }
        /// <summary>
        /// Reads one class: a 16-bit name length (1..250) with the ASCII name, a 16-bit base word,
        /// 4 skipped bytes, a field count (at most 2000) and the fields, then a GUID count followed
        /// by that many 16-byte GUIDs, which are skipped. When the base word's top bit is set, the
        /// base class follows inline after a zero separator and must receive exactly the tag in the
        /// low 15 bits.
        /// </summary>
        private ClassDef ReadClass(int expectedTag)
        {
            // The tag is taken before anything else is read, so classes nested inline get higher
            // tags than the class that contains them.
            var item = new ClassDef { Tag = _nextTag++ };
            if (expectedTag >= 0 && item.Tag != expectedTag) throw new InvalidDataException($"Inline class tag 0x{item.Tag:X} instead of 0x{expectedTag:X} at 0x{_p:X}.");
            int length = U16(); if (length < 1 || length > 250) throw new InvalidDataException($"Bad class name length {length} at 0x{_p - 2:X}."); item.Name = System.Text.Encoding.ASCII.GetString(_d, _p, length); _p += length;
            // Registered before its base and field types are read, since those may define further
            // classes inline.
            Classes[item.Tag] = item;
            ushort raw = U16(); item.BaseTag = raw & 0x7FFF;
            if ((raw & 0x8000) != 0) { if (U16() != 0) throw new InvalidDataException($"Inline base separator expected at 0x{_p - 2:X}."); ReadClass(raw & 0x7FFF); }
            U32();
            uint count = U32(); if (count > 2000) throw new InvalidDataException($"Bad field count {count} at 0x{_p - 4:X}.");
            for (int n = 0; n < count; n++)
            {
                uint nameLength = U32(); if (nameLength < 1 || nameLength > 250) throw new InvalidDataException($"Bad field name length {nameLength} at 0x{_p - 4:X} in {item.Name}.");
                string name = System.Text.Encoding.ASCII.GetString(_d, _p, (int)nameLength); _p += (int)nameLength;
                // The flag byte is the third byte of the field's type header and is read ahead of
                // ReadType. Fields with flag value 2 are parsed but not added, so the walker never
                // reads data for them.
                byte flags = _d[_p + 2];
                FieldType type = ReadType();
                // Only ESEntity.m_blob is marked GuidKeyed.
                if ((flags & 2) == 0) item.Fields.Add(new FieldDef { Name = name, OwnerClass = item.Name, Type = type, GuidKeyed = item.Name == "ESEntity" && name == "m_blob" });
            }
            // GUID counts above 60000 are rejected; the GUIDs themselves are skipped unread.
            uint guids = U32(); if (guids > 60000) throw new InvalidDataException($"Bad GUID count {guids} at 0x{_p - 4:X}."); _p += 16 * (int)guids;
            return item;
        }
        /// <summary>
        /// Reads a 4-byte type header (kind, modifier, the flag byte and one more byte), plus an
        /// array length when the modifier nibble is 1. Kind 0x0D then has a fixed 5-byte prefix and
        /// an inner type, and takes a class reference only if the inner type has one. Kind 0x0E
        /// with a low nibble of 0 takes a class reference directly.
        /// </summary>
        private FieldType ReadType()
        {
            var type = new FieldType { Kind = _d[_p], Modifier = _d[_p + 1] }; _p += 4;
            int mod = type.Modifier >> 4;
            // Only high nibbles 0, 1, 5 and 6 are accepted; any other value fails the whole load.
            if (mod != 0 && mod != 1 && mod != 5 && mod != 6) throw new InvalidDataException($"Bad type modifier {type.Modifier:X2} at 0x{_p - 4:X}.");
            if (mod == 1) type.ArrayCount = U32();
            if (type.Kind == 0x0D)
            {
                if (_d[_p] != 1 || _d[_p + 1] != 0 || _d[_p + 2] != 0 || _d[_p + 3] != 0 || _d[_p + 4] != 0x20) throw new InvalidDataException($"Unexpected 0x0d prefix at 0x{_p:X}.");
                _p += 5;
                type.Inner = ReadType();
                if (type.Inner.ClassRef >= 0) type.ClassRef = ReadClassRef();
            }
            else if (type.Kind == 0x0E && (type.Modifier & 0x0F) == 0)
                type.ClassRef = ReadClassRef();
            return type;
        }
        /// <summary>
        /// A 16-bit reference with the top bit clear is the tag of a class defined elsewhere. With
        /// the top bit set, a zero separator and the class itself follow inline, and the low 15
        /// bits give its tag. Example: 0x800F means the next class read must receive tag 0x0F.
        /// </summary>
        private int ReadClassRef()
        {
            ushort value = U16();
            if ((value & 0x8000) == 0) return value;
            if (U16() != 0) throw new InvalidDataException($"Inline class separator expected at 0x{_p - 2:X}.");
            ReadClass(value & 0x7FFF);
            return value & 0x7FFF;
        }
    }

    /// <summary>
    /// Decodes one record body into a tree of Node objects using the class schema. Inline fields
    /// are read depth-first. Objects reached through pointers, and ES bodies, are queued and
    /// decoded after the root in the order they were met, each appended to the node that pointed to
    /// it.
    /// </summary>
    internal sealed class RevitFileWalker
    {
        /// <summary>
        /// Find searches the direct children first and then each subtree in order. All yields the
        /// node itself and then every descendant, depth-first.
        /// </summary>
        internal sealed class Node { internal string Name, Type; internal object Value; internal List<Node> Children = new List<Node>(); internal Node Find(string name) { foreach (var item in Children) if (item.Name == name) return item; foreach (var item in Children) { var found = item.Find(name); if (found != null) return found; } return null; } internal IEnumerable<Node> All() { yield return this; foreach (var item in Children) foreach (var node in item.All()) yield return node; } }
        /// <summary>
        /// Queue marker for an ES body; no real class tag is negative, so it cannot clash.
        /// </summary>
        private const int EsBodyTag = -2;
        private readonly RevitFileSchema _schema;
        private readonly RevitFileEsSchemas _esSchemas;
        private readonly int _idWidth;
        private byte[] _d;
        private int _p;
        /// <summary>
        /// Pairs of node and class tag still to be decoded; entries may be appended while the queue
        /// is being drained.
        /// </summary>
        private List<(Node holder, int tag)> _queue;

        /// <summary>
        /// The ES layouts are needed only when a record holds a non-zero ES blob pointer; idWidth
        /// sizes ElementId values inside those bodies.
        /// </summary>
        internal RevitFileWalker(RevitFileSchema schema, RevitFileEsSchemas esSchemas = null, int idWidth = 4)
        {
            _schema = schema;
            _esSchemas = esSchemas;
            _idWidth = idWidth;
        }
        /// <summary>
        /// After Decode, the number of bytes consumed from the body.
        /// </summary>
        internal int Position { get { return _p; } }

        /// <summary>
        /// Reads the class tag from the first two bytes, then the class's fields in AllFields
        /// order. With lastField set, reading stops right after that field, queued objects are not
        /// decoded, and an error is raised if the class has no such field. Otherwise the queue is
        /// drained after the root.
        /// </summary>
        internal Node Decode(byte[] body, string lastField = null)
        {
            _d = body;
            _p = 0;
            _queue = new List<(Node, int)>();
            int tag = U16();
            if (lastField != null)
            {
                if (!_schema.Classes.TryGetValue(tag, out RevitFileSchema.ClassDef current))
                    throw new InvalidDataException($"Unknown class tag 0x{tag:X}.");
                var node = new Node { Name = "record", Type = current.Name };
                foreach (var field in current.AllFields)
                {
                    node.Children.Add(field.GuidKeyed ? DecodeGuidKeyedPointer(field) : DecodeField(field.Name, field.Type));
                    if (field.Name == lastField) return node;
                }
                throw new InvalidDataException("Field " + lastField + " not found in " + current.Name + ".");
            }
            Node root = DecodeFields(tag, "record");
            // A count-based loop is used because decoding one entry can append more, and those are
            // handled in the same pass.
            for (int i = 0; i < _queue.Count; i++)
            {
                var holder = _queue[i].holder;
                int queuedTag = _queue[i].tag;
                // Pointed-to class nodes are named after the holder with a '*' appended.
                holder.Children.Add(queuedTag == EsBodyTag ? DecodeEsBody(holder) : DecodeFields(queuedTag, holder.Name + "*"));
            }
            return root;
        }

        /// <summary>
        /// Every read checks bounds first, so a short body ends in InvalidDataException rather than
        /// an argument error.
        /// </summary>
        private void Need(int n) { if (_p + n > _d.Length) throw new InvalidDataException($"Read past the end of the record at 0x{_p:X}+{n}."); }
        private ushort U16() { Need(2); ushort v = BitConverter.ToUInt16(_d, _p); _p += 2; return v; }
        private uint U32() { Need(4); uint v = BitConverter.ToUInt32(_d, _p); _p += 4; return v; }
        private Guid ReadGuid() { Need(16); var b = new byte[16]; Buffer.BlockCopy(_d, _p, b, 0, 16); _p += 16; return new Guid(b); }

        private Node DecodeFields(int tag, string name)
        {
            if (!_schema.Classes.TryGetValue(tag, out RevitFileSchema.ClassDef c))
                throw new InvalidDataException($"Unknown class tag 0x{tag:X} at 0x{_p:X}.");
            var node = new Node { Name = name, Type = c.Name };
            foreach (var field in c.AllFields) node.Children.Add(field.GuidKeyed ? DecodeGuidKeyedPointer(field) : DecodeField(field.Name, field.Type));
            return node;
        }
        /// <summary>
        /// Reads a 32-bit value, where zero means there is no blob. Otherwise a GUID follows at
        /// once, and the body it names is skipped later from the queue, after all inline data.
        /// </summary>
        private Node DecodeGuidKeyedPointer(RevitFileSchema.FieldDef field)
        {
            var pointer = new Node { Name = field.Name, Type = "ESBlob" };
            uint first = U32();
            pointer.Value = first;
            if (first != 0)
            {
                pointer.Children.Add(new Node { Name = field.Name + ".guid", Type = "GUID", Value = ReadGuid() });
                _queue.Add((pointer, EsBodyTag));
            }
            return pointer;
        }
        /// <summary>
        /// Adds no decoded data to the tree. The body is skipped by the byte length the ES layouts
        /// compute for its GUID, and an empty placeholder node is returned.
        /// </summary>
        private Node DecodeEsBody(Node holder)
        {
            // The GUID is the first child that DecodeGuidKeyedPointer added.
            Guid guid = (Guid)holder.Children[0].Value;
            if (_esSchemas == null) throw new InvalidDataException($"Extensible Storage body of schema {guid} at 0x{_p:X} without schemas.");
            _p += _esSchemas.Measure(guid, _d, _p, _idWidth);
            return new Node { Name = holder.Name + "*", Type = "ESBody" };
        }

        /// <summary>
        /// A high nibble of 1 repeats the element the fixed number of times given by the schema (0
        /// if absent). A nibble of 5, or of 6 for any kind except 0x08, reads a 32-bit count first.
        /// Everything else, including 6 with kind 0x08, is read as one element, and a 0x08 element
        /// reads its own length.
        /// </summary>
        private Node DecodeField(string name, RevitFileSchema.FieldType t)
        {
            int mod = t.Modifier >> 4;
            if (mod == 1)
            {
                var arr = new Node { Name = name, Type = "" };
                for (int i = 0, count = (int)t.ArrayCount.GetValueOrDefault(); i < count; i++) arr.Children.Add(DecodeElement(name + "[" + i + "]", t));
                return arr;
            }
            if (mod == 5 || (mod == 6 && t.Kind != 0x08))
            {
                int count = (int)U32();
                if (count > 10000000) throw new InvalidDataException($"Bad container count {count} at 0x{_p - 4:X} ({name}).");
                var list = new Node { Name = name, Type = "", Value = count };
                for (int i = 0; i < count; i++) list.Children.Add(DecodeElement(name + "[" + i + "]", t));
                return list;
            }
            return DecodeElement(name, t);
        }

        /// <summary>
        /// Fixed-size kinds read little-endian values of 1, 2, 4 or 8 bytes. Kind 0x09 reads a
        /// 16-byte GUID, and 0x08 reads a 32-bit character count followed by UTF-16 text. Example:
        /// a string with count 3 consumes 4 + 6 = 10 bytes.
        /// </summary>
        private Node DecodeElement(string name, RevitFileSchema.FieldType t)
        {
            var node = new Node { Name = name, Type = "" };
            switch (t.Kind)
            {
                case 0x01: case 0x02: Need(1); node.Value = _d[_p]; _p++; break;
                case 0x03: Need(2); node.Value = BitConverter.ToInt16(_d, _p); _p += 2; break;
                case 0x0A: Need(2); node.Value = BitConverter.ToUInt16(_d, _p); _p += 2; break;
                case 0x04: case 0x05: Need(4); node.Value = BitConverter.ToInt32(_d, _p); _p += 4; break;
                case 0x06: Need(4); node.Value = BitConverter.ToSingle(_d, _p); _p += 4; break;
                case 0x07: Need(8); node.Value = BitConverter.ToDouble(_d, _p); _p += 8; break;
                case 0x0B: Need(8); node.Value = BitConverter.ToInt64(_d, _p); _p += 8; break;
                case 0x09: node.Value = ReadGuid(); break;
                case 0x08:
                    {
                        int count = (int)U32();
                        if (count < 0 || count > 1000000) throw new InvalidDataException($"Bad string length {count} at 0x{_p - 4:X} ({name}).");
                        Need(2 * count); node.Value = System.Text.Encoding.Unicode.GetString(_d, _p, 2 * count); _p += 2 * count;
                        break;
                    }
                // Decodes the inner type and then, when a class is referenced, an embedded object
                // of that class.
                case 0x0D:
                    if (t.Inner != null) node.Children.Add(DecodeField(name + ".v", t.Inner));
                    if (t.ClassRef >= 0) node.Children.Add(DecodeFields(t.ClassRef, name + ".cls"));
                    break;
                case 0x0E:
                    {
                        int sub = t.Modifier & 0x0F;
                        if (sub == 0)
                        {
                            // An embedded object: its fields are spliced into this node, and an
                            // object with a single field also exposes that field's value directly.
                            Node inner = DecodeFields(t.ClassRef, name); node.Children = inner.Children; node.Type = inner.Type;
                            if (inner.Children.Count == 1) node.Value = inner.Children[0].Value;
                        }
                        else if (sub == 1 || sub == 2 || sub == 4)
                        {
                            // Low nibbles 1, 2 and 4 are pointers. A non-zero 32-bit value is
                            // followed by the target's 16-bit class tag, and the target is decoded
                            // later from the queue; a zero pointer has no tag after it.
                            uint pointer = U32(); node.Value = pointer;
                            if (pointer != 0) _queue.Add((node, (int)U16()));
                        }
                        else if (sub == 3) node.Value = U32();
                        else throw new InvalidDataException($"Unsupported 0x0e modifier {t.Modifier:X2} at 0x{_p:X} ({name}).");
                        break;
                    }
                default: throw new InvalidDataException($"Unsupported field kind {t.Kind:X2} at 0x{_p:X} ({name}).");
            }
            return node;
        }
    }

    /// <summary>
    /// ES field layouts keyed by GUID, gathered from a decoded tree and used to measure ES bodies
    /// without decoding them.
    /// </summary>
    internal sealed class RevitFileEsSchemas
    {
        /// <summary>
        /// Each entry pairs a field type name with a container code. Code 0 is read once; any other
        /// code reads a count first, and code 2 reads a key and a value for each item.
        /// </summary>
        private readonly Dictionary<Guid, List<(string Field, int Container)>> _schemas = new Dictionary<Guid, List<(string, int)>>();
        /// <summary>
        /// Scans every node of type ESSchema. The first layout seen for a GUID wins, and later
        /// duplicates are ignored. Fields are sorted by m_entryIndex, which is the order Measure
        /// skips them in.
        /// </summary>
        internal static RevitFileEsSchemas FromLatest(RevitFileWalker.Node latest)
        {
            var read = new RevitFileEsSchemas();
            foreach (var schema in latest.All().Where(node => node.Type == "ESSchema"))
            {
                Guid id = (Guid)Leaf(schema.Find("m_guid"));
                if (read._schemas.ContainsKey(id)) continue;
                read._schemas[id] = schema.Find("m_fields").Children.Select(field => (Field: (string)Leaf(field.Find("m_fieldTypeName")), Container: Convert.ToInt32(Leaf(field.Find("m_containerType"))), Order: Convert.ToInt32(Leaf(field.Find("m_entryIndex"))))).OrderBy(field => field.Order).Select(field => (field.Field, field.Container)).ToList();
            }
            return read;
        }
        /// <summary>
        /// Descends through first children to a node that has none, so wrapped values read the same
        /// as plain ones.
        /// </summary>
        private static object Leaf(RevitFileWalker.Node node) { return node.Children.Count == 0 ? node.Value : Leaf(node.Children[0]); }

        /// <summary>
        /// Returns the number of bytes the body for the given GUID occupies from p, found by
        /// skipping each field in entry order; an unknown GUID or type throws. Example: an int
        /// field followed by a list of three doubles takes 4 + 4 + 24 = 32 bytes.
        /// </summary>
        internal int Measure(Guid guid, byte[] d, int p, int idWidth)
        {
            if (!_schemas.TryGetValue(guid, out List<(string Field, int Container)> fields))
                throw new InvalidDataException($"Unknown Extensible Storage schema {guid} at 0x{p:X}.");
            int start = p;
            foreach (var field in fields)
            {
                if (field.Container == 0) { Skip(field.Field, d, ref p, idWidth); continue; }
                int count = Count(d, ref p);
                // A map's type name is split between its angle brackets; a name such as x<int,
                // double> gives int and double, which are skipped alternately for each entry.
                string[] types = field.Container == 2 ? PairTypes(field.Field) : new[] { field.Field };
                for (int i = 0; i < count; i++) foreach (string type in types) Skip(type, d, ref p, idWidth);
            }
            return p - start;
        }
        private static int Count(byte[] d, ref int p)
        {
            Need(d, p, 4); int count = BitConverter.ToInt32(d, p); p += 4;
            if (count < 0 || count > 10000000) throw new InvalidDataException($"Bad Extensible Storage container count {count} at 0x{p - 4:X}.");
            return count;
        }
        private static string[] PairTypes(string type)
        {
            int open = type.IndexOf('<'), close = type.LastIndexOf('>');
            if (open < 0 || close < open) throw new NotSupportedException($"Extensible Storage map type '{type}' is not supported.");
            return type.Substring(open + 1, close - open - 1).Split(',').Select(item => item.Trim()).ToArray();
        }
        private static void Need(byte[] d, int p, int n)
        {
            if (p + n > d.Length) throw new InvalidDataException($"Read past the end of an Extensible Storage body at 0x{p:X}+{n}.");
        }
        /// <summary>
        /// String types are a 32-bit count of UTF-16 units followed by twice that many bytes.
        /// ElementId takes the reader's id width, and the other names have fixed widths.
        /// </summary>
        private static void Skip(string type, byte[] d, ref int p, int idWidth)
        {
            int width;
            switch (type)
            {
                case "TCHAR": case "AString": case "AStringWrapper": width = 2 * Count(d, ref p); break;
                case "bool": case "char": case "unsigned char": width = 1; break;
                case "short": width = 2; break;
                case "float": case "int": width = 4; break;
                case "double": width = 8; break;
                case "GUIDvalue": width = 16; break;
                case "ElementId": width = idWidth; break;
                default: throw new NotSupportedException($"Extensible Storage field type '{type}' at 0x{p:X} is not supported.");
            }
            // Bounds are checked before the cursor moves, so a short body fails here rather than
            // further on.
            Need(d, p, width); p += width;
        }
    }
}
