using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using telretia.Modules.SizeTable;
using Xunit;

namespace Modules.Assembly.Tests
{
    public class SizeTableTests
    {

        private static object Call(string name, params object[] arguments) =>
            typeof(SizeTableWorkflow).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, arguments);

        /// <summary>
        /// Runs a workflow step whose closing message (toast or task dialog) sits in a method that
        /// also names the WPF task dialog; under Mono, which has no WPF, that method cannot load,
        /// so the step ends there (FileNotFoundException, then TypeLoadException) after its transaction has ended.
        /// Returns the step's result, or null when it ended that way.
        /// </summary>
        private static bool? RunUntilMessage(Func<bool> step)
        {
            try { return step(); }
            catch (Exception e) when ((e is FileNotFoundException || e is TypeLoadException) && e.Message.Contains("PresentationFramework")) { return null; }
        }

        private static Document Family(out FamilyParameter width)
        {
            var document = new Document(new Application(), "Bracket.rfa") { IsFamilyDocument = true, PathName = "/families/Bracket.rfa" };
            using (var transaction = new Transaction(document, "family"))
            {
                transaction.Start();
                document.OwnerFamily = document.AddElement(new Family { Name = "Bracket" });
                transaction.Commit();
            }
            // A reporting length comes first; it can't be set, so the import's toggle passes it by.
            document.FamilyManager.AddParameter("Depth", StorageType.Double).IsReporting = true;
            width = document.FamilyManager.AddParameter("Width", StorageType.Double);
            document.FamilyManager.CurrentType = new FamilyType("Default");
            return document;
        }

        [Fact]
        public void Embedded_table_and_workbook_are_copied_to_files()
        {
            using var folders = new TestFolders();
            var csv = Path.Combine(folders.Root, "Sizes.csv");
            var workbook = Path.Combine(folders.Root, "Bracket.xlsm");

            Call("CopyEmbeddedResourceToFile", "empty.csv", csv, false);
            Call("CopyEmbeddedResourceToFile", "SizeTable.xlsm", workbook, false);

            Assert.StartsWith(",", File.ReadAllText(csv));
            var bytes = File.ReadAllBytes(workbook);
            Assert.Equal((byte)'P', bytes[0]);
            Assert.Equal((byte)'K', bytes[1]);
        }

        [Fact]
        public void All_csv_files_are_imported_in_one_transaction_or_none()
        {
            using var folders = new TestFolders();
            var document = Family(out var width);
            var folder = (string)Call("GetFamilyFolderPath", document);
            Assert.StartsWith(folders.Root, folder);
            Directory.CreateDirectory(folder);
            {
                File.WriteAllText(Path.Combine(folder, "Beams.csv"), ",Width##length##millimeters\r\nA,100\r\n");
                File.WriteAllText(Path.Combine(folder, "Columns.csv"), ",Height##length##millimeters\r\nB,200\r\n");

                Assert.NotEqual(false, RunUntilMessage(() => SizeTableWorkflow.ImportSizeTables(document)));
                var manager = FamilySizeTableManager.GetFamilySizeTableManager(document, document.OwnerFamily.Id);
                Assert.Equal(new[] { "Beams", "Columns" }, manager.GetAllSizeTableNames());
                // The first editable length is toggled and left at its value so formulas re-read the tables.
                Assert.Equal(new[] { 1.0, 0.0 }, document.FamilyManager.SetHistory.Select(entry => entry.Value));

                // A file without column definitions fails the whole import.
                File.WriteAllText(Path.Combine(folder, "Beams.csv"), ",Width##length##millimeters\r\nA,150\r\n");
                File.WriteAllText(Path.Combine(folder, "Zeta.csv"), "");
                Assert.NotEqual(true, RunUntilMessage(() => SizeTableWorkflow.ImportSizeTables(document)));
                Assert.Equal(new[] { "Beams", "Columns" }, manager.GetAllSizeTableNames());

                // Export writes every table back beside the workbook copied from the resource.
                File.Delete(Path.Combine(folder, "Zeta.csv"));
                File.Delete(Path.Combine(folder, "Beams.csv"));
                RunUntilMessage(() => SizeTableWorkflow.ExportSizeTables(document));
                Assert.Contains("A,100", File.ReadAllText(Path.Combine(folder, "Beams.csv")));
                Assert.True(File.Exists(Path.Combine(folders.Root, "SizeTable", "Bracket.xlsm")));
            }
        }
    }
}
