/*
 * Tests the isometric export path. A project folder with Project.xml and an isometric template is
 * created on disk, IsoExportRequestFactory turns two spools into a request, and PcfBuilder writes
 * one PCF for both. IsogenProcessRunner then runs the PnPIso executable beside the test assembly
 * on that PCF. Other tests cover the runner's checks before any process starts, and IsoSettings:
 * loading templates and title block fields when ProjectFolder is set, creating a missing settings
 * file, the PCF folder under the output folder, and saving changes through IsoSettingsAutoSave.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using System.IO;
using System.Linq;
using SOLRONIX.Configuration;
using SOLRONIX.Export.Pcf;
using SOLRONIX.Features.Isometrics.Models;
using SOLRONIX.Features.Isometrics.Services;
using SOLRONIX.Infrastructure.Localization;
using Xunit;

namespace SOLRONIX.Export.Tests
{
    public class IsometricsTests
    {
        /// <summary>
        /// Reading TestEnvironment.Root here makes its initialization run before any test in this
        /// class; the string itself is discarded.
        /// </summary>
        static IsometricsTests() => TestEnvironment.Root.ToString();

        // The stand-in is built next to the test assembly (xunit may run a shadow copy, so CodeBase is used).
        private static readonly string PnpIso = Path.Combine(Path.GetDirectoryName(new Uri(typeof(IsometricsTests).Assembly.CodeBase).LocalPath), "PnPIso.exe");

        /// <summary>A Plant 3D project folder: Project.xml and one isometric template with its IsoConfig.xml.</summary>
        private static string CreatePlantProject(string template = "Final_A3")
        {
            // Each call gets its own new folder, so tests do not share project files.
            var project = TestEnvironment.NewFolder("plant3d");
            File.WriteAllText(Path.Combine(project, "Project.xml"), "<Project Name=\"Cooling\"/>");
            // A "Live Preview" folder is created next to the template; the ProjectFolder test
            // shows it does not appear among the templates.
            foreach (var name in new[] { template, "Live Preview" })
                Directory.CreateDirectory(Path.Combine(project, "Isometric", name));
            // Of the three attributes, the one keyed "Index" is absent from the loaded title block
            // items, so only ATTRIBUTE1 and ATTRIBUTE3 come through.
            File.WriteAllText(Path.Combine(project, "Isometric", template, "IsoConfig.xml"),
                "<IsoConfig><TitleBlock><Attributes>" +
                "<Attribute Tag=\"ATTRIBUTE1\" Key=\"DRAWING-TITLE\"/>" +
                "<Attribute Tag=\"ATTRIBUTE2\" Key=\"Index\"/>" +
                "<Attribute Tag=\"ATTRIBUTE3\" Key=\"REVISION-DATE\"/>" +
                "</Attributes></TitleBlock></IsoConfig>");
            return project;
        }

        [Fact]
        public void IsoExport_RunsPnPIsoOnTheWrittenPcfWithTheTemplateConfig()
        {
            var project = CreatePlantProject();
            var run = PipeRun.Build();
            var output = TestEnvironment.NewFolder("iso");
            var settings = new IsoSettings { ProjectFolder = project, IsoOutputFolder = output };
            // Two spools of the run go into one PCF, as the pane exports a multi-spool selection.
            var spools = new List<List<Element>> { new List<Element> { run.Pipe1, run.Elbow }, new List<Element> { run.Pipe2, run.Flange } };

            // The request takes the template's IsoConfig.xml and puts the PCF in a pcf folder
            // under the output folder.
            Assert.True(new IsoExportRequestFactory(settings).TryCreate(spools, new List<object> { "part 1", "part 2" }, true, false, out var request, out _));
            Assert.Equal(Path.Combine(project, "Isometric", "Final_A3", "IsoConfig.xml"), request.IsoConfigPath);
            Assert.Equal(Path.Combine(output, "pcf"), Path.GetDirectoryName(request.PcfPath));
            // Both spools go into one file: two PIPELINE-REFERENCE lines but a single UNITS-BORE
            // header.
            Assert.Equal(PcfBuilder.ParsingErrorType.Okay, PcfBuilder.BuildPcfWithAccess(request.ElementGroups, request.PcfPath, false, false, out _));
            Assert.Equal(2, File.ReadLines(request.PcfPath).Count(l => l.StartsWith("PIPELINE-REFERENCE")));
            Assert.Equal(1, File.ReadLines(request.PcfPath).Count(l => l.StartsWith("UNITS-BORE")));

            // No Plant 3D is installed here: the stand-in and a registry profile take the place of
            // what the version setting would give.
            var result = IsogenProcessRunner.ExecuteWithAccess(new IsogenProcessRequest(PnpIso, request.IsoConfigPath,
                request.PcfPath, request.IsoOutputFolder, "/regroot:SOFTWARE\\Autodesk\\AutoCAD\\R24.3\\ACAD-7117:409"), 1);

            // The process exits with 0 and leaves two drawings. Sorted by name, the first begins
            // with the isometric header for L-101.
            Assert.Equal(0, result.ExitCode);
            var drawings = Directory.GetFiles(request.IsoOutputFolder, "*.dwg").OrderBy(f => f).ToList();
            Assert.Equal(2, drawings.Count);
            Assert.StartsWith("ISOMETRIC L-101", File.ReadLines(drawings[0]).First());
        }

        [Fact]
        public void IsoExport_MissingConfigOrProfile_IsReportedBeforeAnyRun()
        {
            var output = TestEnvironment.NewFolder("iso-missing");
            var pcf = Path.Combine(output, "a.pcf");
            File.WriteAllText(pcf, "PIPELINE-REFERENCE   A\n");

            // A missing IsoConfig.xml fails with FileNotFoundException carrying the localized
            // message.
            var missingConfig = Assert.Throws<FileNotFoundException>(() => IsogenProcessRunner.ExecuteWithAccess(
                new IsogenProcessRequest(PnpIso, Path.Combine(output, "IsoConfig.xml"), pcf, Path.Combine(output, "out"), "/regroot:x"), 2));
            Assert.Equal(LocalizationService.GetString("Iso_ConfigMissing"), missingConfig.Message);

            // With the config present, a null registry profile fails with
            // InvalidOperationException instead.
            File.WriteAllText(Path.Combine(output, "IsoConfig.xml"), "<IsoConfig/>");
            var noProfile = Assert.Throws<InvalidOperationException>(() => IsogenProcessRunner.ExecuteWithAccess(
                new IsogenProcessRequest(PnpIso, Path.Combine(output, "IsoConfig.xml"), pcf, Path.Combine(output, "out"), null), 3));
            Assert.Equal(LocalizationService.GetString("Iso_RegistryProfileMissing"), noProfile.Message);
            // The output folder was never created, showing both checks run before any process is
            // started.
            Assert.False(Directory.Exists(Path.Combine(output, "out")));
        }

        [Fact]
        public void IsoSettings_ProjectSelection_LoadsTemplatesAndTitleBlockFields()
        {
            // A template name other than the default shows the templates are read from the folder.
            var project = CreatePlantProject("Check_A4");
            var settings = new IsoSettings();

            // Setting ProjectFolder alone loads the template list, picks the only template, and
            // reads its title block attributes.
            settings.ProjectFolder = project;

            Assert.Equal(new[] { "Check_A4" }, settings.Templates);
            Assert.Equal("Check_A4", settings.ProjectTemplate);
            Assert.Equal(new[] { "DRAWING-TITLE", "REVISION-DATE" }, settings.TitleBlockItems.Select(i => i.Key).ToArray());
            Assert.Equal(new[] { "ATTRIBUTE1", "ATTRIBUTE3" }, settings.TitleBlockItems.Select(i => i.Tag).ToArray());
        }

        [Fact]
        public void IsoSettings_MissingFile_IsCreatedFromTheEmbeddedDefault()
        {
            var path = Path.Combine(TestEnvironment.NewFolder("configs"), "IsoSettings.json");

            // The file does not exist yet; Load writes it from the embedded default and returns
            // writable settings.
            var settings = SOLRONIX.Configuration.Storage.SettingsFileStore.Load<IsoSettings>(path);

            Assert.False(settings.IsReadOnly);
            // Defaults saved from code would hold the output folders; the embedded default does not.
            var text = File.ReadAllText(path);
            // The written file has the default weld SKEY and no output folder key.
            Assert.Contains("\"WeldSkey\": \"WW\"", text);
            Assert.DoesNotContain("IsoOutputFolder", text);
            Assert.True(settings.InternalCoordinateSystem && settings.ProjectNorth && settings.IncludeOpenEnds);
            Assert.Equal(2.0, settings.Tolerance);
            Assert.Equal("MM", settings.UnitsBore);
        }

        [Fact]
        public void IsoSettings_EmptyOutputFolder_PutsPcfsUnderTheFallback()
        {
            // After setting an empty folder, IsoOutputFolder is read back rather than assumed, so
            // the check holds for whatever fallback it returns.
            var settings = new IsoSettings { IsoOutputFolder = "" };

            Assert.Equal(Path.Combine(settings.IsoOutputFolder, "pcf"), settings.PcfOutputFolder);
        }

        [Fact]
        public void IsoSettings_AutoSave_WritesWhatWasChanged()
        {
            // The shared settings instance, whose file already exists on disk.
            var settings = SettingsManager.Iso;
            var path = settings.GetSettingsFilePath();
            Assert.True(File.Exists(path));
            var output = TestEnvironment.NewFolder("out");

            // Disposing the auto-save scope writes the changes made inside it.
            using (new IsoSettingsAutoSave(settings))
            {
                settings.IsoOutputFolder = output;
                settings.Tolerance = 3.5;
            }

            var saved = File.ReadAllText(path);
            Assert.Contains("\"Tolerance\": 3.5", saved);
            // JsonConvert.ToString quotes and escapes the path the way it appears in the saved
            // JSON.
            Assert.Contains(Newtonsoft.Json.JsonConvert.ToString(Path.Combine(output, "pcf")), saved);
        }
    }
}
