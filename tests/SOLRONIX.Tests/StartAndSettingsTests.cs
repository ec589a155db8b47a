/*
 * Exercises start-up and settings persistence. AddinInitializer.Initialize runs against a
 * StandInModel, and the test then reads back the version, the configs folder, the component
 * catalog, the family cache and localized texts. FileManager.Instance goes through write, backup,
 * update and unreadable-file backup on one path. SettingsFileStore.Load falls back to defaults on
 * broken JSON, and SettingsManager.Reload repairs contradictory Iso flags and saves them. The
 * tests share static state through TestData, FileManager.Instance, ToolSettings.Path and
 * SettingsManager.
 */
using System;
using System.IO;
using System.Linq;
using SOLRONIX.Application.Integration;
using SOLRONIX.Configuration;
using SOLRONIX.Configuration.Storage;
using SOLRONIX.Features.ElementEditor.Configuration;
using SOLRONIX.Features.ElementEditor.Services;
using SOLRONIX.Infrastructure.Files;
using SOLRONIX.Infrastructure.Localization;
using SOLRONIX.Revit.Context;
using Xunit;

namespace SOLRONIX.Tests
{
    public class StartAndSettingsTests
    {
        /// <summary>
        /// Minimal SettingsFile whose location comes from the static Path field, so a test can
        /// point SettingsFileStore at a file of its choosing before calling Load.
        /// </summary>
        public sealed class ToolSettings : SettingsFile
        {
            internal static string Path;
            /// <summary>
            /// This initial value is what the corrupt-file test expects back when the JSON cannot
            /// be parsed.
            /// </summary>
            public string Plant { get; set; } = "default";
            public override string GetSettingsFilePath() => Path;
        }

        [Fact]
        public void StartCapturesTheSessionAndLoadsCatalogAndCache()
        {
            var model = new StandInModel();
            Directory.CreateDirectory(TestData.Configs);
            // Cache.json must exist before Initialize, which reads it into
            // FamilyCacheHelper.FamilyCache; the key and value written here are what the assertion
            // below reads back.
            File.WriteAllText(System.IO.Path.Combine(TestData.Configs, "Cache.json"), "{ \"Valve-Ball\": \"COMPONENTTYPE=VALVE\" }");

            Assert.True(AddinInitializer.Initialize(model.UiControlled));

            Assert.Equal("2024", RevitApplicationContext.VersionNumber);
            Assert.Equal(TestData.Configs, FileManager.Instance.ConfigsFolder);
            Assert.Contains(ComponentCatalog.ComponentTypes, t => t.Name == "FLANGE");
            Assert.Equal("COMPONENTTYPE=VALVE", FamilyCacheHelper.FamilyCache["Valve-Ball"]);
            // The panes and ribbon read their texts from the English table.
            Assert.Equal("Working View", LocalizationService.GetString("RibbonButtonText_WorkingView"));
            // The three arguments fill the format in order: 3 checked, 1 error, 0 warnings.
            Assert.Equal("3 elements checked: 1 errors, 0 warnings.", LocalizationService.GetString("CheckModel_Result", 3, 1, 0));
            // Without a host no session is active, so every gated operation is refused.
            Assert.Null(SOLRONIXAccess.Enter(userInitiated: true));
        }

        [Fact]
        public void SettingsAreWrittenReadUpdatedAndBackedUp()
        {
            TestData.Ensure();
            string path = System.IO.Path.Combine(TestData.Root, "files", "settings.json");
            var files = FileManager.Instance;

            // A missing file is not a read failure: TryReadFile returns true and hands back null
            // content.
            Assert.True(files.TryReadFile(path, out string missing));
            Assert.Null(missing);
            Assert.True(files.WriteFile(path, "one"));
            // With the third argument true, the previous content "one" is first kept as path +
            // ".bak", which the next two lines confirm.
            Assert.True(files.WriteFile(path, "two", true));
            Assert.Equal("two", files.ReadFile(path));
            Assert.Equal("one", File.ReadAllText(path + ".bak"));

            // UpdateFile hands the callback the current text and writes what it returns, so "two"
            // becomes "two+three".
            Assert.True(files.UpdateFile(path, current => current + "+three"));
            Assert.Equal("two+three", files.ReadFile(path));
            // A callback that throws aborts the update and leaves the file as it was.
            Assert.False(files.UpdateFile(path, current => throw new IOException("abort")));
            Assert.Equal("two+three", files.ReadFile(path));

            // Copies the file and returns the copy's path; for a file that does not exist it
            // returns null.
            string backup = files.BackupUnreadableFile(path);
            Assert.Equal("two+three", File.ReadAllText(backup));
            Assert.Null(files.BackupUnreadableFile(path + ".absent"));
        }

        [Fact]
        public void CorruptSettingsFileIsBackedUpAndDefaultsUsed()
        {
            TestData.Ensure();
            string dir = System.IO.Path.Combine(TestData.Root, "corrupt");
            Directory.CreateDirectory(dir);
            ToolSettings.Path = System.IO.Path.Combine(dir, "ToolSettings.json");

            File.WriteAllText(ToolSettings.Path, "{ \"Plant\": \"North\" }");
            Assert.Equal("North", SettingsFileStore.Load<ToolSettings>(ToolSettings.Path).Plant);

            File.WriteAllText(ToolSettings.Path, "{ this is not json");
            // Broken JSON does not throw. The test expects default values, a writable object,
            // exactly one backup whose name contains ".unreadable-" holding the broken text, and
            // the defaults written back over the original file.
            ToolSettings loaded = SettingsFileStore.Load<ToolSettings>(ToolSettings.Path);

            Assert.Equal("default", loaded.Plant);
            Assert.False(loaded.IsReadOnly);
            string backup = Directory.GetFiles(dir).Single(f => f.Contains(".unreadable-"));
            Assert.Equal("{ this is not json", File.ReadAllText(backup));
            Assert.Contains("default", File.ReadAllText(ToolSettings.Path));
        }
        [Fact]
        public void IsoSettingsRepairContradictoryFlagsAndSaveThem()
        {
            TestData.Ensure();
            Directory.CreateDirectory(TestData.Configs);
            string path = System.IO.Path.Combine(TestData.Configs, "IsoSettings.json");
            // Both coordinate systems off and both north options on is contradictory input; after
            // Reload exactly one of each pair is on (internal, project north), and the repaired
            // values are also saved to the file.
            File.WriteAllText(path, "{ \"InternalCoordinateSystem\": false, \"SharedCoordinateSystem\": false, \"ProjectNorth\": true, \"TrueNorth\": true }");

            SettingsManager.Reload();

            Assert.True(SettingsManager.Iso.InternalCoordinateSystem);
            Assert.False(SettingsManager.Iso.SharedCoordinateSystem);
            Assert.True(SettingsManager.Iso.ProjectNorth);
            Assert.False(SettingsManager.Iso.TrueNorth);
            var saved = Newtonsoft.Json.Linq.JObject.Parse(File.ReadAllText(path));
            Assert.True((bool)saved["InternalCoordinateSystem"]);
            Assert.False((bool)saved["TrueNorth"]);
        }
    }
}
