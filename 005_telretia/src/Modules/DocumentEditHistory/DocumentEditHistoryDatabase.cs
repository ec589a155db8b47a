/*
 * Keeps a deduplicated SQLite index of collected model snapshots. Snapshot files are moved and
 * renamed into a subfolder, read ahead on background tasks, and stored one at a time in version
 * order. Each element is encoded into a compact binary payload keyed by a SHA-256 of its content,
 * so a snapshot stores only the elements whose state differs from the current state. Snapshots
 * form a parent chain by insertion sequence: the newest is rebuilt from current_states, and an
 * older one from each element's latest change among its ancestors. A separate user-filter index
 * records who changed or created each element and how far it moved; it is rebuilt lazily under a
 * per-path lock before range queries. A weak cache ties element objects to their encodings, so
 * hashing and then storing an element encodes it only once.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using telretia.Core;
using telretia.Core.Helper;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace telretia.Modules.DocumentEditHistory
{
    /// <summary>
    /// Stores readable snapshot metadata and SQLite BLOBs containing immutable element states.
    /// </summary>
    static class DocumentEditHistoryDatabase
    {
        /// <summary>
        /// At most this many snapshot files are read and hashed on background tasks ahead of the
        /// one being stored, which caps how many decoded snapshots are held at once.
        /// </summary>
        const int CollectionReadAhead = 3;
        /// <summary>
        /// Subfolder of the collection folder that collected snapshot files are moved into before
        /// they are imported.
        /// </summary>
        internal const string CollectionSnapshotFolder = "snapshots";
        internal const string FileName = "history.sqlite";
        const int SchemaVersion = 3;
        /// <summary>
        /// Store passes this as a negative cache_size, which SQLite reads as kibibytes, so 1048576
        /// allows a page cache of up to 1 GiB on each storing connection.
        /// </summary>
        const int StoreCacheKibibytes = 1048576;
        /// <summary>
        /// Stamped on every user_filter_snapshots row. A row carrying any other value counts as
        /// stale, and PrepareUserFilterIndex rewrites that snapshot's user_filter_changes rows.
        /// </summary>
        const int UserFilterIndexVersion = 3;
        /// <summary>
        /// ForElements stays sequential below this element count, so small snapshots skip the
        /// overhead of Parallel.For.
        /// </summary>
        const int ParallelElementThreshold = 512;
        /// <summary>
        /// Recursive query that starts at the snapshot bound to its single parameter and follows
        /// parent_id upward, yielding each ancestor with its sequence until it reaches a snapshot
        /// whose parent_id is null. Callers append a SELECT that joins against ancestors.
        /// </summary>
        const string AncestorsSql = "WITH RECURSIVE ancestors(id, sequence, parent_id) AS (SELECT id, sequence, parent_id FROM snapshots WHERE id=? UNION ALL SELECT s.id, s.sequence, s.parent_id FROM snapshots s JOIN ancestors a ON s.id=a.parent_id) ";
        /// <summary>
        /// Matches a file name without its extension that ends in "v" and digits, optionally
        /// preceded by any text and a space. "v12" and "build v12" both give version 12, while
        /// "xv12" and "v12b" do not match, because of the anchors and the required space.
        /// </summary>
        static readonly Regex CollectionFileName = new Regex(@"\A(?:.+ )?v(\d+)\z", RegexOptions.CultureInvariant);
        /// <summary>
        /// Keyed weakly by element object, so an entry lives only as long as the element does. The
        /// value holds a private copy, the encoded payload and its hash. GetCachedElement compares
        /// the copy with the live object, so a mutated element is encoded again.
        /// </summary>
        static readonly ConditionalWeakTable<DocumentEditHistoryElementSnapshot, CachedElement>
            ElementCache = new ConditionalWeakTable<DocumentEditHistoryElementSnapshot, CachedElement>();
        /// <summary>
        /// Omits nested null properties when GetMetadata turns property values into JSON tokens.
        /// The stored metadata, and with it the content hash, therefore depend only on values that
        /// are set.
        /// </summary>
        static readonly JsonSerializer MetadataSerializer = JsonSerializer.Create(new JsonSerializerSettings
        {
            NullValueHandling = NullValueHandling.Ignore
        });
        /// <summary>
        /// One lock object per full database path, compared case-insensitively. Concurrent
        /// PrepareUserFilterIndex calls for the same file in this process then serialize their
        /// check and rebuild.
        /// </summary>
        static readonly ConcurrentDictionary<string, object> UserFilterIndexLocks =
            new ConcurrentDictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Display name of a collected snapshot: its creation time in local time, then " v", the
        /// version and ".snapshot". Because the name still ends in " v&lt;version&gt;",
        /// GetCollectionFiles reads the version back from it.
        /// </summary>
        internal static string GetCollectionSnapshotName(int version, DateTime createdUtc)
        {
            return string.Format("{0} v{1}{2}", createdUtc.ToLocalTime().ToString("yyyy-MM-dd HH-mm", CultureInfo.InvariantCulture),
                version, ".snapshot");
        }

        /// <summary>
        /// Bare "v&lt;version&gt;.snapshot" name, for example "v7.snapshot". Newly collected files
        /// arrive under this name, and it is also the key stored in source_files, so imports are
        /// tracked by version and not by the renamed file name.
        /// </summary>
        static string GetCollectionSourceName(int version)
        {
            return string.Format("v{0}{1}", version, ".snapshot");
        }

        /// <summary>
        /// Moves every versioned snapshot file from the collection folder into the snapshots
        /// subfolder. Files that still carry the bare source name are then renamed to the
        /// timestamped name built from their own metadata. Returns the subfolder path for
        /// GetCollectionFiles.
        /// </summary>
        internal static string PrepareCollectionSnapshots(string folder)
        {
            string snapshotFolder = Path.Combine(folder, CollectionSnapshotFolder);
            Directory.CreateDirectory(snapshotFolder);
            // A destination that already exists is never overwritten, and the source file then
            // stays in place. The filter ignores a source that vanished meanwhile, and an
            // IOException raised after the destination appeared, so concurrent runs moving the
            // same file do not fail.
            foreach (string file in GetCollectionFiles(folder, ".snapshot").Values)
            {
                string destination = Path.Combine(snapshotFolder, Path.GetFileName(file));
                try { if (!File.Exists(destination)) File.Move(file, destination); }
                catch (Exception exception) when (exception is FileNotFoundException || exception is IOException && File.Exists(destination)) { }
            }
            // Only files named exactly by GetCollectionSourceName are renamed. Files that already
            // carry a timestamp fail this comparison and are skipped.
            foreach (KeyValuePair<int, string> file in GetCollectionFiles(snapshotFolder, ".snapshot"))
            {
                if (Path.GetFileName(file.Value) != GetCollectionSourceName(file.Key)) continue;
                string destination = null;
                try
                {
                    // Only the snapshot's metadata is read here, to get the CreatedUtc that the
                    // new name is built from.
                    destination = Path.Combine(snapshotFolder, GetCollectionSnapshotName(file.Key,
                        DocumentEditHistorySnapshotStorage.LoadMetadata(file.Value).CreatedUtc));
                    if (!File.Exists(destination)) File.Move(file.Value, destination);
                }
                catch (Exception exception) when (exception is FileNotFoundException || exception is IOException
                    && destination != null && File.Exists(destination)) { }
                catch (Exception exception) when (exception is IOException || exception is InvalidDataException
                    || exception is UnauthorizedAccessException || exception is JsonException)
                {
                    Logger.Write("Collected snapshot '" + Path.GetFileName(file.Value) + "' not renamed. " + exception.Message, LogLevel.Warning);
                }
            }
            return snapshotFolder;
        }

        /// <summary>
        /// Maps version number to file path for files with the given extension whose names match
        /// CollectionFileName. The sorted keys give version order. If two files parse to the same
        /// version, the one enumerated last wins. NumberStyles.None rejects signs and spaces, and a
        /// version beyond int range fails TryParse, so that file is ignored.
        /// </summary>
        internal static SortedDictionary<int, string> GetCollectionFiles(string folder, string extension)
        {
            SortedDictionary<int, string> files = new SortedDictionary<int, string>();
            foreach (string file in Directory.EnumerateFiles(folder, "*" + extension))
            {
                Match match = CollectionFileName.Match(Path.GetFileNameWithoutExtension(file));
                int version;
                if (match.Success && int.TryParse(match.Groups[1].Value, NumberStyles.None, CultureInfo.InvariantCulture, out version))
                    files[version] = file;
            }
            return files;
        }

        /// <summary>
        /// Runs BuildCollectionLocked inside TextFileHelper.WithFileLock on database.lock in the
        /// folder. An exception from the build is captured in the callback and rethrown with its
        /// original stack after the lock call returns. An IOException with nothing captured comes
        /// from taking the lock itself, and the method then returns null.
        /// </summary>
        internal static DocumentEditHistoryCollectionBuild BuildCollection(string folder, int maxDegreeOfParallelism,
            Action<int, int, int> progress = null)
        {
            // The database and its rebuild workspace are received while holding this lock. Only
            // the successful replacement is retained, so interruption never leaves partial data.
            DocumentEditHistoryCollectionBuild result = null;
            // Holding the build's exception here lets the when filter tell a failure to take the
            // lock apart from a build failure that was itself an IOException; the latter is
            // rethrown and not swallowed.
            ExceptionDispatchInfo failure = null;
            try
            {
                TextFileHelper.WithFileLock(Path.Combine(folder, "database.lock"), _ =>
                {
                    try { result = BuildCollectionLocked(folder, maxDegreeOfParallelism, progress); }
                    catch (Exception exception) { failure = ExceptionDispatchInfo.Capture(exception); }
                });
            }
            catch (IOException) when (failure == null) { return null; }
            failure?.Throw();
            return result;
        }

        static DocumentEditHistoryCollectionBuild BuildCollectionLocked(string folder, int maxDegreeOfParallelism,
            Action<int, int, int> progress)
        {
            // Preparation runs first, so newly collected files are already moved and renamed when
            // the versions are enumerated from the subfolder.
            SortedDictionary<int, string> snapshots = GetCollectionFiles(PrepareCollectionSnapshots(folder),
                ".snapshot");
            // Total counts every snapshot file in the subfolder. Stored counts only those imported
            // by this call, so an up-to-date folder returns Stored 0.
            DocumentEditHistoryCollectionBuild build = new DocumentEditHistoryCollectionBuild { Total = snapshots.Count };
            if (snapshots.Count == 0) return build;
            string databasePath = GetDatabasePath(folder);
            // IsCurrent opens the file without Open's schema check. Any other user_version leads
            // to deletion of the database together with its rollback journal, so a stale journal
            // cannot be applied to the file that is created next.
            if (File.Exists(databasePath) && !IsCurrent(databasePath))
            {
                // The file cache contains readable snapshots in every supported historical format,
                // so the database is a disposable index and must not block format migrations.
                Logger.Write("History database of an earlier format is built again from the snapshot files. File: '" + databasePath + "'.", LogLevel.Info);
                File.Delete(databasePath);
                File.Delete(databasePath + "-journal");
            }
            // Versions whose source name is already in source_files are skipped, so a rerun
            // imports only new files. If v1 to v5 were imported and v6 and v7 arrived, versions
            // becomes [6, 7].
            HashSet<string> imported = GetImportedSourceNames(folder);
            List<int> versions = snapshots.Keys.Where(version => !imported.Contains(GetCollectionSourceName(version))).ToList();
            if (versions.Count == 0) return build;
            // A rebuild workspace left behind by an interrupted run is deleted before importing.
            string workspace = Path.Combine(folder, "rebuild");
            if (Directory.Exists(workspace)) Directory.Delete(workspace, true);
            // The newest file's region is passed to every read, so ReadCollectionSnapshot can fill
            // it into snapshots that carry none.
            string region = DocumentEditHistorySnapshotStorage.LoadMetadata(snapshots.Values.Last()).Document?.Region;
            Logger.Write(string.Format("History database update started. Snapshots: {0}. Oldest new version: {1}. Threads: {2}.",
                versions.Count, versions[0], maxDegreeOfParallelism), LogLevel.Info);
            Stopwatch duration = Stopwatch.StartNew();
            // next indexes the next file to start reading and oldest the next one to store. Before
            // each store, tasks are started until three are pending; then the oldest task is
            // awaited and stored. With five versions, the first pass starts reads 0, 1 and 2 and
            // stores 0, and the second starts 3 and stores 1. Storing stays in version order,
            // which Store relies on because it takes the last stored snapshot as the parent.
            Queue<Task<DocumentEditHistorySnapshot>> queue = new Queue<Task<DocumentEditHistorySnapshot>>();
            for (int next = 0, oldest = 0; oldest < versions.Count; oldest++)
            {
                while (next < versions.Count && queue.Count < CollectionReadAhead)
                {
                    // The version is copied into a variable local to each pass, so each lambda
                    // captures its own value and not the shared counter.
                    int version = versions[next++];
                    queue.Enqueue(Task.Run(() => ReadCollectionSnapshot(snapshots[version], version, region, maxDegreeOfParallelism)));
                }
                // Progress receives the 1-based position, the number of new versions and the
                // version number about to be stored.
                if (progress != null) progress(oldest + 1, versions.Count, versions[oldest]);
                // GetResult rethrows a read failure directly and ends the build. Snapshots stored
                // earlier in this loop have already committed their own transactions, and the next
                // run skips them through source_files.
                Store(folder, queue.Dequeue().GetAwaiter().GetResult(), GetCollectionSourceName(versions[oldest]), maxDegreeOfParallelism);
                build.Stored++;
            }
            // The user-filter index is brought up to date once after all inserts, so the first
            // range query does not have to rebuild it.
            PrepareUserFilterIndex(databasePath);
            Logger.Write(string.Format("History database updated. Snapshots stored: {0}. Total: {1}. Duration: '{2:hh\\:mm\\:ss}'. File: '{3}'.",
                versions.Count, snapshots.Count, duration.Elapsed, databasePath), LogLevel.Info);
            return build;
        }

        /// <summary>
        /// Runs on a worker task. Fills a missing CloudVersion from the file name version and a
        /// missing region, then computes the element hashes. That also fills ElementCache, so Store
        /// reuses these encodings instead of encoding again on the storing thread.
        /// </summary>
        static DocumentEditHistorySnapshot ReadCollectionSnapshot(string file, int version, string region, int maxDegreeOfParallelism)
        {
            DocumentEditHistorySnapshot snapshot = DocumentEditHistorySnapshotStorage.LoadSnapshot(file);
            snapshot.CloudVersion = snapshot.CloudVersion ?? version;
            snapshot.Document.Region = snapshot.Document.Region ?? region;
            GetElementHashes(snapshot.Elements, maxDegreeOfParallelism);
            return snapshot;
        }

        /// <summary>
        /// Returns the cached encoding when its private copy still equals the element field by
        /// field. Otherwise it builds a new copy, payload and hash, replaces the entry and sets
        /// encoded. The entry is removed before GetValue because the table accepts only one value
        /// per key; if another thread inserted first, GetValue returns that thread's entry.
        /// </summary>
        static CachedElement GetCachedElement(DocumentEditHistoryElementSnapshot element, out bool encoded)
        {
            encoded = false;
            CachedElement cached;
            if (ElementCache.TryGetValue(element, out cached) && SameElement(cached.Element, element)) return cached;

            CachedElement replacement = new CachedElement(element);
            ElementCache.Remove(element);
            cached = ElementCache.GetValue(element, _ => replacement);
            encoded = true;
            return cached;
        }

        /// <summary>
        /// Compares exactly the fields that EncodeElement writes, so elements that compare equal
        /// produce identical payloads and hashes. Strings use ordinal equality, and doubles compare
        /// by bit pattern through SameNumber.
        /// </summary>
        static bool SameElement(DocumentEditHistoryElementSnapshot first, DocumentEditHistoryElementSnapshot second)
        {
            if (first.ElementId != second.ElementId || first.UniqueId != second.UniqueId
                || first.VersionGuid != second.VersionGuid || first.GeometryDependencyVersion != second.GeometryDependencyVersion
                || first.CategoryId != second.CategoryId
                || first.CategoryName != second.CategoryName || first.BuiltInCategory != second.BuiltInCategory
                || first.LastChangedBy != second.LastChangedBy || first.CreatedBy != second.CreatedBy
                || first.CurrentOwner != second.CurrentOwner) return false;
            DocumentEditHistoryLocationSnapshot firstLocation = first.Location, secondLocation = second.Location;
            // Two null locations are equal; one null location and one present location are not.
            if (firstLocation == null || secondLocation == null) return firstLocation == secondLocation;
            if (firstLocation.Kind != secondLocation.Kind || firstLocation.IsCurveBound != secondLocation.IsCurveBound
                || !SameNumber(firstLocation.CurveLength, secondLocation.CurveLength)
                || firstLocation.Rotation.HasValue != secondLocation.Rotation.HasValue
                || firstLocation.Rotation.HasValue && !SameNumber(firstLocation.Rotation.Value, secondLocation.Rotation.Value)
                || !SamePoint(firstLocation.Point, secondLocation.Point)
                || !SamePoint(firstLocation.CurveStart, secondLocation.CurveStart)
                || !SamePoint(firstLocation.CurveEnd, secondLocation.CurveEnd)) return false;
            return firstLocation.BoundingBox == null || secondLocation.BoundingBox == null
                ? firstLocation.BoundingBox == secondLocation.BoundingBox
                : SamePoint(firstLocation.BoundingBox.Min, secondLocation.BoundingBox.Min)
                    && SamePoint(firstLocation.BoundingBox.Max, secondLocation.BoundingBox.Max);
        }

        /// <summary>
        /// Compares raw bits, so NaN equals the same NaN, while 0.0 and -0.0 differ. This matches
        /// the bytes BinaryWriter writes, whereas == would call 0.0 and -0.0 equal although their
        /// encodings differ.
        /// </summary>
        static bool SameNumber(double first, double second)
        {
            return BitConverter.DoubleToInt64Bits(first) == BitConverter.DoubleToInt64Bits(second);
        }

        static bool SamePoint(DocumentEditHistoryXyzSnapshot first, DocumentEditHistoryXyzSnapshot second)
        {
            return first == null || second == null ? first == second
                : SameNumber(first.X, second.X) && SameNumber(first.Y, second.Y) && SameNumber(first.Z, second.Z);
        }

        /// <summary>
        /// True only when the array starts with the four marker bytes that EncodeElement writes
        /// first; anything shorter than four bytes is rejected.
        /// </summary>
        static bool IsCompactElement(byte[] bytes)
        {
            return bytes.Length >= 4 && bytes[0] == (byte)'R' && bytes[1] == (byte)'X'
                && bytes[2] == (byte)'H' && bytes[3] == 2;
        }

        /// <summary>
        /// The 32 bytes after the marker, as uppercase hex without dashes, must equal the hash the
        /// payload is stored under. This catches a payload returned under the wrong key but does
        /// not recompute the checksum; DecodeElement does that.
        /// </summary>
        static void ValidateElementKey(byte[] bytes, string hash)
        {
            if (!IsCompactElement(bytes) || bytes.Length < 36 || BitConverter.ToString(bytes, 4, 32).Replace("-", string.Empty) != hash)
                throw new InvalidDataException("The compact element identity does not match its database key.");
        }

        /// <summary>
        /// Checks the key first and then fully decodes. It is used wherever a payload is read from
        /// the database together with its hash.
        /// </summary>
        static DocumentEditHistoryElementSnapshot ReadStoredElement(byte[] bytes, string hash)
        {
            ValidateElementKey(bytes, hash);
            return DecodeElement(bytes);
        }

        /// <summary>
        /// Layout after the envelope: Int64 ElementId, compact strings, Int64 CategoryId, more
        /// compact strings, then a presence flag and the optional location. DecodeElement reads the
        /// same order. Adding or reordering a field must change both, and it changes every hash, so
        /// new states no longer deduplicate against stored ones.
        /// </summary>
        static byte[] EncodeElement(DocumentEditHistoryElementSnapshot element)
        {
            using (MemoryStream stream = new MemoryStream(256))
            using (BinaryWriter writer = new BinaryWriter(stream, Encoding.UTF8, true))
            {
                // The first 36 bytes are an identity envelope: a format marker and a SHA-256
                // checksum of that marker and all later bytes.
                writer.Write(new byte[] { (byte)'R', (byte)'X', (byte)'H', 2 });
                // Thirty-two zero bytes reserve the identity slot. It is filled only after the
                // body is written, because the checksum covers that body.
                writer.Write(new byte[32]);
                writer.Write(element.ElementId);
                WriteCompactString(writer, element.UniqueId);
                WriteCompactString(writer, element.VersionGuid);
                WriteCompactString(writer, element.GeometryDependencyVersion);
                writer.Write(element.CategoryId);
                WriteCompactString(writer, element.CategoryName);
                WriteCompactString(writer, element.BuiltInCategory);
                WriteCompactString(writer, element.LastChangedBy);
                WriteCompactString(writer, element.CreatedBy);
                WriteCompactString(writer, element.CurrentOwner);
                DocumentEditHistoryLocationSnapshot location = element.Location;
                // Each optional part is preceded by a boolean presence flag, so the decoder knows
                // whether to read it.
                writer.Write(location != null);
                if (location != null)
                {
                    WriteCompactString(writer, location.Kind);
                    WritePoint(writer, location.Point);
                    WritePoint(writer, location.CurveStart);
                    WritePoint(writer, location.CurveEnd);
                    // CurveLength and IsCurveBound are always written, even when the location has
                    // no curve.
                    writer.Write(location.CurveLength);
                    writer.Write(location.IsCurveBound);
                    writer.Write(location.Rotation.HasValue);
                    if (location.Rotation.HasValue) writer.Write(location.Rotation.Value);
                    writer.Write(location.BoundingBox != null);
                    if (location.BoundingBox != null)
                    {
                        WritePoint(writer, location.BoundingBox.Min);
                        WritePoint(writer, location.BoundingBox.Max);
                    }
                }
                writer.Flush();
                byte[] bytes = stream.ToArray();
                // Copies the SHA-256 of marker and body into bytes 4 to 35. CachedElement.Hash is
                // this value in hex, so stored states are keyed by their content.
                Buffer.BlockCopy(ComputeElementIdentity(bytes), 0, bytes, 4, 32);
                return bytes;
            }
        }

        /// <summary>
        /// Writes a tag byte and then a body. Tag 0 is null, 1 is a length-prefixed UTF-8 string, 2
        /// a GUID as 16 bytes, 3 a GUID plus a dash and eight hex digits as 16 bytes and a UInt32,
        /// and 4 two key=value halves. A special form is used only when re-rendering reproduces the
        /// string exactly, so decoding is lossless; everything else falls back to tag 1.
        /// </summary>
        static void WriteCompactString(BinaryWriter writer, string value)
        {
            if (value == null) { writer.Write((byte)0); return; }
            Guid guid;
            // ToString("D") gives lowercase hex with hyphens. An uppercase GUID string fails this
            // comparison and is stored through tag 1, keeping its exact spelling.
            if (Guid.TryParseExact(value, "D", out guid) && value == guid.ToString("D"))
            {
                writer.Write((byte)2);
                writer.Write(guid.ToByteArray());
                return;
            }
            uint versionGuidId;
            // Length 45 is 36 GUID characters, a dash and eight hex digits. Rendering the number
            // with "x8" requires exactly eight lowercase digits, so a suffix in uppercase or with
            // fewer digits falls through to the later forms.
            if (value.Length == 45 && value[36] == '-' && Guid.TryParseExact(value.Substring(0, 36), "D", out guid)
                && uint.TryParse(value.Substring(37), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out versionGuidId)
                && value == guid.ToString("D") + "-" + versionGuidId.ToString("x8", CultureInfo.InvariantCulture))
            {
                writer.Write((byte)3);
                writer.Write(guid.ToByteArray());
                writer.Write(versionGuidId);
                return;
            }
            // Requires exactly one '|' and at least 40 characters. A string such as "a=1|b=2" is
            // too short and stays UTF-8.
            int boundary = value.IndexOf('|');
            if (boundary >= 0 && value.Length >= 40 && value.IndexOf('|', boundary + 1) < 0)
            {
                // Exactly this two-part parameter-table shape is represented by pairs. All other
                // strings continue through UTF-8, so no separator can become ambiguous data.
                string first = value.Substring(0, boundary), second = value.Substring(boundary + 1);
                // Each half must be empty or have '=' after at least one key character. The
                // decoder turns an empty key with an empty value back into an empty half, so a
                // half of "=" is excluded to keep the round trip exact.
                if ((first.Length == 0 || first.IndexOf('=') > 0) && (second.Length == 0 || second.IndexOf('=') > 0))
                {
                    writer.Write((byte)4);
                    // The halves contain no '|', so these recursive calls never choose tag 4
                    // again. Nesting stays at one level, which ReadCompactString enforces. Keys
                    // and values may still use the GUID forms.
                    foreach (string part in new[] { first, second })
                    {
                        int separator = part.IndexOf('=');
                        // The separator is missing only for an empty half, which is written as two
                        // empty strings.
                        WriteCompactString(writer, separator < 0 ? string.Empty : part.Substring(0, separator));
                        WriteCompactString(writer, separator < 0 ? string.Empty : part.Substring(separator + 1));
                    }
                    return;
                }
            }
            // BinaryWriter prefixes the UTF-8 bytes with their length in a 7-bit encoding, which
            // ReadString reads back.
            writer.Write((byte)1);
            writer.Write(value);
        }

        /// <summary>
        /// Inverse of WriteCompactString. depth counts tag 4 nesting: the four parts of a tag 4 are
        /// read at depth 1, and a tag 4 met there recurses to depth 2 and throws, so corrupt data
        /// cannot recurse without bound.
        /// </summary>
        static string ReadCompactString(BinaryReader reader, int depth = 0)
        {
            if (depth > 1) throw new InvalidDataException("The compact element contains invalid string nesting.");
            switch (reader.ReadByte())
            {
                case 0: return null;
                case 1: return reader.ReadString();
                // The Guid byte-array constructor restores the value written by ToByteArray.
                case 2: return new Guid(reader.ReadBytes(16)).ToString("D");
                case 3: return new Guid(reader.ReadBytes(16)).ToString("D") + "-" + reader.ReadUInt32().ToString("x8", CultureInfo.InvariantCulture);
                case 4:
                {
                    string firstKey = ReadCompactString(reader, depth + 1);
                    string firstValue = ReadCompactString(reader, depth + 1);
                    string secondKey = ReadCompactString(reader, depth + 1);
                    string secondValue = ReadCompactString(reader, depth + 1);
                    // Two empty parts rebuild an empty half, as written. Key "Width", value "2"
                    // and an empty second half give "Width=2|".
                    return (firstKey == string.Empty && firstValue == string.Empty ? string.Empty : firstKey + "=" + firstValue)
                        + "|"
                        + (secondKey == string.Empty && secondValue == string.Empty ? string.Empty : secondKey + "=" + secondValue);
                }
                default: throw new InvalidDataException("The compact element contains an unsupported string format.");
            }
        }

        /// <summary>
        /// A null point is a single false byte; otherwise a true byte and three doubles follow.
        /// </summary>
        static void WritePoint(BinaryWriter writer, DocumentEditHistoryXyzSnapshot point)
        {
            writer.Write(point != null);
            if (point != null) { writer.Write(point.X); writer.Write(point.Y); writer.Write(point.Z); }
        }

        /// <summary>
        /// C# evaluates arguments left to right, so X, Y and Z are read in the order they were
        /// written.
        /// </summary>
        static DocumentEditHistoryXyzSnapshot ReadPoint(BinaryReader reader)
        {
            return reader.ReadBoolean() ? new DocumentEditHistoryXyzSnapshot(reader.ReadDouble(), reader.ReadDouble(), reader.ReadDouble()) : null;
        }

        /// <summary>
        /// A new SHA256 instance per call means the parallel callers in ForElements never share
        /// one.
        /// </summary>
        static byte[] ComputeChecksum(byte[] bytes, int length)
        {
            using (SHA256 hash = SHA256.Create()) return hash.ComputeHash(bytes, 0, length);
        }

        /// <summary>
        /// Hashes the payload with the 32-byte identity slot cut out: bytes 0 to 3 and then
        /// everything from byte 36. A 100-byte payload hashes 68 bytes. The result does not depend
        /// on the slot's contents, so the same function serves to write and to verify. The payload
        /// must be at least 36 bytes long.
        /// </summary>
        static byte[] ComputeElementIdentity(byte[] bytes)
        {
            byte[] authenticated = new byte[bytes.Length - 32];
            Buffer.BlockCopy(bytes, 0, authenticated, 0, 4);
            Buffer.BlockCopy(bytes, 36, authenticated, 4, bytes.Length - 36);
            return ComputeChecksum(authenticated, authenticated.Length);
        }

        /// <summary>
        /// Verifies the checksum, reads the fields in EncodeElement's order and rejects trailing
        /// bytes. It then registers the new object in ElementCache with this payload and identity,
        /// so storing the decoded element again needs no re-encoding.
        /// </summary>
        static DocumentEditHistoryElementSnapshot DecodeElement(byte[] bytes)
        {
            using (MemoryStream stream = new MemoryStream(bytes, false))
            using (BinaryReader reader = new BinaryReader(stream, Encoding.UTF8))
            {
                // expected is recomputed from the body; actual is the same array, read at the
                // identity slot.
                byte[] expected = ComputeElementIdentity(bytes), actual = bytes;
                for (int i = 0; i < expected.Length; i++)
                    if (expected[i] != actual[4 + i]) throw new InvalidDataException("The compact element checksum failed verification.");
                stream.Position = 4;
                // The identity is kept in the same uppercase hex form used for database keys.
                string identity = BitConverter.ToString(reader.ReadBytes(32)).Replace("-", string.Empty);
                DocumentEditHistoryElementSnapshot element = new DocumentEditHistoryElementSnapshot
                {
                    ElementId = reader.ReadInt64(),
                    UniqueId = ReadCompactString(reader),
                    VersionGuid = ReadCompactString(reader),
                    GeometryDependencyVersion = ReadCompactString(reader),
                    CategoryId = reader.ReadInt64(),
                    CategoryName = ReadCompactString(reader),
                    BuiltInCategory = ReadCompactString(reader),
                    LastChangedBy = ReadCompactString(reader),
                    CreatedBy = ReadCompactString(reader),
                    CurrentOwner = ReadCompactString(reader)
                };
                if (reader.ReadBoolean())
                {
                    DocumentEditHistoryLocationSnapshot location = new DocumentEditHistoryLocationSnapshot
                    {
                        Kind = ReadCompactString(reader),
                        Point = ReadPoint(reader),
                        CurveStart = ReadPoint(reader),
                        CurveEnd = ReadPoint(reader),
                        CurveLength = reader.ReadDouble(),
                        IsCurveBound = reader.ReadBoolean()
                    };
                    if (reader.ReadBoolean()) location.Rotation = reader.ReadDouble();
                    if (reader.ReadBoolean())
                        location.BoundingBox = new DocumentEditHistoryBoundingBoxSnapshot { Min = ReadPoint(reader), Max = ReadPoint(reader) };
                    element.Location = location;
                }
                // Any unread byte means the layout differs from the one that was written.
                if (stream.Position != bytes.Length) throw new InvalidDataException("The compact element contains trailing data.");
                // The element was just created, so no cache entry exists yet and Add cannot
                // collide.
                ElementCache.Add(element, new CachedElement(element, bytes, identity));
                return element;
            }
        }

        internal static string GetDatabasePath(string directory)
        {
            return Path.Combine(directory, FileName);
        }

        /// <summary>
        /// A reference is the database path, '|' and the snapshot id, as Store returns it. This
        /// returns the text before the first '|'; Substring throws when there is none.
        /// </summary>
        internal static string GetReferencedDatabasePath(string reference)
        {
            return reference.Substring(0, reference.IndexOf('|'));
        }

        /// <summary>
        /// Opens without Open's checks and returns true only when user_version is 3. An empty
        /// database reports 0 and is therefore not current.
        /// </summary>
        internal static bool IsCurrent(string path)
        {
            using (DocumentEditHistoryDatabaseConnection connection = new DocumentEditHistoryDatabaseConnection(path, true))
            using (DocumentEditHistoryDatabaseConnection.Statement statement = connection.Prepare("PRAGMA user_version", Array.Empty<object>()))
                return statement.Read() && statement.Integer(0) == 3L;
        }

        /// <summary>
        /// Copies an external database to a temporary file and checks its format, document name and
        /// identity. A match replaces the directory's database. EarlierFormat and OtherName return
        /// before anything is replaced. A database with the same model name but another identity is
        /// adopted: its identity is rewritten and the old one is recorded as a predecessor. The
        /// finally block removes the temporary file whenever it was not moved.
        /// </summary>
        internal static DocumentEditHistoryDatabaseImport Import(string sourcePath, string directory, string identity, string modelName)
        {
            Directory.CreateDirectory(directory);
            // A unique name in the target directory keeps the later Replace or Move on one volume
            // and never clashes with another import.
            string temporaryPath = Path.Combine(directory, "import-" + Guid.NewGuid().ToString("N") + ".sqlite");
            try
            {
                // Copying makes every opening validation a direct read and avoids equivalent code
                // paths for the file-cache and database histories.
                File.Copy(sourcePath, temporaryPath);
                if (!IsCurrent(temporaryPath)) return DocumentEditHistoryDatabaseImport.EarlierFormat;
                bool predecessor;
                using (DocumentEditHistoryDatabaseConnection imported = Open(temporaryPath, true))
                {
                    string sourceIdentity = null, sourceName = null;
                    using (DocumentEditHistoryDatabaseConnection.Statement statement = imported.Prepare("SELECT identity FROM document", Array.Empty<object>()))
                        if (statement.Read()) sourceIdentity = statement.Text(0);
                    // The model name comes from the metadata of the snapshot with the highest
                    // sequence, that is, the last one stored.
                    using (DocumentEditHistoryDatabaseConnection.Statement statement = imported.Prepare("SELECT metadata FROM snapshots ORDER BY sequence DESC LIMIT 1", Array.Empty<object>()))
                        if (statement.Read()) sourceName = Deserialize<DocumentEditHistorySnapshot>(statement.Bytes(0)).Document?.DocumentTitle;
                    if (sourceIdentity == null || sourceName == null)
                        throw new InvalidDataException("The database contains no document history.");
                    // Names are compared after trimming and removing a trailing ".rvt", ignoring
                    // case, so "Tower.rvt" matches " tower ".
                    if (!string.Equals(NormalizeModelName(sourceName), NormalizeModelName(modelName), StringComparison.OrdinalIgnoreCase))
                        return DocumentEditHistoryDatabaseImport.OtherName;
                    predecessor = !string.Equals(sourceIdentity, identity, StringComparison.OrdinalIgnoreCase);
                    if (predecessor)
                    {
                        // The rewritten identity lets EnsureDocumentIdentity accept later Store
                        // calls for the current document. The predecessors row keeps the imported
                        // snapshots visible through GetDocumentIdentities.
                        imported.Execute("BEGIN IMMEDIATE", Array.Empty<object>());
                        imported.Execute("UPDATE document SET identity=?", identity);
                        imported.Execute("INSERT OR IGNORE INTO predecessors(identity) VALUES(?)", sourceIdentity);
                        imported.Execute("COMMIT", Array.Empty<object>());
                    }
                }
                string destination = GetDatabasePath(directory);
                // File.Replace swaps the existing database for the imported one without keeping a
                // backup; a new directory uses a plain move.
                if (File.Exists(destination)) File.Replace(temporaryPath, destination, null);
                else File.Move(temporaryPath, destination);
                return predecessor ? DocumentEditHistoryDatabaseImport.AddedPredecessor : DocumentEditHistoryDatabaseImport.Imported;
            }
            finally { if (File.Exists(temporaryPath)) File.Delete(temporaryPath); }
        }

        /// <summary>
        /// Null is treated as empty, so a missing title normalizes to an empty string.
        /// </summary>
        static string NormalizeModelName(string name)
        {
            name = (name ?? string.Empty).Trim();
            return name.EndsWith(".rvt", StringComparison.OrdinalIgnoreCase) ? name.Substring(0, name.Length - 4) : name;
        }

        /// <summary>
        /// True when the document matches the identity directly, or when its CloudModelGuid is one
        /// of the identities in the directory's database. False for a null document or when no
        /// database exists.
        /// </summary>
        internal static bool IsDocumentCompatible(string directory, string identity, DocumentEditHistoryDocumentSnapshot document)
        {
            if (document == null) return false;
            if (document.MatchesIdentity(identity)) return true;
            string path = GetDatabasePath(directory);
            if (!File.Exists(path)) return false;
            using (DocumentEditHistoryDatabaseConnection database = Open(path, false))
                return GetDocumentIdentities(database, identity).Contains(document.CloudModelGuid ?? string.Empty);
        }

        /// <summary>
        /// Starts with the current identity and adds each recorded predecessor, all compared
        /// ignoring case.
        /// </summary>
        static HashSet<string> GetDocumentIdentities(DocumentEditHistoryDatabaseConnection database, string identity)
        {
            HashSet<string> identities = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { identity };
            using (DocumentEditHistoryDatabaseConnection.Statement statement = database.Prepare("SELECT identity FROM predecessors", Array.Empty<object>()))
                while (statement.Read()) identities.Add(statement.Text(0));
            return identities;
        }

        /// <summary>
        /// Cheap fingerprint, snapshot count, highest sequence and predecessor count joined by
        /// colons, that changes whenever a snapshot is stored or a predecessor is imported. Twelve
        /// snapshots, highest sequence 12 and one predecessor give "12:12:1". An empty string means
        /// no database.
        /// </summary>
        internal static string GetRevision(string directory)
        {
            string path = GetDatabasePath(directory);
            if (!File.Exists(path)) return string.Empty;
            using (DocumentEditHistoryDatabaseConnection database = Open(path, false))
            using (DocumentEditHistoryDatabaseConnection.Statement statement = database.Prepare("SELECT COUNT(*), MAX(sequence), (SELECT COUNT(*) FROM predecessors) FROM snapshots", Array.Empty<object>()))
            {
                statement.Read();
                return statement.Integer(0) + ":" + statement.Integer(1) + ":" + statement.Integer(2);
            }
        }

        /// <summary>
        /// Lists snapshots by creation time, then id, keeping those whose identity is current or a
        /// predecessor. Each row's metadata is decompressed to filter it. FilePath is a reference
        /// usable by LoadSnapshot and LoadMetadata, and IsPredecessor marks snapshots of an earlier
        /// identity.
        /// </summary>
        internal static IReadOnlyList<DocumentEditHistorySnapshotInfo> GetSnapshotInfos(string directory, string identity)
        {
            List<DocumentEditHistorySnapshotInfo> infos = new List<DocumentEditHistorySnapshotInfo>();
            string path = GetDatabasePath(directory);
            if (!File.Exists(path)) return infos;
            using (DocumentEditHistoryDatabaseConnection database = Open(path, false))
            using (DocumentEditHistoryDatabaseConnection.Statement statement = database.Prepare("SELECT id, created_ticks, metadata FROM snapshots ORDER BY created_ticks, id", Array.Empty<object>()))
            {
                HashSet<string> identities = GetDocumentIdentities(database, identity);
                while (statement.Read())
                {
                    DocumentEditHistorySnapshot snapshot = Deserialize<DocumentEditHistorySnapshot>(statement.Bytes(2));
                    if (identities.Contains(snapshot.Document?.CloudModelGuid ?? string.Empty))
                        infos.Add(new DocumentEditHistorySnapshotInfo
                        {
                            FilePath = path + "|" + statement.Text(0),
                            SnapshotId = statement.Text(0),
                            CreatedUtc = new DateTime(statement.Integer(1), DateTimeKind.Utc),
                            IsPredecessor = !snapshot.Document.MatchesIdentity(identity),
                            CloudVersion = snapshot.CloudVersion,
                            SyncedBy = snapshot.CreatedByRevitUserName ?? string.Empty
                        });
                }
            }
            return infos;
        }

        /// <summary>
        /// Returns an empty set when the database is missing or of another format, so every
        /// collected file counts as new.
        /// </summary>
        internal static HashSet<string> GetImportedSourceNames(string directory)
        {
            HashSet<string> names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            string path = GetDatabasePath(directory);
            if (!File.Exists(path) || !IsCurrent(path)) return names;
            using (DocumentEditHistoryDatabaseConnection database = Open(path, true))
            using (DocumentEditHistoryDatabaseConnection.Statement statement = database.Prepare("SELECT name FROM source_files", Array.Empty<object>()))
                while (statement.Read()) names.Add(statement.Text(0));
            return names;
        }

        /// <summary>
        /// Validates and hashes outside the transaction, then works inside one write transaction.
        /// If the snapshot id is already stored, its content hash must match; only the source name
        /// is recorded. Otherwise the snapshot is inserted with the highest-sequence snapshot as
        /// parent, and only elements that differ from current_states are written. Returns the
        /// reference "&lt;path&gt;|&lt;id&gt;".
        /// </summary>
        internal static string Store(string directory, DocumentEditHistorySnapshot snapshot, string sourceName, int maxDegreeOfParallelism = 1)
        {
            Validate(snapshot);
            Directory.CreateDirectory(directory);
            string path = GetDatabasePath(directory);
            // The same metadata bytes feed the content hash and the compressed copy that is
            // stored.
            byte[] metadata = GetMetadata(snapshot);
            // Validate has already proved the unique ids distinct, so ToDictionary cannot throw on
            // duplicates.
            Dictionary<string, DocumentEditHistoryElementSnapshot> elements = snapshot.Elements.ToDictionary(x => x.UniqueId, StringComparer.Ordinal);
            Dictionary<string, string> hashes = GetElementHashes(snapshot.Elements, maxDegreeOfParallelism);
            // Covers the metadata and every unique id and state hash, so re-storing an id with any
            // differing element or metadata value is detected below.
            string contentHash = GetContentHash(metadata, hashes);
            string documentIdentity = snapshot.Document.CloudModelGuid;
            long created = snapshot.CreatedUtc.ToUniversalTime().Ticks;
            using (DocumentEditHistoryDatabaseConnection database = Open(path, true))
            {
                database.Execute(string.Format("PRAGMA cache_size=-{0}", StoreCacheKibibytes), Array.Empty<object>());
                // BEGIN IMMEDIATE takes the write lock before anything is read. No other writer
                // can change the newest snapshot or current_states between these reads and the
                // inserts.
                database.Execute("BEGIN IMMEDIATE", Array.Empty<object>());
                EnsureDocumentIdentity(database, documentIdentity);
                // Storing an id again is idempotent when its content matches; a mismatch throws,
                // and the transaction is left uncommitted.
                using (DocumentEditHistoryDatabaseConnection.Statement statement = database.Prepare("SELECT content_hash FROM snapshots WHERE id=?", snapshot.SnapshotId))
                    if (statement.Read())
                    {
                        if (!string.Equals(statement.Text(0), contentHash, StringComparison.Ordinal))
                            throw new InvalidDataException("A document history snapshot ID has conflicting content.");
                        AddSourceName(database, sourceName, snapshot.SnapshotId);
                        database.Execute("COMMIT", Array.Empty<object>());
                        return path + "|" + snapshot.SnapshotId;
                    }
                // The parent is chosen by insertion sequence, not by creation time.
                string parent = null;
                using (DocumentEditHistoryDatabaseConnection.Statement statement = database.Prepare("SELECT id FROM snapshots ORDER BY sequence DESC LIMIT 1", Array.Empty<object>()))
                    if (statement.Read()) parent = statement.Text(0);
                string chronologicalPrevious = null;
                // The snapshot directly before this one in creation time, with ties broken by id
                // in the same order that IsUserFilterIndexCurrent walks.
                using (DocumentEditHistoryDatabaseConnection.Statement statement = database.Prepare("SELECT id FROM snapshots WHERE created_ticks<? OR (created_ticks=? AND id<?) ORDER BY created_ticks DESC,id DESC LIMIT 1",
                    created, created, snapshot.SnapshotId))
                    if (statement.Read()) chronologicalPrevious = statement.Text(0);
                // Both values are null for the first snapshot. When they agree, current_states is
                // this snapshot's true predecessor in time, and user-filter rows are written now.
                // Storing an older snapshot after v5 gives parent v5 but a different time
                // predecessor, so its rows are left for PrepareUserFilterIndex.
                bool immediate = string.Equals(parent, chronologicalPrevious, StringComparison.Ordinal);
                Dictionary<string, string> previous = new Dictionary<string, string>(StringComparer.Ordinal);
                using (DocumentEditHistoryDatabaseConnection.Statement statement = database.Prepare("SELECT unique_id, state_hash FROM current_states", Array.Empty<object>()))
                    while (statement.Read()) previous.Add(statement.Text(0), statement.Text(1));
                // Keeps elements that are new or whose hash differs; unchanged elements write
                // nothing. Ten thousand elements with three edits and one addition produce four
                // rows.
                KeyValuePair<string, string>[] changed = hashes.Where(x => { string old; return !previous.TryGetValue(x.Key, out old) || old != x.Value; }).ToArray();
                // Payloads come from the cache that GetElementHashes filled, in parallel for large
                // sets, before the SQL writes below run one after another.
                byte[][] pendingPayloads = new byte[changed.Length][];
                ForElements(changed.Length, maxDegreeOfParallelism, i =>
                {
                    bool ignored;
                    pendingPayloads[i] = GetCachedElement(elements[changed[i].Key], out ignored).Payload;
                });
                // Metadata is stored gzip-compressed; element_count is copied from the snapshot.
                database.Execute("INSERT INTO snapshots(id, parent_id, created_ticks, metadata, content_hash, element_count) VALUES(?,?,?,?,?,?)",
                    snapshot.SnapshotId, parent, created, Compress(metadata), contentHash, snapshot.ElementCount);
                using (DocumentEditHistoryDatabaseConnection.Statement insertState = database.Prepare("INSERT OR IGNORE INTO states(hash, payload) VALUES(?,?)", Array.Empty<object>()))
                using (DocumentEditHistoryDatabaseConnection.Statement lookup = database.Prepare("INSERT OR IGNORE INTO element_lookup(element_id,category_id,unique_id) VALUES(?,?,?)", Array.Empty<object>()))
                using (DocumentEditHistoryDatabaseConnection.Statement insertChange = database.Prepare("INSERT INTO changes(snapshot_id, unique_id, state_hash) VALUES(?,?,?)", Array.Empty<object>()))
                using (DocumentEditHistoryDatabaseConnection.Statement updateCurrent = database.Prepare("INSERT OR REPLACE INTO current_states(unique_id, state_hash) VALUES(?,?)", Array.Empty<object>()))
                using (DocumentEditHistoryDatabaseConnection.Statement loadState = database.Prepare("SELECT payload FROM states WHERE hash=?", Array.Empty<object>()))
                using (DocumentEditHistoryDatabaseConnection.Statement insertUser = database.Prepare(InsertUserRecordSql, Array.Empty<object>()))
                using (DocumentEditHistoryDatabaseConnection.Statement insertFilter = database.Prepare(InsertUserFilterChangeSql, Array.Empty<object>()))
                {
                    for (int i = 0; i < changed.Length; i++)
                    {
                        KeyValuePair<string, string> item = changed[i];
                        // OR IGNORE keeps a state that any snapshot already stored exactly once,
                        // which is the deduplication across snapshots.
                        insertState.Bind(item.Value, pendingPayloads[i]);
                        insertState.Read();
                        DocumentEditHistoryElementSnapshot element = elements[item.Key];
                        // The user record is keyed by state hash, so each distinct state has one
                        // row of its creator, owner and last editor.
                        WriteUserRecord(insertUser, item.Value, element);
                        if (immediate)
                        {
                            // The previous state is decoded from its stored payload so that
                            // WriteUserFilterChange can measure how far the element changed.
                            DocumentEditHistoryElementSnapshot oldElement = null;
                            string oldHash;
                            if (previous.TryGetValue(item.Key, out oldHash))
                            {
                                loadState.Bind(oldHash);
                                if (loadState.Read()) oldElement = ReadStoredElement(loadState.Bytes(0), oldHash);
                            }
                            WriteUserFilterChange(snapshot, oldElement, element, insertFilter);
                        }
                        // Every combination of element id, category id and unique id ever seen is
                        // recorded for the fallback in LoadElementHistory.
                        lookup.Bind(element.ElementId, element.CategoryId, element.UniqueId);
                        lookup.Read();
                        insertChange.Bind(snapshot.SnapshotId, item.Key, item.Value);
                        insertChange.Read();
                        // current_states always holds the newest stored state of each element,
                        // which the next Store compares against.
                        updateCurrent.Bind(item.Key, item.Value);
                        updateCurrent.Read();
                    }
                    // After removing every id in this snapshot, the ids left are elements deleted
                    // since the last store. Each gets a change row with a null state_hash and
                    // leaves current_states.
                    foreach (string unique in hashes.Keys) previous.Remove(unique);
                    foreach (string unique in previous.Keys)
                    {
                        insertChange.Bind(snapshot.SnapshotId, unique, null);
                        insertChange.Read();
                        database.Execute("DELETE FROM current_states WHERE unique_id=?", unique);
                    }
                }
                AddSourceName(database, sourceName, snapshot.SnapshotId);
                // Marks this snapshot's user-filter rows as written against its time predecessor,
                // so IsUserFilterIndexCurrent accepts it without a rebuild.
                if (immediate)
                    database.Execute("INSERT OR REPLACE INTO user_filter_snapshots(snapshot_id,previous_id,version) VALUES(?,?,?)",
                        snapshot.SnapshotId, chronologicalPrevious, UserFilterIndexVersion);
                database.Execute("COMMIT", Array.Empty<object>());
            }
            return path + "|" + snapshot.SnapshotId;
        }

        /// <summary>
        /// Returns metadata only, with no element rows, or null when the snapshot id is unknown.
        /// </summary>
        internal static DocumentEditHistorySnapshot LoadMetadata(string reference)
        {
            string path, snapshotId;
            SplitReference(reference, out path, out snapshotId);
            using (DocumentEditHistoryDatabaseConnection database = Open(path, false))
                return LoadMetadata(database, snapshotId);
        }

        static DocumentEditHistorySnapshot LoadMetadata(DocumentEditHistoryDatabaseConnection database, string snapshotId)
        {
            using (DocumentEditHistoryDatabaseConnection.Statement statement = database.Prepare("SELECT metadata FROM snapshots WHERE id=?", snapshotId))
                return statement.Read() ? Deserialize<DocumentEditHistorySnapshot>(statement.Bytes(0)) : null;
        }

        /// <summary>
        /// Metadata and payloads are read inside one read transaction, so a concurrent Store cannot
        /// change current_states between the queries. Decoding happens after the connection closes,
        /// in parallel for large snapshots.
        /// </summary>
        internal static DocumentEditHistorySnapshot LoadSnapshot(string reference, int maxDegreeOfParallelism = 1)
        {
            string path, snapshotId;
            SplitReference(reference, out path, out snapshotId);
            DocumentEditHistorySnapshot snapshot;
            List<byte[]> payloads;
            using (DocumentEditHistoryDatabaseConnection database = Open(path, false))
            {
                database.Execute("BEGIN", Array.Empty<object>());
                snapshot = ReadSnapshot(database, snapshotId, out payloads);
                database.Execute("COMMIT", Array.Empty<object>());
            }
            return RestoreSnapshot(snapshot, payloads, maxDegreeOfParallelism);
        }

        /// <summary>
        /// The newest snapshot by sequence is read straight from current_states. Any other snapshot
        /// collects its ancestors and, for each element, takes the change with the highest ancestor
        /// sequence; the inner join to states drops elements whose latest change is a deletion. An
        /// element changed in s1 and s3 and deleted in s4 rebuilds to its s3 state at s3 and is
        /// absent at s4.
        /// </summary>
        static DocumentEditHistorySnapshot ReadSnapshot(DocumentEditHistoryDatabaseConnection database, string snapshotId,
            out List<byte[]> payloads)
        {
            DocumentEditHistorySnapshot snapshot = LoadMetadata(database, snapshotId)
                ?? throw new InvalidDataException("The document history snapshot is missing.");
            payloads = new List<byte[]>();
            bool current;
            using (DocumentEditHistoryDatabaseConnection.Statement statement = database.Prepare("SELECT id FROM snapshots ORDER BY sequence DESC LIMIT 1", Array.Empty<object>()))
                current = statement.Read() && statement.Text(0) == snapshotId;
            string sql = current
                ? "SELECT st.payload,st.hash FROM current_states c JOIN states st ON st.hash=c.state_hash"
                : AncestorsSql + "SELECT st.payload,st.hash FROM (SELECT c.unique_id, MAX(a.sequence) AS sequence FROM changes c JOIN ancestors a ON a.id=c.snapshot_id GROUP BY c.unique_id) latest JOIN snapshots s ON s.sequence=latest.sequence JOIN changes c ON c.snapshot_id=s.id AND c.unique_id=latest.unique_id JOIN states st ON st.hash=c.state_hash";
            using (DocumentEditHistoryDatabaseConnection.Statement statement = database.Prepare(sql, current ? Array.Empty<object>() : new object[] { snapshotId }))
                while (statement.Read())
                {
                    byte[] bytes = statement.Bytes(0);
                    // Only the key is checked here; the full checksum is verified when
                    // RestoreSnapshot decodes the payload.
                    ValidateElementKey(bytes, statement.Text(1));
                    payloads.Add(bytes);
                }
            return snapshot;
        }

        /// <summary>
        /// Appends the decoded elements to the metadata object, in query row order, and runs
        /// Validate. Rows that do not add up to ElementCount, or repeated unique ids, raise
        /// InvalidDataException.
        /// </summary>
        static DocumentEditHistorySnapshot RestoreSnapshot(DocumentEditHistorySnapshot snapshot, List<byte[]> payloads, int maxDegreeOfParallelism)
        {
            DocumentEditHistoryElementSnapshot[] restored = new DocumentEditHistoryElementSnapshot[payloads.Count];
            ForElements(restored.Length, maxDegreeOfParallelism, i => restored[i] = DecodeElement(payloads[i]));
            snapshot.Elements.AddRange(restored);
            Validate(snapshot);
            return snapshot;
        }

        /// <summary>
        /// Turns a dictionary holding the parent's elements into this snapshot's elements by
        /// applying its change rows. Returns false without changes when the references name
        /// different databases, or when the stored parent of the snapshot is not parentId, so the
        /// caller can load the snapshot in full.
        /// </summary>
        internal static bool TryApplySnapshotChanges(string reference, string parentReference, Dictionary<string, DocumentEditHistoryElementSnapshot> elements,
            ISet<string> changedUniqueIds = null, Action<DocumentEditHistoryElementSnapshot, DocumentEditHistoryElementSnapshot> onChange = null)
        {
            string path, snapshotId, parentPath, parentId;
            SplitReference(reference, out path, out snapshotId);
            SplitReference(parentReference, out parentPath, out parentId);
            if (!string.Equals(path, parentPath, StringComparison.OrdinalIgnoreCase)) return false;
            using (DocumentEditHistoryDatabaseConnection database = Open(path, false))
                return TryApplySnapshotChanges(database, snapshotId, parentId, elements, changedUniqueIds, onChange);
        }

        static bool TryApplySnapshotChanges(DocumentEditHistoryDatabaseConnection database, string snapshotId, string parentId,
            Dictionary<string, DocumentEditHistoryElementSnapshot> elements, ISet<string> changedUniqueIds,
            Action<DocumentEditHistoryElementSnapshot, DocumentEditHistoryElementSnapshot> onChange)
        {
            // The stored parent must equal parentId exactly, by ordinal comparison.
            using (DocumentEditHistoryDatabaseConnection.Statement statement = database.Prepare("SELECT parent_id FROM snapshots WHERE id=?", snapshotId))
                if (!statement.Read() || !string.Equals(statement.Text(0), parentId, StringComparison.Ordinal)) return false;
            using (DocumentEditHistoryDatabaseConnection.Statement statement = database.Prepare(
                "SELECT c.unique_id,c.state_hash,st.payload FROM changes c LEFT JOIN states st ON st.hash=c.state_hash WHERE c.snapshot_id=?", snapshotId))
                while (statement.Read())
                {
                    string unique = statement.Text(0);
                    if (changedUniqueIds != null) changedUniqueIds.Add(unique);
                    DocumentEditHistoryElementSnapshot before;
                    elements.TryGetValue(unique, out before);
                    // A null state_hash marks a deletion. onChange sees the before state (null for
                    // a new element) and the after state (null when deleted) before the dictionary
                    // is updated.
                    DocumentEditHistoryElementSnapshot after = statement.Text(1) == null ? null
                        : ReadStoredElement(statement.Bytes(2), statement.Text(1));
                    if (onChange != null) onChange(before, after);
                    if (after == null) elements.Remove(unique);
                    else elements[unique] = after;
                }
            return true;
        }

        /// <summary>
        /// Writes nothing when the element is absent, or when the distance is not positive and the
        /// comparison does not report a change that always counts. Otherwise it writes a kind 0 row
        /// for the last editor. An element with no previous state and a creator also gets a kind 1
        /// row with distance 0 and the always flag, so its creator matches at any tolerance.
        /// </summary>
        static void WriteUserFilterChange(DocumentEditHistorySnapshot snapshot, DocumentEditHistoryElementSnapshot previous,
            DocumentEditHistoryElementSnapshot observed, DocumentEditHistoryDatabaseConnection.Statement insert)
        {
            if (observed == null) return;
            bool always;
            double distance = DocumentEditHistoryCompareService.GetChangeDistanceFeet(previous, observed, out always);
            if (!always && distance <= 0) return;
            void Write(int kind, string user, bool changed, string delta)
            {
                insert.Bind(snapshot.SnapshotId, observed.UniqueId, kind, user, snapshot.Document.CloudModelGuid,
                    snapshot.CreatedUtc.ToUniversalTime().Ticks, changed ? 1 : 0, delta);
                insert.Read();
            }
            // "R" writes a text that round-trips the double; the REAL column affinity turns it
            // back into a number for the tolerance comparison.
            Write(0, observed.LastChangedBy ?? string.Empty, always, distance.ToString("R", CultureInfo.InvariantCulture));
            if (previous == null && !string.IsNullOrWhiteSpace(observed.CreatedBy))
                Write(1, observed.CreatedBy, true, "0");
        }

        /// <summary>
        /// Walks snapshots by creation time, then id. The index is current only when every snapshot
        /// has a row with the current version and a previous_id equal to the snapshot before it.
        /// Storing an older snapshot later shifts the chain, so the next snapshot's previous_id no
        /// longer matches and a rebuild follows.
        /// </summary>
        static bool IsUserFilterIndexCurrent(DocumentEditHistoryDatabaseConnection database)
        {
            string previous = null;
            using (DocumentEditHistoryDatabaseConnection.Statement statement = database.Prepare(
                "SELECT s.id,i.snapshot_id,i.previous_id,i.version FROM snapshots s LEFT JOIN user_filter_snapshots i ON i.snapshot_id=s.id ORDER BY s.created_ticks,s.id",
                Array.Empty<object>()))
                while (statement.Read())
                {
                    if (statement.Text(1) == null || statement.Integer(3) != UserFilterIndexVersion
                        || !string.Equals(statement.Text(2), previous, StringComparison.Ordinal)) return false;
                    previous = statement.Text(0);
                }
            return true;
        }

        /// <summary>
        /// A read-only scan runs first, so the usual call costs one query. A rebuild walks the
        /// chain: snapshots whose row is current only advance previous, and each stale snapshot is
        /// redone in its own transaction. Its rows are deleted and recomputed by applying its
        /// change rows to the previous inventory, or by comparing full inventories when its stored
        /// parent is not its time predecessor.
        /// </summary>
        internal static void PrepareUserFilterIndex(string databasePath)
        {
            object gate = UserFilterIndexLocks.GetOrAdd(Path.GetFullPath(databasePath), _ => new object());
            lock (gate)
            {
                using (DocumentEditHistoryDatabaseConnection scan = Open(databasePath, false))
                    if (IsUserFilterIndexCurrent(scan)) return;
                using (DocumentEditHistoryDatabaseConnection database = Open(databasePath, true))
                {
                    // Current-state inventories are supplied within the same transaction. No
                    // earlier contribution is inferred from another snapshot's contents.
                    Dictionary<string, DocumentEditHistoryElementSnapshot> ReadInventory(string id)
                    {
                        List<byte[]> payloads;
                        DocumentEditHistorySnapshot metadata = ReadSnapshot(database, id, out payloads);
                        return DocumentEditHistoryCompareService.CreateElementDictionary(
                            RestoreSnapshot(metadata, payloads, 1).Elements);
                    }
                    List<Tuple<string, string, string, long>> graph = new List<Tuple<string, string, string, long>>();
                    using (DocumentEditHistoryDatabaseConnection.Statement statement = database.Prepare(
                        "SELECT s.id,i.snapshot_id,i.previous_id,i.version FROM snapshots s LEFT JOIN user_filter_snapshots i ON i.snapshot_id=s.id ORDER BY s.created_ticks,s.id",
                        Array.Empty<object>()))
                        while (statement.Read()) graph.Add(new Tuple<string, string, string, long>(
                            statement.Text(0), statement.Text(1), statement.Text(2), statement.Integer(3)));
                    // inventory holds the elements of snapshot inventoryId. Consecutive stale
                    // snapshots reuse it, so each costs one diff.
                    string previous = null, inventoryId = null;
                    Dictionary<string, DocumentEditHistoryElementSnapshot> inventory = null;
                    using (DocumentEditHistoryDatabaseConnection.Statement userFilter = database.Prepare(InsertUserFilterChangeSql, Array.Empty<object>()))
                        foreach (Tuple<string, string, string, long> item in graph)
                        {
                            if (item.Item2 != null && item.Item4 == UserFilterIndexVersion 
                                && string.Equals(item.Item3, previous, StringComparison.Ordinal))
                            {
                                previous = item.Item1;
                                continue;
                            }
                            database.Execute("BEGIN IMMEDIATE", Array.Empty<object>());
                            try
                            {
                                // Reloads when the held inventory is not the time predecessor, for
                                // example after current snapshots were skipped; the first snapshot
                                // starts from an empty one.
                                if (inventory == null || inventoryId != previous)
                                    inventory = previous == null ? new Dictionary<string, DocumentEditHistoryElementSnapshot>(StringComparer.Ordinal)
                                        : ReadInventory(previous);
                                DocumentEditHistorySnapshot metadata = LoadMetadata(database, item.Item1);
                                database.Execute("DELETE FROM user_filter_changes WHERE snapshot_id=?", item.Item1);
                                // On success the inventory has been turned into this snapshot's
                                // elements and a row is written for each changed element.
                                if (!TryApplySnapshotChanges(database, item.Item1, previous, inventory, null,
                                    (before, after) => WriteUserFilterChange(metadata, before, after, userFilter)))
                                {
                                    // The parent is not the time predecessor, so the whole
                                    // snapshot is rebuilt and each element is compared with its
                                    // state in the predecessor. Elements absent from this snapshot
                                    // produce no row.
                                    Dictionary<string, DocumentEditHistoryElementSnapshot> next = ReadInventory(item.Item1);
                                    foreach (DocumentEditHistoryElementSnapshot observed in next.Values)
                                    {
                                        DocumentEditHistoryElementSnapshot before;
                                        inventory.TryGetValue(observed.UniqueId, out before);
                                        WriteUserFilterChange(metadata, before, observed, userFilter);
                                    }
                                    inventory = next;
                                }
                                database.Execute("INSERT OR REPLACE INTO user_filter_snapshots(snapshot_id,previous_id,version) VALUES(?,?,?)",
                                    item.Item1, previous, UserFilterIndexVersion);
                                database.Execute("COMMIT", Array.Empty<object>());
                            }
                            catch { database.Execute("ROLLBACK", Array.Empty<object>()); throw; }
                            // After commit, both paths leave the inventory holding this snapshot's
                            // elements.
                            inventoryId = item.Item1;
                            previous = item.Item1;
                        }
                }
            }
        }

        /// <summary>
        /// Maps unique id to the users who changed or created that element in the range after
        /// startUtc up to and including endUtc. Results are limited to the given identity and the
        /// visible ids, and users are compared ignoring case. A row counts when always flagged or
        /// farther than the tolerance: with a tolerance of 0.5, a distance of 0.3 is ignored and
        /// 0.6 counts.
        /// </summary>
        internal static Dictionary<string, HashSet<string>> LoadEditingElementUsers(string databasePath, string identity,
            DateTime startUtc, DateTime endUtc, double toleranceFeet, ISet<string> visibleUniqueIds)
        {
            PrepareUserFilterIndex(databasePath);
            Dictionary<string, HashSet<string>> users = new Dictionary<string, HashSet<string>>(StringComparer.Ordinal);
            using (DocumentEditHistoryDatabaseConnection database = Open(databasePath, false))
            using (DocumentEditHistoryDatabaseConnection.Statement statement = database.Prepare(
                "SELECT DISTINCT unique_id,user_name FROM user_filter_changes WHERE document_identity=? AND created_ticks>? AND created_ticks<=? AND user_kind IN (0,1) AND (always_changed=1 OR distance_feet>CAST(? AS REAL))",
                identity, startUtc.ToUniversalTime().Ticks, endUtc.ToUniversalTime().Ticks,
                toleranceFeet.ToString("R", CultureInfo.InvariantCulture)))
                while (statement.Read())
                    if (visibleUniqueIds.Contains(statement.Text(0)))
                    {
                        HashSet<string> elementUsers;
                        if (!users.TryGetValue(statement.Text(0), out elementUsers))
                            users[statement.Text(0)] = elementUsers = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                        elementUsers.Add(statement.Text(1));
                    }
            return users;
        }

        /// <summary>
        /// Walks the snapshot's ancestors newest first and returns the element's last recorded
        /// state. Returns null when it never appeared or its latest change is a deletion.
        /// Cancellation is checked before opening and after preparing, not during the query.
        /// </summary>
        internal static DocumentEditHistoryElementSnapshot LoadElement(string reference, string uniqueId, CancellationToken cancellationToken)
        {
            string path, snapshotId;
            SplitReference(reference, out path, out snapshotId);
            cancellationToken.ThrowIfCancellationRequested();
            using (DocumentEditHistoryDatabaseConnection database = Open(path, false))
            using (DocumentEditHistoryDatabaseConnection.Statement statement = database.Prepare(
                "WITH RECURSIVE ancestors(id, sequence, parent_id) AS (SELECT id, sequence, parent_id FROM snapshots WHERE id=? UNION ALL SELECT s.id, s.sequence, s.parent_id FROM snapshots s JOIN ancestors a ON s.id=a.parent_id) SELECT st.payload,st.hash FROM changes c JOIN ancestors a ON a.id=c.snapshot_id LEFT JOIN states st ON st.hash=c.state_hash WHERE c.unique_id=? ORDER BY a.sequence DESC LIMIT 1",
                snapshotId, uniqueId))
            {
                cancellationToken.ThrowIfCancellationRequested();
                return statement.Read() && statement.Text(1) != null ? ReadStoredElement(statement.Bytes(0), statement.Text(1)) : null;
            }
        }

        /// <summary>
        /// Maps each snapshot id, in sequence order, to the element's state at that snapshot, or
        /// null when absent. A snapshot without a change row inherits its parent's entry, which
        /// exists already because a parent has a lower sequence. Equal hashes are decoded once and
        /// share one object.
        /// </summary>
        internal static Dictionary<string, DocumentEditHistoryElementSnapshot> LoadElementHistory(string databasePath, string uniqueId, CancellationToken cancellationToken,
            long? elementId = null, long? categoryId = null)
        {
            Dictionary<string, DocumentEditHistoryElementSnapshot> versions = new Dictionary<string, DocumentEditHistoryElementSnapshot>(StringComparer.Ordinal);
            Dictionary<string, DocumentEditHistoryElementSnapshot> decodedStates = new Dictionary<string, DocumentEditHistoryElementSnapshot>(StringComparer.Ordinal);
            using (DocumentEditHistoryDatabaseConnection database = Open(databasePath, false))
            using (DocumentEditHistoryDatabaseConnection.Statement statement = database.Prepare(
                "SELECT s.id, s.parent_id, c.snapshot_id, c.state_hash, st.payload FROM snapshots s "
                + "LEFT JOIN changes c ON c.snapshot_id=s.id AND c.unique_id=? "
                + "LEFT JOIN states st ON st.hash=c.state_hash ORDER BY s.sequence", uniqueId))
                while (statement.Read())
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    DocumentEditHistoryElementSnapshot element = null;
                    string hash = statement.Text(3);
                    if (statement.Text(2) != null)
                    {
                        if (hash != null && !decodedStates.TryGetValue(hash, out element))
                        {
                            element = ReadStoredElement(statement.Bytes(4), hash);
                            decodedStates.Add(hash, element);
                        }
                    }
                    else if (statement.Text(1) != null) versions.TryGetValue(statement.Text(1), out element);
                    versions.Add(statement.Text(0), element);
                }
            // Lookup is an optional fallback for continuity across natural-id changes. Complete
            // natural-id paths are returned first; lookup is consulted only where that path lacks
            // a version, and ambiguous lookup cells remain deleted rather than borrowing history.
            if (elementId == null || categoryId == null) return versions;
            // The fallback only fills snapshots whose document identity is listed in predecessors,
            // and only where the natural-id history is null.
            using (DocumentEditHistoryDatabaseConnection database = Open(databasePath, false))
            {
                HashSet<string> identitySnapshots = new HashSet<string>(StringComparer.Ordinal);
                using (DocumentEditHistoryDatabaseConnection.Statement snapshots = database.Prepare("SELECT s.id,s.metadata FROM snapshots s", Array.Empty<object>()))
                using (DocumentEditHistoryDatabaseConnection.Statement predecessor = database.Prepare(
                    "SELECT 1 FROM predecessors WHERE identity=? COLLATE NOCASE", Array.Empty<object>()))
                    while (snapshots.Read())
                    {
                        predecessor.Bind(Deserialize<DocumentEditHistorySnapshot>(snapshots.Bytes(1)).Document?.CloudModelGuid ?? string.Empty);
                        if (predecessor.Read()) identitySnapshots.Add(snapshots.Text(0));
                    }
                // Without predecessor snapshots there is nothing to fill, so the natural-id
                // history is returned as it stands.
                if (identitySnapshots.Count == 0) return versions;
                Dictionary<string, DocumentEditHistoryElementSnapshot> lookup = new Dictionary<string, DocumentEditHistoryElementSnapshot>(StringComparer.Ordinal);
                HashSet<string> duplicateLookup = new HashSet<string>(StringComparer.Ordinal);
                // Other unique ids that shared this element id and category. Each history is
                // loaded without lookup arguments, so the recursion is one level deep.
                using (DocumentEditHistoryDatabaseConnection.Statement candidates = database.Prepare(
                    "SELECT unique_id FROM element_lookup WHERE element_id=? AND category_id=? AND unique_id<>?", elementId.Value, categoryId.Value, uniqueId))
                    while (candidates.Read())
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        foreach (KeyValuePair<string, DocumentEditHistoryElementSnapshot> version in LoadElementHistory(databasePath, candidates.Text(0),
                            cancellationToken, null, null))
                        {
                            // A candidate's version is used only for a predecessor snapshot where
                            // this history has null, and only when its state exists with the same
                            // element id and category; deleted cells are skipped.
                            if (!identitySnapshots.Contains(version.Key) || versions[version.Key] != null
                                || (version.Value == null ? elementId != null : version.Value.ElementId != elementId)
                                || version.Value.CategoryId != categoryId) continue;
                            // Two candidates for one snapshot make the cell ambiguous, and neither
                            // is used.
                            if (lookup.ContainsKey(version.Key)) { duplicateLookup.Add(version.Key); continue; }
                            lookup.Add(version.Key, version.Value);
                        }
                    }
                foreach (KeyValuePair<string, DocumentEditHistoryElementSnapshot> item in lookup)
                    if (!duplicateLookup.Contains(item.Key)) versions[item.Key] = item.Value;
            }
            return versions;
        }

        /// <summary>
        /// Opens a connection and checks user_version. A fresh file reports 0 and is accepted only
        /// for writing, and then gets the schema. Writable connections use synchronous=FULL. If any
        /// step throws, the connection is disposed before the exception propagates.
        /// </summary>
        static DocumentEditHistoryDatabaseConnection Open(string path, bool writable = false)
        {
            DocumentEditHistoryDatabaseConnection database = new DocumentEditHistoryDatabaseConnection(path, writable);
            try
            {
                int version;
                using (DocumentEditHistoryDatabaseConnection.Statement statement = database.Prepare("PRAGMA user_version", Array.Empty<object>()))
                {
                    statement.Read();
                    version = (int)statement.Integer(0);
                }
                // A read-only open of an empty file throws here, as does any file with another
                // schema version.
                if (version != SchemaVersion && (!writable || version != 0)) throw new InvalidDataException("Unsupported document history database schema.");
                if (writable) database.Execute("PRAGMA synchronous=FULL", Array.Empty<object>());
                if (version == 0)
                {
                    // If a crash occurs before this transaction, SQLite's rollback journal restores
                    // a schema-free database and the next open safely creates the schema again.
                    database.Execute("BEGIN IMMEDIATE", Array.Empty<object>());
                    database.Execute("CREATE TABLE IF NOT EXISTS document(identity TEXT NOT NULL)", Array.Empty<object>());
                    // sequence is the rowid, assigned in insertion order. It defines "newest", the
                    // parent chain and ancestor precedence in ReadSnapshot.
                    database.Execute("CREATE TABLE IF NOT EXISTS snapshots(sequence INTEGER PRIMARY KEY, id TEXT NOT NULL UNIQUE, parent_id TEXT REFERENCES snapshots(id), created_ticks INTEGER NOT NULL, metadata BLOB NOT NULL, content_hash TEXT NOT NULL, element_count INTEGER NOT NULL)", Array.Empty<object>());
                    database.Execute("CREATE INDEX IF NOT EXISTS snapshots_created ON snapshots(created_ticks, id)", Array.Empty<object>());
                    database.Execute("CREATE TABLE IF NOT EXISTS states(hash TEXT PRIMARY KEY, payload BLOB NOT NULL) WITHOUT ROWID", Array.Empty<object>());
                    // A null state_hash in changes marks the element as deleted in that snapshot.
                    database.Execute("CREATE TABLE IF NOT EXISTS changes(snapshot_id TEXT NOT NULL REFERENCES snapshots(id), unique_id TEXT NOT NULL, state_hash TEXT REFERENCES states(hash), PRIMARY KEY(snapshot_id, unique_id)) WITHOUT ROWID", Array.Empty<object>());
                    database.Execute("CREATE INDEX IF NOT EXISTS changes_element ON changes(unique_id, snapshot_id)", Array.Empty<object>());
                    // One row per live element with its newest state; Store keeps this table in
                    // step with the last stored snapshot.
                    database.Execute("CREATE TABLE IF NOT EXISTS current_states(unique_id TEXT PRIMARY KEY, state_hash TEXT NOT NULL REFERENCES states(hash)) WITHOUT ROWID", Array.Empty<object>());
                    database.Execute("CREATE TABLE IF NOT EXISTS source_files(name TEXT PRIMARY KEY, snapshot_id TEXT NOT NULL REFERENCES snapshots(id)) WITHOUT ROWID", Array.Empty<object>());
                    CreateUserRecordTables(database);
                    database.Execute("CREATE TABLE IF NOT EXISTS user_filter_snapshots(snapshot_id TEXT PRIMARY KEY,previous_id TEXT,version INTEGER NOT NULL) WITHOUT ROWID", Array.Empty<object>());
                    database.Execute("CREATE TABLE IF NOT EXISTS user_filter_changes(snapshot_id TEXT NOT NULL,unique_id TEXT NOT NULL,user_kind INTEGER NOT NULL,user_name TEXT NOT NULL,document_identity TEXT COLLATE NOCASE NOT NULL,created_ticks INTEGER NOT NULL,always_changed INTEGER NOT NULL,distance_feet REAL NOT NULL,PRIMARY KEY(snapshot_id,unique_id,user_kind)) WITHOUT ROWID", Array.Empty<object>());
                    database.Execute("CREATE INDEX IF NOT EXISTS user_filter_range ON user_filter_changes(document_identity,created_ticks,unique_id,user_name,always_changed,distance_feet)", Array.Empty<object>());
                    database.Execute("CREATE TABLE IF NOT EXISTS predecessors(identity TEXT PRIMARY KEY COLLATE NOCASE) WITHOUT ROWID", Array.Empty<object>());
                    database.Execute("CREATE TABLE IF NOT EXISTS element_lookup(element_id INTEGER NOT NULL,category_id INTEGER NOT NULL,unique_id TEXT NOT NULL,PRIMARY KEY(element_id,category_id,unique_id)) WITHOUT ROWID", Array.Empty<object>());
                    // The version is set inside the same transaction, so it becomes visible only
                    // together with the complete schema.
                    database.Execute(string.Format("PRAGMA user_version={0}", SchemaVersion), Array.Empty<object>());
                    database.Execute("COMMIT", Array.Empty<object>());
                }
                return database;
            }
            catch { database.Dispose(); throw; }
        }

        /// <summary>
        /// The first Store records the identity. Later Stores must match it ignoring case, or they
        /// throw, so a database holds one document plus any predecessors added by Import.
        /// </summary>
        static void EnsureDocumentIdentity(DocumentEditHistoryDatabaseConnection database, string identity)
        {
            using (DocumentEditHistoryDatabaseConnection.Statement statement = database.Prepare("SELECT identity FROM document", Array.Empty<object>()))
                if (statement.Read())
                {
                    if (!string.Equals(statement.Text(0), identity, StringComparison.OrdinalIgnoreCase))
                        throw new InvalidDataException("The history database belongs to a different document.");
                    return;
                }
            database.Execute("INSERT INTO document(identity) VALUES(?)", identity);
        }

        /// <summary>
        /// Blank names are ignored. Repeating a name for the same snapshot is allowed; a name bound
        /// to another snapshot throws and leaves the Store transaction uncommitted.
        /// </summary>
        static void AddSourceName(DocumentEditHistoryDatabaseConnection database, string name, string snapshotId)
        {
            if (string.IsNullOrWhiteSpace(name)) return;
            using (DocumentEditHistoryDatabaseConnection.Statement statement = database.Prepare("SELECT snapshot_id FROM source_files WHERE name=?", name))
                if (statement.Read() && statement.Text(0) != snapshotId)
                    throw new InvalidDataException("Conflicting document history source name.");
            database.Execute("INSERT OR IGNORE INTO source_files(name, snapshot_id) VALUES(?,?)", name, snapshotId);
        }

        /// <summary>
        /// Requires a schema version from 1 to 10, a non-blank CloudModelGuid and snapshot id, an
        /// element list whose count equals ElementCount, and non-null elements with distinct
        /// non-blank unique ids. Store relies on this for its dictionaries keyed by unique id.
        /// </summary>
        static void Validate(DocumentEditHistorySnapshot snapshot)
        {
            if (snapshot?.Document == null || snapshot.SchemaVersion < 1 || snapshot.SchemaVersion > 10
                || string.IsNullOrWhiteSpace(snapshot.Document.CloudModelGuid)
                || string.IsNullOrWhiteSpace(snapshot.SnapshotId)
                || snapshot.Elements == null || snapshot.Elements.Count != snapshot.ElementCount
                || snapshot.Elements.Any(x => x == null || string.IsNullOrWhiteSpace(x.UniqueId))
                || snapshot.Elements.Select(x => x.UniqueId).Distinct(StringComparer.Ordinal).Count() != snapshot.ElementCount)
                throw new InvalidDataException("The document history snapshot is incomplete or contains duplicate elements.");
        }

        /// <summary>
        /// Splits at the first '|'. Both the path and the id must be non-empty; the id may contain
        /// further '|' characters.
        /// </summary>
        static void SplitReference(string reference, out string path, out string snapshotId)
        {
            int boundary = reference == null ? -1 : reference.IndexOf('|');
            if (boundary <= 0 || boundary == reference.Length - 1) throw new ArgumentException("Invalid document history reference.", nameof(reference));
            path = reference.Substring(0, boundary);
            snapshotId = reference.Substring(boundary + 1);
        }

        /// <summary>
        /// Serializes every public snapshot property except Elements, skipping null values, as
        /// compact JSON in the order GetProperties returns them.
        /// </summary>
        static byte[] GetMetadata(DocumentEditHistorySnapshot snapshot)
        {
            JObject metadata = new JObject();
            foreach (PropertyInfo property in typeof(DocumentEditHistorySnapshot).GetProperties().Where(x => x.Name != nameof(DocumentEditHistorySnapshot.Elements)))
            {
                object value = property.GetValue(snapshot);
                if (value != null) metadata.Add(property.Name, JToken.FromObject(value, MetadataSerializer));
            }
            return Encoding.UTF8.GetBytes(metadata.ToString(Formatting.None));
        }

        /// <summary>
        /// Length-prefixes the metadata and then writes the unique id and hash pairs sorted
        /// ordinally. Element order in the snapshot does not change the hash, and the
        /// length-prefixed strings keep field boundaries unambiguous.
        /// </summary>
        static string GetContentHash(byte[] metadata, Dictionary<string, string> hashes)
        {
            using (MemoryStream stream = new MemoryStream())
            using (BinaryWriter writer = new BinaryWriter(stream, Encoding.UTF8, true))
            {
                writer.Write(metadata.Length);
                writer.Write(metadata);
                foreach (KeyValuePair<string, string> item in hashes.OrderBy(x => x.Key, StringComparer.Ordinal))
                { writer.Write(item.Key); writer.Write(item.Value); }
                writer.Flush();
                return Hash(stream.ToArray());
            }
        }

        /// <summary>
        /// Hashes are computed into an array by index, possibly in parallel, and the dictionary is
        /// filled afterwards on one thread. It also fills ElementCache for later payload reads.
        /// </summary>
        static Dictionary<string, string> GetElementHashes(IReadOnlyList<DocumentEditHistoryElementSnapshot> elements, int maxDegreeOfParallelism)
        {
            string[] values = new string[elements.Count];
            ForElements(elements.Count, maxDegreeOfParallelism, i =>
            {
                bool ignored;
                values[i] = GetCachedElement(elements[i], out ignored).Hash;
            });
            Dictionary<string, string> hashes = new Dictionary<string, string>(elements.Count, StringComparer.Ordinal);
            for (int i = 0; i < elements.Count; i++) hashes.Add(elements[i].UniqueId, values[i]);
            return hashes;
        }
        /// <summary>
        /// Runs sequentially below the threshold or when parallelism is at most 1; otherwise it
        /// uses Parallel.For. The action must touch only its own index.
        /// </summary>
        static void ForElements(int count, int maxDegreeOfParallelism, Action<int> action)
        {
            if (count < ParallelElementThreshold || maxDegreeOfParallelism <= 1)
            {
                for (int i = 0; i < count; i++) action(i);
                return;
            }
            Parallel.For(0, count, new ParallelOptions { MaxDegreeOfParallelism = maxDegreeOfParallelism }, action);
        }

        /// <summary>
        /// Uppercase hex without dashes, the same form as element identities.
        /// </summary>
        static string Hash(byte[] value)
        {
            using (SHA256 hash = SHA256.Create()) return BitConverter.ToString(hash.ComputeHash(value)).Replace("-", string.Empty);
        }

        /// <summary>
        /// The gzip stream is disposed before ToArray so its final block is written; leaveOpen
        /// keeps the output stream readable.
        /// </summary>
        static byte[] Compress(byte[] value)
        {
            using (MemoryStream output = new MemoryStream())
            {
                using (GZipStream stream = new GZipStream(output, CompressionLevel.Optimal, true)) stream.Write(value, 0, value.Length);
                return output.ToArray();
            }
        }

        /// <summary>
        /// Reverses Compress(GetMetadata(...)): decompresses the gzip data and parses the JSON
        /// text.
        /// </summary>
        static T Deserialize<T>(byte[] value)
        {
            using (MemoryStream input = new MemoryStream(value))
            using (GZipStream stream = new GZipStream(input, CompressionMode.Decompress))
            using (TextReader reader = TextFileHelper.CreateStrictReader(stream))
                return JsonConvert.DeserializeObject<T>(reader.ReadToEnd());
        }

        /// <summary>
        /// The parameter order matches the Bind call in WriteUserFilterChange.
        /// </summary>
        const string InsertUserFilterChangeSql = "INSERT INTO user_filter_changes(snapshot_id,unique_id,user_kind,user_name,document_identity,created_ticks,always_changed,distance_feet) VALUES(?,?,?,?,?,?,?,?)";

        /// <summary>
        /// Holds a private copy of an element with its encoded payload and hash. The copy lets
        /// SameElement detect later changes to the original object.
        /// </summary>
        sealed class CachedElement
        {
            internal readonly DocumentEditHistoryElementSnapshot Element;
            internal readonly byte[] Payload;
            internal readonly string Hash;
            internal CachedElement(DocumentEditHistoryElementSnapshot element)
            {
                Element = CopyElement(element);
                Payload = EncodeElement(Element);
                // The same hex form that ValidateElementKey compares with the database key.
                Hash = BitConverter.ToString(Payload, 4, 32).Replace("-", string.Empty);
            }
            /// <summary>
            /// Used by DecodeElement, whose payload and identity have already been verified.
            /// </summary>
            internal CachedElement(DocumentEditHistoryElementSnapshot element, byte[] payload, string hash)
            { Element = CopyElement(element); Payload = payload; Hash = hash; }
            /// <summary>
            /// Deep copy of every encoded field: points and the bounding box are cloned, so the
            /// copy shares no mutable objects with the original.
            /// </summary>
            internal static DocumentEditHistoryElementSnapshot CopyElement(DocumentEditHistoryElementSnapshot element)
            {
                DocumentEditHistoryXyzSnapshot Point(DocumentEditHistoryXyzSnapshot point)
                { return point == null ? null : new DocumentEditHistoryXyzSnapshot(point.X, point.Y, point.Z); }
                DocumentEditHistoryLocationSnapshot location = element.Location;
                return new DocumentEditHistoryElementSnapshot
                {
                    ElementId = element.ElementId,
                    UniqueId = element.UniqueId,
                    VersionGuid = element.VersionGuid,
                    GeometryDependencyVersion = element.GeometryDependencyVersion,
                    CategoryId = element.CategoryId,
                    CategoryName = element.CategoryName,
                    BuiltInCategory = element.BuiltInCategory,
                    LastChangedBy = element.LastChangedBy,
                    CreatedBy = element.CreatedBy,
                    CurrentOwner = element.CurrentOwner,
                    Location = location == null ? null : new DocumentEditHistoryLocationSnapshot
                    {
                        Kind = location.Kind,
                        Point = Point(location.Point),
                        CurveStart = Point(location.CurveStart),
                        CurveEnd = Point(location.CurveEnd),
                        CurveLength = location.CurveLength,
                        IsCurveBound = location.IsCurveBound,
                        Rotation = location.Rotation,
                        BoundingBox = location.BoundingBox == null ? null : new DocumentEditHistoryBoundingBoxSnapshot
                        {
                            Min = Point(location.BoundingBox.Min),
                            Max = Point(location.BoundingBox.Max)
                        }
                    }
                };
            }
        }

        /// <summary>
        /// OR IGNORE keeps one record per state hash, matching the deduplicated states table.
        /// </summary>
        const string InsertUserRecordSql = "INSERT OR IGNORE INTO element_user_records(state_hash,unique_id,created_by,owned_by,last_changed_by) VALUES(?,?,?,?,?)";

        /// <summary>
        /// Creates the per-state user table with partial indexes over non-null creator and
        /// last-editor names, which serve LoadRecordedUsers.
        /// </summary>
        static void CreateUserRecordTables(DocumentEditHistoryDatabaseConnection database)
        {
            database.Execute("CREATE TABLE IF NOT EXISTS element_user_records(state_hash TEXT PRIMARY KEY,unique_id TEXT NOT NULL,created_by TEXT,owned_by TEXT,last_changed_by TEXT) WITHOUT ROWID", Array.Empty<object>());
            database.Execute("CREATE INDEX IF NOT EXISTS element_user_created ON element_user_records(created_by) WHERE created_by IS NOT NULL", Array.Empty<object>());
            database.Execute("CREATE INDEX IF NOT EXISTS element_user_changed ON element_user_records(last_changed_by) WHERE last_changed_by IS NOT NULL", Array.Empty<object>());
        }

        /// <summary>
        /// Blank names are stored as null and other names are trimmed.
        /// </summary>
        static void WriteUserRecord(DocumentEditHistoryDatabaseConnection.Statement insert, string hash, DocumentEditHistoryElementSnapshot element)
        {
            // Preserve case for display but make counts and selection state case-insensitive.
            string Normalize(string name) { return string.IsNullOrWhiteSpace(name) ? null : name.Trim(); }
            insert.Bind(hash, element.UniqueId, Normalize(element.CreatedBy), Normalize(element.CurrentOwner), Normalize(element.LastChangedBy));
            insert.Read();
        }

        /// <summary>
        /// Merges distinct creators and last editors ignoring case, keeping the first spelling
        /// seen, and sorts them by current culture ignoring case. Owners are not included. An empty
        /// list means no database.
        /// </summary>
        internal static List<string> LoadRecordedUsers(string directory)
        {
            HashSet<string> users = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            string path = GetDatabasePath(directory);
            if (File.Exists(path))
            using (DocumentEditHistoryDatabaseConnection database = Open(path, false))
            foreach (string column in new[] { "created_by",
                "last_changed_by" })
            using (DocumentEditHistoryDatabaseConnection.Statement statement = database.Prepare("SELECT DISTINCT " + column
                + " FROM element_user_records WHERE " + column + " IS NOT NULL", Array.Empty<object>()))
                while (statement.Read()) users.Add(statement.Text(0));
            return users.OrderBy(x => x, StringComparer.CurrentCultureIgnoreCase).ToList();
        }

        /// <summary>
        /// Returns visible unique ids whose state, stored by a snapshot created after startUtc up
        /// to and including endUtc, names one of the users as creator or last editor, matched with
        /// the set's own comparer. Deletions have no state and never join; unlike
        /// LoadEditingElementUsers, no document or distance filter applies.
        /// </summary>
        internal static HashSet<string> LoadRecordedUserMatches(string databasePath, DateTime startUtc, DateTime endUtc,
            ISet<string> users, ISet<string> visibleUniqueIds)
        {
            HashSet<string> matches = new HashSet<string>(StringComparer.Ordinal);
            using (DocumentEditHistoryDatabaseConnection database = Open(databasePath, false))
            using (DocumentEditHistoryDatabaseConnection.Statement statement = database.Prepare(
                "SELECT DISTINCT r.unique_id,r.created_by,r.last_changed_by FROM snapshots s JOIN changes c ON c.snapshot_id=s.id "
                + "JOIN element_user_records r ON r.state_hash=c.state_hash WHERE s.created_ticks>? AND s.created_ticks<=?",
                startUtc.ToUniversalTime().Ticks, endUtc.ToUniversalTime().Ticks))
                while (statement.Read())
                {
                    string unique = statement.Text(0);
                    if (visibleUniqueIds.Contains(unique) && ((statement.Text(1) != null && users.Contains(statement.Text(1)))
                        || (statement.Text(2) != null && users.Contains(statement.Text(2))))) matches.Add(unique);
                }
            return matches;
        }
    }
}
