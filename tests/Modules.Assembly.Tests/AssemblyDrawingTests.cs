/*
 * Runs the assembly drawing generator against in-memory Revit documents built mostly inside
 * committed transactions. The first class covers sheet numbering from asterisk patterns, the guard
 * that makes Create throw before it touches the document, the completion of nested members across
 * all instances of an assembly type, and a full run that turns template sheets with role markers
 * into one numbered sheet per assembly. The second class covers the per-document settings file:
 * values round-trip through Load and Save, and a file changed since it was loaded is left as it
 * is.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using telretia.Modules.AssemblyDrawingGenerator;
using Xunit;

namespace Modules.Assembly.Tests
{
    public class AssemblyDrawingTests
    {
        [Fact]
        public void Sheet_number_pattern_gives_the_next_free_numbers()
        {
            // A run of asterisks marks the digit slots, here three, so numbers are padded to three
            // digits.
            Assert.True(SheetNumbering.IsValidPattern("S-***"));
            // An asterisk split off by a digit makes the pattern invalid. In the check after this
            // one, s-012 still counts, so the prefix is compared ignoring case; S-0123 has one
            // digit too many, X-500 another prefix and S-abc no digits, so the highest used number
            // is 12 and the two requested numbers are 013 and 014.
            Assert.False(SheetNumbering.IsValidPattern("S-*1*"));
            // Only numbers of the pattern's shape count; the next numbers follow the highest.
            Assert.Equal(new[] { "S-013", "S-014" },
                SheetNumbering.GetAvailableNumbers("S-***", new[] { "S-007", "s-012", "S-0123", "X-500", "S-abc" }, 2));
            // With no sheet numbers in use the sequence starts at zero, padded to the slot count:
            // S-000.
            Assert.Equal(new[] { "S-000" }, SheetNumbering.GetAvailableNumbers("S-***", new string[0], 1));
            // The sequence ends at all nines.
            Assert.Equal(new[] { "98", "99" }, SheetNumbering.GetAvailableNumbers("**", new[] { "97" }, 5));
            // Once the last number, 99, is taken nothing is offered rather than wrapping to 00; in
            // the same way, five requested after 97 yield only 98 and 99.
            Assert.Empty(SheetNumbering.GetAvailableNumbers("**", new[] { "99" }, 1));
        }

        [Fact]
        public void Create_stops_before_any_change_when_the_pattern_has_no_free_number_for_every_assembly()
        {
            // The document holds one sheet numbered S-98 and nothing else of interest.
            var document = new Document(new Application(), "Project");
            using (var transaction = new Transaction(document, "sheets"))
            {
                transaction.Start();
                document.AddElement(new ViewSheet { SheetNumber = "S-98" });
                transaction.Commit();
            }
            // Element count after setup; the last assertion compares against it to show that
            // neither failed Create call added or removed anything.
            var count = document.AllElements.Count();
            var items = new[] { new AssemblyDrawingItem { Name = "A" }, new AssemblyDrawingItem { Name = "B" } };
            // The blanks around the pattern must be ignored: only then does S-98 count as used,
            // leaving S-99 alone for two items, which gives the no-free-number error rather than
            // the invalid-pattern one.
            var settings = new AssemblyDrawingSessionSettings { SheetNumberPattern = " S-** ", MaximumScaleText = "20" };

            // Only S-99 is left for two assemblies.
            var noNumber = Assert.Throws<AssemblyDrawingException>(() => AssemblyDrawingService.Create(document, items, settings, (done, total, text) => { }));
            // Messages are compared with the localized resource strings through the same lookup,
            // so the test holds in any UI language.
            Assert.Equal(telretia.Core.i18n.GetString("AssemblyDrawingGenerator_NoFreeSheetNumber"), noNumber.Message);
            // Same document and items with an asterisk split by a digit: the pattern check also
            // fails before any change.
            settings.SheetNumberPattern = "S-*1*";
            var invalid = Assert.Throws<AssemblyDrawingException>(() => AssemblyDrawingService.Create(document, items, settings, (done, total, text) => { }));
            Assert.Equal(telretia.Core.i18n.GetString("AssemblyDrawingGenerator_InvalidNumberPattern"), invalid.Message);
            Assert.Equal(count, document.AllElements.Count());
        }

        [Fact]
        public void Preparation_adds_missing_nested_members_to_every_instance_of_the_type_and_reports_foreign_ones()
        {
            var document = new Document(new Application(), "Project");
            AssemblyInstance first, second;
            FamilyInstance nestedFirst, nestedSecond, foreign;
            using (var transaction = new Transaction(document, "place"))
            {
                transaction.Start();
                // First and second share this type; other has its own type, so it is no sibling of
                // them.
                var type = document.AddElement(new AssemblyType { Name = "Frame" });
                var other = document.AddElement(new AssemblyInstance { TypeId = document.AddElement(new AssemblyType { Name = "Other" }).Id });
                (AssemblyInstance, FamilyInstance) Place()
                {
                    // Each placed instance lists only the parent as a member; the child is
                    // reachable only as the parent's sub-component.
                    var parent = document.AddElement(new FamilyInstance());
                    var child = document.AddElement(new FamilyInstance());
                    parent.AddSubComponent(child);
                    var instance = document.AddElement(new AssemblyInstance { TypeId = type.Id });
                    instance.AddMemberIds(new[] { parent.Id });
                    return (instance, child);
                }
                (first, nestedFirst) = Place();
                (second, nestedSecond) = Place();
                // A nested part that already belongs to another assembly is not taken over.
                foreign = document.AddElement(new FamilyInstance());
                // foreign becomes a member of other and then a sub-component of first's parent, so
                // first meets it as a nested part it must not take over.
                other.AddMemberIds(new[] { foreign.Id });
                ((FamilyInstance)document.GetElement(first.GetMemberIds().Single())).AddSubComponent(foreign);
                transaction.Commit();
            }
            // Collects one text per nested part left out; only the count is checked.
            var skipped = new HashSet<string>();

            // Only first is named, by UniqueId; second must still be completed because it is an
            // instance of the same type.
            var prepared = AssemblyDrawingPreparation.CompleteNestedMembers(document, new AssemblyDrawingItem { Name = "Frame", InstanceUniqueId = first.UniqueId }, skipped);

            // The call hands back the very instance it found from the UniqueId.
            Assert.Same(first, prepared);
            Assert.Contains(nestedFirst.Id, first.GetMemberIds());
            Assert.Contains(nestedSecond.Id, second.GetMemberIds());
            Assert.DoesNotContain(foreign.Id, first.GetMemberIds());
            // Exactly one entry, for the foreign part.
            Assert.Single(skipped);
            // Adding members leaves the instance under its type name Frame.
            Assert.Equal("Frame", first.AssemblyTypeName);
        }

        /// <summary>A box-shaped part with a mark, comments and six planar faces carrying surface references.</summary>
        private static FamilyInstance Member(Document document, XYZ minimum, XYZ maximum)
        {
            // Mark and comments start as empty string parameters; the full run later writes the
            // marks 1, 2 and 3.
            var member = document.AddElement(new FamilyInstance());
            member.AddParameter(BuiltInParameter.ALL_MODEL_MARK, StorageType.String);
            member.AddParameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS, StorageType.String);
            var solid = new Solid { BoundingBox = new BoundingBoxXYZ { Min = minimum, Max = maximum } };
            // Builds a point from a function of the axis index 0, 1 and 2.
            static XYZ Of(System.Func<int, double> value) => new XYZ(value(0), value(1), value(2));
            // Three axes times the minimum and maximum side give the six faces of the box.
            for (var axis = 0; axis < 3; axis++)
                foreach (var at in new[] { minimum, maximum })
                {
                    // The face's own axis takes the coordinate of at; the next axis cyclically
                    // follows u and the third follows v, each picking minimum for 0 and maximum
                    // for 1. For axis 0 at maximum, Corner(1, 0) is (max.X, max.Y, min.Z).
                    XYZ Corner(int u, int v) => Of(i => i == axis ? at[i] : ((i == (axis + 1) % 3 ? u : v) == 0 ? minimum : maximum)[i]);
                    // The normal points out of the box, +1 on the face at the maximum and -1 at
                    // the minimum. The mesh splits the face's square into the triangles (0,0),
                    // (1,0), (1,1) and (0,0), (1,1), (0,1); Area stays 1 whatever the size, and
                    // the reference is a surface reference anchored at the first corner.
                    solid.Faces.Append(new PlanarFace
                    {
                        FaceNormal = Of(i => i != axis ? 0 : at == maximum ? 1 : -1), Origin = Corner(0, 0), Area = 1,
                        Mesh = new Mesh(new[] { Corner(0, 0), Corner(1, 0), Corner(1, 1), Corner(0, 0), Corner(1, 1), Corner(0, 1) }),
                        Reference = new Reference(member) { ElementReferenceType = ElementReferenceType.REFERENCE_TYPE_SURFACE, GlobalPoint = Corner(0, 0) },
                    });
                }
            // The solid is the member's only geometry object.
            member.Geometry = new GeometryElement(new GeometryObject[] { solid });
            return member;
        }

        [Fact]
        public void Create_drawings_makes_a_numbered_sheet_with_placed_views_for_each_assembly()
        {
            var document = new Document(new Application(), "Project");
            // Role order matters: a template sheet takes the first n roles, so the 3D sheet gets
            // all seven and the 2D sheet the first five, which leaves out both Section B roles.
            var roles = new[] { "Schedule Bottom Right", "View Center Section A", "Viewport Title Section A", "View Center 3D", "Viewport Title 3D", "View Center Section B", "Viewport Title Section B" };
            var settings = new AssemblyDrawingSessionSettings { SheetNumberPattern = "S-***", MaximumScaleText = "20" };
            AssemblyInstance frame, plate;
            using (var transaction = new Transaction(document, "model"))
            {
                transaction.Start();
                // Each symbol gets its own family, named as given, and a category of the same
                // name.
                FamilySymbol Symbol(string family, BuiltInCategory category = BuiltInCategory.INVALID) =>
                    document.AddElement(new FamilySymbol { Family = document.AddElement(new Family { Name = family }), Category = new Category(family, category) });
                var marker = Symbol("ʀx Marker");
                // Template sheets: one marker per role at y = 1 ft, each with a 150 mm frame, and a counter symbol.
                string Sheet(int count)
                {
                    var sheet = document.AddElement(new ViewSheet());
                    foreach (var index in Enumerable.Range(0, count))
                    {
                        // Marker n sits at x = 0.6 n ft, y = 1 ft: the schedule marker at x = 0,
                        // the view markers at 0.6, 1.8 and 3.0.
                        var instance = document.AddElement(new FamilyInstance(marker, new XYZ(index * 0.6, 1, 0)) { OwnerViewId = sheet.Id });
                        instance.AddParameter("Mark Description", StorageType.String).Store(roles[index]);
                        foreach (var length in new[] { instance.AddParameter("Width", StorageType.Double), instance.AddParameter("Height", StorageType.Double) })
                        {
                            length.Definition.DataType = SpecTypeId.Length;
                            // 150 mm in feet: 150 / 304.8 ≈ 0.492 ft, stored as a length.
                            length.Store(150 / 304.8);
                        }
                    }
                    // The counter carries an integer Count, expected to read 1 after the run.
                    document.AddElement(new FamilyInstance(Symbol("ʀx Counter Symbol"), XYZ.Zero) { OwnerViewId = sheet.Id }).AddParameter("Count", StorageType.Integer);
                    // The sheet's UniqueId is what the settings store as the template key.
                    return sheet.UniqueId;
                }
                // The frame is drawn from the seven-role sheet, the plate from the five-role one.
                settings.ThreeDSheetKey = Sheet(7);
                settings.TwoDSheetKey = Sheet(5);
                // This viewport type and the types below are referenced from the settings only by
                // UniqueId.
                var viewportType = document.AddElement(new ElementType { Category = new Category("Viewports", BuiltInCategory.OST_Viewports) });
                viewportType.AddParameter(BuiltInParameter.VIEWPORT_ATTR_SHOW_LABEL, StorageType.Integer);
                settings.ViewportTypeKey = viewportType.UniqueId;
                settings.PositionTagTypeKey = Symbol("ʀx Tags Steel", BuiltInCategory.OST_MultiCategoryTags).UniqueId;
                settings.LinearDimensionTypeKey = document.AddElement(new DimensionType()).UniqueId;
                settings.RevisionKey = document.AddElement(new Revision()).UniqueId;
                settings.ScheduleViewTemplateKey = document.AddElement(new ViewSchedule { IsTemplate = true }).UniqueId;
                // A frame of 3 x 2 x 2 ft whose members sit mostly at the back (+Y), and a flat plate.
                frame = AssemblyInstance.Create(document, new[]
                {
                    Member(document, new XYZ(0, 0, 0), new XYZ(3, 0.2, 2)).Id,
                    Member(document, new XYZ(0, 1.8, 0), new XYZ(3, 2, 2)).Id,
                    Member(document, new XYZ(0, 1.6, 0), new XYZ(0.2, 2, 2)).Id,
                }, ElementId.InvalidElementId);
                // The type name becomes the sheet name and the prefix of each view name.
                frame.AssemblyTypeName = "Frame";
                // The plate lies at x 5 to 7 ft, clear of the frame, and is 0.1 ft thick along Y.
                plate = AssemblyInstance.Create(document, new[] { Member(document, new XYZ(5, 0, 0), new XYZ(7, 0.1, 1)).Id }, ElementId.InvalidElementId);
                plate.AssemblyTypeName = "Plate";
                transaction.Commit();
            }
            var items = new[]
            {
                new AssemblyDrawingItem { Name = "Frame", InstanceUniqueId = frame.UniqueId, IsThreeDimensional = true },
                new AssemblyDrawingItem { Name = "Plate", InstanceUniqueId = plate.UniqueId, IsThreeDimensional = false },
            };

            // Progress reports are ignored; only the result and the document are checked.
            var result = AssemblyDrawingService.Create(document, items, settings, (done, total, text) => { });

            Assert.Empty(result.Failures);
            // Created lists the same item objects, in input order.
            Assert.Equal(items, result.Created);
            // Only numbered sheets count, which leaves out the two template sheets.
            var sheets = document.AllElements.OfType<ViewSheet>().Where(sheet => sheet.SheetNumber.Length > 0).ToList();
            // No number was in use, so numbering starts at S-000 and follows item order; each
            // sheet is named after its assembly type.
            Assert.Equal(new[] { "S-000 Frame", "S-001 Plate" }, sheets.Select(sheet => sheet.SheetNumber + " " + sheet.Name));
            foreach (var (sheet, assembly, viewCount) in new[] { (sheets[0], frame, 3), (sheets[1], plate, 2) })
            {
                // The assembly's views sit centred on their markers (sections A and B, 3D) at 1:20 or smaller.
                var viewports = document.AllElements.OfType<Viewport>().Where(viewport => viewport.SheetId == sheet.Id).ToList();
                // Centre of each viewport's outline on the sheet.
                var centres = viewports.Select(viewport => (viewport.GetBoxOutline().MinimumPoint + viewport.GetBoxOutline().MaximumPoint) / 2);
                Assert.Equal(viewCount, viewports.Count);
                // Sorted by X, the centres must land on the view markers 1, 3 and 5 at x = 0.6,
                // 1.8 and 3.0 ft, y = 1; the plate has only the first two.
                Assert.All(centres.OrderBy(centre => centre.X).Select((centre, index) => centre.DistanceTo(new XYZ(0.6 + index * 1.2, 1, 0))), distance => Assert.True(distance < 1e-6));
                // A scale value of 20 or more means 1:20 or smaller, the limit set by
                // MaximumScaleText.
                Assert.All(viewports.Select(viewport => (View)document.GetElement(viewport.ViewId)), view => Assert.True(view.AssociatedAssemblyInstanceId == assembly.Id && view.Name.StartsWith(assembly.AssemblyTypeName + " - ") && view.Scale >= 20));
                // The part list hangs from its marker at its bottom right corner; its rows were read from a copy.
                var placed = document.AllElements.OfType<ScheduleSheetInstance>().Single(instance => instance.OwnerViewId == sheet.Id);
                var schedule = (ViewSchedule)document.GetElement(placed.ScheduleId);
                Assert.True(schedule.AssociatedAssemblyInstanceId == assembly.Id && schedule.Definition.GetFieldOrder().Count == 0);
                Assert.Equal(settings.ScheduleViewTemplateKey, document.GetElement(schedule.ViewTemplateId).UniqueId);
                // The part list's bottom-right corner (max X, min Y) equals the schedule marker's
                // point (0, 1).
                Assert.True(new XYZ(0, 1, 0).IsAlmostEqualTo(new XYZ(placed.get_BoundingBox(sheet).Max.X, placed.get_BoundingBox(sheet).Min.Y, 0)));
                // The markers are gone; the counter shows the one instance of the type.
                Assert.Equal(1, Assert.Single(document.AllElements.OfType<FamilyInstance>(), instance => instance.OwnerViewId == sheet.Id).LookupParameter("Count").AsInteger());
                // Exactly one additional revision is set, the one named in the settings.
                Assert.Equal(settings.RevisionKey, document.GetElement(sheet.GetAdditionalRevisionIds().Single()).UniqueId);
            }
            // Members are numbered by part list row and tagged in the 3D views; each section has its height and width.
            Assert.Equal(new[] { "1", "2", "3" }, frame.GetMemberIds().Select(id => document.GetElement(id).get_Parameter(BuiltInParameter.ALL_MODEL_MARK).AsString()));
            // Four tags, one per member in the 3D views: three for the frame and one for the
            // plate.
            Assert.Equal(4, document.AllElements.OfType<IndependentTag>().Count());
            // Six dimensions, height and width in each of three sections: frame A and B, plate A.
            Assert.Equal(6, document.AllElements.OfType<Dimension>().Count());
            // Section A of the frame looks from the back, where most of its members are.
            Assert.Contains(document.AllElements.OfType<ViewSection>(), view => view.AssociatedAssemblyInstanceId == frame.Id && view.ViewDirection.IsAlmostEqualTo(XYZ.BasisY));
        }
    }
}

namespace Modules.Assembly.Tests
{
    public class AssemblyDrawingSettingsTests
    {
        [Fact]
        public void Window_inputs_are_kept_per_document_and_a_changed_file_is_not_overwritten()
        {
            // Disposable test folders; the settings file must end up below their root.
            using var folders = new TestFolders();
            var document = new Autodesk.Revit.DB.Document(new Autodesk.Revit.ApplicationServices.Application(), "Project");
            document.ProjectInformation = document.AddElement(new Autodesk.Revit.DB.ProjectInfo());

            // Load gives the file path for this document together with its settings.
            var loaded = AssemblyDrawingSettingsStorage.Load(document);
            Assert.StartsWith(folders.Root, loaded.FilePath);
            loaded.Settings.SheetNumberPattern = "A-***";
            // The parameter key is kept as text exactly as given.
            loaded.Settings.SheetParameters.Add(new AssemblySheetParameterInput { ParameterKey = "-1005101", Value = "Frame" });
            // Save returns true here; it returns false on the conflict further down.
            Assert.True(AssemblyDrawingSettingsStorage.Save(loaded.FilePath, loaded.Settings));

            // A new Load for the same document finds the same file and the saved values.
            var again = AssemblyDrawingSettingsStorage.Load(document);
            Assert.Equal(loaded.FilePath, again.FilePath);
            Assert.Equal("A-***", again.Settings.SheetNumberPattern);
            Assert.Contains(again.Settings.SheetParameters, input => input.ParameterKey == "-1005101" && input.Value == "Frame");

            // Another session changed the file: the stale settings are not written over it.
            System.IO.File.WriteAllText(again.FilePath, System.IO.File.ReadAllText(again.FilePath).Replace("A-***", "B-***"));
            // loaded still holds settings read before the outside change.
            loaded.Settings.SheetNumberPattern = "C-***";
            // Save refuses, flags the conflict on the settings object, and the file keeps B-***.
            Assert.False(AssemblyDrawingSettingsStorage.Save(loaded.FilePath, loaded.Settings));
            Assert.True(loaded.Settings.HasSaveConflict);
            Assert.Equal("B-***", AssemblyDrawingSettingsStorage.Load(document).Settings.SheetNumberPattern);
        }
    }
}
