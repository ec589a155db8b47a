/*
 * Checks PCF export from a small run built by PipeRun: pipe, elbow, pipe and flange. Spool
 * mappings are stored in the document, and title block items are taken from the shared
 * IsoSettings. BuildPcfWithAccess writes the file, and the tests read its lines back with trailing
 * spaces trimmed to check the header, coordinates converted from feet, component order, connection
 * records and the materials list. Further tests cover shared coordinates with inch bores, the
 * element check for an unmapped element, and BuildPcf returning Error without writing a file.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using SOLRONIX.Configuration;
using SOLRONIX.Export.Pcf;
using SOLRONIX.Infrastructure.Localization;
using SOLRONIX.Persistence;
using Xunit;

namespace SOLRONIX.Export.Tests
{
    public class PcfExportTests
    {
        /// <summary>
        /// Touching TestEnvironment.Root makes its initialization run before these tests.
        /// </summary>
        static PcfExportTests() => TestEnvironment.Root.ToString();

        [Fact]
        public void PcfExport_WritesPipelineTitleBlockAndComponentsFromTheConnectors()
        {
            var run = PipeRun.Build();
            // Maps the run's piping system to a pipeline reference and a piping spec;
            // SetSpoolMappings returns true when stored.
            Assert.True(DocumentDataStore.SetSpoolMappings(run.Doc, new Dictionary<string, Dictionary<string, string>>
            {
                [run.System.UniqueId] = new Dictionary<string, string> { ["PIPELINE-REFERENCE"] = "L-101-A", ["PIPING-SPEC"] = "CS150" },
            }));
            // Clearing first leaves DRAWING-TITLE as the only title block item in the file.
            SettingsManager.Iso.TitleBlockItems.Clear();
            SettingsManager.Iso.TitleBlockItems.Add(new TitleBlockItem { Tag = "ATTRIBUTE1", Key = "DRAWING-TITLE", Value = "Cooling water" });
            using (var t = new Autodesk.Revit.DB.Transaction(run.Doc, "Mark"))
            {
                t.Start();
                // The mark PL2 on the second pipe appears later in its cut length attribute.
                run.Pipe2.AddParameter(Autodesk.Revit.DB.BuiltInParameter.ALL_MODEL_MARK, Autodesk.Revit.DB.StorageType.String).Set("PL2");
                t.Commit();
            }
            var path = Path.Combine(TestEnvironment.NewFolder("pcf"), "L-101.pcf");

            var result = PcfBuilder.BuildPcfWithAccess(run.Elements, path, false, false, out var results);

            Assert.Equal(PcfBuilder.ParsingErrorType.Okay, result);
            Assert.DoesNotContain(results, r => r.Type == PcfBuilder.ParsingErrorType.Error);
            // Trailing padding is trimmed so lines compare exactly.
            var pcf = File.ReadAllLines(path).Select(l => l.TrimEnd()).ToList();
            Assert.Contains("UNITS-BORE           MM", pcf);
            Assert.Contains("PIPELINE-REFERENCE   L-101-A", pcf);
            Assert.Contains("    DRAWING-TITLE   Cooling water", pcf);
            Assert.Contains("    PIPING-SPEC  CS150", pcf);
            // Feet to millimetres: the first pipe runs from 0 to 304.8 mm, the elbow turns at 457.2 mm.
            Assert.Contains(pcf, l => l.StartsWith("    END-POINT 0.0000 0.0000 0.0000 114.3000"));
            // One foot is 304.8 mm; the fourth number on each end point is the bore.
            Assert.Contains(pcf, l => l.StartsWith("    END-POINT 304.8000 0.0000 0.0000 114.3000"));
            Assert.Contains("    CENTRE-POINT 457.2000 0.0000 0.0000", pcf);
            Assert.Contains(pcf, l => l.StartsWith("    END-POINT 457.2000 152.4000 0.0000 114.3000"));
            // The second pipe ends at 685.8 mm, i.e. 2.25 ft along Y.
            Assert.Contains(pcf, l => l.StartsWith("    END-POINT 457.2000 685.8000 0.0000 114.3000"));
            // Component blocks appear in run order.
            Assert.Equal(new[] { "PIPE", "ELBOW", "PIPE", "FLANGE" }, pcf.Where(l => l == "PIPE" || l == "ELBOW" || l == "FLANGE").ToArray());
            // The second pipe's cut length stands in its own block, not in the elbow's before it.
            var cutLength = pcf.IndexOf("    COMPONENT-ATTRIBUTE80   BOMCOLUMN_CutLength_PL2");
            // The cut length line lies after the last PIPE header and before FLANGE, i.e. in the
            // second pipe's block.
            Assert.InRange(cutLength, pcf.LastIndexOf("PIPE"), pcf.IndexOf("FLANGE"));
            Assert.Contains("    SKEY ELBW", pcf);
            Assert.Contains("    SKEY FLWN", pcf);
            // Connections: both open ends of the run, and a weld at each pipe end joined to a fitting.
            Assert.Equal(2, pcf.Count(l => l == "END-POSITION-OPEN"));
            // One open end lies at the far end of the run, 685.8 mm along Y.
            Assert.Contains("    CO-ORDS 457.2000 685.8000 0.0000", pcf);
            Assert.Equal(3, pcf.Count(l => l == "WELD"));
            // The MATERIALS block starts with item code 1 and the pipe's mapped description.
            Assert.Equal(new[] { "MATERIALS", "ITEM-CODE 1", "    DESCRIPTION Rohr DN100" }, pcf.SkipWhile(l => l != "MATERIALS").Take(3));
        }

        [Fact]
        public void PcfExport_InSharedCoordinatesWithInchBores_MovesPointsAndConvertsBores()
        {
            var run = PipeRun.Build();
            // The project's shared origin lies 10 ft east of the internal origin.
            run.Doc.ActiveProjectLocation.Transform = Autodesk.Revit.DB.Transform.CreateTranslation(new Autodesk.Revit.DB.XYZ(10, 0, 0));
            var path = Path.Combine(TestEnvironment.NewFolder("shared"), "L-101.pcf");
            var iso = SettingsManager.Iso;
            // SettingsManager.Iso is shared, so finally restores the coordinate and bore settings
            // even if the export fails.
            try
            {
                iso.InternalCoordinateSystem = false;
                iso.SharedCoordinateSystem = true;
                iso.UnitsBore = "INCH";

                Assert.Equal(PcfBuilder.ParsingErrorType.Okay, PcfBuilder.BuildPcfWithAccess(run.Elements, path, false, false, out _));
            }
            finally
            {
                iso.SharedCoordinateSystem = false;
                iso.InternalCoordinateSystem = true;
                iso.UnitsBore = "MM";
            }

            var pcf = File.ReadAllLines(path).Select(l => l.TrimEnd()).ToList();
            Assert.Contains("UNITS-BORE           INCH", pcf);
            // With the shared origin 10 ft east, points move by -10 ft: 0 becomes -3048 mm, and
            // the elbow centre 457.2 becomes -2590.8. The bore 114.3 mm / 25.4 gives 4.5 inches.
            Assert.Contains(pcf, l => l.StartsWith("    END-POINT -3048.0000 0.0000 0.0000 4.5000"));
            Assert.Contains("    CENTRE-POINT -2590.8000 0.0000 0.0000", pcf);
        }

        [Fact]
        public void PcfCheck_FailsAnElementWithoutMappingWithItsMessage()
        {
            // With map false no element is mapped; only Pipe1 gets a mapping here.
            var run = PipeRun.Build(map: false);
            PipeRun.Map(run.Pipe1, "PIPE", null, "Rohr DN100");

            var results = PcfBuilder.CheckElements(new List<Autodesk.Revit.DB.Element> { run.Pipe1, run.Elbow });

            // An element without a stored mapping has no component type.
            var message = LocalizationService.GetString("Error_Message_ComponentType");
            Assert.NotEmpty(message);
            // The unmapped elbow is reported as Error with the localized component-type message,
            // while the mapped pipe is Okay.
            Assert.Contains(results, r => r.Element?.Id == run.Elbow.Id && r.Type == PcfBuilder.ParsingErrorType.Error && r.Message == message);
            Assert.Equal(PcfBuilder.ParsingErrorType.Okay, results.Single(r => r.Element?.Id == run.Pipe1.Id).Type);
        }

        [Fact]
        public void PcfExport_WithoutAccess_WritesNothing()
        {
            var run = PipeRun.Build();
            var path = Path.Combine(TestEnvironment.NewFolder("gate"), "L-101.pcf");

            // BuildPcf returns Error here and creates no file.
            Assert.Equal(PcfBuilder.ParsingErrorType.Error, PcfBuilder.BuildPcf(run.Elements, path));
            Assert.False(File.Exists(path));
        }
    }
}
