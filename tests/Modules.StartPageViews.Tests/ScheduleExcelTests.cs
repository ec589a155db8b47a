using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using telretia.Core;
using telretia.Modules.ScheduleExcel;
using Xunit;

namespace Modules.StartPageViews.Tests
{
    public class ScheduleExcelTests
    {
        /// <summary>
        /// Feet per millimetre, since Revit stores lengths in feet: 900 mm is stored as 900 / 304.8
        /// ≈ 2.9528 feet.
        /// </summary>
        private const double Millimeter = 1 / 304.8;

        /// <summary>
        /// Doors keeps the doors in creation order, so Doors[0] is D3 at 1000 mm and Doors[1] is D1
        /// at 900 mm.
        /// </summary>
        private sealed class Model
        {
            internal Document Document;
            internal ViewSchedule Schedule;
            internal List<Element> Doors = new List<Element>();
        }

        /// <summary>
        /// A door schedule: Mark (text), Width in millimetres shown as totals and grouped with a
        /// footer, and a read-only Comments column; three doors of two widths.
        /// </summary>
        private static Model Doors()
        {
            var model = new Model { Document = new Document(new Application(), "Doors") };
            var document = model.Document;
            var type = document.AddElement(new ElementType { FamilyName = "Door", Name = "Single" });
            model.Schedule = document.AddElement(new ViewSchedule { Name = "Door Schedule" });
            var definition = model.Schedule.Definition;
            definition.ShowGrandTotal = true;
            definition.AddField(ScheduleFieldType.Instance, new ElementId(BuiltInParameter.ALL_MODEL_MARK)).Name = "Mark";
            // The Width column reads RBS_PIPE_DIAMETER_PARAM, which each door below stores as a
            // double in feet.
            var width = definition.AddField(ScheduleFieldType.Instance, new ElementId(BuiltInParameter.RBS_PIPE_DIAMETER_PARAM));
            width.Name = "Width";
            // Totals display, the Length spec and millimetres at accuracy 1 are what make the
            // loaded field report IsTotal and the number format 0 "mm".
            width.DisplayType = ScheduleFieldDisplayType.Totals;
            width.SpecTypeId = SpecTypeId.Length;
            width.SetFormatOptions(new FormatOptions(UnitTypeId.Millimeters) { Accuracy = 1 });
            definition.AddField(ScheduleFieldType.Instance, new ElementId(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS)).Name = "Comments";
            // Sorting and grouping by width with a footer groups D1 and D2 (900 mm) apart from D3
            // (1000 mm).
            definition.AddSortGroupField(new ScheduleSortGroupField(width.FieldId, ScheduleSortOrder.Ascending) { ShowFooter = true });
            foreach (var (mark, millimeters) in new[] { ("D3", 1000.0), ("D1", 900.0), ("D2", 900.0) })
            {
                var door = new Element(document) { Name = mark, TypeId = type.Id };
                door.AddParameter(BuiltInParameter.ALL_MODEL_MARK, StorageType.String).Store(mark);
                door.AddParameter(BuiltInParameter.RBS_PIPE_DIAMETER_PARAM, StorageType.Double).Store(millimeters * Millimeter);
                // The comment is stored read-only, so the Comments field reads as not editable and
                // Compare on it gives NotEditable.
                door.AddParameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS, StorageType.String, isReadOnly: true).Store("fire rated");
                model.Doors.Add(door);
            }
            return model;
        }

        /// <summary>
        /// xUnit makes a new instance for each test, so the handler is removed before it is added
        /// to keep exactly one registration.
        /// </summary>
        public ScheduleExcelTests()
        {
            AppDomain.CurrentDomain.AssemblyResolve -= ResolveWindowAssembly;
            AppDomain.CurrentDomain.AssemblyResolve += ResolveWindowAssembly;
        }

        /// <summary>
        /// The exports report to the core's ProgressDialog, whose window field names a WPF window. Mono has no
        /// WPF, so when PresentationFramework can't be found this empty stand-in for the window's base class lets
        /// the dialog's class load (it is asked for only then, so with WPF present it is never used).
        /// </summary>
        private static readonly Lazy<Assembly> WindowAssembly = new Lazy<Assembly>(() =>
        {
            // The full name, version and key token must match what the dialog's class asks for;
            // Run access keeps the assembly in memory only.
            var assembly = AppDomain.CurrentDomain.DefineDynamicAssembly(
                new AssemblyName("PresentationFramework, Version=4.0.0.0, Culture=neutral, PublicKeyToken=31bf3856ad364e35"), AssemblyBuilderAccess.Run);
            assembly.DefineDynamicModule("PresentationFramework").DefineType("System.Windows.Window", TypeAttributes.Public | TypeAttributes.Class).CreateType();
            return assembly;
        });

        /// <summary>
        /// Other names get null so their resolution goes on as it would without this handler.
        /// </summary>
        private static Assembly ResolveWindowAssembly(object sender, ResolveEventArgs e) =>
            e.Name.StartsWith("PresentationFramework,", StringComparison.Ordinal) ? WindowAssembly.Value : null;

        /// <summary>A progress dialog without its window, as when the window fails to start: reports only check for cancellation.</summary>
        private static ProgressDialog Progress() => (ProgressDialog)Activator.CreateInstance(typeof(ProgressDialog), true);

        /// <summary>
        /// Export formatted of a door schedule: the title row, the heading row, then one row per door (the wall is
        /// no door), each cell the door's value, or its type's, as the schedule shows it.
        /// </summary>
        [Fact]
        public void FormattedExportWritesTitleHeadingsAndOneRowPerDoor()
        {
            var document = new Document(new Application(), "Doors");
            var doors = new Category("Doors", BuiltInCategory.OST_Doors);
            var type = document.AddElement(new ElementType { FamilyName = "Door", Name = "Single" });
            type.AddParameter(BuiltInParameter.ALL_MODEL_TYPE_NAME, StorageType.String).Store("Single");
            var schedule = document.AddElement(new ViewSchedule { Name = "Door Schedule" });
            // The schedule is tied to the door category; the wall made below has another category
            // and the expected rows leave it out.
            schedule.Definition.CategoryId = doors.Id;
            schedule.Definition.AddField(ScheduleFieldType.Instance, new ElementId(BuiltInParameter.ALL_MODEL_MARK)).Name = "Mark";
            var width = schedule.Definition.AddField(ScheduleFieldType.Instance, new ElementId(BuiltInParameter.RBS_PIPE_DIAMETER_PARAM));
            width.Name = "Width";
            width.SpecTypeId = SpecTypeId.Length;
            width.SetFormatOptions(new FormatOptions(UnitTypeId.Millimeters) { Accuracy = 1 });
            // An ElementType field reads from each door's type through TypeId, so both rows show
            // Single; the heading row shows ColumnHeading rather than a field name.
            schedule.Definition.AddField(ScheduleFieldType.ElementType, new ElementId(BuiltInParameter.ALL_MODEL_TYPE_NAME)).ColumnHeading = "Door type";
            foreach (var (mark, millimeters) in new[] { ("D1", 900.0), ("D2", 1000.0) })
            {
                var door = new Element(document) { Category = doors, TypeId = type.Id };
                door.AddParameter(BuiltInParameter.ALL_MODEL_MARK, StorageType.String).Store(mark);
                door.AddParameter(BuiltInParameter.RBS_PIPE_DIAMETER_PARAM, StorageType.Double).Store(millimeters * Millimeter);
            }
            // The wall is only created and never referenced.
            new Element(document) { Category = new Category("Walls", BuiltInCategory.OST_Walls) };

            // rows counts every written row: 1 title + 1 heading + 2 doors = 4.
            XlsxSheet sheet = ScheduleExcelExport.CreateFormatted(schedule, Progress(), out int rows);

            Assert.Equal(4, rows);
            // Each row's cells are joined with "|"; 900 / 304.8 feet formatted in millimetres at
            // accuracy 1 shows as 900 mm.
            Assert.Equal(new[] { "Door Schedule", "Mark|Width|Door type", "D1|900 mm|Single", "D2|1000 mm|Single" },
                sheet.Rows.Values.Select(row => string.Join("|", row.Cells.Values.Select(cell => cell.Value))));
        }

        // ScheduleExcelImport.Apply and ScheduleExcelExport.CreateEditable run in the command with the schedule's
        // elements; the tests run the field and change logic those two are built on.

        [Fact]
        public void FieldsReadValuesWithUnitsNamesAndEditability()
        {
            var model = Doors();
            // Fields come back in the schedule's column order, so index 0 is Mark, 1 Width and 2
            // Comments.
            var fields = ScheduleExcelField.Load(model.Document, model.Schedule);

            Assert.Equal(new[] { "Mark", "Width", "Comments" }, fields.Select(field => field.Name));
            // An Excel custom format: 0 for whole numbers, with the unit as quoted literal text.
            Assert.Equal("0 \"mm\"", fields[1].NumberFormat);
            Assert.True(fields[1].IsTotal);
            var door = model.Doors[0];
            Assert.Equal("D3", fields[0].Read(door).Value);
            Assert.True(fields[0].Read(door).Editable);
            // Read turns the stored feet back into display units: 1000 / 304.8 feet reads as
            // 1000.0, checked to 6 decimals.
            Assert.Equal(1000.0, (double)fields[1].Read(door).Value, 6);
            Assert.False(fields[2].Read(door).Editable);

            // Repeated names get a numbered suffix, so the import can tell the columns apart.
            model.Schedule.Definition.AddField(ScheduleFieldType.Instance, new ElementId(BuiltInParameter.ALL_MODEL_MARK)).Name = "Mark";
            // The added column is the fourth field, at index 3.
            Assert.Equal("Mark(1)", ScheduleExcelField.Load(model.Document, model.Schedule)[3].Name);
        }

        [Fact]
        public void CellsCompareToChangesThatApplyUnlessBlocked()
        {
            var model = Doors();
            var document = model.Document;
            var fields = ScheduleExcelField.Load(document, model.Schedule);
            // Doors[1] is D1, with a stored width of 900 mm.
            var door = model.Doors[1];

            Assert.Equal(ScheduleExcelWriteResult.Unchanged, fields[0].Compare(door, "D1", out _));
            // A number equal to the displayed value counts as unchanged, as does a null (empty)
            // cell on the next line.
            Assert.Equal(ScheduleExcelWriteResult.Unchanged, fields[1].Compare(door, 900.0, out _));
            Assert.Equal(ScheduleExcelWriteResult.Unchanged, fields[1].Compare(door, null, out _));
            Assert.Equal(ScheduleExcelWriteResult.InvalidValue, fields[1].Compare(door, "wide", out _));
            Assert.Equal(ScheduleExcelWriteResult.NotEditable, fields[2].Compare(door, "changed", out _));
            // A text cell is parsed in the field's unit and converted, so 1200 becomes 1200 /
            // 304.8 feet in the change's value.
            Assert.Equal(ScheduleExcelWriteResult.Changed, fields[1].Compare(door, "1200", out var width));
            Assert.Equal(1200 * Millimeter, (double)width.Value, 9);
            Assert.Equal(ScheduleExcelWriteResult.Changed, fields[0].Compare(door, "D1-new", out var mark));
            // HasSameValue tolerates a difference as small as 1e-12 feet.
            Assert.True(width.HasSameValue(new ScheduleExcelChange(width.Parameter, 1200 * Millimeter + 1e-12)));

            // Apply writes to the document, so both changes are applied inside a started
            // transaction.
            using (var transaction = new Transaction(document, "import"))
            {
                transaction.Start();
                Assert.Equal(ScheduleExcelWriteResult.Changed, width.Apply());
                // Once the document is workshared and the door is owned by another user, Apply on
                // the mark returns Blocked and writes nothing.
                document.IsWorkshared = true;
                door.CheckoutStatus = CheckoutStatus.OwnedByOtherUser;
                Assert.Equal(ScheduleExcelWriteResult.Blocked, mark.Apply());
                transaction.Commit();
            }
            // The width applied before the block stays at 1200 mm after the commit, while the
            // blocked mark stays D1.
            Assert.Equal(1200 * Millimeter, door.get_Parameter(BuiltInParameter.RBS_PIPE_DIAMETER_PARAM).AsDouble(), 9);
            Assert.Equal("D1", door.get_Parameter(BuiltInParameter.ALL_MODEL_MARK).AsString());
        }
    }
}
