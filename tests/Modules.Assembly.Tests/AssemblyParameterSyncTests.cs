/*
 * Tests copying assembly parameter values down to the assembly's members. Build makes one assembly
 * carrying the shared Phase value P1 and a mark, with two members whose Phase is writable on one
 * and read-only on the other. The tests cover the offered parameter rows, a full synchronization
 * with its counts, skipping assemblies checked out by another user, queued synchronization at idle
 * that depends on the stored enabled flag, and the per-user storage record with its rejection of
 * duplicates.
 */
using System;
using System.Linq;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.UI;
using telretia.Modules.AssemblyParameterSync;
using Xunit;

namespace Modules.Assembly.Tests
{
    public class AssemblyParameterSyncTests
    {
        /// <summary>
        /// Fixed GUID given to Phase on the assembly and both members, so they match as one shared
        /// parameter.
        /// </summary>
        private static readonly Guid Phase = new Guid("11111111-2222-3333-4444-555555555555");

        /// <summary>A project with one assembly (value "P1") of two members, one of them read-only.</summary>
        private static (Document Document, AssemblyInstance Assembly, Element Free, Element Locked) Build()
        {
            // The user name selects the storage record; the last test switches it.
            var document = new Document(new Application { Username = "tester" }, "Project");
            using var transaction = new Transaction(document, "build");
            transaction.Start();
            var free = document.AddElement(new FamilyInstance { Name = "free" });
            free.AddParameter("Phase", StorageType.String, guid: Phase);
            var locked = document.AddElement(new FamilyInstance { Name = "locked" });
            // Read-only, so the copy to this member is expected to fail and be counted.
            locked.AddParameter("Phase", StorageType.String, isReadOnly: true, guid: Phase);
            var assembly = AssemblyInstance.Create(document, new[] { free.Id, locked.Id }, ElementId.InvalidElementId);
            assembly.AddParameter("Phase", StorageType.String, guid: Phase).Set("P1");
            assembly.AddParameter(BuiltInParameter.ALL_MODEL_MARK, StorageType.String);
            transaction.Commit();
            return (document, assembly, free, locked);
        }

        [Fact]
        public void SyncAll_copies_checked_values_from_assembly_to_members_and_counts_failures()
        {
            var (document, _, free, _) = Build();
            var rows = AssemblyParameterSyncService.CreateParameterViewModels(document);
            // The mark is never offered; the shared parameter is, unchecked until stored.
            var row = Assert.Single(rows);
            Assert.Equal("Phase", row.ParameterName);
            Assert.True(row.IsShared);
            Assert.Equal(telretia.Core.i18n.GetString("AssemblyParameterSync_KindShared"), row.ParameterKind);
            Assert.False(row.IsChecked);

            // Stores enabled = true and the one selected key for this user; the row then shows as
            // checked.
            Assert.True(AssemblyParameterSyncStorage.SaveUserSettings(document, true, new[] { row.ParameterKey }));
            Assert.True(AssemblyParameterSyncStorage.LoadEnabled(document));
            Assert.True(AssemblyParameterSyncService.CreateParameterViewModels(document).Single().IsChecked);

            var result = AssemblyParameterSyncService.SynchronizeAll(document);

            Assert.False(result.Failed);
            Assert.Equal(1, result.AssemblyCount);
            // One assembly with two members: the free member takes P1, the read-only one counts as
            // a failed value, yet the run as a whole is not marked failed.
            Assert.Equal(2, result.MemberCount);
            Assert.Equal(1, result.UpdatedValueCount);
            Assert.Equal(1, result.FailedValueCount);
            Assert.Equal("P1", free.get_Parameter(Phase).AsString());
        }

        [Fact]
        public void SyncAll_skips_assemblies_checked_out_by_another_user()
        {
            var (document, assembly, free, _) = Build();
            // Workshared with the assembly owned by another user: it is counted as locked and not
            // synchronized.
            document.IsWorkshared = true;
            assembly.CheckoutStatus = CheckoutStatus.OwnedByOtherUser;
            var key = AssemblyParameterSyncService.CreateParameterViewModels(document).Single().ParameterKey;
            // Enabled is false here, but SynchronizeAll still visits the assembly; the flag is
            // tested with the automatic path below.
            Assert.True(AssemblyParameterSyncStorage.SaveUserSettings(document, false, new[] { key }));

            var result = AssemblyParameterSyncService.SynchronizeAll(document);

            Assert.Equal(1, result.LockedAssemblyCount);
            Assert.Equal(0, result.AssemblyCount);
            // The member keeps its empty value.
            Assert.Null(free.get_Parameter(Phase).AsString());
        }

        [Fact]
        public void Changed_assembly_is_synchronized_at_idle_only_while_enabled()
        {
            var (document, assembly, free, _) = Build();
            var key = AssemblyParameterSyncService.CreateParameterViewModels(document).Single().ParameterKey;
            // The idle step works on the active document of this application.
            var application = new UIApplication(document.Application) { ActiveUIDocument = new UIDocument(document) };
            // The assembly is reported as modified, as after an edit.
            var change = new DocumentChangedEventArgs(document, new ElementId[0], new[] { assembly.Id }, new ElementId[0], new[] { "edit" });
            try
            {
                // Disabled: nothing is queued.
                Assert.True(AssemblyParameterSyncStorage.SaveUserSettings(document, false, new[] { key }));
                AssemblyParameterSyncService.HandleDocumentChanged(change);
                AssemblyParameterSyncService.ProcessPendingChanges(application);
                Assert.Null(free.get_Parameter(Phase).AsString());

                // Once enabled, the same change is queued and copied at idle.
                Assert.True(AssemblyParameterSyncStorage.SaveUserSettings(document, true, new[] { key }));
                AssemblyParameterSyncService.HandleDocumentChanged(change);
                AssemblyParameterSyncService.ProcessPendingChanges(application);
                Assert.Equal("P1", free.get_Parameter(Phase).AsString());
            }
            finally
            {
                // Clears the static queue so later tests start empty.
                AssemblyParameterSyncService.ClearAll();
            }
        }

        [Fact]
        public void Storage_rejects_a_damaged_record_instead_of_replacing_it()
        {
            var (document, _, _, _) = Build();
            // The blank key is dropped and the duplicate b kept once, leaving a and b.
            Assert.True(AssemblyParameterSyncStorage.SaveUserSettings(document, true, new[] { "b", " ", "a", "b" }));
            Assert.Equal(new[] { "a", "b" }, AssemblyParameterSyncStorage.LoadSelectedParameterKeys(document).OrderBy(k => k));

            // Each Revit user keeps an own record in the project.
            document.Application.Username = "other";
            Assert.Empty(AssemblyParameterSyncStorage.LoadSelectedParameterKeys(document));
            // The other user gets an own record; the first one is untouched.
            Assert.True(AssemblyParameterSyncStorage.SaveUserSettings(document, false, new[] { "c" }));
            // Surrounding spaces and case are ignored, so Tester finds the record of tester again.
            document.Application.Username = " Tester ";
            Assert.Equal(new[] { "a", "b" }, AssemblyParameterSyncStorage.LoadSelectedParameterKeys(document).OrderBy(k => k));
            Assert.True(AssemblyParameterSyncStorage.LoadEnabled(document));

            // A second record for the same user (names compare ignoring case) is a duplicate.
            var storage = document.AllElements.OfType<Autodesk.Revit.DB.ExtensibleStorage.DataStorage>().First();
            // The record's schema is looked up from the GUID on the storage element.
            var schema = Autodesk.Revit.DB.ExtensibleStorage.Schema.Lookup(storage.GetEntitySchemaGuids().Single());
            using (var transaction = new Transaction(document, "duplicate"))
            {
                transaction.Start();
                var copy = Autodesk.Revit.DB.ExtensibleStorage.DataStorage.Create(document);
                var entity = storage.GetEntity(schema);
                // A copy of tester's record under TESTER, which matches tester when case is
                // ignored.
                entity.Set(schema.GetField("UserName"), "TESTER");
                copy.SetEntity(entity);
                transaction.Commit();
            }

            // Loading now throws instead of choosing one record, and Save returns false rather
            // than overwriting.
            Assert.Throws<System.IO.InvalidDataException>(() => AssemblyParameterSyncStorage.LoadEnabled(document));
            Assert.False(AssemblyParameterSyncStorage.SaveUserSettings(document, false, new[] { "a" }));
        }
    }
}
