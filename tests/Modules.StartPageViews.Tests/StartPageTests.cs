/*
 * Checks the start page's storage and readers against a temporary settings folder. Covered are the
 * recent list and open history, the cloud catalog and publish calls against a local ApsDataServer,
 * facts read from a Revit file's BasicFileInfo stream, the repair of a moved central path, and the
 * background folder index. Each test instance creates its own folder and, through reflection, sets
 * the add-in's settings directory and the Revit version. Dispose restores the cloud base address
 * and deletes the folder. WriteRevitFile builds the compound files that the reader and index tests
 * open.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using ApsDataApi;
using OpenMcdf;
using telretia.Core;
using telretia.Core.Settings;
using telretia.Modules.StartPage;
using Xunit;

namespace Modules.StartPageViews.Tests
{
    public class StartPageTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so every test gets a fresh folder name.
        /// </summary>
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "startpage-" + Guid.NewGuid().ToString("N"));

        public StartPageTests()
        {
            Directory.CreateDirectory(_folder);
            // The start page keeps its files under the add-in's settings folder; Revit's start
            // sets it, here it is a temporary folder.
            SetGlobal(nameof(Globals.AddinSettingsDirectory), _folder);
            // Sets the running Revit version to 2024; the reader test expects its 2023 file to
            // read as Older beside it.
            SetGlobal(nameof(Globals.RevitVersionNumber), "2024");
        }

        public void Dispose()
        {
            // The cloud test points this static address at its local server; resetting it here
            // keeps later tests off that server.
            StartPageCloud.BaseUrl = "https://developer.api.autodesk.com/";
            Directory.Delete(_folder, true);
        }

        private static void SetGlobal(string name, object value) =>
            typeof(Globals).GetProperty(name, BindingFlags.Static | BindingFlags.NonPublic).SetValue(null, value);

        private string File(string name)
        {
            var path = Path.Combine(_folder, name);
            // The one-character content makes the file exist without being a Revit compound file.
            System.IO.File.WriteAllText(path, "x");
            return path;
        }

        private static StartPageEntry Entry(string path) => new StartPageEntry
        {
            Key = StartPageEntry.FileKey(path), Name = Path.GetFileName(path), Location = Path.GetDirectoryName(path), Path = path, RevitVersion = 2024
        };

        [Fact]
        public void RecentFilesKeepTheirOrderMoveUpWhenReopenedAndDropMissingFiles()
        {
            var a = File("A.rvt");
            var b = File("B.rvt");
            var c = File("C.rfa");
            // A is added again last, so the recent order becomes A, C, B, newest first, and the
            // history records all four opens.
            foreach (var path in new[] { a, b, c, a })
                StartPageStore.AddRecent(Entry(path));
            System.IO.File.Delete(b);

            // ReadRecent still lists the deleted B, while StartPageRecent.Load drops entries whose
            // file is gone. Past its first element, the history keeps every open in order,
            // duplicates included.
            Assert.Equal(new[] { "A.rvt", "C.rfa", "B.rvt" }, StartPageStore.ReadRecent().Select(entry => entry.Name));
            Assert.Equal(new[] { "A.rvt", "C.rfa" }, StartPageRecent.Load().Select(entry => entry.Name));
            Assert.Equal(new[] { a, b, c, a }.Select(path => Entry(path).Key), StartPageStore.ReadHistory().Skip(1).Select(open => open.Key));

            StartPageStore.RemoveRecent(Entry(c).Key);
            Assert.Equal(new[] { "A.rvt" }, StartPageRecent.Load().Select(entry => entry.Name));
            // An .rfa path is classed as a family.
            Assert.Equal(StartPageFileKind.Family, Entry(c).Kind);
        }

        [Fact]
        public async System.Threading.Tasks.Task CloudCatalogListsModelsWithFolderPathsAndPublishesThroughTheService()
        {
            // With a page size of 1 the server returns one item per page, so finding both models
            // needs every page read.
            using (var server = new ApsDataServer("token-1") { PageSize = 1 })
            {
                var modelGuid = Guid.NewGuid();
                var hub = new Hub { Id = "h1", Name = "Plant hub", Region = "EMEA" };
                var project = new Project { Id = "p1", Name = "Refinery" };
                var top = new Folder { Id = "f1", Name = "Project Files" };
                var piping = new Folder { Id = "f2", Name = "Piping" };
                top.Folders.Add(piping);
                top.Folders.Add(new Folder { Id = "f3", Name = "Hidden", Hidden = true });
                piping.Models.Add(new CloudModel { ItemId = "i1", Name = "Unit 100.rvt", ProjectGuid = Guid.NewGuid(), ModelGuid = modelGuid, Versions = 3 });
                top.Models.Add(new CloudModel { ItemId = "i2", Name = "Site.rvt", ProjectGuid = Guid.NewGuid(), ModelGuid = Guid.NewGuid(), Workshared = false });
                project.TopFolders.Add(top);
                hub.Projects.Add(project);
                server.Hubs.Add(hub);
                StartPageCloud.BaseUrl = server.BaseUrl;

                var catalog = await StartPageCloud.LoadAsync("token-1", CancellationToken.None);

                Assert.Equal("Refinery", catalog.Projects.Single().Name);
                Assert.Equal("EMEA", catalog.Projects.Single().Region);
                Assert.Equal(new[] { "Site.rvt", "Unit 100.rvt" }, catalog.Models.Select(model => model.Name));
                var unit = catalog.Models[1];
                Assert.Equal(modelGuid, unit.ModelGuid);
                // The folder path joins the folder names below the project with "/"; Location puts
                // the project name first and joins with " / ".
                Assert.Equal("Project Files/Piping", unit.FolderPath);
                Assert.Equal("Refinery / Project Files / Piping", unit.Location);
                Assert.Equal(3, unit.CloudVersion);
                // Unit 100 sets no Workshared flag and is reported workshared; Site sets it false.
                Assert.True(unit.Workshared);
                Assert.False(catalog.Models[0].Workshared);
                Assert.Equal(2, StartPageCloud.ReadCache().Models.Count);

                var subfolders = await StartPageCloud.GetSubfoldersAsync("token-1", "p1", "f1", CancellationToken.None);
                // The hidden folder f3 under f1 is left out of the subfolder list.
                Assert.Equal(new[] { "Piping" }, subfolders.Select(folder => folder.Name));

                await StartPageCloud.PublishAsync("token-1", unit, true, CancellationToken.None);
                var command = server.Commands.Single();
                Assert.Equal("p1", command.ProjectId);
                // Passing true selects the publish-without-links command, addressed to the model's
                // project and item.
                Assert.Equal("commands:autodesk.bim360:C4RPublishWithoutLinks", command.Type);
                Assert.Equal(new[] { "i1" }, command.ItemIds);

                // A refused sign-in gives an empty list, and a refused publish throws.
                Assert.Empty((await StartPageCloud.LoadAsync("wrong", CancellationToken.None)).Projects);
                await Assert.ThrowsAsync<System.Net.Http.HttpRequestException>(() => StartPageCloud.PublishAsync("wrong", unit, false, CancellationToken.None));
            }
        }

        private static void WriteRevitFile(string path, string basicFileInfo, bool coded)
        {
            // A binary head, then the facts as UTF-16 text; the central path also appears as a
            // length-prefixed string in the head, as Revit stores it.
            var central = basicFileInfo.Split('\n').Select(line => line.Trim()).First(line => line.StartsWith("Central Model Path:")).Substring(19).Trim();
            // Substring(19) above drops the 19 characters of "Central Model Path:". The length
            // written before the path counts characters, not bytes, as 4 bytes from BitConverter.
            // The facts text follows the path.
            var data = new byte[] { 4, 0, 0, 0, 1 }
                .Concat(BitConverter.GetBytes(central.Length)).Concat(Encoding.Unicode.GetBytes(central))
                .Concat(Encoding.Unicode.GetBytes(basicFileInfo)).ToArray();
            if (coded) data = RevitStreamCode.Encode(data);
            // The bytes go into a stream named BasicFileInfo of a new compound file created with
            // OpenMcdf.
            using (var root = RootStorage.Create(path))
            using (var stream = root.CreateStream("BasicFileInfo"))
                stream.Write(data, 0, data.Length);
        }

        [Fact]
        public void RevitFileFactsAreReadAndAMovedCentralPathIsRepaired()
        {
            var moved = Path.Combine(_folder, "Plant.rvt");
            WriteRevitFile(moved, "Worksharing: Central\r\nCentral Model Path: \\\\old\\share\\Plant.rvt\r\nFormat: 2023\r\nBuild: 20220517\r\n", coded: true);

            // The central path read, \\old\share\Plant.rvt, differs from where the file now lies,
            // and the entry below reports it as moved.
            var (version, workshared, central, _) = RevitFileStorage.Read(moved);
            Assert.Equal(2023, version);
            Assert.True(workshared);
            Assert.Equal(@"\\old\share\Plant.rvt", central);

            var entry = StartPageIndex.ReadEntry(moved, new FileInfo(moved).Length, DateTime.UtcNow);
            Assert.True(entry.IsCentralMoved);
            // The file's format is 2023 and the version set in the constructor is 2024; the entry
            // reads as Older.
            Assert.Equal(StartPageVersionState.Older, entry.VersionState);

            // After the file's own path is written as central, Read returns that path and the
            // entry is no longer flagged; the fourth value is the worksharing text.
            RevitFileStorage.WriteCentralPath(moved, central, StartPagePaths.Unc(moved));
            Assert.Equal((2023, (bool?)true, moved, "Central"), RevitFileStorage.Read(moved));
            Assert.False(StartPageIndex.ReadEntry(moved, 0, DateTime.UtcNow).IsCentralMoved);

            var single = Path.Combine(_folder, "Single.rvt");
            WriteRevitFile(single, "Worksharing: Not enabled\r\nCentral Model Path: \r\nRevit Build: Autodesk Revit 2025 (Build: 25.0)\r\n", coded: false);
            // With no Format line, the version comes from the Revit Build line, 2025, and an empty
            // central path reads as null.
            Assert.Equal((2025, (bool?)false, (string)null, "Not enabled"), RevitFileStorage.Read(single));
            // Writing a central path into this non-workshared file throws InvalidDataException.
            Assert.Throws<InvalidDataException>(() => RevitFileStorage.WriteCentralPath(single, @"\\x\y.rvt", single));
            // A plain text file with a Revit extension is no compound file; reading it throws an
            // IOException or a subclass.
            Assert.ThrowsAny<IOException>(() => RevitFileStorage.Read(File("notes.rvt")));
            Assert.Equal(@"srv", StartPagePaths.Server(@"\\srv\share\a.rvt"));
            Assert.Null(StartPagePaths.Server(moved));
        }

        [Fact]
        public void ALocalCopyNamesItsCentralButIsNoMovedCentralAndIsReadOnce()
        {
            var local = Path.Combine(_folder, "Plant_tester.rvt");
            WriteRevitFile(local, "Worksharing: Local\r\nCentral Model Path: \\\\srv\\share\\Plant.rvt\r\nFormat: 2024\r\n", coded: true);

            var entry = StartPageIndex.ReadEntry(local, new FileInfo(local).Length, DateTime.UtcNow);
            Assert.Equal(@"\\srv\share\Plant.rvt", entry.CentralPath);
            // For a file whose worksharing is Local, a central path other than its own does not
            // mark it moved, and IsPending false shows this one ReadEntry call already read its
            // facts.
            Assert.False(entry.IsCentralMoved);
            Assert.False(StartPageIndex.IsPending(entry));
        }

        [Fact]
        public void BackgroundIndexListsTheFoldersRevitFilesAndReadsTheirFacts()
        {
            var root = Path.Combine(_folder, "Projects");
            Directory.CreateDirectory(Path.Combine(root, "Unit 100"));
            var plant = Path.Combine(root, "Unit 100", "Plant.rvt");
            WriteRevitFile(plant, "Worksharing: Central\r\nCentral Model Path: " + plant + "\r\nFormat: 2024\r\n", coded: false);
            System.IO.File.WriteAllText(Path.Combine(root, "Valve.rfa"), "no compound file");
            System.IO.File.WriteAllText(Path.Combine(root, "Plant.0001.rvt"), "backup");
            System.IO.File.WriteAllText(Path.Combine(root, "notes.txt"), "other");
            Settings.Initialize();
            StartPageStore.ChangeFolders(folders => folders.Add(root));

            StartPageIndex.IndexFile listed = null;
            var read = new System.Collections.Concurrent.ConcurrentBag<StartPageEntry>();
            using (var done = new ManualResetEventSlim())
            using (var released = new ManualResetEventSlim())
            using (var index = new StartPageIndex())
            {
                // Updated may fire more than once; only the first listing is kept.
                index.Updated += file => listed = listed ?? file;
                // Two fact reads, one per listed Revit file, signal that reading is done; the
                // concurrent bag takes entries from whatever thread raises the event.
                index.InfoRead += entries => { foreach (var entry in entries) read.Add(entry); if (read.Count >= 2) done.Set(); };
                index.ScanningChanged += scanning => { if (!scanning) released.Set(); };
                index.Start();
                // Both waits are bounded at 30 seconds, so a stalled scan fails the test instead
                // of hanging it.
                Assert.True(done.Wait(TimeSpan.FromSeconds(30)));
                // The scan ends by saving the index and releasing its claim file.
                Assert.True(released.Wait(TimeSpan.FromSeconds(30)));
            }

            // Only Plant.rvt and Valve.rfa are listed, while the backup Plant.0001.rvt and
            // notes.txt are passed over; names are upper-cased before comparing.
            Assert.Equal(new[] { "PLANT.RVT", "VALVE.RFA" }, listed.Entries.Select(entry => Path.GetFileName(entry.Path).ToUpperInvariant()).OrderBy(name => name));
            // The first listing carries the pending version marker, and facts arrive later through
            // InfoRead.
            Assert.All(listed.Entries, entry => Assert.Equal(StartPageEntry.VersionPending, entry.RevitVersion));
            var facts = read.Single(entry => entry.Path == plant);
            Assert.Equal(2024, facts.RevitVersion);
            Assert.True(facts.Workshared);
            Assert.False(facts.IsCentralMoved);
            // Valve.rfa holds plain text, so its version reads as 0.
            Assert.Equal(0, read.Single(entry => entry.Path != plant).RevitVersion);
            // The saved index lies in a StartPage folder under the settings folder.
            Assert.True(System.IO.File.Exists(Path.Combine(_folder, "StartPage", "Index.json")));
        }
    }
}
