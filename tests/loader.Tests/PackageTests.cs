/*
 * Tests the loader's package handling on throwaway folders under the temp directory. MakePackage
 * builds a package folder whose package.xml lists files with their SHA-256 hashes.
 * PackageDescription.Read should accept it only when contract, Revit version, runtime, file list
 * and hashes all match. PackageStore keeps pointer files (latest.txt, offer.txt, failed.txt) and
 * lease files under its root. The tests show how these decide startup order, how installed and
 * external builds are copied in, and what Cleanup may delete.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace loader.Tests
{
    /// <summary>Package store and package description, as App.OnStartup and App.Execute use them.</summary>
    public sealed class PackageTests : IDisposable
    {
        /// <summary>
        /// xUnit creates a new instance for each test, so each test gets its own folder, which
        /// Dispose removes again.
        /// </summary>
        private readonly string _root = Path.Combine(Path.GetTempPath(), "loader-tests-" + Guid.NewGuid().ToString("N"));

        public void Dispose() { try { Directory.Delete(_root, true); } catch (IOException) { } }

        /// <summary>Writes a package folder with one entry file and a package.xml declaring it.</summary>
        private string MakePackage(string folder, string contract = "3", string revit = "2024", bool declareAll = true, string extraFile = null)
        {
            Directory.CreateDirectory(folder);
            var entry = Path.Combine(folder, "telretia.dll");
            File.WriteAllText(entry, "entry " + folder);
            var other = Path.Combine(folder, "data.json");
            File.WriteAllText(other, "{}");
            // The entry also gets an assembly identity. The good package still reads, so the hash
            // comparison accepts this lower-cased form as well as the raw Hash output used for
            // data.json.
            var files = "<File path=\"telretia.dll\" sha256=\"" + PackageDescription.Hash(entry).ToLowerInvariant() + "\" identity=\"telretia, Version=1.0.0.1, Culture=neutral, PublicKeyToken=null\"/>";
            // With declareAll false, data.json lies in the folder without being listed.
            if (declareAll) files += "<File path=\"data.json\" sha256=\"" + PackageDescription.Hash(other) + "\"/>";
            // The defaults (contract 3, revit 2024, runtime 4) match what the tests pass to Read,
            // so only the argument under test makes a package fail.
            File.WriteAllText(Path.Combine(folder, "package.xml"), "<Package contract=\"" + contract + "\" revit=\"" + revit + "\" runtime=\"4\" entry=\"telretia.dll\" entryType=\"telretia.Core.TelretiaRuntime\">" + files + "</Package>");
            if (extraFile != null) File.WriteAllText(Path.Combine(folder, extraFile), "x");
            return entry;
        }

        [Fact]
        public void ReadAcceptsAValidPackageAndRefusesBrokenOnes()
        {
            var good = MakePackage(Path.Combine(_root, "good"));
            var description = PackageDescription.Read(good, "2024", 4);
            Assert.Equal(Path.GetFullPath(good), description.EntryPath);
            // Two files are listed, the entry and data.json; package.xml itself is not counted.
            Assert.Equal(2, description.Files.Count());
            Assert.Equal("telretia.dll", PackageDescription.ReadEntry(Path.GetDirectoryName(good)));

            // Each broken variant differs from the good package in one point. Contract 2 and an
            // undeclared stray.dll raise NotSupportedException, while Revit 2023 or a request for
            // runtime 8 raises InvalidOperationException.
            Assert.Throws<NotSupportedException>(() => PackageDescription.Read(MakePackage(Path.Combine(_root, "contract"), contract: "2"), "2024", 4));
            Assert.Throws<InvalidOperationException>(() => PackageDescription.Read(MakePackage(Path.Combine(_root, "revit"), revit: "2023"), "2024", 4));
            Assert.Throws<InvalidOperationException>(() => PackageDescription.Read(good, "2024", 8));
            Assert.Throws<NotSupportedException>(() => PackageDescription.Read(MakePackage(Path.Combine(_root, "undeclared"), extraFile: "stray.dll"), "2024", 4));

            var changed = MakePackage(Path.Combine(_root, "changed"));
            // Appending to the entry after package.xml was written leaves the declared hash stale,
            // which Read refuses.
            File.AppendAllText(changed, "tampered");
            var error = Assert.Throws<InvalidOperationException>(() => PackageDescription.Read(changed, "2024", 4));
            Assert.Contains("changed", error.Message);
        }

        [Fact]
        public void RuntimeAndHostCompatibilityRules()
        {
            // For a declared runtime "4", major 4 is accepted but 8 is not; "6" is accepted under
            // 8; a value that is not a number is refused.
            Assert.True(PackageDescription.IsRuntimeCompatible("4", 4));
            Assert.False(PackageDescription.IsRuntimeCompatible("4", 8));
            Assert.True(PackageDescription.IsRuntimeCompatible("6", 8));
            Assert.False(PackageDescription.IsRuntimeCompatible("x", 4));
            var required = new System.Reflection.AssemblyName("RevitAPI, Version=24.0.0.0, Culture=neutral, PublicKeyToken=null");
            Assert.True(PackageDescription.IsHostCompatible(required, new System.Reflection.AssemblyName("RevitAPI, Version=24.1.0.0, Culture=neutral, PublicKeyToken=null"), null));
            Assert.False(PackageDescription.IsHostCompatible(required, new System.Reflection.AssemblyName("RevitAPI, Version=25.0.0.0, Culture=neutral, PublicKeyToken=null"), null));
            Assert.True(PackageDescription.IsHostCompatible(required, new System.Reflection.AssemblyName("RevitAPI, Version=25.0.0.0, Culture=neutral, PublicKeyToken=null"), "25.0.0.0"));
        }

        [Fact]
        public void ValidateHostsChecksTheRevitLibrariesBesideTheHost()
        {
            var folder = Path.Combine(_root, "hosts");
            var entry = MakePackage(folder);
            var xml = File.ReadAllText(Path.Combine(folder, "package.xml")).Replace("</Package>", "<Host path=\"RevitAPI.dll\" identity=\"RevitAPI, Version=24.0.0.0, Culture=neutral, PublicKeyToken=null\"/></Package>");
            File.WriteAllText(Path.Combine(folder, "package.xml"), xml);
            var description = PackageDescription.Read(entry, "2024", 4);
            // The folder holding the loaded RevitAPI assembly passes ValidateHosts; a folder that
            // does not exist raises NotSupportedException.
            var hostDirectory = Path.GetDirectoryName(typeof(Autodesk.Revit.DB.Document).Assembly.Location);
            description.ValidateHosts(hostDirectory);
            Assert.Throws<NotSupportedException>(() => description.ValidateHosts(Path.Combine(_root, "nohost")));
        }

        [Fact]
        public void StartupCandidatesOrderLatestBeforeLastGoodAndSkipFailed()
        {
            var store = new PackageStore(Path.Combine(_root, "cache"), Path.Combine(_root, "installed"));
            var a = MakePackage(Path.Combine(store.Root, "builds", "a"));
            var b = MakePackage(Path.Combine(store.Root, "builds", "b"));
            // Builds on disk alone are not candidates: without latest.txt or a last-good mark the
            // list is empty.
            Assert.Empty(store.StartupCandidates());

            File.WriteAllText(Path.Combine(store.Root, "latest.txt"), "builds/b/telretia.dll");
            store.MarkGood(a);
            // Latest (b) comes first, then last good (a), both as full paths.
            Assert.Equal(new[] { Path.GetFullPath(b), Path.GetFullPath(a) }, store.StartupCandidates());

            store.MarkFailed(b);
            Assert.Equal(new[] { Path.GetFullPath(a) }, store.StartupCandidates());
            store.MarkFailed(a); // the last good build is never marked failed
            Assert.Equal(new[] { Path.GetFullPath(a) }, store.StartupCandidates());

            // Marking b good empties failed.txt and makes b both latest and last good, so it is
            // listed once.
            store.MarkGood(b);
            Assert.Equal("", store.Read("failed.txt"));
            Assert.Equal(new[] { Path.GetFullPath(b) }, store.StartupCandidates());

            // A pointer whose relative path climbs out of the store root is refused by Resolve.
            File.WriteAllText(Path.Combine(store.Root, "latest.txt"), "builds/../../outside/telretia.dll");
            Assert.Throws<InvalidOperationException>(() => store.Resolve(store.Read("latest.txt")));
        }

        [Fact]
        public void ProvideInstalledCopiesTheSelectionOnceAndPointsLatestAtIt()
        {
            var installed = Path.Combine(_root, "installed");
            MakePackage(Path.Combine(installed, "builds", "rt1"));
            var store = new PackageStore(Path.Combine(_root, "cache"), installed);
            // The build is copied from the installed folder into the store under a name starting
            // with telretia.installed., and latest.txt is pointed at the copy.
            var copy = store.ProvideInstalled("builds/rt1/telretia.dll");
            Assert.StartsWith(Path.Combine(store.Root, "builds", "telretia.installed."), copy);
            Assert.NotNull(PackageDescription.Read(copy, "2024", 4));
            Assert.Equal(copy, store.Resolve(store.Read("latest.txt")));
            // A second call for the same build returns the same path; an unknown build throws.
            Assert.Equal(copy, store.ProvideInstalled("builds/rt1/telretia.dll"));
            Assert.Throws<InvalidOperationException>(() => store.ProvideInstalled("builds/missing/telretia.dll"));
        }

        [Fact]
        public void ProvideExternalValidatesBeforePublishing()
        {
            var source = Path.Combine(_root, "external");
            MakePackage(source);
            var store = new PackageStore(Path.Combine(_root, "cache"), Path.Combine(_root, "installed"));
            // The validation callback throws, so nothing is published: the exception reaches the
            // caller, latest.txt is still absent (Read gives null) and the builds folder holds no
            // directory.
            Assert.Throws<InvalidOperationException>(() => store.ProvideExternal(source, "telretia.dll", path => throw new InvalidOperationException("refused")));
            Assert.Null(store.Read("latest.txt"));
            Assert.Empty(Directory.GetDirectories(Path.Combine(store.Root, "builds")));
            // With a passing callback the build is published: latest.txt and offer.txt hold the
            // same pointer, which resolves to the returned entry.
            var entry = store.ProvideExternal(source, "telretia.dll", path => PackageDescription.Read(path, "2024", 4));
            Assert.Equal(store.Read("latest.txt"), store.Read("offer.txt"));
            Assert.Equal(entry, store.Resolve(store.Read("offer.txt")));
        }

        [Fact]
        public void CleanupDeletesOnlyBuildsThatNoPointerOrLeaseKeeps()
        {
            var store = new PackageStore(Path.Combine(_root, "cache"), Path.Combine(_root, "installed"));
            var latest = MakePackage(Path.Combine(store.Root, "builds", "latest"));
            var leased = MakePackage(Path.Combine(store.Root, "builds", "leased"));
            MakePackage(Path.Combine(store.Root, "builds", "stale"));
            File.WriteAllText(Path.Combine(store.Root, "latest.txt"), "builds/latest/telretia.dll");
            // The leased build is kept by this store's own lease; the hand-written lease file
            // names the stale build.
            store.Lease(new[] { Path.GetDirectoryName(leased) });
            var deadLease = Path.Combine(store.Root, "leases", "999999.1.txt");
            File.WriteAllText(deadLease, "builds/stale");

            // Of three builds, latest and leased are kept and stale is removed, giving removed
            // packages=1 and kept packages=2; the lease file naming stale is deleted as well.
            var summary = store.Cleanup(null);

            Assert.Equal("removed packages=1; removed logs=0; kept packages=2", summary);
            Assert.True(Directory.Exists(Path.GetDirectoryName(latest)));
            Assert.True(Directory.Exists(Path.GetDirectoryName(leased)));
            Assert.False(Directory.Exists(Path.Combine(store.Root, "builds", "stale")));
            Assert.False(File.Exists(deadLease));

            // Once the lease is released nothing keeps the leased build, and the next Cleanup
            // removes it.
            store.ReleaseLease();
            store.Cleanup(null);
            Assert.False(Directory.Exists(Path.GetDirectoryName(leased)));
        }
    }
}
