/*
 * Exercises the compare, freeze and selection parts of the edit-history module against a
 * workshared test document with a cloud path. Private static methods (element capture, view
 * overrides and the recorded-user check) are reached by reflection. A rename or signature change
 * in any of them leaves its cached MethodInfo null, and every test using it then fails. Snapshots
 * are taken with Capture before and after each edit and passed to the compare, freeze and override
 * methods, whose results and the colours left on a View3D are asserted. The class shares the
 * "SelectionService" xUnit collection with the module tests because both subscribe to the same
 * static SelectionChanged event, and tests in one collection run one after another.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
using telretia.Modules.DocumentEditHistory;
using Xunit;

namespace Modules.DocumentEditHistory.Tests
{
    /// <summary>
    /// Compare, freezes and the selection that feeds the element history. No licence exists here, so
    /// the element capture behind the licence gate is called directly.
    /// </summary>
    [Collection("SelectionService")]
    public sealed class CompareAndFreezeTests
    {
        /// <summary>
        /// Looked up once when the class loads. GetMethod returns null if the name or the static
        /// non-public binding no longer matches, and the failure then shows only as a
        /// NullReferenceException inside a test.
        /// </summary>
        private static readonly MethodInfo CaptureElement = typeof(DocumentEditHistoryService).GetMethod("CaptureElement", BindingFlags.NonPublic | BindingFlags.Static);
        private static readonly MethodInfo ApplyOverrides = typeof(DocumentEditHistoryCompareService).GetMethod("ApplyOverrides", BindingFlags.NonPublic | BindingFlags.Static);
        private static readonly MethodInfo HasRecordedUser = typeof(DocumentEditHistoryCompareService).GetMethod("HasRecordedUser", BindingFlags.NonPublic | BindingFlags.Static);

        private static Document CloudDocument()
        {
            var document = new Document { Title = "Tower", IsWorkshared = true };
            // Each call builds the cloud path from region "US" and two fresh GUIDs, so no two
            // calls give the same path.
            document.SetCloudModelPath(ModelPathUtils.ConvertCloudGUIDsToCloudPath("US", Guid.NewGuid(), Guid.NewGuid()));
            return document;
        }

        /// <summary>
        /// Adds a wall-category element at (x, 0, 0). The tests vary only x, and later replace or
        /// move the Location to simulate edits.
        /// </summary>
        private static Element Wall(Document document, double x) =>
            document.AddElement(new Element { Category = new Category("Walls", BuiltInCategory.OST_Walls), Name = "W", Location = new LocationPoint(new XYZ(x, 0, 0)) });

        private static DocumentEditHistoryElementSnapshot Capture(Document document, Element element) =>
            (DocumentEditHistoryElementSnapshot)CaptureElement.Invoke(null, new object[] { document, element, element.VersionGuid.ToString("D"), null });

        [Fact]
        public void TheLicenceGateKeepsCaptureOff()
        {
            Document document = CloudDocument();
            Element wall = Wall(document, 0);
            // Without a licence IsEnabled is false, and both public capture entry points must
            // yield nothing: null for one element and an empty list for a view's visible elements.
            Assert.False(DocumentEditHistoryService.IsEnabled);
            Assert.Null(DocumentEditHistoryService.CaptureElementSnapshot(document, wall));
            Assert.Empty(DocumentEditHistoryService.CaptureVisibleElementSnapshots(document, new View3D(), out List<ElementId> visible));
        }

        /// <summary>An element missing from the old snapshot is new; an edit or a move beyond the tolerance is a change, a move within it is not; the view gets the colours.</summary>
        [Fact]
        public void CompareMarksNewAndChangedElementsAndColoursTheView()
        {
            Document document = CloudDocument();
            Element kept = Wall(document, 0), edited = Wall(document, 10), moved = Wall(document, 20);
            // The old snapshots are taken before any edit, and CreateElementDictionary keys them
            // so the lookups below go by each element's UniqueId.
            var old = new[] { kept, edited, moved }.Select(x => Capture(document, x)).ToList();
            Dictionary<string, DocumentEditHistoryElementSnapshot> oldByUniqueId = DocumentEditHistoryCompareService.CreateElementDictionary(old);
            // This wall is added after the old capture, so it has no entry in oldByUniqueId and
            // FindMatchingElement must return null for it.
            Element added = Wall(document, 30);
            // A new VersionGuid with no location change: IsChanged must report it, while
            // IsGeometryChanged below must not.
            edited.VersionGuid = Guid.NewGuid();
            // With 304.8 mm to a unit this is 1 mm. kept moves 0.5 mm, which is below it
            // (unchanged), and moved moves 5 mm, which is above it (changed).
            double tolerance = 1.0 / 304.8;
            kept.Location = new LocationPoint(new XYZ(0.5 / 304.8, 0, 0));
            moved.Location = new LocationPoint(new XYZ(20 + 5 / 304.8, 0, 0));

            DocumentEditHistoryElementSnapshot Current(Element e) => Capture(document, e);
            Assert.Null(DocumentEditHistoryCompareService.FindMatchingElement(Current(added), oldByUniqueId));
            Assert.False(DocumentEditHistoryCompareService.IsChanged(DocumentEditHistoryCompareService.FindMatchingElement(Current(kept), oldByUniqueId), Current(kept), tolerance));
            Assert.True(DocumentEditHistoryCompareService.IsChanged(oldByUniqueId[edited.UniqueId], Current(edited), tolerance));
            Assert.True(DocumentEditHistoryCompareService.IsChanged(oldByUniqueId[moved.UniqueId], Current(moved), tolerance));
            Assert.False(DocumentEditHistoryCompareService.IsGeometryChanged(oldByUniqueId[edited.UniqueId], Current(edited), tolerance));

            var view = document.AddElement(new View3D());
            var red = new Color(255, 0, 0); var green = new Color(0, 255, 0); var blue = new Color(0, 0, 255);
            var visible = new List<ElementId> { kept.Id, edited.Id, moved.Id, added.Id };
            // The sets in arguments[3] (edited, moved), arguments[4] (added) and arguments[5]
            // (kept) are paired with red, green and the blue further on. The last slot is read
            // back after the call.
            object[] arguments = { document, view, visible, new HashSet<long> { edited.Id.Value, moved.Id.Value }, new HashSet<long> { added.Id.Value },
                new HashSet<long> { kept.Id.Value }, red, green, null, new HashSet<long>(), blue, 0 };
            int reset = (int)ApplyOverrides.Invoke(null, arguments);
            // The test expects a count of 1, the one id (kept) in arguments[5].
            Assert.Equal(1, reset);
            // Invoke copies by-ref parameter values back into the array, so arguments[11] shows
            // what the method left in that slot; it must still be 0.
            Assert.Equal(0, (int)arguments[11]);
            Assert.Equal(255, view.GetElementOverrides(edited.Id).SurfaceForegroundPatternColor.Red);
            Assert.Equal(255, view.GetElementOverrides(added.Id).SurfaceForegroundPatternColor.Green);
            // IsValid false means no surface foreground colour was set on kept.
            Assert.False(view.GetElementOverrides(kept.Id).SurfaceForegroundPatternColor.IsValid);
        }

        /// <summary>
        /// The compare's user filter, as Compare applies it to a live model: anna draws two walls, ben moves one.
        /// Filtering for ben keeps only the wall ben changed (its last editor as the model reports it), credits
        /// the move to ben and colours that wall alone.
        /// </summary>
        [Fact]
        public void TheUserFilterColoursOnlyWhatThatUserChanged()
        {
            Document document = CloudDocument();
            // The assertion further on expects creation to be credited to anna, the user set here,
            // and the move to ben, set afterwards.
            document.Application = new Autodesk.Revit.ApplicationServices.Application { Username = "anna" };
            Element kept = Wall(document, 0), moved = Wall(document, 10);
            // The old snapshots are keyed by ElementId value and taken while the user is still
            // anna.
            var old = new[] { kept, moved }.ToDictionary(e => e.Id.Value, e => Capture(document, e));
            document.Application.Username = "ben";
            // The move runs in a started and committed transaction, as an edit to a live model
            // would.
            using (var transaction = new Transaction(document, "move"))
            {
                transaction.Start();
                moved.Location.Move(new XYZ(1, 0, 0));
                transaction.Commit();
            }
            var current = new[] { kept, moved }.ToDictionary(e => e.Id.Value, e => Capture(document, e));
            Assert.Equal(("anna", "ben"), (current[moved.Id.Value].CreatedBy, current[moved.Id.Value].LastChangedBy));

            // OrdinalIgnoreCase, so the filter also matches "Ben" or "BEN".
            var users = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "ben" };
            var changedBy = new Dictionary<long, HashSet<string>>();
            // The assertions expect moved to gain an entry credited to ben, and kept, whose two
            // snapshots are equal, to gain none.
            foreach (long id in current.Keys)
                DocumentEditHistoryCompareService.RecordUserChanges(changedBy, id, old[id], current[id], 1.0 / 304.8);
            Assert.Equal(new[] { "ben" }, changedBy[moved.Id.Value]);
            Assert.False(changedBy.ContainsKey(kept.Id.Value));
            // An element passes if either its old or its current snapshot names a filtered user.
            // kept names only anna in both; moved names ben in its current one.
            var changed = new HashSet<long>(current.Keys.Where(id => (bool)HasRecordedUser.Invoke(null, new object[] { old[id], users }) || (bool)HasRecordedUser.Invoke(null, new object[] { current[id], users })));
            Assert.Equal(new[] { moved.Id.Value }, changed);

            var view = document.AddElement(new View3D());
            var red = new Color(255, 0, 0);
            // All three colours are red, so the check depends only on which ids get coloured, not
            // on which set they came from.
            object[] arguments = { document, view, new List<ElementId> { kept.Id, moved.Id }, changed, new HashSet<long>(),
                new HashSet<long> { kept.Id.Value }, red, red, null, new HashSet<long>(), red, 0 };
            ApplyOverrides.Invoke(null, arguments);
            Assert.Equal(255, view.GetElementOverrides(moved.Id).SurfaceForegroundPatternColor.Red);
            Assert.False(view.GetElementOverrides(kept.Id).SurfaceForegroundPatternColor.IsValid);
        }

        /// <summary>The compare window's filters: the model's user worksets and the users the history database recorded.</summary>
        [Fact]
        public void FilterOptionsListTheWorksetsAndTheRecordedUsers()
        {
            // A non-public static property, pointed at a fresh temp folder so the stored database
            // lands there. The finally block restores it and deletes the folder even if an
            // assertion fails.
            PropertyInfo moduleDirectory = typeof(telretia.Core.Globals).GetProperty("ModuleDirectory_DocumentEditHistory", BindingFlags.NonPublic | BindingFlags.Static);
            object previous = moduleDirectory.GetValue(null);
            string root = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "deh-filter-" + Guid.NewGuid().ToString("N"));
            moduleDirectory.SetValue(null, root);
            try
            {
                Document document = CloudDocument();
                document.AddWorkset("Structure");
                document.AddWorkset("MEP");
                string identity = DocumentEditHistoryService.GetDocumentIdentity(document);
                // One stored element, last changed by ben and created by anna (the helper's fixed
                // CreatedBy); the two recorded users come from these.
                DocumentEditHistoryDatabase.Store(DocumentEditHistoryService.GetSnapshotDirectoryForDocument(document),
                    HistoryDatabaseTests.Snapshot(identity, "Tower", DateTime.UtcNow, 1, "ben", HistoryDatabaseTests.Element("A", 1, 0, "ben")), "v1");

                var request = new DocumentEditHistoryCompareRequest { Action = DocumentEditHistoryCompareAction.LoadFilterOptions };
                DocumentEditHistoryCompareResult result = DocumentEditHistoryCompareService.LoadFilterOptions(document, null, request);
                Assert.True(result.Succeeded);
                // The worksets are expected in the order they were added.
                Assert.Equal(new[] { "Structure", "MEP" }, result.FilterWorksets.Values);
                // Expected as anna, then ben.
                Assert.Equal(new[] { "anna", "ben" }, result.FilterUsers);
                // With user options turned off, FilterUsers is null rather than empty.
                request.LoadUserFilterOptions = false;
                Assert.Null(DocumentEditHistoryCompareService.LoadFilterOptions(document, null, request).FilterUsers);
            }
            finally
            {
                moduleDirectory.SetValue(null, previous);
                if (System.IO.Directory.Exists(root)) System.IO.Directory.Delete(root, true);
            }
        }

        /// <summary>A freeze stored in the model reports its element once the element has moved beyond the tolerance.</summary>
        [Fact]
        public void AFreezeIsStoredAndReportsItsChangedElement()
        {
            Document document = CloudDocument();
            Element wall = Wall(document, 0);
            // The freeze holds the wall's UniqueId as a root and a snapshot of it taken now, the
            // baseline that later captures are compared with.
            var freeze = new DocumentEditHistoryFreeze
            {
                FormatVersion = 1, Id = Guid.NewGuid().ToString("D"), Name = "Before review", CreatedUtc = DateTime.UtcNow, CreatedBy = "anna",
                RootUniqueIds = new List<string> { wall.UniqueId },
                Elements = new List<DocumentEditHistoryFrozenElement> { new DocumentEditHistoryFrozenElement { Name = wall.Name, Snapshot = Capture(document, wall) } }
            };
            // Save and Delete change the model, so each runs inside a started transaction that is
            // committed before Load reads the result.
            using (var transaction = new Transaction(document, "freeze"))
            {
                transaction.Start();
                DocumentEditHistoryFreezeStorage.Save(document, freeze);
                transaction.Commit();
            }
            List<DocumentEditHistoryFreeze> stored = DocumentEditHistoryFreezeStorage.Load(document);
            Assert.Equal("Before review", stored.Single().Name);

            double tolerance = 1.0 / 304.8;
            // A capture identical to the frozen one gives no changed ids.
            Assert.Empty(DocumentEditHistoryFreezeService.FindChangedElementIds(stored, new[] { Capture(document, wall) }, tolerance));
            // 0.5 units is 152.4 mm, far beyond the 1 mm tolerance, so the wall's id must be
            // reported.
            wall.Location = new LocationPoint(new XYZ(0.5, 0, 0));
            Assert.Equal(new[] { wall.Id.Value }, DocumentEditHistoryFreezeService.FindChangedElementIds(stored, new[] { Capture(document, wall) }, tolerance));

            using (var transaction = new Transaction(document, "delete"))
            {
                transaction.Start();
                DocumentEditHistoryFreezeStorage.Delete(document, stored.Single());
                transaction.Commit();
            }
            Assert.Empty(DocumentEditHistoryFreezeStorage.Load(document));
        }

        /// <summary>The selection reaches the element history panel at the next idle, once per change.</summary>
        [Fact]
        public void SelectionChangesReachTheHistoryPanelOnIdle()
        {
            Document document = CloudDocument();
            Element wall = Wall(document, 0);
            // Only ActiveUIDocument is set; the selection service receives this application when
            // pending work is processed.
            var application = new UIApplication(null) { ActiveUIDocument = new UIDocument(document) };
            var received = new List<ISet<ElementId>>();
            // The event is static, so the handler filters by document to ignore deliveries meant
            // for other tests.
            Action<Document, ISet<ElementId>> handler = (d, ids) => { if (d == document) received.Add(ids); };
            DocumentEditHistorySelectionService.SelectionChanged += handler;
            try
            {
                // Handling the event only queues the selection; nothing reaches the handler until
                // ProcessPendingSelection runs.
                DocumentEditHistorySelectionService.HandleSelectionChanged(new SelectionChangedEventArgs(document, new[] { wall.Id }));
                Assert.Empty(received);
                DocumentEditHistorySelectionService.ProcessPendingSelection(application);
                // The second call finds nothing pending, so exactly one delivery is expected.
                DocumentEditHistorySelectionService.ProcessPendingSelection(application);
                Assert.Equal(new[] { wall.Id }, received.Single());

                application.ActiveUIDocument.Selection.SetElementIds(new List<ElementId>());
                // RequestRefresh queues a delivery without a selection event. The set that arrives
                // is empty, matching the selection just cleared on the active document.
                DocumentEditHistorySelectionService.RequestRefresh(document);
                DocumentEditHistorySelectionService.ProcessPendingSelection(application);
                Assert.Empty(received[1]);
            }
            finally { DocumentEditHistorySelectionService.SelectionChanged -= handler; }
        }
    }
}
