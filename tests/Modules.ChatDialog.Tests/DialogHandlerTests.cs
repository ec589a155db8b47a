// DialogHandler: answers from the active profile given to dialogs and failures through the
// module's event handlers, the CSV diagnostics, and profiles exported and imported as JSON.
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.UI.Events;
using telretia.Core;
using telretia.Modules.DialogHandler;
using Xunit;

namespace Modules.ChatDialog.Tests
{
    /// <summary>
    /// Saves answers with DialogHandler.SaveDialogAnswer for a DialogSnapshot and checks that
    /// DialogHandlerModule applies them when it later receives a dialog or failure event built from
    /// the same arguments. Snapshots are built from the same event argument types the module
    /// handles. Every dialog and failure the module sees is expected in a CSV file under
    /// Globals.ModuleDirectory_DialogHandler. Further cases cover the window list with catalog
    /// entries, task dialog answers taken from observed buttons, a save refused after the legacy
    /// answer file changed, and a profile carried through export, deletion and import. Files on
    /// disk persist between cases, and each case uses its own dialog ids.
    /// </summary>
    public class DialogHandlerTests
    {
        /// <summary>
        /// TestHost.Initialize returns at once after its first run, so calling it from every
        /// constructor sets up Globals and the module folder only once per run.
        /// </summary>
        public DialogHandlerTests() { TestHost.Initialize(); }

        /// <summary>
        /// Single throws when the dialog does not offer the id, so an answer missing from the
        /// snapshot fails the case here rather than inside the save.
        /// </summary>
        private static DialogAnswerSnapshot Answer(DialogSnapshot snapshot, DialogAnswerId id) =>
            snapshot.AvailableAnswers.Single(a => a.AnswerId == id);

        /// <summary>
        /// Saves No for a message box, expects the next identical box to be overridden, leaves an
        /// unanswered task dialog alone, finds both ids in the CSV, and then clears the answer
        /// again.
        /// </summary>
        [Fact]
        public void ProfileAnswerOverridesTheDialogAndIsWrittenToTheCsv()
        {
            var module = new DialogHandlerModule();
            var seen = new DialogSnapshot(new MessageBoxShowingEventArgs("Dialog_Test_SaveChanges", "Save changes to the model?", 4));
            // SaveDialogAnswer returns true when the answer is stored.
            Assert.True(DialogHandler.SaveDialogAnswer(seen, Answer(seen, DialogAnswerId.DialogNo)));

            // A new event object is used, because OverriddenResult is read from the instance the
            // module handled.
            var shown = new MessageBoxShowingEventArgs("Dialog_Test_SaveChanges", "Save changes to the model?", 4);
            module.OnDialogBoxShowing(shown);
            // The stored DialogNo answer is expected to come back as result 7.
            Assert.Equal(7, shown.OverriddenResult);

            var unanswered = new TaskDialogShowingEventArgs("Dialog_Test_Unanswered", "Something happened.");
            module.OnDialogBoxShowing(unanswered);
            // -1 is what an event left without an override reports, the same value checked after
            // the answer is removed.
            Assert.Equal(-1, unanswered.OverriddenResult);

            // Both the answered and the unanswered dialog are written to DialogBoxShowing.csv,
            // with their ids as quoted fields.
            string csv = File.ReadAllText(Path.Combine(Globals.ModuleDirectory_DialogHandler, "DialogBoxShowing.csv"));
            Assert.Contains("\"Dialog_Test_SaveChanges\"", csv);
            Assert.Contains("\"Dialog_Test_Unanswered\"", csv);

            // Choosing no answer removes the stored one.
            Assert.True(DialogHandler.SaveDialogAnswer(seen, Answer(seen, DialogAnswerId.DialogNone)));
            shown = new MessageBoxShowingEventArgs("Dialog_Test_SaveChanges", "Save changes to the model?", 4);
            module.OnDialogBoxShowing(shown);
            // Once DialogNone is saved, the lookup finds nothing and the event reports -1 again.
            Assert.Equal(-1, shown.OverriddenResult);
        }

        /// <summary>
        /// Each row pairs a saved failure answer with the processing result it must produce and
        /// says whether the message remains: the two delete answers let the transaction proceed and
        /// remove the message, while DialogCancel rolls back and keeps it.
        /// </summary>
        [Theory]
        [InlineData("FailureDeleteWarning", FailureProcessingResult.Continue, false)]
        [InlineData("FailureDeleteElements", FailureProcessingResult.ProceedWithCommit, false)]
        [InlineData("DialogCancel", FailureProcessingResult.ProceedWithRollBack, true)]
        public void FailureAnswersResolveDeleteOrRollBack(string answer, FailureProcessingResult result, bool remains)
        {
            // CreateFailureDefinition is static, so a fresh Guid for each row keeps the rows from
            // meeting the same definition.
            var id = new FailureDefinitionId(System.Guid.NewGuid());
            // The definition carries a DeleteElements resolution next to its warning severity, and
            // under that setup all three answers in the rows are offered.
            FailureDefinition.CreateFailureDefinition(id, FailureSeverity.Warning, "Elements overlap.")
                .AddResolutionType(FailureResolutionType.DeleteElements, "Delete", null);
            var document = new Document();
            var accessor = new FailuresAccessor(document) { TransactionName = "Move" };
            accessor.AddMessage(new FailureMessage(id) { Description = "Elements overlap." });
            // The snapshot is taken from the accessor and its single message, the same pair the
            // module meets during processing.
            var seen = new DialogSnapshot(accessor, accessor.GetFailureMessages().Single());
            // The row's answer name is parsed into DialogAnswerId, and Enum.Parse throws on a name
            // the enum does not define.
            Assert.True(DialogHandler.SaveDialogAnswer(seen, Answer(seen, (DialogAnswerId)System.Enum.Parse(typeof(DialogAnswerId), answer))));

            var e = new FailuresProcessingEventArgs(accessor);
            // A new module instance applies the answer, so the answer is not held by any module
            // instance.
            new DialogHandlerModule().OnFailuresProcessing(e);

            Assert.Equal(result, e.GetProcessingResult());
            // A count of 1 means the message was left in place, which only the rollback row
            // expects.
            Assert.Equal(remains, accessor.GetFailureMessages().Count == 1);
            // Clear-after-rollback is set only for the rollback row and stays unset for the two
            // delete rows.
            Assert.Equal(remains, accessor.GetFailureHandlingOptions().GetClearAfterRollback());
            // Failures are recorded in FailuresProcessing.csv under their definition Guid.
            Assert.Contains(id.Guid.ToString(), File.ReadAllText(Path.Combine(Globals.ModuleDirectory_DialogHandler, "FailuresProcessing.csv")));
        }

        /// <summary>
        /// A failure that is only registered reaches the window list only when catalog entries are
        /// asked for, while a failure that was raised and answered is listed with its answer.
        /// </summary>
        [Fact]
        public void WindowListsObservedAndCatalogDialogsWithTheirAnswers()
        {

            // known is registered but never raised, so it can appear only through the catalog that
            // StartSession builds.
            var known = new FailureDefinitionId(System.Guid.NewGuid());
            FailureDefinition.CreateFailureDefinition(known, FailureSeverity.Error, "Cannot keep elements joined.")
                .AddResolutionType(FailureResolutionType.DetachElements, "Unjoin", null);
            var seen = new FailureDefinitionId(System.Guid.NewGuid());
            FailureDefinition.CreateFailureDefinition(seen, FailureSeverity.Warning, "Highlighted walls overlap.");
            // The revision is read before StartSession so that the check below shows the session
            // rebuilt the catalog.
            long revision = DialogCatalog.Revision;
            new DialogHandlerModule().StartSession(new Autodesk.Revit.UI.UIApplication(new Autodesk.Revit.ApplicationServices.Application()));
            Assert.True(DialogCatalog.Revision > revision);
            // With this application object, StartSession is also expected to mark task dialogs as
            // unavailable in the catalog.
            Assert.True(DialogCatalog.TaskDialogsUnavailable);

            var accessor = new FailuresAccessor(new Document());
            accessor.AddMessage(new FailureMessage(seen) { Description = "Highlighted walls overlap." });
            var observed = new DialogSnapshot(accessor, accessor.GetFailureMessages().Single());
            Assert.True(DialogHandler.SaveDialogAnswer(observed, Answer(observed, DialogAnswerId.FailureDeleteWarning)));
            new DialogHandlerModule().OnFailuresProcessing(new FailuresProcessingEventArgs(accessor));

            // Passing false leaves out catalog-only entries such as known.
            Assert.DoesNotContain(DialogHandler.GetDialogSnapshotsForUi(false), x => x.FailureGuid == known.Guid.ToString());
            var listed = DialogHandler.GetDialogSnapshotsForUi(true);
            var catalog = listed.Single(x => x.FailureGuid == known.Guid.ToString());
            Assert.Equal("Error", catalog.Severity);
            // The DetachElements resolution is offered as FailureDetachElements and keeps its
            // caption.
            Assert.Contains(catalog.AvailableAnswers, a => a.AnswerId == DialogAnswerId.FailureDetachElements && a.Caption == "Unjoin");
            // The observed failure carries its saved answer as DesiredAnswer.
            Assert.Equal(DialogAnswerId.FailureDeleteWarning, listed.Single(x => x.FailureGuid == seen.Guid.ToString()).DesiredAnswer.AnswerId);
        }

        /// <summary>
        /// The answers for an observed task dialog come from the automation ids of its enabled
        /// buttons.
        /// </summary>
        [Fact]
        public void ObservedTaskDialogKeepsCloseAndCommandLinkAnswers()
        {
            var window = new DialogWindowObservation { IsTaskDialog = true, Title = "Reload Link", MainInstruction = "The link has changed." };
            // The captions simply repeat the ids, because only the answer ids are checked.
            foreach (var id in new[] { "CommandButton_1", "CommandButton_8", "CommandLink_1001", "CommandLink_1002" })
                window.Buttons.Add(new DialogWindowButton { AutomationId = id, Caption = id, IsEnabled = true });
            var seen = new DialogSnapshot(window);
            // DialogNone comes first, followed by one answer per button in the given order:
            // CommandButton_1 gives DialogOk, CommandButton_8 gives DialogClose, and the two links
            // give DialogCommandLink1 and DialogCommandLink2.
            Assert.Equal(new[] { DialogAnswerId.DialogNone, DialogAnswerId.DialogOk, DialogAnswerId.DialogClose, DialogAnswerId.DialogCommandLink1, DialogAnswerId.DialogCommandLink2 },
                seen.AvailableAnswers.Select(a => a.AnswerId).ToArray());

            Assert.True(DialogHandler.SaveDialogAnswer(seen, Answer(seen, DialogAnswerId.DialogCommandLink2)));
            // A second snapshot of the same window finds the saved answer, and its ApiValue is the
            // number in the link's automation id: CommandLink_1002 gives 1002.
            Assert.Equal(1002, DialogHandler.GetNativeDialogAnswer(new DialogSnapshot(window)).ApiValue);
        }

        /// <summary>
        /// A save made after DialogAnswerOverrides.json changed on disk is refused once and then
        /// accepted when the same call is repeated.
        /// </summary>
        [Fact]
        public void AnswerRefusedBecauseTheLegacyAnswersChangedIsSavedOnTheNextTry()
        {
            string legacy = Path.Combine(Globals.ModuleDirectory_DialogHandler, "DialogAnswerOverrides.json");
            // Both files are removed and the profiles read once, so the handler starts with no
            // legacy file; the legacy file is then written after that read.
            File.Delete(Path.Combine(Globals.ModuleDirectory_DialogHandler, "DialogAnswerProfiles.json"));
            File.Delete(legacy);
            DialogHandler.GetDialogAnswerProfilesForUi();
            File.WriteAllText(legacy, "[{\"Key\":\"Dialog_Test_Legacy|en\",\"Answer\":\"DialogOk\"}]");

            var seen = new DialogSnapshot(new MessageBoxShowingEventArgs("Dialog_Test_Reload", "Reload the answers?", 1));
            // The first save is refused because the legacy file changed after it was read, and the
            // identical second call succeeds.
            Assert.False(DialogHandler.SaveDialogAnswer(seen, Answer(seen, DialogAnswerId.DialogOk)));
            Assert.True(DialogHandler.SaveDialogAnswer(seen, Answer(seen, DialogAnswerId.DialogOk)));
            // The legacy file is removed so that later cases do not see it.
            File.Delete(legacy);
        }

        /// <summary>
        /// An answer saved in an exported profile is lost when the profile is deleted and is back
        /// once the exported file is imported and activated.
        /// </summary>
        [Fact]
        public void ProfileExportedAndImportedGivesTheSameAnswers()
        {
            Assert.True(DialogHandler.CreateDialogAnswerProfile("Site"));
            Assert.True(DialogHandler.SetActiveDialogAnswerProfile("Site"));
            var seen = new DialogSnapshot(new MessageBoxShowingEventArgs("Dialog_Test_Profile", "Reload the link?", 1));
            Assert.True(DialogHandler.SaveDialogAnswer(seen, Answer(seen, DialogAnswerId.DialogOk)));

            // The export goes into TestHost.Directory, which is removed when the process exits.
            string file = Path.Combine(TestHost.Directory, "site-profile.json");
            Assert.True(DialogHandler.ExportDialogAnswerProfile("Site", file));
            Assert.True(DialogHandler.DeleteDialogAnswerProfile("Site"));
            Assert.DoesNotContain(DialogHandler.GetDialogAnswerProfilesForUi(), p => p.Name == "Site");
            var e = new MessageBoxShowingEventArgs("Dialog_Test_Profile", "Reload the link?", 1);
            new DialogHandlerModule().OnDialogBoxShowing(e);
            // After the deletion the dialog gets no override.
            Assert.Equal(-1, e.OverriddenResult);

            // The name returned by the import, not Site, is used for activation and for the list
            // check.
            string imported = DialogHandler.ImportDialogAnswerProfile(file);
            Assert.True(DialogHandler.SetActiveDialogAnswerProfile(imported));
            e = new MessageBoxShowingEventArgs("Dialog_Test_Profile", "Reload the link?", 1);
            new DialogHandlerModule().OnDialogBoxShowing(e);
            // The saved DialogOk answer comes back as result 1.
            Assert.Equal(1, e.OverriddenResult);
            Assert.Contains(DialogHandler.GetDialogAnswerProfilesForUi(), p => p.Name == imported && p.IsActive);
        }
    }
}
