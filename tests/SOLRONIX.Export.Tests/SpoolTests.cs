/*
 * Exercises spool handling on the four-element pipe run from PipeRun.Build. It covers collecting a
 * piping system's members through connectors, measuring connector gaps, reading stored spool
 * values, placing and removing a split point between two joined elements, and fading or selecting
 * spool elements in the view. Each test builds its own run, so no document is shared between
 * tests. The settings folder set up by TestEnvironment is shared, and the assembly turns off
 * parallel test runs. Where a service takes picks, the References are queued on
 * Selection.PendingPicks before the call that uses them.
 */
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using SOLRONIX.Features.Spools.Revit;
using SOLRONIX.Features.Spools.Services;
using SOLRONIX.Persistence;
using SOLRONIX.Revit.WorkingViews.State;
using Xunit;

namespace SOLRONIX.Export.Tests
{
    public class SpoolTests
    {
        /// <summary>
        /// Reading TestEnvironment.Root runs its static constructor before any test, so the
        /// environment variables and the component catalog are in place before the first Build;
        /// ToString only serves to touch the field.
        /// </summary>
        static SpoolTests() => TestEnvironment.Root.ToString();

        [Fact]
        public void LoadSpool_CollectsTheSystemByConnectors_MeasuresDeviations_ReadsStoredValues()
        {
            var run = PipeRun.Build();
            // A valve joined to the flange, whose connector reports the system but which the system does not
            // list, is found through the connectors.
            var valveType = PipeRun.Symbol(run.Doc, "Kugelhahn", "DN100");
            // One connector at the family origin facing -Y. Placed at (1.5, 2.25, 0), it meets the
            // flange's open end: flange origin (1.5, 2, 0) plus (0, 0.25, 0).
            valveType.AddConnectorDefinition(XYZ.Zero, -XYZ.BasisY, PipeRun.Diameter / 2);
            FamilyInstance valve;
            using (var t = new Transaction(run.Doc, "valve"))
            {
                t.Start();
                valve = run.Doc.AddElement(new FamilyInstance(valveType, new XYZ(1.5, 2.25, 0)));
                PipeRun.Join(run.Flange, 1, valve, 0);
                // MEPSystem is set on the connector but AddMember is not called, so the valve is
                // missing from the system's member list and can only be reached by walking
                // connections.
                PipeRun.End(valve, 0).MEPSystem = run.System;
                // The second pipe starts 5 mm away from the elbow end it is joined to.
                PipeRun.End(run.Pipe2, 0).Origin = new XYZ(1.5, 0.5 + 5 / 304.8, 0);
                t.Commit();
            }
            // Only PIPING-SPEC is stored, keyed by the system's UniqueId; PIPELINE-REFERENCE is
            // not stored, yet Load returns L-101 for it, the name given to the system by Build.
            DocumentDataStore.SetSpoolMappings(run.Doc, new Dictionary<string, Dictionary<string, string>>
            {
                [run.System.UniqueId] = new Dictionary<string, string> { ["PIPING-SPEC"] = "CS150" },
            });

            var collected = PipingSystemElementCollector.Collect(run.System);
            // Analyze takes an ElementSet, so the collected list is copied into one first.
            var set = new ElementSet();
            foreach (var e in collected) set.Insert(e);
            var deviation = ConnectorDeviationService.Analyze(set, false);
            var parameters = SpoolParameterService.Load(run.System);

            // Expected are the four run elements plus the valve; both sides are sorted by id
            // value, so collection order does not matter.
            Assert.Equal(run.Elements.Select(e => e.Id).Concat(new[] { valve.Id }).OrderBy(id => id.Value), collected.Select(e => e.Id).OrderBy(id => id.Value));
            // Every other joint coincides exactly (pipe end and elbow at (1,0,0), pipe and flange
            // at (1.5,2,0), flange and valve at (1.5,2.25,0)), so the largest gap is the 5 mm one,
            // checked to three decimals.
            Assert.Equal(5.0, deviation.MaxDistanceMm, 3);
            // Both elements on either side of the gap are reported, and no others.
            Assert.Equal(new[] { run.Elbow.Id, run.Pipe2.Id }.OrderBy(id => id.Value), deviation.DeviatingElementIds.OrderBy(id => id.Value));
            Assert.Equal("L-101", parameters.Single(p => p.Parameter == "PIPELINE-REFERENCE").Value);
            Assert.Equal("CS150", parameters.Single(p => p.Parameter == "PIPING-SPEC").Value);
        }

        [Fact]
        public void SplitPoint_IsPlacedBetweenTwoJoinedElements_AndRemovedAgain()
        {
            var run = PipeRun.Build();
            // Both connectors share the family origin and face +Z and -Z; placement has to turn
            // them onto the pipe axis.
            var splitType = PipeRun.Symbol(run.Doc, "SPLIT-POINT", "SPLIT-POINT");
            splitType.AddConnectorDefinition(XYZ.Zero, XYZ.BasisZ, PipeRun.Diameter / 2);
            splitType.AddConnectorDefinition(XYZ.Zero, -XYZ.BasisZ, PipeRun.Diameter / 2);
            var selection = run.UiApp.ActiveUIDocument.Selection;
            // Pipe1's end and the elbow's first connector meet at (1, 0, 0); these two picks mark
            // that joint.
            selection.PendingPicks.Enqueue(new Reference(run.Pipe1));
            selection.PendingPicks.Enqueue(new Reference(run.Elbow));

            var id = SplitPointService.Place(run.UiApp, run.Doc, run.Elements);

            var split = Assert.IsType<FamilyInstance>(run.Doc.GetElement(id));
            Assert.True(SplitPointClassifier.IsSplitPoint(split));
            var pipeEnd = PipeRun.End(run.Pipe1, 1);
            var elbowEnd = PipeRun.End(run.Elbow, 0);
            // Placing the split point breaks the direct pipe-to-elbow connection.
            Assert.False(pipeEnd.IsConnectedTo(elbowEnd));
            // Turned onto the pipe axis, both split-point connectors sit at the former joint.
            var splitEnds = split.MEPModel.ConnectorManager.Connectors.Cast<Connector>().ToList();
            Assert.All(splitEnds, c => Assert.True(c.Origin.IsAlmostEqualTo(new XYZ(1, 0, 0))));
            // The connector joined to the pipe faces -X, back along the pipe, and the one joined
            // to the elbow faces +X.
            Assert.Contains(splitEnds, c => c.IsConnectedTo(pipeEnd) && c.CoordinateSystem.BasisZ.IsAlmostEqualTo(-XYZ.BasisX));
            Assert.Contains(splitEnds, c => c.IsConnectedTo(elbowEnd) && c.CoordinateSystem.BasisZ.IsAlmostEqualTo(XYZ.BasisX));

            // The split point goes into the PCF as the place where Isogen splits the isometric.
            var pcf = System.IO.Path.Combine(TestEnvironment.NewFolder("split"), "L-101.pcf");
            // The PCF is built from the run plus the split point; any result other than Error
            // passes.
            Assert.NotEqual(Export.Pcf.PcfBuilder.ParsingErrorType.Error,
                Export.Pcf.PcfBuilder.BuildPcfWithAccess(run.Elements.Concat(new[] { split }).ToList(), pcf, false, false, out _));
            var lines = System.IO.File.ReadAllLines(pcf).Select(l => l.TrimEnd()).ToList();
            // The joint at x = 1 ft is written as 304.8 mm on the line after the ISO-SPLIT-POINT
            // keyword; trailing spaces are trimmed before comparing.
            Assert.Equal("    CO-ORDS 304.8000 0.0000 0.0000", lines[lines.IndexOf("ISO-SPLIT-POINT") + 1]);

            selection.PendingPicks.Enqueue(new Reference(split));
            // Remove uses the queued pick of the split point; afterwards the instance is gone and
            // the pipe and elbow are joined again.
            SplitPointService.Remove(run.UiApp, new List<Element> { split });

            Assert.Null(run.Doc.GetElement(id));
            Assert.True(pipeEnd.IsConnectedTo(elbowEnd));
        }

        [Fact]
        public void SplitPoint_OnElementsThatAreNotJoined_PlacesNothing()
        {
            var run = PipeRun.Build();
            var selection = run.UiApp.ActiveUIDocument.Selection;
            // Pipe1 and Pipe2 share no connection, because the elbow lies between them.
            selection.PendingPicks.Enqueue(new Reference(run.Pipe1));
            selection.PendingPicks.Enqueue(new Reference(run.Pipe2));
            // The element count taken before the call shows that Place adds nothing at all.
            var count = run.Doc.AllElements.Count();

            Assert.Null(SplitPointService.Place(run.UiApp, run.Doc, run.Elements));
            Assert.Equal(count, run.Doc.AllElements.Count());
        }

        [Fact]
        public void HighlightSpool_FadesTheOtherVisibleElements_AndClearShowsAllAgain()
        {
            var run = PipeRun.Build();
            WorkingViewStateStore.GetOrCreate(run.Doc);

            SpoolSelectionService.VisualizeSelection(run.UiApp, new List<Element> { run.Pipe1, run.Elbow });

            // Transparency in Elements order (Pipe1, Elbow, Pipe2, Flange): the two chosen
            // elements keep 0, and the other two get 85.
            Assert.Equal(new[] { 0, 0, 85, 85 }, run.Elements.Select(e => run.View.GetElementOverrides(e.Id).Transparency).ToArray());

            // Passing null clears the highlight from every element.
            SpoolSelectionService.VisualizeSelection(run.UiApp, null);

            Assert.All(run.Elements, e => Assert.Equal(0, run.View.GetElementOverrides(e.Id).Transparency));
        }

        [Fact]
        public void AddSpoolToSelection_SelectsItsElements()
        {
            var run = PipeRun.Build();

            // The null entry is skipped, and the selection keeps the two elements in the order
            // given.
            SpoolSelectionService.SelectElements(run.UiApp, new List<Element> { run.Pipe1, null, run.Elbow });

            Assert.Equal(new[] { run.Pipe1.Id, run.Elbow.Id }, run.UiApp.ActiveUIDocument.Selection.GetElementIds());
        }
    }
}
