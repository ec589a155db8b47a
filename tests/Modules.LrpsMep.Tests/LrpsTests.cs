/*
 * Tests the LRPS module against the Revit model types used here. Box-shaped mass solids that carry
 * a Zone value are turned into a JSON reference file through the non-public export steps, stored
 * with the document, and applied to target elements by position. The helpers build the geometry
 * and the targets. Export and Write produce the file, and StoreZones stores and applies it once,
 * so each apply test starts from the same zones. The tests then cover re-apply, workshared
 * ownership, automatic mode at idle, file order and activity, group rebuild and the 3D preview
 * server.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Autodesk.Revit.DB;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;
using telretia.Modules.LRPS;
using Xunit;
using UIResult = Autodesk.Revit.UI.Result;

namespace Modules.LrpsMep.Tests
{
    public class LrpsTests
    {
        /// <summary>
        /// The export service is not public, so it is looked up by its full name and its members
        /// are called by name through Fixture.Call. A rename there shows up only when the tests
        /// run, not when they build.
        /// </summary>
        private static readonly Type ExportService = typeof(LrpsModule).Assembly.GetType("telretia.Modules.LRPS.LrpsJsonExportService");

        /// <summary>
        /// A face that is not a PlanarFace. Appending one to a box makes TryAddPlanarFaces refuse
        /// the whole solid.
        /// </summary>
        private sealed class CurvedFace : Face { }

        /// <summary>A box solid of six planar faces, each triangulated into two triangles.</summary>
        private static Solid Box(XYZ min, XYZ max)
        {
            // Volume is the product of the three extents. For example, a box from (20,0,0) to
            // (30,10,10) gives 10*10*10 = 1000.
            var solid = new Solid { Volume = (max.X - min.X) * (max.Y - min.Y) * (max.Z - min.Z) };
            // Each index picks the min (0) or max (1) coordinate on its axis, so P(1,0,1) is
            // (max.X, min.Y, max.Z).
            XYZ P(int x, int y, int z) => new XYZ(x == 0 ? min.X : max.X, y == 0 ? min.Y : max.Y, z == 0 ? min.Z : max.Z);
            // The mesh lists a,b,c and then a,c,d: two triangles that share the diagonal a–c. This
            // is why each face yields exactly two triangles in the export test.
            void Face(XYZ normal, XYZ a, XYZ b, XYZ c, XYZ d) =>
                solid.Faces.Append(new PlanarFace { FaceNormal = normal, Origin = a, Mesh = new Mesh(new[] { a, b, c, a, c, d }) });
            // Bottom and top faces. The four corners run round each rectangle in order, so the two
            // triangles cover it without overlap.
            Face(-XYZ.BasisZ, P(0, 0, 0), P(0, 1, 0), P(1, 1, 0), P(1, 0, 0));
            Face(XYZ.BasisZ, P(0, 0, 1), P(1, 0, 1), P(1, 1, 1), P(0, 1, 1));
            // The side faces follow the same pattern, each with its normal along ±X or ±Y.
            Face(-XYZ.BasisX, P(0, 0, 0), P(0, 0, 1), P(0, 1, 1), P(0, 1, 0));
            Face(XYZ.BasisX, P(1, 0, 0), P(1, 1, 0), P(1, 1, 1), P(1, 0, 1));
            Face(-XYZ.BasisY, P(0, 0, 0), P(1, 0, 0), P(1, 0, 1), P(0, 0, 1));
            Face(XYZ.BasisY, P(0, 1, 0), P(0, 1, 1), P(1, 1, 1), P(1, 1, 0));
            return solid;
        }

        private static Element AddMass(Document document, Solid solid, string zone)
        {
            // Masses sit in the Mass category, one of the two category definitions that Export
            // writes.
            var mass = document.AddElement(new Element { Category = Category.GetCategory(document, BuiltInCategory.OST_Mass) });
            mass.Geometry = new GeometryElement(new GeometryObject[] { solid });
            // The Zone string value is what Apply later copies to the targets that lie inside this
            // volume.
            mass.AddParameter("Zone", StorageType.String).Set(zone);
            return mass;
        }

        private static Element AddTarget(Document document, XYZ center)
        {
            // A target's position is known only through a 1×1×1 bounding box around center. For
            // example, center (25,5,5) spans (24.5,4.5,4.5) to (25.5,5.5,5.5).
            var element = document.AddElement(new Element { Category = Category.GetCategory(document, BuiltInCategory.OST_GenericModel) });
            element.StoredBoundingBox = new BoundingBoxXYZ { Min = center - new XYZ(0.5, 0.5, 0.5), Max = center + new XYZ(0.5, 0.5, 0.5) };
            // Zone is added without a value, so HasValue stays false until Apply writes one.
            element.AddParameter("Zone", StorageType.String);
            return element;
        }

        /// <summary>
        /// The warning summary type is nested and non-public, so the dictionary that
        /// TryAddPlanarFaces fills is built by reflection with string keys. The tests look up keys
        /// such as LRPS_ExportWarningNonPlanarFaces in it.
        /// </summary>
        private static IDictionary NewWarnings() => (IDictionary)Activator.CreateInstance(typeof(Dictionary<,>).MakeGenericType(
            typeof(string), ExportService.GetNestedType("LrpsExportWarningSummary", BindingFlags.NonPublic)));

        /// <summary>
        /// The export's steps below its parameter dialog: the volume's planar faces triangulated in
        /// the chosen coordinate system, its value read, the definitions made, and the indented JSON
        /// with enum names and the octree over the volume boxes.
        /// </summary>
        private static ReferenceData Export(Document document, IEnumerable<Element> volumes, CoordinateSystemOption coordinateSystem)
        {
            // Zone is the only checked parameter. Each volume's value below points at it through
            // the reference name:Zone.
            var zone = new ParameterViewModel { ParameterName = "Zone", StorageType = StorageType.String, IsChecked = true };
            var infos = new List<VolumeElementInfo>();
            foreach (var volume in volumes)
            {
                var faces = new List<FaceWrapper>();
                // Single() fails the test if a volume's geometry holds no solid or more than one.
                var solid = volume.Geometry.OfType<Solid>().Single();
                // The assert means only fully planar solids get through Export. The faces are
                // filled in the coordinate system passed in.
                Assert.True((bool)Fixture.Call(ExportService, "TryAddPlanarFaces", document, volume, solid, XYZ.Zero, coordinateSystem, faces, NewWarnings()));
                // FacesCount and ParameterCount are set by hand to match the lists they count.
                var info = new VolumeElementInfo
                {
                    ElementId = volume.Id.Value,
                    Faces = faces,
                    FacesCount = faces.Count,
                    ParameterValues = new List<ParameterValueReference>
                    {
                        new ParameterValueReference { ParameterReference = "name:Zone", Value = Fixture.Call(ExportService, "GetParameterValue", volume.LookupParameter("Zone")) }
                    },
                    ParameterCount = 1
                };
                // Bounds come from the faces just added, so in Project coordinates they are
                // already shifted. The first test checks that a box at x 100..110, with the base
                // point at x 100, reads as 0..10.
                info.UpdateBoundsFromFaces();
                infos.Add(info);
            }

            // The octree that the first test reads from the JSON is not set here, so it comes from
            // ReferenceData during serialization.
            return new ReferenceData
            {
                ExportSchemaVersion = "2.1",
                CoordinateSystemOption = coordinateSystem,
                ParameterDefinitions = new List<ParameterDefinition> { (ParameterDefinition)Fixture.Call(ExportService, "CreateParameterDefinition", zone) },
                ModelCategoryDefinitions = new[] { BuiltInCategory.OST_Mass, BuiltInCategory.OST_GenericModel }
                    .Select(category => (ModelCategoryDefinition)Fixture.Call(ExportService, "CreateModelCategoryDefinition", Category.GetCategory(document, category)))
                    .ToList(),
                VolumeElementInfo = infos
            };
        }

        private static string Write(string folder, ReferenceData data, string fileName = "zones.json")
        {
            // StringEnumConverter writes enums by name, so CoordinateSystemOption appears as
            // "Project" and StorageType as "String", as the first test asserts.
            var settings = new JsonSerializerSettings();
            settings.Converters.Add(new StringEnumConverter());
            // The stored reference is listed under this file name. The order test needs zones.json
            // and overlay.json to be distinct.
            var path = Path.Combine(folder, fileName);
            File.WriteAllText(path, JsonConvert.SerializeObject(data, Formatting.Indented, settings));
            return path;
        }

        [Fact]
        public void Export_triangulates_planar_faces_in_the_chosen_coordinates_and_writes_the_octree()
        {
            // The fixture's Root folder receives the written JSON, and the fixture is disposed
            // when the using block ends.
            using (var fixture = new Fixture())
            {
                var document = Fixture.NewDocument();
                Element mass;
                using (var transaction = new Transaction(document, "model"))
                {
                    transaction.Start();
                    // A project base point at x 100 makes Project coordinates differ from Internal
                    // ones by that offset.
                    document.AddElement(new BasePoint { Category = new Category("Project Base Point", BuiltInCategory.OST_ProjectBasePoint), Position = new XYZ(100, 0, 0) });
                    mass = AddMass(document, Box(new XYZ(100, 0, 0), new XYZ(110, 10, 10)), "A");
                    transaction.Commit();
                }

                // Exported in Project coordinates, so the box at x 100..110 comes out at 0..10,
                // which the bounds assert checks.
                var data = Export(document, new[] { mass }, CoordinateSystemOption.Project);
                var volume = data.VolumeElementInfo.Single();
                // Box's meshes give six faces of two triangles each.
                Assert.Equal(6, volume.Faces.Count);
                Assert.All(volume.Faces, face => Assert.Equal(2, face.Triangles.Count));
                Assert.Equal(new[] { 0.0, 0, 0, 10, 10, 10 }, new[] { volume.BoundingBoxMin.X, volume.BoundingBoxMin.Y, volume.BoundingBoxMin.Z, volume.BoundingBoxMax.X, volume.BoundingBoxMax.Y, volume.BoundingBoxMax.Z });
                Assert.Equal("name:Zone", data.ParameterDefinitions.Single().ParameterReference);

                var json = JObject.Parse(File.ReadAllText(Write(fixture.Root, data)));
                Assert.Equal("Project", (string)json["CoordinateSystemOption"]);
                Assert.Equal("String", (string)json["ParameterDefinitions"][0]["StorageType"]);
                // With one volume, the root octree node lists only its index 0.
                Assert.Equal(new[] { 0 }, json["Octree"]["Nodes"][0]["VolumeElementInfoIndices"].Values<int>());

                // A solid with one curved face is left out whole, with a warning.
                var curved = Box(XYZ.Zero, new XYZ(1, 1, 1));
                // Adding a non-planar face to an otherwise planar box makes TryAddPlanarFaces
                // return false for the whole solid and record the non-planar-face warning.
                curved.Faces.Append(new CurvedFace());
                var warnings = NewWarnings();
                Assert.False((bool)Fixture.Call(ExportService, "TryAddPlanarFaces", document, mass, curved, XYZ.Zero, CoordinateSystemOption.Internal, new List<FaceWrapper>(), warnings));
                Assert.True(warnings.Contains("LRPS_ExportWarningNonPlanarFaces"));
            }
        }

        /// <summary>
        /// A reference file stored in the model and applied: an element inside a volume gets the
        /// volume's value, one outside gets none; the exported masses themselves keep theirs, and a
        /// second apply changes nothing. An element another user owns is skipped. Removing the file
        /// leaves nothing to apply.
        /// </summary>
        /// <summary>
        /// Two zone masses, their reference file stored in the model and applied once (with the
        /// window's status callback; under Mono that first call is also what lets the status kind,
        /// nested in a WPF window, load), and three targets.
        /// </summary>
        private static (Element MassA, Element MassB, Element Inside, Element Between, Element Outside) StoreZones(Document document, string folder)
        {
            // Mass A spans x 0..10 and mass B spans x 20..30, both with y and z 0..10. The targets
            // sit at x 25 (inside B), x 15 (in the gap) and x 50 (beyond both).
            Element massA, massB, inside, between, outside;
            using (var transaction = new Transaction(document, "model"))
            {
                transaction.Start();
                massA = AddMass(document, Box(XYZ.Zero, new XYZ(10, 10, 10)), "A");
                massB = AddMass(document, Box(new XYZ(20, 0, 0), new XYZ(30, 10, 10)), "B");
                inside = AddTarget(document, new XYZ(25, 5, 5));
                between = AddTarget(document, new XYZ(15, 5, 5));
                outside = AddTarget(document, new XYZ(50, 5, 5));
                transaction.Commit();
            }

            // Exported in Internal coordinates. The order test later adds a base point and still
            // expects this file to match at the original positions.
            var path = Write(folder, Export(document, new[] { massA, massB }, CoordinateSystemOption.Internal));
            // The file is stored with the document and listed by its file name alone.
            Assert.Equal(UIResult.Succeeded, LrpsJsonApplyService.AddReferenceFiles(document, new[] { path }));
            Assert.Equal(new[] { "zones.json" }, LrpsJsonApplyService.GetReferenceFiles(document).Select(file => file.FileName));
            var statuses = new List<string>();
            // The first apply passes a status callback and must report at least one status. The
            // values it writes are what the calling tests then assert.
            Assert.Equal(UIResult.Succeeded, LrpsJsonApplyService.Apply(document, LrpsJsonApplyService.CreateApplyOptions(document), (message, kind) => statuses.Add(kind + ": " + message)));
            Assert.NotEmpty(statuses);
            return (massA, massB, inside, between, outside);
        }

        [Fact]
        public void Apply_writes_the_values_of_the_volume_an_element_lies_in_and_applying_again_changes_nothing()
        {
            using (var fixture = new Fixture())
            {
                var document = Fixture.NewDocument();
                var (massA, massB, inside, between, outside) = StoreZones(document, fixture.Root);
                // inside (x 25) takes B. between (x 15) and outside (x 50) lie in no volume, and
                // the masses keep their own values.
                Assert.Equal("B", inside.LookupParameter("Zone").AsString());
                Assert.False(between.LookupParameter("Zone").HasValue);
                Assert.False(outside.LookupParameter("Zone").HasValue);
                Assert.Equal("A", massA.LookupParameter("Zone").AsString());
                Assert.Equal("B", massB.LookupParameter("Zone").AsString());

                var modified = new List<ElementId>();
                // Every element modified by later transactions is collected here. A second apply
                // that rewrites nothing leaves none of the five ids in the list.
                document.Application.DocumentChanged += (sender, e) => modified.AddRange(e.GetModifiedElementIds());
                Assert.Equal(UIResult.Succeeded, LrpsJsonApplyService.Apply(document, LrpsJsonApplyService.CreateApplyOptions(document)));
                Assert.DoesNotContain(modified, id => new[] { massA.Id, massB.Id, inside.Id, between.Id, outside.Id }.Contains(id));

                // In a workshared model an element another user owns is skipped with a warning.
                Element locked;
                using (var transaction = new Transaction(document, "place"))
                {
                    transaction.Start();
                    // Placed at (5,5,5), inside mass A, so it would get A if another user did not
                    // own it.
                    locked = AddTarget(document, new XYZ(5, 5, 5));
                    transaction.Commit();
                }
                // Ownership is tested on a workshared document. The flag is reset afterwards,
                // before the removal below.
                document.IsWorkshared = true;
                locked.CheckoutStatus = CheckoutStatus.OwnedByOtherUser;
                var warnings = new List<string>();
                // The callback keeps only messages whose kind prints as Warning, and the skipped
                // element must produce at least one.
                Assert.Equal(UIResult.Succeeded, LrpsJsonApplyService.Apply(document, LrpsJsonApplyService.CreateApplyOptions(document), (message, kind) => { if (kind.ToString() == "Warning") warnings.Add(message); }));
                Assert.False(locked.LookupParameter("Zone").HasValue);
                Assert.NotEmpty(warnings);
                document.IsWorkshared = false;

                var stored = LrpsJsonApplyService.GetReferenceFiles(document).Single();
                Assert.Equal(UIResult.Succeeded, LrpsJsonApplyService.RemoveReferenceFile(document, stored));
                Assert.Empty(LrpsJsonApplyService.GetReferenceFiles(document));
                // With no stored file left, Apply returns Cancelled instead of Succeeded.
                Assert.Equal(UIResult.Cancelled, LrpsJsonApplyService.Apply(document, LrpsJsonApplyService.CreateApplyOptions(document)));
            }
        }
            /// <summary>
        /// Automatic mode, per user: an element placed inside a volume while it is on gets the
        /// volume's value at the next idle; the module's own change is not queued again.
        /// </summary>
        [Fact]
        public void Automatic_mode_applies_the_values_to_an_added_element_at_idle()
        {
            using (var fixture = new Fixture())
            {
                var document = Fixture.NewDocument();
                StoreZones(document, fixture.Root);
                // Automatic mode is switched on through SaveEnabled, which must report success.
                Assert.True(LrpsAutomationStorage.SaveEnabled(document, true));
                var module = new LrpsModule();
                var changes = new List<Autodesk.Revit.DB.Events.DocumentChangedEventArgs>();
                // The tracker sees each change before the module does. Every change is kept, so
                // the last one can be checked as the module's own transaction.
                document.Application.DocumentChanged += (sender, e) =>
                {
                    telretia.Core.DocumentChangeTracker.HandleDocumentChanged(e);
                    changes.Add(e);
                    module.OnDocumentChanged(e);
                };
                try
                {
                    Element placed;
                    using (var transaction = new Transaction(document, "place"))
                    {
                        transaction.Start();
                        placed = AddTarget(document, new XYZ(5, 5, 5));
                        transaction.Commit();
                    }

                    // The added element is written at this idle call. The last change recorded
                    // afterwards must be the module's automatic transaction, which is not queued
                    // again.
                    module.OnIdling(new Autodesk.Revit.UI.UIApplication(document.Application) { ActiveUIDocument = new Autodesk.Revit.UI.UIDocument(document) });
                    Assert.Equal("A", placed.LookupParameter("Zone").AsString());
                    Assert.True(LrpsAutomaticParameterService.IsAutomaticTransaction(changes.Last()));

                    // Switched off for this user, a new element keeps its empty value.
                    Assert.True(LrpsAutomationStorage.SaveEnabled(document, false));
                    // Placed at the same point inside A after the mode is off, so the idle call
                    // below must leave its Zone empty.
                    Element later;
                    using (var transaction = new Transaction(document, "place"))
                    {
                        transaction.Start();
                        later = AddTarget(document, new XYZ(5, 5, 5));
                        transaction.Commit();
                    }
                    module.OnIdling(new Autodesk.Revit.UI.UIApplication(document.Application) { ActiveUIDocument = new Autodesk.Revit.UI.UIDocument(document) });
                    Assert.False(later.LookupParameter("Zone").HasValue);
                }
                finally
                {
                    // Called in finally, so the module's closing handling runs even when an assert
                    // fails.
                    module.OnDocumentClosing(document);
                }
            }
        }

        /// <summary>
        /// Stored reference files: where two files give one element a value, the first in the saved
        /// order wins; an inactive file is left out of the apply. Each file is matched in the
        /// coordinate system it was exported in.
        /// </summary>
        [Fact]
        public void Saved_order_decides_which_file_wins_and_inactive_files_are_skipped()
        {
            using (var fixture = new Fixture())
            {
                var document = Fixture.NewDocument();
                // Only inside (x 25) is reused here. It lies both in mass B and in the overlay box
                // C, which spans 24..26.
                var (_, _, inside, _, _) = StoreZones(document, fixture.Root);
                Element overlay, insideA;
                using (var transaction = new Transaction(document, "model"))
                {
                    transaction.Start();
                    // The base point is added after zones.json was stored, and the overlay is
                    // exported in Project coordinates. Each file must therefore be matched in its
                    // own coordinate system.
                    document.AddElement(new BasePoint { Category = new Category("Project Base Point", BuiltInCategory.OST_ProjectBasePoint), Position = new XYZ(100, 0, 0) });
                    overlay = AddMass(document, Box(new XYZ(24, 4, 4), new XYZ(26, 6, 6)), "C");
                    // insideA at (5,5,5) lies only in mass A, so it takes A whatever the order.
                    insideA = AddTarget(document, new XYZ(5, 5, 5));
                    transaction.Commit();
                }
                var path = Write(fixture.Root, Export(document, new[] { overlay }, CoordinateSystemOption.Project), "overlay.json");
                Assert.Equal(UIResult.Succeeded, LrpsJsonApplyService.AddReferenceFiles(document, new[] { path }));

                // Saves the given order and active flags, then applies. The order of the tuples is
                // the saved order.
                void ApplyWith(params (string Name, bool Active)[] states)
                {
                    Assert.Equal(UIResult.Succeeded, LrpsJsonApplyService.SaveReferenceFileStates(document,
                        states.Select(state => new LrpsReferenceFileState { FileName = state.Name, IsActive = state.Active }).ToList()));
                    Assert.Equal(UIResult.Succeeded, LrpsJsonApplyService.Apply(document, LrpsJsonApplyService.CreateApplyOptions(document)));
                }

                // Overlay first: inside lies in both C and B and takes C, the first file's value.
                // The listing follows the saved order.
                ApplyWith(("overlay.json", true), ("zones.json", true));
                Assert.Equal("C", inside.LookupParameter("Zone").AsString());
                Assert.Equal("A", insideA.LookupParameter("Zone").AsString());
                Assert.Equal(new[] { "overlay.json", "zones.json" }, LrpsJsonApplyService.GetReferenceFiles(document).Select(file => file.FileName));

                // Reversed order: zones.json now wins, and inside takes B again.
                ApplyWith(("zones.json", true), ("overlay.json", true));
                Assert.Equal("B", inside.LookupParameter("Zone").AsString());

                // Overlay inactive: only zones.json applies, so inside stays B. The saved state
                // keeps overlay first but inactive.
                ApplyWith(("overlay.json", false), ("zones.json", true));
                Assert.Equal("B", inside.LookupParameter("Zone").AsString());
                Assert.False(LrpsJsonApplyService.GetReferenceFiles(document).First().IsActive);
            }
        }

        /// <summary>
        /// With groups included, the group around an element that gets a value is dissolved, the
        /// value written, and the group rebuilt under its type name and pin state.
        /// </summary>
        [Fact]
        public void Apply_dissolves_and_rebuilds_the_group_around_a_changed_element()
        {
            using (var fixture = new Fixture())
            {
                var document = Fixture.NewDocument();
                StoreZones(document, fixture.Root);
                Element grouped;
                Group group;
                using (var transaction = new Transaction(document, "group"))
                {
                    transaction.Start();
                    // grouped at (5,5,5) lies in mass A. The group is pinned and of type Office,
                    // so the rebuild can be checked against both.
                    grouped = AddTarget(document, new XYZ(5, 5, 5));
                    var type = document.AddElement(new GroupType { Name = "Office" });
                    group = document.AddElement(new Group { TypeId = type.Id, Pinned = true });
                    // Membership is set on both sides: the group lists the element, and the
                    // element points back to the group.
                    group.MemberIds.Add(grouped.Id);
                    grouped.GroupId = group.Id;
                    transaction.Commit();
                }

                var options = LrpsJsonApplyService.CreateApplyOptions(document);
                // IncludeGroups lets Apply reach the grouped element by dissolving its group and
                // rebuilding it afterwards.
                options.IncludeGroups = true;
                Assert.Equal(UIResult.Succeeded, LrpsJsonApplyService.Apply(document, options));

                Assert.Equal("A", grouped.LookupParameter("Zone").AsString());
                // The old group object is no longer valid. The element's GroupId now leads to a
                // new group with the same type name, pin state and single member.
                Assert.False(group.IsValidObject);
                var rebuilt = document.GetElement(grouped.GroupId) as Group;
                Assert.NotNull(rebuilt);
                Assert.Equal("Office", rebuilt.GroupType.Name);
                Assert.True(rebuilt.Pinned);
                Assert.Equal(new[] { grouped.Id }, rebuilt.GetMemberIds());
            }
        }

        /// <summary>Compiled on first call, after StoreZones (see there).</summary>
        private static LrpsReferencePreview NewPreview(Document document, List<(bool Requested, bool Building)> states) =>
            new LrpsReferencePreview(document, (requested, building) => states.Add((requested, building)), null);

        /// <summary>
        /// The 3D preview of the stored references: built in the background, taken at idle, drawn
        /// in the 3D views of its document until it is hidden.
        /// </summary>
        [Fact]
        public void Preview_draws_the_reference_volumes_in_3d_views_until_hidden()
        {
            using (var fixture = new Fixture())
            {
                var document = Fixture.NewDocument();
                StoreZones(document, fixture.Root);
                // Each callback appends (requested, building), so the last entry is the preview's
                // current state.
                var states = new List<(bool Requested, bool Building)>();
                var preview = NewPreview(document, states);
                try
                {
                    preview.Show(LrpsJsonApplyService.GetPreviewSources(document, new[] { "zones.json" }));
                    // Show requests the preview and starts a background build: (true, true).
                    Assert.Equal((true, true), states.Last());
                    var application = new Autodesk.Revit.UI.UIApplication(document.Application) { ActiveUIDocument = new Autodesk.Revit.UI.UIDocument(document) };
                    // Polls up to 200 times at 10 ms, about two seconds in all, taking finished
                    // work at each idle call until building stops.
                    for (var i = 0; i < 200 && states.Last().Building; i++)
                    {
                        System.Threading.Thread.Sleep(10);
                        LrpsReferencePreview.ProcessPendingChanges(application);
                    }
                    Assert.Equal((true, false), states.Last());

                    // The preview registers a DirectContext3D server, which is found among the
                    // active ones by its name.
                    var service = (Autodesk.Revit.DB.ExternalService.MultiServerService)Autodesk.Revit.DB.ExternalService.ExternalServiceRegistry.GetService(
                        Autodesk.Revit.DB.ExternalService.BuiltInExternalServices.DirectContext3DService);
                    var server = service.GetActiveServerIds().Select(id => (Autodesk.Revit.DB.DirectContext3D.IDirectContext3DServer)service.GetServer(id))
                        .Single(candidate => candidate.GetName() == "LRPS reference preview");
                    var view = document.AddElement(new View3D());
                    // A new 3D view of the document is accepted for drawing.
                    Assert.True(server.CanExecute(view));
                    var box = server.GetBoundingBox(view);
                    // The box spans both zone masses: x 0..30, with y and z 0..10.
                    Assert.True(box.MinimumPoint.IsAlmostEqualTo(XYZ.Zero, 1e-5) && box.MaximumPoint.IsAlmostEqualTo(new XYZ(30, 10, 10), 1e-5));

                    // The transparent pass is switched on for this render, and the render must
                    // flush more buffers than were counted before it.
                    Autodesk.Revit.DB.DirectContext3D.DrawContext.TransparentPass = true;
                    var flushed = Autodesk.Revit.DB.DirectContext3D.DrawContext.FlushedBuffers;
                    server.RenderScene(view, DisplayStyle.Shading);
                    Assert.True(Autodesk.Revit.DB.DirectContext3D.DrawContext.FlushedBuffers > flushed);

                    // Nothing is drawn while the document's output (print/export) is suppressed.
                    LrpsReferencePreview.SetOutputSuppressed(document, true);
                    // While the document's output is suppressed, CanExecute returns false for the
                    // same view.
                    Assert.False(server.CanExecute(view));
                    LrpsReferencePreview.SetOutputSuppressed(document, false);

                    // Hide reports (false, false), and the server then refuses the view.
                    preview.Hide();
                    Assert.Equal((false, false), states.Last());
                    Assert.False(server.CanExecute(view));
                }
                finally
                {
                    // The static draw flag and the preview's shared state are reset in finally, so
                    // later tests do not inherit them.
                    Autodesk.Revit.DB.DirectContext3D.DrawContext.TransparentPass = false;
                    LrpsReferencePreview.Shutdown();
                }
            }
        }
    }
}
