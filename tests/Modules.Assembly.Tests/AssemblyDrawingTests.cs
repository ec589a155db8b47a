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
            Assert.True(SheetNumbering.IsValidPattern("S-***"));
            Assert.False(SheetNumbering.IsValidPattern("S-*1*"));
            // Only numbers of the pattern's shape count; the next numbers follow the highest.
            Assert.Equal(new[] { "S-013", "S-014" },
                SheetNumbering.GetAvailableNumbers("S-***", new[] { "S-007", "s-012", "S-0123", "X-500", "S-abc" }, 2));
            Assert.Equal(new[] { "S-000" }, SheetNumbering.GetAvailableNumbers("S-***", new string[0], 1));
            // The sequence ends at all nines.
            Assert.Equal(new[] { "98", "99" }, SheetNumbering.GetAvailableNumbers("**", new[] { "97" }, 5));
            Assert.Empty(SheetNumbering.GetAvailableNumbers("**", new[] { "99" }, 1));
        }

        [Fact]
        public void Create_stops_before_any_change_when_the_pattern_has_no_free_number_for_every_assembly()
        {
            var document = new Document(new Application(), "Project");
            using (var transaction = new Transaction(document, "sheets"))
            {
                transaction.Start();
                document.AddElement(new ViewSheet { SheetNumber = "S-98" });
                transaction.Commit();
            }
            var count = document.AllElements.Count();
            var items = new[] { new AssemblyDrawingItem { Name = "A" }, new AssemblyDrawingItem { Name = "B" } };
            var settings = new AssemblyDrawingSessionSettings { SheetNumberPattern = " S-** ", MaximumScaleText = "20" };

            // Only S-99 is left for two assemblies.
            var noNumber = Assert.Throws<AssemblyDrawingException>(() => AssemblyDrawingService.Create(document, items, settings, (done, total, text) => { }));
            Assert.Equal(telretia.Core.i18n.GetString("AssemblyDrawingGenerator_NoFreeSheetNumber"), noNumber.Message);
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
                var type = document.AddElement(new AssemblyType { Name = "Frame" });
                var other = document.AddElement(new AssemblyInstance { TypeId = document.AddElement(new AssemblyType { Name = "Other" }).Id });
                (AssemblyInstance, FamilyInstance) Place()
                {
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
                other.AddMemberIds(new[] { foreign.Id });
                ((FamilyInstance)document.GetElement(first.GetMemberIds().Single())).AddSubComponent(foreign);
                transaction.Commit();
            }
            var skipped = new HashSet<string>();

            var prepared = AssemblyDrawingPreparation.CompleteNestedMembers(document, new AssemblyDrawingItem { Name = "Frame", InstanceUniqueId = first.UniqueId }, skipped);

            Assert.Same(first, prepared);
            Assert.Contains(nestedFirst.Id, first.GetMemberIds());
            Assert.Contains(nestedSecond.Id, second.GetMemberIds());
            Assert.DoesNotContain(foreign.Id, first.GetMemberIds());
            Assert.Single(skipped);
            Assert.Equal("Frame", first.AssemblyTypeName);
        }

        private static FamilyInstance Member(Document document, XYZ minimum, XYZ maximum)
        {
            var solid = new Solid { BoundingBox = new BoundingBoxXYZ { Min = minimum, Max = maximum } };
            solid.Faces.Append(new PlanarFace());
            return document.AddElement(new FamilyInstance { Geometry = new GeometryElement(new GeometryObject[] { solid }) });
        }

        [Fact]
        public void Views_of_a_3D_assembly_are_created_named_and_seen_from_the_fuller_side()
        {
            var document = new Document(new Application(), "Project");
            using var transaction = new Transaction(document, "drawing");
            transaction.Start();
            // A frame of 3 x 2 x 2 ft whose members sit mostly at the back (+Y).
            var members = new[]
            {
                Member(document, new XYZ(0, 0, 0), new XYZ(3, 0.2, 2)),
                Member(document, new XYZ(0, 1.8, 0), new XYZ(3, 2, 2)),
                Member(document, new XYZ(0, 1.6, 0), new XYZ(0.2, 2, 2)),
            };
            var assembly = AssemblyInstance.Create(document, members.Select(m => m.Id).ToList(), ElementId.InvalidElementId);
            assembly.AssemblyTypeName = "Frame";
            var scheduleTemplate = document.AddElement(new ViewSchedule { IsTemplate = true, Name = "Parts" });

            var geometry = typeof(AssemblyDrawingService).Assembly.GetType("telretia.Modules.AssemblyDrawingGenerator.AssemblyDrawingGeometry")
                .GetMethod("Read", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { document, assembly });
            var views = typeof(AssemblyDrawingService).GetMethod("CreateViews", BindingFlags.NonPublic | BindingFlags.Static)
                .Invoke(null, new object[] { document, assembly, geometry, null, null, scheduleTemplate });
            T Get<T>(string name) => (T)views.GetType().GetProperty(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(views);

            var threeD = Get<View3D>("ThreeD");
            var sectionA = Get<ViewSection>("SectionA");
            var sectionB = Get<ViewSection>("SectionB");
            var schedule = Get<ViewSchedule>("Schedule");
            var named = new (View View, string Suffix)[]
            {
                (threeD, "AssemblyDrawingGenerator_View3D"), (sectionA, "AssemblyDrawingGenerator_SectionA"),
                (sectionB, "AssemblyDrawingGenerator_SectionB"), (schedule, "AssemblyDrawingGenerator_Schedule"),
            };
            Assert.All(named, entry =>
            {
                Assert.Equal(assembly.Id, entry.View.AssociatedAssemblyInstanceId);
                Assert.Equal("Frame - " + telretia.Core.i18n.GetString(entry.Suffix), entry.View.Name);
            });
            // Section A looks from the back, where the members are; the front section was dropped.
            Assert.True(sectionA.ViewDirection.IsAlmostEqualTo(XYZ.BasisY));
            Assert.True(sectionB.ViewDirection.IsAlmostEqualTo(XYZ.BasisX.Negate()) || sectionB.ViewDirection.IsAlmostEqualTo(XYZ.BasisX));
            Assert.Equal(5, document.AllElements.OfType<View>().Count());
            Assert.Equal(scheduleTemplate.Id, schedule.ViewTemplateId);
            Assert.True(sectionA.CropBoxActive);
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
            using var folders = new TestFolders();
            var document = new Autodesk.Revit.DB.Document(new Autodesk.Revit.ApplicationServices.Application(), "Project");
            document.ProjectInformation = document.AddElement(new Autodesk.Revit.DB.ProjectInfo());

            var loaded = AssemblyDrawingSettingsStorage.Load(document);
            Assert.StartsWith(folders.Root, loaded.FilePath);
            loaded.Settings.SheetNumberPattern = "A-***";
            loaded.Settings.SheetParameters.Add(new AssemblySheetParameterInput { ParameterKey = "-1005101", Value = "Frame" });
            Assert.True(AssemblyDrawingSettingsStorage.Save(loaded.FilePath, loaded.Settings));

            var again = AssemblyDrawingSettingsStorage.Load(document);
            Assert.Equal(loaded.FilePath, again.FilePath);
            Assert.Equal("A-***", again.Settings.SheetNumberPattern);
            Assert.Contains(again.Settings.SheetParameters, input => input.ParameterKey == "-1005101" && input.Value == "Frame");

            // Another session changed the file: the stale settings are not written over it.
            System.IO.File.WriteAllText(again.FilePath, System.IO.File.ReadAllText(again.FilePath).Replace("A-***", "B-***"));
            loaded.Settings.SheetNumberPattern = "C-***";
            Assert.False(AssemblyDrawingSettingsStorage.Save(loaded.FilePath, loaded.Settings));
            Assert.True(loaded.Settings.HasSaveConflict);
            Assert.Equal("B-***", AssemblyDrawingSettingsStorage.Load(document).Settings.SheetNumberPattern);
        }
    }
}
