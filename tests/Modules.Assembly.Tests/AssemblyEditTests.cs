/*
 * Tests the assembly edit module up to the queue its document events fill, reaching the private
 * queue and the sibling update through reflection. One test switches one of three instances to a
 * new type, checks which siblings are queued, that a central update drops the queue, and that
 * applying the edit moves the siblings to the new type and swaps the type names.
 */
using System.Collections;
using System.Linq;
using System.Reflection;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;
using telretia.Modules.AssemblyEdit;
using Xunit;

namespace Modules.Assembly.Tests
{
    /// <summary>
    /// The propagation asks the user through a WPF dialog at idle, so these tests stop at the queue
    /// the document events build.
    /// </summary>
    public class AssemblyEditTests
    {
        private static readonly AssemblyEditModule Module = new AssemblyEditModule();

        /// <summary>
        /// Reads the private static Pending map keyed by document; each value maps an instance id
        /// value to its queued edit. Null when the document has no entry.
        /// </summary>
        private static IDictionary PendingOf(Document document)
        {
            var pending = (IDictionary)typeof(AssemblyEditService).GetField("Pending", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            return pending.Contains(document) ? (IDictionary)pending[document] : null;
        }

        [Fact]
        public void Switching_one_instance_to_a_new_type_queues_its_siblings_and_Yes_gives_them_the_new_type()
        {
            var document = new Document(new Application(), "Project");
            AssemblyInstance[] instances;
            using (var transaction = new Transaction(document, "place"))
            {
                transaction.Start();
                var type = document.AddElement(new AssemblyType { Name = "A" });
                instances = Enumerable.Range(0, 3).Select(_ => document.AddElement(new AssemblyInstance { TypeId = type.Id })).ToArray();
                transaction.Commit();
            }
            try
            {
                // Registers the document with the module before any change is reported.
                Module.InitializeDocument(document);
                AssemblyType edited;
                using (var transaction = new Transaction(document, "edit assembly"))
                {
                    transaction.Start();
                    edited = document.AddElement(new AssemblyType { Name = "A 2" });
                    instances[0].ChangeTypeId(edited.Id);
                    transaction.Commit();
                }
                // A change that touches no assembly queues nothing.
                Module.OnDocumentChanged(new DocumentChangedEventArgs(document, new ElementId[0], new ElementId[0], new ElementId[0], new[] { "x" }));
                Assert.Null(PendingOf(document));

                // Reported as the new type added and the switched instance modified, under the
                // transaction's name.
                Module.OnDocumentChanged(new DocumentChangedEventArgs(document, new[] { edited.Id }, new[] { instances[0].Id }, new ElementId[0], new[] { "edit assembly" }));

                var edit = PendingOf(document)?[instances[0].Id.Value];
                Assert.NotNull(edit);
                // SiblingIds is private: the other instances still of type A.
                var siblings = (System.Collections.Generic.List<ElementId>)edit.GetType().GetProperty("SiblingIds", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(edit);
                Assert.Equal(new[] { instances[1].Id, instances[2].Id }, siblings.OrderBy(id => id.Value));

                // The drawing generator pauses tracking; queued edits are dropped.
                Module.OnCentralUpdateStarting(document);
                Assert.Null(PendingOf(document));
                Module.OnCentralUpdateFinished(document, true, true);

                // Answering Yes (the dialog is WPF, so its answer is taken as given here) moves the
                // siblings to the new type, which then carries the old name.
                typeof(AssemblyEditService).GetMethod("ApplyToSiblings", BindingFlags.NonPublic | BindingFlags.Static)
                    .Invoke(null, new object[] { document, instances[0], new System.Collections.Generic.List<AssemblyInstance> { instances[1], instances[2] }, edit });
                // All three now share the edited type.
                Assert.All(instances, instance => Assert.Equal(edited.Id, instance.GetTypeId()));
                Assert.Equal("A", edited.Name);
                // The former type takes the name A 2, so the names are swapped.
                Assert.Equal("A 2", document.AllElements.OfType<AssemblyType>().Single(type => type.Id != edited.Id).Name);
            }
            finally
            {
                // Shut down even on failure, since the module and its queue are static and shared
                // with later tests.
                Module.Shutdown();
            }
        }
    }
}
