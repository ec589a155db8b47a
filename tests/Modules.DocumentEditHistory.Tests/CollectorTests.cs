/*
 * Drives DocumentEditHistoryCollector through reflection: it invokes private static methods by
 * name, sets private static fields to put the collector into a role, and builds the nested Job and
 * HistoryEntry types with Activator. Each case gets its own root folder and its own project and
 * model Guids. Dispose clears the reader and download fields and deletes that folder. Prepare
 * fills the role, download method, file type, status and reader before ProcessVersion is invoked.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Autodesk.C4R.Versioning.Client;
using Autodesk.C4R.Versioning.Client.Entities;
using Autodesk.Revit.DB;
using Newtonsoft.Json.Linq;
using RSCloudClient.ModelPermission;
using telretia.Modules.DocumentEditHistory;
using Xunit;

namespace Modules.DocumentEditHistory.Tests
{
    /// <summary>
    /// The cloud version collector: its folder preparation and, through its own private steps (Revit's
    /// command line cannot be set inside a test run), the version history and the worker and watch
    /// roles on versions the Revit stand-in's cloud holds.
    /// </summary>
    public sealed class CollectorTests : IDisposable
    {
        /// <summary>
        /// These flags cover private static members only; the nested types and instance members are
        /// looked up with their own flags.
        /// </summary>
        private const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Static;
        private static readonly Type Collector = typeof(DocumentEditHistoryCollector);
        /// <summary>
        /// xUnit creates a new instance for each case, so each case gets its own folder.
        /// </summary>
        private readonly string _root = Path.Combine(Path.GetTempPath(), "deh-collect-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Fresh Guids keep each case's versions apart in the versioning client that all cases
        /// share.
        /// </summary>
        private readonly Guid _project = Guid.NewGuid(), _model = Guid.NewGuid();

        public void Dispose()
        {
            // Shutdown also closes the collector window, which needs WPF; the state set here is reset instead.
            SetField("_reader", null);
            SetField("_download", null);
            // Only IOException is swallowed, so a folder still in use does not fail the case while
            // other errors still surface.
            try { Directory.Delete(_root, true); } catch (IOException) { }
        }

        /// <summary>
        /// Invoke wraps any exception thrown by the method in a TargetInvocationException.
        /// </summary>
        private static object Call(string method, params object[] arguments) => Collector.GetMethod(method, Private).Invoke(null, arguments);
        private static void SetField(string field, object value) => Collector.GetField(field, Private).SetValue(null, value);
        /// <summary>
        /// Reads public or non-public instance properties, which is needed for the members of the
        /// nested types.
        /// </summary>
        private static object Get(object target, string property) => target.GetType().GetProperty(property, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance).GetValue(target);

        /// <summary>
        /// Calls Job's non-public constructor with "US", the project Guid, the model Guid and the
        /// root folder, in that order.
        /// </summary>
        private object NewJob() => Activator.CreateInstance(Collector.GetNestedType("Job", BindingFlags.NonPublic), BindingFlags.NonPublic | BindingFlags.Instance, null,
            new object[] { "US", _project, _model, _root }, null);

        /// <summary>
        /// Builds a HistoryEntry from a version number and a UTC time, with a fixed user.
        /// </summary>
        private static object Entry(int version, DateTime timeUtc)
        {
            object entry = Activator.CreateInstance(Collector.GetNestedType("HistoryEntry", BindingFlags.NonPublic));
            entry.GetType().GetProperty("Version").SetValue(entry, version);
            entry.GetType().GetProperty("TimeUtc").SetValue(entry, timeUtc);
            entry.GetType().GetProperty("User").SetValue(entry, "anna");
            return entry;
        }

        /// <summary>Sets up the role as Start does after reading its argument.</summary>
        private static void Prepare(string role, DocumentEditHistoryFileReader reader = null)
        {
            // The download method is found by name in the Revit assembly; the enum type of its
            // fourth parameter supplies the CloudSharedLocal value for _fileType.
            MethodInfo download = typeof(Document).Assembly.GetType("Autodesk.Revit.RelatedFileUtils").GetMethod("CreateFileFromCloudVersion", Private | BindingFlags.Public);
            SetField("_download", download);
            SetField("_fileType", Enum.Parse(download.GetParameters()[3].ParameterType, "CloudSharedLocal"));
            // The role name is parsed into the nested Role enum, so only names that the enum
            // defines are accepted.
            SetField("_role", Enum.Parse(Collector.GetNestedType("Role", BindingFlags.NonPublic), role));
            SetField("_status", new DocumentEditHistoryCollectorStatus());
            SetField("_reader", reader);
        }

        /// <summary>
        /// Prepares the folder under My Documents, checks the start script and the shared build
        /// script, and then removes only what the case created.
        /// </summary>
        [Fact]
        public void PreparesTheModelFolderWithStartAndBuildScripts()
        {
            // The slash in the title comes out as an underscore in the script name, so Tower A/B
            // gives Collector Tower A_B.bat.
            var document = new Document { Title = "Tower A/B", IsWorkshared = true };
            document.SetCloudModelPath(ModelPathUtils.ConvertCloudGUIDsToCloudPath("EMEA", _project, _model));
            string root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "Telretia DocumentEditHistory Versions");
            string buildScript = Path.Combine(root, DocumentEditHistoryCollector.BuildScriptFileName);
            // Globals.Initialize sets the Revit version at Revit's start.
            typeof(telretia.Core.Globals).GetProperty("RevitVersionNumber", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, "2024");
            // Whether the root and the build script existed beforehand decides what the finally
            // block may delete.
            bool hadRoot = Directory.Exists(root);
            bool hadBuildScript = File.Exists(buildScript);
            string folder = Path.Combine(root, _model.ToString("D"));
            try
            {
                DocumentEditHistoryCollector.PrepareFolder(document);
                string start = File.ReadAllText(Path.Combine(folder, "Collector Tower A_B.bat"));
                // The start script passes region, project and model, joined by semicolons, in a
                // single quoted /rexcollect argument.
                Assert.Contains("\"/rexcollect=EMEA;" + _project.ToString("D") + ";" + _model.ToString("D") + "\"", start);
                string build = File.ReadAllText(buildScript);
                Assert.Contains("BuildCollection", build);
                // The build script points at the add-in folder for the Revit version set above.
                Assert.Contains("Addins\\2024", build);
                Assert.DoesNotContain("{{", build);
                // Once every CRLF is removed no line feed may remain, so every line break in the
                // script is a CRLF.
                Assert.DoesNotContain("\n", build.Replace("\r\n", string.Empty));
            }
            finally
            {
                if (Directory.Exists(folder)) Directory.Delete(folder, true);
                if (!hadBuildScript && File.Exists(buildScript)) File.Delete(buildScript);
                // The root is removed only if this case created it and it is now empty.
                if (!hadRoot && Directory.Exists(root) && !Directory.EnumerateFileSystemEntries(root).Any()) Directory.Delete(root);
            }
        }

        [Fact]
        public void LoadsTheVersionHistoryPageByPage()
        {
            // This is the shared client for "US", and the cast gives access to AddVersion.
            var client = (VersioningClient)VersioningClientProvider.Instance.GetClient("US");
            var t0 = new DateTime(2026, 1, 5, 6, 0, 0, DateTimeKind.Utc);
            // 150 versions one hour apart, so version n is stamped t0 plus n hours.
            for (int version = 1; version <= 150; version++)
                client.AddVersion(_project, _model, new ModelVersion { Version = version, Time = t0.AddHours(version), User = "anna", Comment = "sync" });

            var entries = ((System.Collections.IEnumerable)Call("LoadHistory", NewJob())).Cast<object>().ToList();
            Assert.Equal(150, entries.Count);
            Assert.Equal(150, (int)Get(entries[0], "Version"));
            // All 150 are loaded newest first: entry 0 is version 150 at t0 plus 150 hours.
            Assert.Equal(t0.AddHours(150), (DateTime)Get(entries[0], "TimeUtc"));
        }

        /// <summary>
        /// The daily selection takes the versions nearest 07:00 and 14:00 of each past day; the scan
        /// skips a version failed twice, delays one waiting for its retry and removes a claim left by
        /// an ended process.
        /// </summary>
        [Fact]
        public void SelectsDailyVersionsAndScansFailuresAndClaims()
        {
            // Starting three days back puts every entry on a past day except version 8, which is
            // stamped now.
            DateTime day = DateTime.Now.Date.AddDays(-3);
            object At(int version, DateTime local) => Entry(version, local.ToUniversalTime());
            Type entryType = Collector.GetNestedType("HistoryEntry", BindingFlags.NonPublic);
            System.Collections.IList entries = (System.Collections.IList)Activator.CreateInstance(typeof(List<>).MakeGenericType(entryType));
            // Day 0 has version 5 at 09:00 and version 6 at 16:00, day 1 has version 7 at 12:00,
            // and version 8 is now.
            foreach (object entry in new[] { At(5, day.AddHours(9)), At(6, day.AddHours(16)), At(7, day.AddDays(1).AddHours(12)), At(8, DateTime.Now) })
                entries.Add(entry);
            var daily = ((System.Collections.IEnumerable)Call("SelectDaily", entries)).Cast<object>().Select(x => (int)Get(x, "Version"));
            // On day 0, version 5 is nearest 07:00 (2 hours against 9) and version 6 is nearest
            // 14:00 (2 hours against 5); on day 1, version 7 serves both times and appears once;
            // version 8 is from today and is left out; the result lists the newest first.
            Assert.Equal(new[] { 7, 6, 5 }, daily);

            object job = NewJob();
            string folder = Path.Combine(_root, _model.ToString("D"));
            Directory.CreateDirectory(Path.Combine(folder, "snapshots"));
            string stamp = (string)Collector.GetField("ReaderStamp", Private).GetValue(null);
            // The v5 record has two attempts and carries the collector's own ReaderStamp, the
            // record that the scan skips.
            File.WriteAllText(Path.Combine(folder, "v5.failed"), new JObject { ["Attempts"] = 2, ["Reader"] = stamp }.ToString());
            // int.MaxValue names no running process, so the v6 claim counts as left by an ended
            // process.
            File.WriteAllText(Path.Combine(folder, "v6.claim"), new JObject { ["ProcessId"] = int.MaxValue, ["ProcessStartUtc"] = DateTime.UtcNow, ["MachineName"] = Environment.MachineName }.ToString());
            // v7 has no attempts yet but a retry time ten minutes ahead, so the scan delays it.
            File.WriteAllText(Path.Combine(folder, "v7.failed"), new JObject { ["Attempts"] = 0, ["RetryUtc"] = DateTime.UtcNow.AddMinutes(10) }.ToString());
            // Version 8 is dropped so the scan sees only versions 5, 6 and 7.
            entries.RemoveAt(3);

            object state = Call("Scan", job, entries);
            FieldInfo Field(string name) => state.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance);
            // The scan skips 5 and delays 7, and it leaves 6 open after deleting its stale claim.
            Assert.Equal(new[] { 6 }, ((System.Collections.IEnumerable)Field("Open").GetValue(state)).Cast<object>().Select(x => (int)Get(x, "Version")));
            Assert.Equal(1, (int)Field("Skipped").GetValue(state));
            Assert.Equal(1, (int)Field("Delayed").GetValue(state));
            Assert.False(File.Exists(Path.Combine(folder, "v6.claim")));
        }

        /// <summary>A worker downloads its version into the pool and releases the claim; a missing version fails, or waits when it is fresh.</summary>
        [Fact]
        public void AWorkerDownloadsIntoThePoolAndRecordsFailures()
        {
            object job = NewJob();
            // The Worker role is prepared without a reader, and the download goes into the pool.
            Prepare("Worker");
            string source = Path.Combine(_root, "cloud-v5.rvt");
            Directory.CreateDirectory(Path.Combine(_root, _model.ToString("D")));
            File.WriteAllBytes(source, new byte[] { 1, 2, 3 });
            // Registers the source file as version 5 of the job's cloud path, so the download can
            // find it.
            Autodesk.Revit.RelatedFileUtils.AddCloudVersion((ModelPath)Get(job, "CloudPath"), 5, source);
            string claim = (string)job.GetType().GetMethod("ClaimPath", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(job, new object[] { 5 });
            // A claim file for version 5 is written first, so the case can check that the worker
            // removes it.
            File.WriteAllText(claim, "{}");

            object result = Call("ProcessVersion", job, Entry(5, DateTime.UtcNow.AddDays(-2)));
            Assert.True((bool)Get(result, "Success"));
            Assert.True((bool)Get(result, "Pooled"));
            // Size is 3, the byte count of the source file.
            Assert.Equal(3L, (long)Get(result, "Size"));
            string pool = (string)job.GetType().GetMethod("PoolPath", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(job, new object[] { 5 });
            Assert.Equal(new byte[] { 1, 2, 3 }, File.ReadAllBytes(pool));
            Assert.False(File.Exists(claim));

            // Version 6 was never registered and is two days old, so it fails and its record
            // counts one attempt.
            object failed = Call("ProcessVersion", job, Entry(6, DateTime.UtcNow.AddDays(-2)));
            Assert.True((bool)Get(failed, "Failed"));
            JObject record = JObject.Parse(File.ReadAllText(Path.Combine(_root, _model.ToString("D"), "v6.failed")));
            Assert.Equal(1, (int)record["Attempts"]);

            // Version 7 is also missing but only five minutes old, so it is not failed; its record
            // gets a RetryUtc instead.
            object fresh = Call("ProcessVersion", job, Entry(7, DateTime.UtcNow.AddMinutes(-5)));
            Assert.False((bool)Get(fresh, "Failed"));
            Assert.NotNull((DateTime?)JObject.Parse(File.ReadAllText(Path.Combine(_root, _model.ToString("D"), "v7.failed")))["RetryUtc"]);
        }

        /// <summary>The watching collector reads the download itself; a file that is no Revit model is kept aside as a failed read.</summary>
        [Fact]
        public void TheWatchingCollectorReadsTheDownloadAndKeepsAFailedFile()
        {
            object job = NewJob();
            // Create returns a reader for "2024" here, checked before it is passed to Prepare for
            // the Collector role.
            DocumentEditHistoryFileReader reader = DocumentEditHistoryFileReader.Create("2024", 1);
            Assert.NotNull(reader);
            Prepare("Collector", reader);
            string source = Path.Combine(_root, "cloud-v9.rvt");
            Directory.CreateDirectory(Path.Combine(_root, _model.ToString("D")));
            // The download succeeds, but its text content is not a Revit model, so the read step
            // fails.
            File.WriteAllText(source, "not a compound file");
            Autodesk.Revit.RelatedFileUtils.AddCloudVersion((ModelPath)Get(job, "CloudPath"), 9, source);

            object result = Call("ProcessVersion", job, Entry(9, DateTime.UtcNow.AddDays(-1)));
            Assert.True((bool)Get(result, "Failed"));
            // The downloaded file is kept as failed/v9.rvt, and the record names read as the step
            // that failed.
            Assert.True(File.Exists(Path.Combine(_root, _model.ToString("D"), "failed", "v9.rvt")));
            Assert.Equal("read", (string)JObject.Parse(File.ReadAllText(Path.Combine(_root, _model.ToString("D"), "v9.failed")))["Step"]);
        }
    }
}
