/*
 * Exercises the work-view commands against an in-memory Revit model. A one-element selection is
 * fitted either by a section view or by a 3D section box. The margin comes from per-user settings
 * kept in the document, a plane preview is drawn through a DirectContext3D server, and zoom-to-fit
 * waits for idle processing. Each test builds its model through Model, switches or fits, and then
 * checks geometry through WorkViewService.GetVolumeCorners or the section box. The pending-fit
 * checks depend on the order: switch first, then idle. A document-closing notification in between
 * leaves nothing to zoom.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.DirectContext3D;
using Autodesk.Revit.DB.ExternalService;
using Autodesk.Revit.UI;
using telretia.Core;
using telretia.Modules.WorkViews;
using Xunit;

namespace Modules.StartPageViews.Tests
{
    public class WorkViewsTests
    {
        /// <summary>
        /// Revit lengths are in feet, so one millimetre is 1/304.8 ft; multiplying a millimetre
        /// count by this gives feet, e.g. 100 * Millimeter ≈ 0.328 ft.
        /// </summary>
        private const double Millimeter = 1 / 304.8;

        /// <summary>
        /// Builds a document holding a section view family type, a 3D view as the active view, and
        /// one element whose stored bounding box is min..max, which is also the only selected
        /// element. The tuple returns the application for idle processing, the UI document for the
        /// commands, and the element so a test can move its box.
        /// </summary>
        private static (UIApplication, UIDocument, Element) Model(XYZ min, XYZ max)
        {
            // The user name matters because settings are stored per user; the settings test
            // changes it to see another user's values.
            var application = new Application { Username = "tester" };
            var document = new Document(application, "Plant");
            document.AddElement(new ViewFamilyType { ViewFamily = ViewFamily.Section, Name = "Section" });
            var view = document.AddElement(new View3D { Name = "{3D}" });
            document.ActiveView = view;
            var pipe = new Element(document) { StoredBoundingBox = new BoundingBoxXYZ { Min = min, Max = max } };
            var uiDocument = new UIDocument(document);
            // The selection, not the element list, is what the commands fit, so the element is
            // selected here.
            uiDocument.Selection.SetElementIds(new[] { pipe.Id });
            return (new UIApplication(application) { ActiveUIDocument = uiDocument }, uiDocument, pipe);
        }

        /// <summary>
        /// Compares the axis-aligned extent of the corner set with min and max to six decimals, so
        /// the check holds whatever the corner order or the section's turn, as long as the volume
        /// stays axis-aligned.
        /// </summary>
        private static void AssertBox(XYZ[] corners, XYZ min, XYZ max)
        {
            Assert.Equal(min.X, corners.Min(p => p.X), 6);
            Assert.Equal(min.Y, corners.Min(p => p.Y), 6);
            Assert.Equal(min.Z, corners.Min(p => p.Z), 6);
            Assert.Equal(max.X, corners.Max(p => p.X), 6);
            Assert.Equal(max.Y, corners.Max(p => p.Y), 6);
            Assert.Equal(max.Z, corners.Max(p => p.Z), 6);
        }

        [Fact]
        public void WorkSectionFitsTheSelectionWithTheMarginTurnsInPlaceAndIsZoomedOnIdle()
        {
            var min = new XYZ(1, 2, 3);
            var max = new XYZ(4, 3, 3.5);
            var (application, uiDocument, pipe) = Model(min, max);
            var document = uiDocument.Document;
            // With nothing stored, the expansion is 100 mm on every side (the settings test checks
            // this default), here converted to feet.
            var margin = new XYZ(100, 100, 100) * Millimeter;

            // The first switch creates the section, makes it active and records its id in the
            // stored settings.
            Assert.Equal(Result.Succeeded, WorkViewCommands.SwitchToSection(uiDocument));

            var section = Assert.IsType<ViewSection>(uiDocument.ActiveView);
            Assert.Equal(section.Id, WorkViewStorage.Load(document).WorkSectionViewId);
            // With min (1, 2, 3) and max (4, 3, 3.5), the expected volume is each coordinate moved
            // outward by about 0.328 ft.
            AssertBox(WorkViewService.GetVolumeCorners(section), min - margin, max + margin);

            // A second switch with a moved selection refits the same section.
            pipe.StoredBoundingBox = new BoundingBoxXYZ { Min = min + XYZ.BasisZ, Max = max + XYZ.BasisZ };
            Assert.Equal(Result.Succeeded, WorkViewCommands.SwitchToSection(uiDocument));
            // Assert.Same shows the existing section is reused rather than a new view made.
            Assert.Same(section, uiDocument.ActiveView);
            AssertBox(WorkViewService.GetVolumeCorners(section), min + XYZ.BasisZ - margin, max + XYZ.BasisZ + margin);

            // LookFromAbove turns the view direction to +Z; the unchanged box check after it shows
            // the turn keeps the fitted volume where it was.
            Assert.Equal(Result.Succeeded, WorkViewCommands.Rotate(uiDocument, WorkViewAction.LookFromAbove));
            Assert.Equal(1, section.ViewDirection.Z, 9);
            AssertBox(WorkViewService.GetVolumeCorners(section), min + XYZ.BasisZ - margin, max + XYZ.BasisZ + margin);
            // A clockwise turn likewise leaves the volume in place.
            Assert.Equal(Result.Succeeded, WorkViewCommands.Rotate(uiDocument, WorkViewAction.RotateClockwise));
            AssertBox(WorkViewService.GetVolumeCorners(section), min + XYZ.BasisZ - margin, max + XYZ.BasisZ + margin);

            // The margin is the user's stored expansion.
            using (var transaction = new Transaction(document, "settings"))
            {
                // Saving the settings happens inside an open transaction.
                transaction.Start();
                var settings = WorkViewStorage.Load(document);
                settings.ExpansionMillimeters = 250;
                WorkViewStorage.Save(document, settings);
                transaction.Commit();
            }
            // The next switch reads the stored 250 mm, so the same section is refitted with the
            // wider margin.
            Assert.Equal(Result.Succeeded, WorkViewCommands.SwitchToSection(uiDocument));
            var wide = new XYZ(250, 250, 250) * Millimeter;
            AssertBox(WorkViewService.GetVolumeCorners(section), min + XYZ.BasisZ - wide, max + XYZ.BasisZ + wide);

            // The first idle pass zooms the switched section once.
            WorkViewCommands.ProcessPendingViewFit(application);
            Assert.Equal(1, uiDocument.GetOpenUIViews().Single(view => view.ViewId == section.Id).ZoomToFitCount);
            // The second pass finds no pending fit, so the count stays at 1.
            WorkViewCommands.ProcessPendingViewFit(application);
            Assert.Equal(1, uiDocument.GetOpenUIViews().Single(view => view.ViewId == section.Id).ZoomToFitCount);
        }

        [Fact]
        public void SettingsAreStoredPerUserAndASectionBoxFitsTheSelection()
        {
            // The selection is a one-foot cube at the origin.
            var (_, uiDocument, _) = Model(new XYZ(0, 0, 0), new XYZ(1, 1, 1));
            var document = uiDocument.Document;
            // Nothing is stored yet, so Load returns the default of 100 mm.
            Assert.Equal(100, WorkViewStorage.Load(document).ExpansionMillimeters);
            using (var transaction = new Transaction(document, "settings"))
            {
                transaction.Start();
                // Both values are saved together; the read-back compares them to nine decimals.
                WorkViewStorage.Save(document, new WorkViewSettings { ExpansionMillimeters = 250, StepMillimeters = 5 });
                transaction.Commit();
            }
            var stored = WorkViewStorage.Load(document);
            Assert.Equal(250, stored.ExpansionMillimeters, 9);
            Assert.Equal(5, stored.StepMillimeters, 9);
            // A different user name makes Load return the defaults again, since the values above
            // belong to the first user.
            document.Application.Username = "other";
            Assert.Equal(100, WorkViewStorage.Load(document).ExpansionMillimeters);
            // Here Save runs with no transaction open and is expected to throw
            // InvalidOperationException.
            Assert.Throws<InvalidOperationException>(() => WorkViewStorage.Save(document, stored));

            var view = (View3D)document.ActiveView;
            using (var transaction = new Transaction(document, "box"))
            {
                transaction.Start();
                // Fitting the selected element succeeds and returns true.
                Assert.True(WorkViewService.FitSelectionBox(document, view, uiDocument.Selection.GetElementIds()));
                // An id with no element in the document makes FitSelectionBox return false; the
                // box checks after commit still match the first fit.
                Assert.False(WorkViewService.FitSelectionBox(document, view, new[] { new ElementId(4711L) }));
                transaction.Commit();
            }
            var box = view.GetSectionBox();
            Assert.True(view.IsSectionBoxActive);
            // The expected box extends the unit cube by 10 mm on the checked sides: min.X is -10
            // mm and max.Z is 1 ft + 10 mm, both in feet.
            Assert.Equal(-10 * Millimeter, box.Min.X, 9);
            Assert.Equal(1 + 10 * Millimeter, box.Max.Z, 9);
        }

        [Fact]
        public void PlanePreviewRegistersItsServerAndFollowsTheStoredSection()
        {
            var (application, uiDocument, _) = Model(new XYZ(0, 0, 0), new XYZ(2, 1, 1));
            var document = uiDocument.Document;
            // The DirectContext3D service is a multi-server service, so the preview's server can
            // be found among its active servers.
            var service = (MultiServerService)ExternalServiceRegistry.GetService(BuiltInExternalServices.DirectContext3DService);

            // Toggling on registers the preview server, which becomes the single active server.
            WorkViewPreview.Toggle(document);
            Assert.True(WorkViewPreview.IsEnabled(document));
            var server = (IDirectContext3DServer)service.GetServer(service.GetActiveServerIds().Single());
            WorkViewPreview.ProcessPendingChanges(application);
            // Before any work section exists, the server reports no bounding box for the active
            // view.
            Assert.Null(server.GetBoundingBox(document.ActiveView));

            // After a switch and a pending-change pass, the outline spans the selection plus the
            // 100 mm default, e.g. X from -100 mm to 2 ft + 100 mm, compared to five decimals.
            WorkViewCommands.SwitchToSection(uiDocument);
            WorkViewPreview.ProcessPendingChanges(application);
            var outline = server.GetBoundingBox(document.ActiveView);
            Assert.Equal(-100 * Millimeter, outline.MinimumPoint.X, 5);
            Assert.Equal(2 + 100 * Millimeter, outline.MaximumPoint.X, 5);

            // While output is suppressed the server reports no bounding box.
            WorkViewPreview.SetOutputSuppressed(document, true);
            Assert.Null(server.GetBoundingBox(document.ActiveView));
            WorkViewPreview.SetOutputSuppressed(document, false);
            WorkViewPreview.Toggle(document);
            Assert.False(WorkViewPreview.IsEnabled(document));
            // Shutdown unregisters the server, leaving no active server ids.
            WorkViewPreview.Shutdown();
            Assert.Empty(service.GetActiveServerIds());
        }

        [Fact]
        public void TheRuntimeFindsTheModulesAndIdlingFitsTheSwitchedSectionUnlessItsDocumentCloses()
        {
            // Expected Order value for each module, keyed by full type name.
            var orders = new Dictionary<string, int>
            {
                ["telretia.Modules.WorkViews.WorkViewsModule"] = 70,
                ["telretia.Modules.SuggestionBox.SuggestionBoxModule"] = 120,
                ["telretia.Modules.TabColor.TabColorModule"] = 130,
                ["telretia.Modules.StartPage.StartPageModule"] = 140,
            };
            var modules = orders.ToDictionary(pair => pair.Key, pair =>
            {
                // Each type is looked up by name in the assembly holding TelretiaModule, checked
                // to be a concrete subclass, and created with nonPublic true so a non-public
                // parameterless constructor also works.
                var type = typeof(TelretiaModule).Assembly.GetType(pair.Key);
                Assert.True(typeof(TelretiaModule).IsAssignableFrom(type) && !type.IsAbstract);
                return (TelretiaModule)Activator.CreateInstance(type, true);
            });
            Assert.All(orders, pair => Assert.Equal(pair.Value, modules[pair.Key].Order));

            var workViews = modules["telretia.Modules.WorkViews.WorkViewsModule"];
            var (application, uiDocument, _) = Model(new XYZ(0, 0, 0), new XYZ(1, 1, 1));
            WorkViewCommands.SwitchToSection(uiDocument);
            var section = uiDocument.ActiveView;
            // Closing the document before idle drops the fit queued by the switch, so the zoom
            // count stays at 0.
            workViews.OnDocumentClosing(uiDocument.Document);
            workViews.OnIdling(application);
            Assert.Equal(0, uiDocument.GetOpenUIViews().Single(view => view.ViewId == section.Id).ZoomToFitCount);
            // A new switch queues a fit again, and the next idle pass performs it once.
            WorkViewCommands.SwitchToSection(uiDocument);
            workViews.OnIdling(application);
            Assert.Equal(1, uiDocument.GetOpenUIViews().Single(view => view.ViewId == section.Id).ZoomToFitCount);
        }
    }
}
