/*
 * Checks the 3D working view and the graphics laid over it. WorkingViewService.Activate creates
 * the view once, records its UniqueId in DocumentDataStore and finds it again later.
 * WorkingViewSelectionVisualizer and WorkingViewCheckVisualizer set per-element overrides in that
 * view, and WorkingViewGraphicsResetService clears them. CheckModelCommand.Run combines checking
 * and colouring, while the ribbon commands are expected to return Cancelled and change nothing
 * when no session is open.
 */
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using SOLRONIX.Commands;
using SOLRONIX.Export.Pcf;
using SOLRONIX.Persistence;
using SOLRONIX.Revit.WorkingViews;
using SOLRONIX.Revit.WorkingViews.Visualization;
using Xunit;

namespace SOLRONIX.Tests
{
    public class WorkingViewTests
    {
        /// <summary>
        /// Every test but the last starts here, so the model's active view is already the working
        /// view.
        /// </summary>
        private static StandInModel ModelInWorkingView()
        {
            var m = new StandInModel();
            WorkingViewService.Activate(m.UiDoc);
            return m;
        }

        [Fact]
        public void GoToWorkingViewCreatesItOnceWithItsFilters()
        {
            var m = ModelInWorkingView();
            var view = (View3D)m.UiDoc.ActiveView;

            Assert.Equal("SOLRONIX-3D-WORKING-VIEW", view.Name);
            Assert.True(WorkingViewService.IsWorkingView(view));
            // The stored UniqueId is how a later Activate finds the view instead of creating a
            // second one.
            Assert.Equal(view.UniqueId, DocumentDataStore.GetWorkingViewUniqueId(m.Doc));
            // Names are sorted so the assertion does not depend on the order in which GetFilters
            // returns them.
            var filterNames = view.GetFilters().Select(id => m.Doc.GetElement(id).Name).OrderBy(n => n);
            Assert.Equal(new[] { "PCF_DEFAULT_FILTER", "PCF_SPLIT_POINT_FILTER" }, filterNames);
            Assert.True(view.GetCategoryHidden(new ElementId(BuiltInCategory.OST_Walls)));
            Assert.False(view.GetCategoryHidden(new ElementId(BuiltInCategory.OST_PipeCurves)));
            Assert.Equal(DisplayStyle.ShadingWithEdges, view.DisplayStyle);

            // From another view the stored one is found again, not created twice.
            m.UiDoc.ActiveView = m.View;
            WorkingViewService.Activate(m.UiDoc);
            Assert.Same(view, m.UiDoc.ActiveView);
            Assert.Single(new FilteredElementCollector(m.Doc).OfClass(typeof(View3D)), v => v.Name == "SOLRONIX-3D-WORKING-VIEW");
        }

        [Fact]
        public void SelectionFadesTheRestAndResetsOnEmpty()
        {
            var m = ModelInWorkingView();
            View view = m.UiDoc.ActiveView;

            // Only the listed element keeps transparency 0; the other flange and the pipe are
            // faded to 85.
            WorkingViewSelectionVisualizer.Apply(m.Doc, view, new List<Element> { m.Flange1 });
            Assert.Equal(0, view.GetElementOverrides(m.Flange1.Id).Transparency);
            Assert.Equal(85, view.GetElementOverrides(m.Flange2.Id).Transparency);
            Assert.Equal(85, view.GetElementOverrides(m.Pipe.Id).Transparency);

            // Passing null clears the fading, so Flange2 is back at 0.
            WorkingViewSelectionVisualizer.Apply(m.Doc, view, null);
            Assert.Equal(0, view.GetElementOverrides(m.Flange2.Id).Transparency);
        }

        [Fact]
        public void CheckResultsColourElementsAndResetClearsThem()
        {
            var m = ModelInWorkingView();
            View view = m.UiDoc.ActiveView;
            var results = new List<ParsingResult>
            {
                new ParsingResult(PcfBuilder.ParsingErrorType.Error, m.Flange1, "missing SKEY"),
                new ParsingResult(PcfBuilder.ParsingErrorType.Warning, m.Pipe, "deviation"),
            };
            // The check visualizer is called inside a transaction the caller opens; an Error
            // result gets colour (255, 128, 128) and a Warning gets (255, 255, 128).
            using (var t = new Transaction(m.Doc, "check")) { t.Start(); WorkingViewCheckVisualizer.Apply(m.Doc, results); t.Commit(); }

            Color error = view.GetElementOverrides(m.Flange1.Id).SurfaceForegroundPatternColor;
            Color warning = view.GetElementOverrides(m.Pipe.Id).SurfaceForegroundPatternColor;
            Assert.Equal((255, 128, 128), (error.Red, error.Green, error.Blue));
            Assert.Equal((255, 255, 128), (warning.Red, warning.Green, warning.Blue));

            using (var t = new Transaction(m.Doc, "reset")) { t.Start(); WorkingViewGraphicsResetService.ResetColors(m.Doc, view); t.Commit(); }
            // A colour that is not valid means no surface colour override is left on the element.
            Assert.False(view.GetElementOverrides(m.Flange1.Id).SurfaceForegroundPatternColor.IsValid);
        }

        [Fact]
        public void CheckModelColoursTheViewAndReportsTheWorstResult()
        {
            var m = ModelInWorkingView();
            // Cleared first so the Contains check only sees dialogs shown during this run.
            TaskDialog.Shown.Clear();

            Assert.Equal(Result.Succeeded, CheckModelCommand.Run(m.UiApp));

            // Nothing is mapped yet, so every element is an error.
            Assert.Contains(TaskDialog.Shown, s => s.StartsWith("Check model: 3 elements checked: 3 errors"));
            Color flange = m.UiDoc.ActiveView.GetElementOverrides(m.Flange1.Id).SurfaceForegroundPatternColor;
            // The command colours the active view itself: the flange carries the same error colour
            // the check visualizer uses.
            Assert.Equal((255, 128, 128), (flange.Red, flange.Green, flange.Blue));
        }
        [Fact]
        public void RibbonCommandsDoNothingOutsideAnOpenSession()
        {
            var m = new StandInModel();
            // A type-scope mapping is stored first so the later NotEmpty check can show that
            // ResetModelCommand left it in place.
            Assert.True(DocumentDataStore.ApplyElementMapping(m.Pipe, SOLRONIX.Persistence.Models.MappingScope.Type, new System.Collections.Generic.Dictionary<string, string> { ["COMPONENTTYPE"] = "PIPE" }));
            string message = null;
            var data = new ExternalCommandData(m.UiApp);

            // No AddinInitializer runs in this test, so both commands are refused with Cancelled.
            Assert.Equal(Result.Cancelled, new GoToWorkingViewCommand().Execute(data, ref message, new ElementSet()));
            Assert.Equal(Result.Cancelled, new ResetModelCommand().Execute(data, ref message, new ElementSet()));

            // The refused commands had no effect: the active view is unchanged, the mapping
            // survives and no working view exists.
            Assert.Same(m.View, m.UiDoc.ActiveView);
            Assert.NotEmpty(DocumentDataStore.GetEffectiveElementMapping(m.Pipe));
            Assert.DoesNotContain(new FilteredElementCollector(m.Doc).OfClass(typeof(View3D)), v => v.Name == "SOLRONIX-3D-WORKING-VIEW");
        }
    }
}
