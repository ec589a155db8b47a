// DudeWheresMyElement: the diagnosis tree built for selected elements in stand-in views, with the
// state each of the 13 checks gives.
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using telretia.Modules.DudeWheresMyElement;
using Xunit;

namespace Modules.ChatDialog.Tests
{
    /// <summary>
    /// Calls VisibilityDiagnosis.Build with a document, a view and element ids, and reads back one
    /// DiagnosticNode for each element found, with one titled check for each reason an element
    /// could be missing from the view. Each case sets a view or element property that hides an
    /// element and expects its check to Fail. Several cases then undo the setting and expect Pass,
    /// while checks that do not concern the view or element report NotApplicable. The views covered
    /// are plans (view range), 3D views (section box, phases, worksets, filters), sections (crop
    /// and far clip) and schedules (category), and links are judged by whether their type is
    /// loaded.
    /// </summary>
    public class VisibilityTests
    {
        /// <summary>
        /// Adds a wall whose stored box runs from (min, min, 0) to (max, max, 3). For example,
        /// Wall(document, 9, 11) spans 9 to 11 in x and y and so crosses a box edge at 10.
        /// </summary>
        private static Element Wall(Document document, double min, double max) => document.AddElement(new Element
        {
            Category = new Category("Walls", BuiltInCategory.OST_Walls),
            StoredBoundingBox = new BoundingBoxXYZ { Min = new XYZ(min, min, 0), Max = new XYZ(max, max, 3) }
        });

        /// <summary>
        /// ToDictionary throws on a duplicate key, so every check title in a node must be unique.
        /// </summary>
        private static Dictionary<string, DiagnosticState> States(DiagnosticNode node) =>
            node.Checks.ToDictionary(check => check.Title, check => check.State);

        [Fact]
        public void ElementHiddenInPlanFailsOnlyTheHiddenCheck()
        {
            var document = new Document();
            var level = document.AddElement(new Level { Elevation = 0 });
            var plan = document.AddElement(new ViewPlan { GenLevel = level });
            var range = plan.GetViewRange();
            // With the level at 0, a top clip offset of 10 and a cut plane of 4, the wall from z 0
            // to 3 is expected to pass ViewRange.
            range.SetOffset(PlanViewPlane.TopClipPlane, 10);
            range.SetOffset(PlanViewPlane.CutPlane, 4);
            var wall = Wall(document, 0, 1);
            plan.HiddenElementIds.Add(wall.Id);

            // The id 999999 belongs to no element and yields no node, so Single holds only if
            // unknown ids are dropped.
            var node = VisibilityDiagnosis.Build(document, plan, new[] { wall.Id, new ElementId(999999L) }).Single();

            // A failing check makes the summary Fail and leaves the node expanded.
            Assert.Equal(DiagnosticState.Fail, node.SummaryState);
            Assert.True(node.IsExpanded);
            // Only Hidden fails; Owner, Temporary, Workset, Phase, SectionBox, Crop, ViewDepth,
            // Link and Schedule find nothing to judge in this plain plan and report NotApplicable.
            Assert.Equal(new Dictionary<string, DiagnosticState>
            {
                ["Owner"] = DiagnosticState.NotApplicable, ["Category"] = DiagnosticState.Pass, ["Hidden"] = DiagnosticState.Fail,
                ["Temporary"] = DiagnosticState.NotApplicable, ["Filters"] = DiagnosticState.Pass, ["Workset"] = DiagnosticState.NotApplicable,
                ["Phase"] = DiagnosticState.NotApplicable, ["SectionBox"] = DiagnosticState.NotApplicable, ["Crop"] = DiagnosticState.NotApplicable,
                ["ViewRange"] = DiagnosticState.Pass, ["ViewDepth"] = DiagnosticState.NotApplicable, ["Link"] = DiagnosticState.NotApplicable,
                ["Schedule"] = DiagnosticState.NotApplicable,
            }, States(node));

            plan.HiddenElementIds.Clear();
            // Once the hide is removed, no check fails and the summary becomes Pass.
            Assert.Equal(DiagnosticState.Pass, VisibilityDiagnosis.Build(document, plan, new[] { wall.Id }).Single().SummaryState);
        }

        /// <summary>
        /// Each view setting that can hide the first wall makes its own check fail, and a second
        /// wall crossing the section box covers temporary hiding and the Hint state.
        /// </summary>
        [Fact]
        public void ViewSettingsThatHideAnElementEachFailTheirCheck()
        {
            // Worksharing is switched on so that the Workset check applies; in the plan case it
            // was NotApplicable.
            var document = new Document { IsWorkshared = true };
            var early = document.AddElement(new Phase { SequenceNumber = 1 });
            var late = document.AddElement(new Phase { SequenceNumber = 2 });
            var phaseFilter = document.AddElement(new PhaseFilter());
            var view = document.AddElement(new View3D());
            // The view shows phase early (sequence 1) through a phase filter, and the wall is
            // created in late (sequence 2), which puts it outside the view's phase.
            view.AddParameter(BuiltInParameter.VIEW_PHASE, StorageType.ElementId).Store(early.Id);
            view.AddParameter(BuiltInParameter.VIEW_PHASE_FILTER, StorageType.ElementId).Store(phaseFilter.Id);
            // The section box, the filter, category hiding and temporary hiding are all set up
            // inside a started transaction.
            var transaction = new Transaction(document, "Setup");
            transaction.Start();
            // The box spans 0 to 10 on each axis: wall (20 to 21) lies wholly outside and fails,
            // while cut (9 to 11) crosses the edge and gets Hint.
            view.SetSectionBox(new BoundingBoxXYZ { Min = new XYZ(0, 0, 0), Max = new XYZ(10, 10, 10) });
            // The filter covers the Walls category and is made invisible in the view, so the wall
            // fails Filters; the category is also hidden, so Category fails too.
            var filter = ParameterFilterElement.Create(document, "No walls", new[] { new ElementId(BuiltInCategory.OST_Walls) });
            view.AddFilter(filter.Id);
            view.SetFilterVisibility(filter.Id, false);
            view.SetCategoryHidden(new ElementId(BuiltInCategory.OST_Walls), true);
            var shell = document.AddWorkset("Shell");
            // The wall is put on a closed workset, so Workset fails.
            shell.IsOpen = false;

            var wall = Wall(document, 20, 21);
            wall.WorksetId = shell.Id;
            wall.CreatedPhaseId = late.Id;
            var cut = Wall(document, 9, 11);
            view.HideElementsTemporary(new[] { cut.Id });

            transaction.Commit();

            // Nodes come back in the order of the ids: index 0 is wall and index 1 is cut.
            var states = VisibilityDiagnosis.Build(document, view, new[] { wall.Id, cut.Id }).Select(States).ToList();

            Assert.Equal(DiagnosticState.Fail, states[0]["Category"]);
            Assert.Equal(DiagnosticState.Fail, states[0]["Filters"]);
            Assert.Equal(DiagnosticState.Fail, states[0]["Workset"]);
            Assert.Equal(DiagnosticState.Fail, states[0]["Phase"]);
            Assert.Equal(DiagnosticState.Fail, states[0]["SectionBox"]);
            Assert.Equal(DiagnosticState.Pass, states[0]["Temporary"]);
            Assert.Equal(DiagnosticState.Fail, states[1]["Temporary"]);
            Assert.Equal(DiagnosticState.Hint, states[1]["SectionBox"]);
            // cut has no created phase set, so Phase does not apply to it.
            Assert.Equal(DiagnosticState.NotApplicable, states[1]["Phase"]);

            transaction.Start();
            view.SetFilterVisibility(filter.Id, true);
            view.SetCategoryHidden(new ElementId(BuiltInCategory.OST_Walls), false);
            transaction.Commit();
            // The workset is opened but hidden in this view, so Workset still fails through the
            // view's own workset visibility.
            shell.IsOpen = true;
            view.SetWorksetVisibility(shell.Id, WorksetVisibility.Hidden);
            var after = States(VisibilityDiagnosis.Build(document, view, new[] { wall.Id }).Single());
            Assert.Equal(DiagnosticState.Pass, after["Filters"]);
            Assert.Equal(DiagnosticState.Pass, after["Category"]);
            Assert.Equal(DiagnosticState.Fail, after["Workset"]);

            // Without a phase filter the wall, made in a later phase, is still outside the view's phase.
            view.get_Parameter(BuiltInParameter.VIEW_PHASE_FILTER).Store(ElementId.InvalidElementId);
            // This follows the existing comment: with the phase filter cleared, Phase still fails.
            Assert.Equal(DiagnosticState.Fail, States(VisibilityDiagnosis.Build(document, view, new[] { wall.Id }).Single())["Phase"]);
        }

        /// <summary>
        /// Crop and far clipping fail an element outside them, an element owned by another view
        /// fails Owner, and a plan fails an element above its top clip.
        /// </summary>
        [Fact]
        public void SpatialChecksFailElementsOutsideTheViewExtent()
        {
            var document = new Document();
            // The section looks along -Y with an active crop spanning 0 to 5 in x and y.
            var section = document.AddElement(new ViewSection { ViewDirection = new XYZ(0, -1, 0), CropBoxActive = true });
            section.CropBox = new BoundingBoxXYZ { Min = new XYZ(0, 0, 0), Max = new XYZ(5, 5, 0) };
            // Far clipping is switched on with an offset of 10.
            section.AddParameter(BuiltInParameter.VIEWER_BOUND_FAR_CLIPPING, StorageType.Integer).Store(1);
            section.AddParameter(BuiltInParameter.VIEWER_BOUND_OFFSET_FAR, StorageType.Double).Store(10.0);
            var far = Wall(document, 12, 15);
            var near = Wall(document, 1, 2);
            var other = document.AddElement(new Element { OwnerViewId = new ElementId(424242L) });

            // far (12 to 15) lies past the offset and outside the crop, so it fails both; near (1
            // to 2) passes both.
            var nodes = VisibilityDiagnosis.Build(document, section, new[] { far.Id, near.Id, other.Id }).Select(States).ToList();
            Assert.Equal(DiagnosticState.Fail, nodes[0]["ViewDepth"]);
            Assert.Equal(DiagnosticState.Fail, nodes[0]["Crop"]);
            Assert.Equal(DiagnosticState.Pass, nodes[1]["ViewDepth"]);
            Assert.Equal(DiagnosticState.Pass, nodes[1]["Crop"]);
            // other belongs to a view other than the section, so Owner fails.
            Assert.Equal(DiagnosticState.Fail, nodes[2]["Owner"]);

            var level = document.AddElement(new Level { Elevation = 0 });
            var plan = document.AddElement(new ViewPlan { GenLevel = level });
            plan.GetViewRange().SetOffset(PlanViewPlane.TopClipPlane, 10);
            plan.GetViewRange().SetOffset(PlanViewPlane.CutPlane, 4);
            var high = document.AddElement(new Element
            {
                Category = new Category("Walls", BuiltInCategory.OST_Walls),
                StoredBoundingBox = new BoundingBoxXYZ { Min = new XYZ(0, 0, 12), Max = new XYZ(1, 1, 13) }
            });
            // With a top clip offset of 10 above a level at 0, high (z 12 to 13) lies above the
            // range and fails ViewRange.
            Assert.Equal(DiagnosticState.Fail, States(VisibilityDiagnosis.Build(document, plan, new[] { high.Id }).Single())["ViewRange"]);
        }

        /// <summary>
        /// A link fails while its type is unloaded and passes once the type is loaded; a schedule
        /// fails an element outside its category and gives Hint once the category matches.
        /// </summary>
        [Fact]
        public void LinksAndSchedulesAreJudgedByTheirOwnRules()
        {
            var document = new Document();
            var type = document.AddElement(new RevitLinkType { Loaded = false });
            var link = document.AddElement(new RevitLinkInstance { TypeId = type.Id });
            var schedule = document.AddElement(new ViewSchedule());
            schedule.Definition.CategoryId = new ElementId(BuiltInCategory.OST_Doors);
            var wall = Wall(document, 0, 1);

            // Both elements are judged against the schedule: nodes[0] is the link and nodes[1] is
            // the wall, which fails because the schedule is set to Doors.
            var nodes = VisibilityDiagnosis.Build(document, schedule, new[] { link.Id, wall.Id });
            Assert.Equal(DiagnosticState.Fail, States(nodes[0])["Link"]);
            Assert.Equal(DiagnosticState.Fail, States(nodes[1])["Schedule"]);

            type.Loaded = true;
            schedule.Definition.CategoryId = new ElementId(BuiltInCategory.OST_Walls);
            nodes = VisibilityDiagnosis.Build(document, schedule, new[] { link.Id, wall.Id });
            Assert.Equal(DiagnosticState.Pass, States(nodes[0])["Link"]);
            // With the schedule category matching the wall, the state is Hint rather than Pass.
            Assert.Equal(DiagnosticState.Hint, States(nodes[1])["Schedule"]);
        }
    }
}
