/*
 * Checks that DWG-import cleanup deletes only the placeholder material, and only when nothing else
 * would go with it. Import() builds the import in a committed transaction and hands the module a
 * DocumentChanged event for it. The deletion itself happens later, when a test calls OnIdling with
 * a UI application whose active document is the imported one. Both tests share one static module,
 * so each calls Shutdown in a finally block, which still ends it when an assertion fails.
 */
using System.Linq;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.UI;
using telretia.Modules.DwgMaterialCleanup;
using Xunit;

namespace Modules.Assembly.Tests
{
    public class DwgMaterialCleanupTests
    {
        /// <summary>The module as the runtime creates it; its hooks forward to the service.</summary>
        private static readonly DwgMaterialCleanupModule Module = new DwgMaterialCleanupModule();

        /// <summary>A family document into which one transaction imported a DWG with materials GLOBAL and Brick.</summary>
        private static (Document Document, Material Global, Material Brick, UIApplication Application) Import()
        {
            var document = new Document(new Application(), "Bracket.rfa") { IsFamilyDocument = true };
            Material global, brick;
            using (var transaction = new Transaction(document, "Import CAD"))
            {
                transaction.Start();
                var type = document.AddElement(new ElementType { Name = "plan.dwg" });
                var import = document.AddElement(new ImportInstance { TypeId = type.Id });
                global = document.AddElement(new Material { Name = "GLOBAL" });
                brick = document.AddElement(new Material { Name = "Brick" });
                transaction.Commit();
                // The event is raised by hand after Commit. The four new ids fill the first id
                // list, the other two lists stay empty, and the transaction name matches the one
                // started above.
                Module.OnDocumentChanged(new DocumentChangedEventArgs(document,
                    new[] { type.Id, import.Id, global.Id, brick.Id }, new ElementId[0], new ElementId[0], new[] { "Import CAD" }));
            }
            // OnIdling reaches the document through ActiveUIDocument, so the UI application is
            // wired to the same document the import went into.
            return (document, global, brick, new UIApplication(document.Application) { ActiveUIDocument = new UIDocument(document) });
        }

        [Fact]
        public void Placeholder_material_of_a_dwg_import_is_deleted_at_idle()
        {
            var (document, global, brick, application) = Import();
            try
            {
                Module.OnIdling(application);

                Assert.Null(document.GetElement(global.Id));
                Assert.NotNull(document.GetElement(brick.Id));
            }
            finally
            {
                Module.Shutdown();
            }
        }

        [Fact]
        public void Cleanup_rolls_back_when_another_element_would_be_deleted()
        {
            var (document, global, _, application) = Import();
            Element dependent;
            using (var transaction = new Transaction(document, "Paint"))
            {
                transaction.Start();
                // DeletedWithId ties this element to GLOBAL, so deleting the material would delete
                // it as well.
                dependent = document.AddElement(new Element { Name = "painted face", DeletedWithId = global.Id });
                transaction.Commit();
            }
            try
            {
                Module.OnIdling(application);

                Assert.NotNull(document.GetElement(global.Id));
                Assert.NotNull(document.GetElement(dependent.Id));
                // Both elements survive and IsModifiable is false, so the cleanup's transaction
                // was rolled back rather than left open.
                Assert.False(document.IsModifiable);
            }
            finally
            {
                Module.Shutdown();
            }
        }
    }
}
