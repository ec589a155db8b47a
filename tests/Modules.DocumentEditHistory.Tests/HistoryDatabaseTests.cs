/*
 * Stores snapshots into a SQLite history database under a temp folder unique to each test
 * instance, then checks what reading them back yields: deduplicated element states, rebuilt
 * snapshots, one element's history and timeline, recorded users, import outcomes and a build from
 * collected snapshot files. The internal helpers Element and Snapshot are also used by the compare
 * tests to seed a database. Each test stores snapshots with rising cloud versions and times, and
 * later calls index into the list GetSnapshotInfos returns.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using telretia.Modules.DocumentEditHistory;
using Xunit;

namespace Modules.DocumentEditHistory.Tests
{
    /// <summary>The SQLite history database (system SQLite through the dllmap) and the collected snapshot files it is built from.</summary>
    public sealed class HistoryDatabaseTests : IDisposable
    {
        /// <summary>
        /// A fixed cloud model GUID shared by the tests; the import test compares it with a fresh
        /// GUID.
        /// </summary>
        internal static readonly string Model = "7d1c64a0-3a51-4f0d-9f5c-1b2f4a9e0c11";
        private readonly string _root = Path.Combine(Path.GetTempPath(), "deh-db-" + Guid.NewGuid().ToString("N"));

        /// <summary>
        /// Cleanup ignores IOException, so a file still held open does not fail the test.
        /// </summary>
        public void Dispose() { try { Directory.Delete(_root, true); } catch (IOException) { } }

        /// <summary>
        /// VersionGuid is always empty and CreatedBy always anna, so two elements built with the
        /// same arguments have identical content and differ only through id, x and last editor.
        /// </summary>
        internal static DocumentEditHistoryElementSnapshot Element(string uniqueId, long id, double x, string user) => new DocumentEditHistoryElementSnapshot
        {
            ElementId = id, UniqueId = uniqueId, VersionGuid = Guid.Empty.ToString("D"), CategoryId = -2000011, CategoryName = "Walls",
            BuiltInCategory = "OST_Walls", LastChangedBy = user, CreatedBy = "anna",
            Location = new DocumentEditHistoryLocationSnapshot { Kind = "Point", Point = new DocumentEditHistoryXyzSnapshot(x, 0, 0) }
        };

        /// <summary>
        /// ElementCount is taken from the elements passed, and the project GUID is left empty.
        /// </summary>
        internal static DocumentEditHistorySnapshot Snapshot(string model, string title, DateTime createdUtc, int version, string user, params DocumentEditHistoryElementSnapshot[] elements) => new DocumentEditHistorySnapshot
        {
            SnapshotId = Guid.NewGuid().ToString("D"), CreatedUtc = createdUtc, CreatedByRevitUserName = user, CloudVersion = version,
            Document = new DocumentEditHistoryDocumentSnapshot { DocumentTitle = title, CloudModelGuid = model, CloudProjectGuid = Guid.Empty.ToString("D") },
            ElementCount = elements.Length, Elements = elements.ToList()
        };

        /// <summary>
        /// Runs a scalar query on its own connection; -1 means no row came back.
        /// </summary>
        private static long Count(string databasePath, string sql)
        {
            using (var connection = new DocumentEditHistoryDatabaseConnection(databasePath, false))
            using (var statement = connection.Prepare(sql, Array.Empty<object>()))
                return statement.Read() ? statement.Integer(0) : -1;
        }

        /// <summary>Stores three versions of a model and reads them back: states are deduplicated, snapshots rebuilt, element history and users listed.</summary>
        [Fact]
        public void StoresEachStateOnceAndRebuildsSnapshotsHistoryAndUsers()
        {
            var t0 = new DateTime(2026, 3, 2, 8, 0, 0, DateTimeKind.Utc);
            DocumentEditHistoryDatabase.Store(_root, Snapshot(Model, "Tower", t0, 1, "anna", Element("A", 1, 0, "anna"), Element("B", 2, 5, "anna")), "v1");
            DocumentEditHistoryDatabase.Store(_root, Snapshot(Model, "Tower", t0.AddDays(1), 2, "ben", Element("A", 1, 3, "ben"), Element("B", 2, 5, "anna")), "v2");
            // A returns to its first state: that payload is already stored and is kept once.
            DocumentEditHistoryDatabase.Store(_root, Snapshot(Model, "Tower", t0.AddDays(2), 3, "anna", Element("A", 1, 0, "anna"), Element("B", 2, 5, "anna")), "v3");
            string databasePath = DocumentEditHistoryDatabase.GetDatabasePath(_root);
            // Three distinct states: A at x 0, A at x 3 and B at x 5. The third snapshot repeats A
            // at 0 and B at 5, so it adds none.
            Assert.Equal(3, Count(databasePath, "SELECT COUNT(*) FROM states"));

            IReadOnlyList<DocumentEditHistorySnapshotInfo> infos = DocumentEditHistoryDatabase.GetSnapshotInfos(_root, Model);
            // The infos come back ordered by cloud version.
            Assert.Equal(new int?[] { 1, 2, 3 }, infos.Select(x => x.CloudVersion));
            Assert.Equal("ben", infos[1].SyncedBy);
            Assert.False(infos[0].IsPredecessor);
            // LoadSnapshot rebuilds from the info's FilePath. Version 2 must give A at x 3 and
            // version 1 A at x 0, even though versions 1 and 3 share stored states.
            DocumentEditHistorySnapshot second = DocumentEditHistoryDatabase.LoadSnapshot(infos[1].FilePath);
            Assert.Equal(3, second.Elements.Single(x => x.UniqueId == "A").Location.Point.X);
            Assert.Equal(0, DocumentEditHistoryDatabase.LoadSnapshot(infos[0].FilePath).Elements.Single(x => x.UniqueId == "A").Location.Point.X);

            // One entry for each of the three snapshots that contain A.
            Dictionary<string, DocumentEditHistoryElementSnapshot> history = DocumentEditHistoryDatabase.LoadElementHistory(databasePath, "A", CancellationToken.None);
            Assert.Equal(3, history.Count);
            // anna and ben both appear as editors and sync users, and are listed in that order.
            Assert.Equal(new[] { "anna", "ben" }, DocumentEditHistoryDatabase.LoadRecordedUsers(_root));
        }

        /// <summary>The element history panel's timeline of one element: created, moved, then edited by another user.</summary>
        [Fact]
        public void BuildsTheTimelineOfOneElement()
        {
            var t0 = new DateTime(2026, 3, 2, 8, 0, 0, DateTimeKind.Utc);
            // A is absent from version 1, appears at x 0 in version 2 (Created), moves to x 1 in
            // version 3 (Moved), and keeps x 1 in version 4 while its last editor becomes ben
            // (Edited).
            DocumentEditHistoryDatabase.Store(_root, Snapshot(Model, "Tower", t0, 1, "anna", Element("B", 2, 5, "anna")), "v1");
            DocumentEditHistoryDatabase.Store(_root, Snapshot(Model, "Tower", t0.AddHours(1), 2, "anna", Element("A", 1, 0, "anna"), Element("B", 2, 5, "anna")), "v2");
            DocumentEditHistoryDatabase.Store(_root, Snapshot(Model, "Tower", t0.AddHours(2), 3, "anna", Element("A", 1, 1, "anna"), Element("B", 2, 5, "anna")), "v3");
            DocumentEditHistoryDatabase.Store(_root, Snapshot(Model, "Tower", t0.AddHours(3), 4, "ben", Element("A", 1, 1, "ben"), Element("B", 2, 5, "anna")), "v4");
            IReadOnlyList<DocumentEditHistorySnapshotInfo> infos = DocumentEditHistoryDatabase.GetSnapshotInfos(_root, Model);

            // The last two arguments are the snapshot files of versions 2 and 4. A differs between
            // them, and the expected comparison kind is Modified.
            DocumentEditHistoryElementHistoryResult result = DocumentEditHistoryElementHistoryService.Build(infos, "A", 1, CancellationToken.None, infos[1].FilePath, infos[3].FilePath);
            Assert.Equal("Created Moved Edited", string.Join(" ", result.Entries.Select(x => x.ChangeKind)));
            Assert.Equal(new int?[] { 2, 3, 4 }, result.Entries.Select(x => x.CloudVersion));
            // The one move of 1 unit is 304.8 mm, checked to six decimal places.
            Assert.Equal(304.8, result.TotalMovementMillimeters, 6);
            Assert.Equal("ben", result.Entries[2].LastChangedBy);
            Assert.Equal(DocumentEditHistoryElementHistoryComparisonKind.Modified, result.ComparisonKind);
            Assert.False(result.HasReadFailures);
        }

        /// <summary>Import keeps the windows' outcomes apart: same model, same name under another model (OtherModel), other name, earlier format.</summary>
        [Fact]
        public void ImportTellsTheOutcomes()
        {
            string source = Path.Combine(_root, "source");
            DocumentEditHistoryDatabase.Store(source, Snapshot(Model, "Tower.rvt", DateTime.UtcNow, 7, "anna", Element("A", 1, 0, "anna")), "v7");
            string sourceFile = DocumentEditHistoryDatabase.GetDatabasePath(source);

            // The source title is "Tower.rvt" and the target name "Tower"; with the same model
            // GUID the test expects Imported.
            Assert.Equal(DocumentEditHistoryDatabaseImport.Imported, DocumentEditHistoryDatabase.Import(sourceFile, Path.Combine(_root, "same"), Model, "Tower"));
            string other = Guid.NewGuid().ToString("D");
            string target = Path.Combine(_root, "other");
            // The same name, apart from case and surrounding spaces, under a fresh GUID gives
            // OtherModel, and the imported snapshot is then flagged as a predecessor.
            Assert.Equal(DocumentEditHistoryDatabaseImport.OtherModel, DocumentEditHistoryDatabase.Import(sourceFile, target, other, " tower "));
            Assert.True(DocumentEditHistoryDatabase.GetSnapshotInfos(target, other).Single().IsPredecessor);
            // The same GUID with the name Bridge gives OtherName.
            Assert.Equal(DocumentEditHistoryDatabaseImport.OtherName, DocumentEditHistoryDatabase.Import(sourceFile, Path.Combine(_root, "name"), Model, "Bridge"));

            string empty = Path.Combine(_root, "empty.sqlite");
            // A zero-byte file is expected to be reported as EarlierFormat rather than to throw.
            File.WriteAllBytes(empty, new byte[0]);
            Assert.Equal(DocumentEditHistoryDatabaseImport.EarlierFormat, DocumentEditHistoryDatabase.Import(empty, Path.Combine(_root, "earlier"), Model, "Tower"));
        }

        /// <summary>The collector's bucketed snapshot files become the model folder's history database.</summary>
        [Fact]
        public void BuildsTheDatabaseFromCollectedSnapshotFiles()
        {
            string snapshots = Path.Combine(_root, DocumentEditHistoryDatabase.CollectionSnapshotFolder);
            Directory.CreateDirectory(snapshots);
            var t0 = new DateTime(2026, 3, 2, 8, 0, 0, DateTimeKind.Utc);
            // Writes two bucketed files, versions 1 and 2, named through GetCollectionSnapshotName
            // from version and time; A's x equals the version.
            for (int version = 1; version <= 2; version++)
                DocumentEditHistorySnapshotStorage.WriteBucketedSnapshot(
                    Path.Combine(snapshots, DocumentEditHistoryDatabase.GetCollectionSnapshotName(version, t0.AddHours(version))),
                    Snapshot(Model, "Tower", t0.AddHours(version), version, "anna", Element("A", 1, version, "anna")));

            // Total counts the files found and Stored those added; the first build gives 2 for
            // both.
            DocumentEditHistoryCollectionBuild build = DocumentEditHistoryDatabase.BuildCollection(_root, 2);
            Assert.Equal(2, build.Total);
            Assert.Equal(2, build.Stored);
            Assert.Equal(new int?[] { 1, 2 }, DocumentEditHistoryDatabase.GetSnapshotInfos(_root, Model).Select(x => x.CloudVersion));
            // A second build finds nothing new.
            Assert.Equal(0, DocumentEditHistoryDatabase.BuildCollection(_root, 2).Stored);
        }
    }
}
