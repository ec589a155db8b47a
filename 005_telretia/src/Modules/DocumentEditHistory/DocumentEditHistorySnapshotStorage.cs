/*
 * Saves an edit-history snapshot as a zip archive and reads it back either whole or as the header
 * alone. The archive holds a meta.json header and up to 256 element bucket entries. Writing hashes
 * each element's UniqueId into a bucket and records the sorted ids of the used buckets in the
 * header. The archive is written to a temporary file that replaces the target only once it is
 * complete. Every read opens and validates the header first, and LoadSnapshot then fetches exactly
 * the buckets the header lists, so the header is the index all reads depend on.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using Autodesk.Revit.DB;
using Newtonsoft.Json;
using telretia.Core.Helper;

namespace telretia.Modules.DocumentEditHistory
{
    internal static class DocumentEditHistorySnapshotStorage
    {
        internal const string SnapshotExtension = ".snapshot";

        /// <summary>
        /// Written into every header and required to match exactly on read, so an archive carrying
        /// any other value is rejected as invalid.
        /// </summary>
        private const int ArchiveFormatVersion = 1;
        /// <summary>
        /// Bucket ids are a hash modulo this value, 0 to 255, which fits the two hex digits of an
        /// entry name; a header recording a different count fails validation.
        /// </summary>
        private const int BucketCount = 256;
        private const string MetadataEntryName = "meta.json";
        /// <summary>
        /// Shared by all reads and writes: null members are left out of the written JSON, and
        /// unknown members in read JSON are skipped instead of failing.
        /// </summary>
        private static readonly JsonSerializer Serializer = JsonSerializer.Create(
            new JsonSerializerSettings
            {
                Formatting = Formatting.None,
                MissingMemberHandling = MissingMemberHandling.Ignore,
                NullValueHandling = NullValueHandling.Ignore
            });

        /// <summary>
        /// Appends the elements of each listed bucket in the header's order, which is ascending
        /// bucket id as written, so elements come back grouped by bucket rather than in their saved
        /// order. A listed bucket that has no entry, or whose JSON is a bare null, throws
        /// InvalidDataException.
        /// </summary>
        internal static DocumentEditHistorySnapshot LoadSnapshot(string filePath)
        {
            using (var archive = OpenArchive(filePath))
            {
                var metadata = ReadMetadata(archive);
                // The Snapshot property builds a new instance on every access, so it is read once
                // here and every bucket is appended to this one instance.
                var snapshot = metadata.Snapshot;
                foreach (var bucketId in metadata.ElementBucketIds)
                {
                    var entry = archive.GetEntry(GetBucketEntryName(bucketId))
                                ?? throw new InvalidDataException($"Snapshot bucket '{bucketId:X2}' is missing.");
                    snapshot.Elements.AddRange(
                        ReadJson<List<DocumentEditHistoryElementSnapshot>>(entry)
                        ?? throw new InvalidDataException($"Snapshot bucket '{bucketId:X2}' is invalid."));
                }

                return snapshot;
            }
        }

        /// <summary>
        /// No bucket entry is opened, so Elements stays empty while ElementCount still reports the
        /// stored count.
        /// </summary>
        internal static DocumentEditHistorySnapshot LoadMetadata(string filePath)
        {
            using (var archive = OpenArchive(filePath))
            {
                return ReadMetadata(archive).Snapshot;
            }
        }

        internal static void WriteBucketedSnapshot(string filePath, DocumentEditHistorySnapshot snapshot)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(filePath));

            // The temp file sits beside the target with a unique suffix, so concurrent writers do
            // not collide and the final move stays within one directory.
            string tempFilePath = filePath + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                // GroupBy keeps each bucket's elements in their source order, and sorting by key
                // fixes both the entry order and the header's id list. Example: ids hashing to 3,
                // 0, 3 give bucket 0 with one element, then bucket 3 with two. Empty Elements give
                // no bucket entries at all.
                var buckets = snapshot.Elements
                    .GroupBy(element => GetBucketId(element.UniqueId))
                    .OrderBy(bucket => bucket.Key)
                    .ToList();
                var metadata = new SnapshotArchiveMetadata
                {
                    ArchiveFormatVersion = ArchiveFormatVersion,
                    BucketCount = BucketCount,
                    ElementBucketIds = buckets.Select(bucket => bucket.Key).ToList(),
                    SchemaVersion = snapshot.SchemaVersion,
                    SnapshotId = snapshot.SnapshotId,
                    CreatedUtc = snapshot.CreatedUtc,
                    CreatedByRevitUserName = snapshot.CreatedByRevitUserName,
                    CloudVersion = snapshot.CloudVersion,
                    RevitVersionNumber = snapshot.RevitVersionNumber,
                    AddinVersion = snapshot.AddinVersion,
                    Document = snapshot.Document,
                    ElementCount = snapshot.ElementCount
                };

                // CreateNew fails rather than overwrite an existing temp path. The archive must be
                // disposed before the move below, because the zip central directory is written on
                // dispose and the file handle is only released then.
                using (var stream = new FileStream(tempFilePath, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                using (var archive = new ZipArchive(stream, ZipArchiveMode.Create, false))
                {
                    WriteJsonEntry(archive, MetadataEntryName, metadata);
                    foreach (var bucket in buckets)
                    {
                        WriteJsonEntry(archive, GetBucketEntryName(bucket.Key), bucket.ToList());
                    }
                }

                // On .NET Framework, File.Move throws if the destination exists, so any old
                // archive is deleted first.
                if (File.Exists(filePath))
                {
                    File.Delete(filePath);
                }

                File.Move(tempFilePath, filePath);
            }
            catch
            {
                try
                {
                    if (File.Exists(tempFilePath))
                    {
                        File.Delete(tempFilePath);
                    }
                }
                catch (IOException)
                {
                    // Preserve the original archive write failure.
                }

                // A bare throw rethrows the write failure with its stack trace, not a cleanup
                // error.
                throw;
            }
        }

        /// <summary>
        /// Other handles may still read or write the file while it is read here. Disposing the
        /// archive also closes the stream, because leaveOpen is false.
        /// </summary>
        private static ZipArchive OpenArchive(string filePath)
        {
            return new ZipArchive(
                new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite),
                ZipArchiveMode.Read,
                false);
        }

        /// <summary>
        /// Accepts the header only if the version and bucket count match these constants and each
        /// bucket id lies in 0..255 and appears once. A duplicate id would otherwise make
        /// LoadSnapshot append that bucket's elements twice.
        /// </summary>
        private static SnapshotArchiveMetadata ReadMetadata(ZipArchive archive)
        {
            var metadataEntry = archive.GetEntry(MetadataEntryName)
                                ?? throw new InvalidDataException("Snapshot archive metadata is missing.");
            var metadata = ReadJson<SnapshotArchiveMetadata>(metadataEntry);
            if (metadata == null
                || metadata.ArchiveFormatVersion != ArchiveFormatVersion
                || metadata.BucketCount != BucketCount
                || metadata.ElementBucketIds == null
                || metadata.ElementBucketIds.Any(id => id < 0 || id >= BucketCount)
                || metadata.ElementBucketIds.Distinct().Count() != metadata.ElementBucketIds.Count)
            {
                throw new InvalidDataException("Snapshot archive metadata is invalid.");
            }

            return metadata;
        }

        /// <summary>
        /// Deserializes one JSON value, then reads to the end of the entry and allows only comments
        /// after it, so trailing data such as a second object raises InvalidDataException. A bare
        /// null yields default(T), which the callers turn into their own errors.
        /// </summary>
        private static T ReadJson<T>(ZipArchiveEntry entry)
        {
            using (var stream = entry.Open())
            using (var reader = new JsonTextReader(TextFileHelper.CreateStrictReader(stream)))
            {
                var value = Serializer.Deserialize<T>(reader);
                while (reader.Read())
                {
                    if (reader.TokenType != JsonToken.Comment)
                    {
                        throw new InvalidDataException("The snapshot contains additional JSON content.");
                    }
                }

                return value;
            }
        }

        /// <summary>
        /// Writes UTF-8 without a byte order mark. Disposing the writer closes the entry stream,
        /// and create mode needs that before the next entry can be opened.
        /// </summary>
        private static void WriteJsonEntry<T>(ZipArchive archive, string entryName, T value)
        {
            var entry = archive.CreateEntry(entryName, CompressionLevel.Fastest);
            using (var stream = entry.Open())
            using (var writer = new JsonTextWriter(new StreamWriter(stream, new UTF8Encoding(false))))
            {
                Serializer.Serialize(writer, value);
            }
        }

        /// <summary>
        /// XORs in each UTF-16 code unit, multiplies with 32-bit unsigned wraparound, and takes the
        /// remainder modulo 256. The same id always lands in the same bucket, and null and empty
        /// ids share one bucket.
        /// </summary>
        private static int GetBucketId(string uniqueId)
        {
            uint hash = 2166136261u;
            foreach (char character in uniqueId ?? string.Empty)
            {
                hash ^= character;
                hash *= 16777619u;
            }

            return (int)(hash % BucketCount);
        }

        /// <summary>
        /// Two uppercase, zero-padded hex digits: bucket 10 becomes elements/0A.json and bucket 255
        /// becomes elements/FF.json.
        /// </summary>
        private static string GetBucketEntryName(int bucketId)
        {
            return $"elements/{bucketId:X2}.json";
        }

        /// <summary>
        /// The shape of meta.json: archive format fields plus the snapshot header fields, without
        /// the elements, which live in the bucket entries.
        /// </summary>
        private sealed class SnapshotArchiveMetadata
        {
            public int ArchiveFormatVersion { get; set; }

            public int BucketCount { get; set; }

            public List<int> ElementBucketIds { get; set; } = new List<int>();

            public int SchemaVersion { get; set; }

            public string SnapshotId { get; set; }

            public DateTime CreatedUtc { get; set; }

            public string CreatedByRevitUserName { get; set; }

            public int? CloudVersion { get; set; }

            public string RevitVersionNumber { get; set; }

            public string AddinVersion { get; set; }

            public DocumentEditHistoryDocumentSnapshot Document { get; set; }

            public int ElementCount { get; set; }

            /// <summary>
            /// JsonIgnore keeps this out of meta.json. Each access returns a fresh snapshot whose
            /// Elements list is empty.
            /// </summary>
            [JsonIgnore]
            internal DocumentEditHistorySnapshot Snapshot => new DocumentEditHistorySnapshot
            {
                SchemaVersion = SchemaVersion,
                SnapshotId = SnapshotId,
                CreatedUtc = CreatedUtc,
                CreatedByRevitUserName = CreatedByRevitUserName,
                CloudVersion = CloudVersion,
                RevitVersionNumber = RevitVersionNumber,
                AddinVersion = AddinVersion,
                Document = Document,
                ElementCount = ElementCount
            };
        }
    }
}
