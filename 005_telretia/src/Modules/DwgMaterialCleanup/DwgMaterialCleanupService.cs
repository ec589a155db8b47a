/*
 * Finds placeholder materials named BYLAYER or GLOBAL that appear in the same committed or redone
 * family transaction as a non-linked DWG import, and later deletes them in their own transaction.
 * HandleDocumentChanged only records unique ids per document. ProcessPendingChanges, called at
 * idle, takes the active document's queue and keeps entries whose import still exists. It
 * re-checks each material and deletes them. The deletion rolls back if it would take any other
 * element with it, leave a requested material behind or raise any failure message. A static flag
 * keeps the cleanup's own transaction from being seen as new work, and turning the setting off
 * empties every queue.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.UI;
using telretia.Core;
using telretia.Core.Notifications;
using telretia.Core.Settings;
using Settings = telretia.Core.Settings.Settings;
using System;
using System.Collections.Generic;
using System.Linq;

namespace telretia.Modules.DwgMaterialCleanup
{
    // Revit otherwise labels anonymously added DWG material adjustments as
    // "BYLAYER" / "GLOBAL" and leaves behind material elements with those
    // names. Queue only imports and DWG materials that are added in the same
    // transaction, then clean them once the document is complete and writable
    // outside event/command context.
    internal static class DwgMaterialCleanupService
    {
        /// <summary>
        /// True only while ProcessPendingChanges runs its cleanup; both entry points return at once
        /// while it is set, so events raised by the cleanup transaction are never queued or
        /// processed again.
        /// </summary>
        private static bool _isCleaning;

        /// <summary>
        /// Queued work per open document, one entry per qualifying transaction; an entry is dropped
        /// when its document is processed or closes, or when the setting is off, and is never
        /// retried after that.
        /// </summary>
        private static readonly Dictionary<Document, List<PendingImport>> Pending =
            new Dictionary<Document, List<PendingImport>>();

        /// <summary>
        /// Pairs the DWG imports and candidate materials added by one transaction. Unique ids are
        /// stored rather than elements, so each one is looked up again at cleanup time, and an id
        /// that no longer resolves simply drops out.
        /// </summary>
        private sealed class PendingImport
        {
            internal readonly List<string> ImportIds;
            internal readonly List<string> MaterialIds;

            internal PendingImport(
                List<string> importIds,
                List<string> materialIds)
            {
                ImportIds = importIds;
                MaterialIds = materialIds;
            }
        }

        /// <summary>
        /// Runs inside the change event and only reads. At least one DWG import and at least one
        /// BYLAYER/GLOBAL material must be among the added elements, otherwise nothing is queued.
        /// Example: an import that adds an import instance plus materials GLOBAL and Brick queues
        /// one entry holding that import and GLOBAL only.
        /// </summary>
        internal static void HandleDocumentChanged(DocumentChangedEventArgs e)
        {
            if (_isCleaning || e == null) return;

            // A disabled module drops queued work for every document, not only this one, so
            // re-enabling it later cannot delete materials queued earlier.
            if (!Settings.ModuleDwgMaterialCleanupActive.Value)
            {
                ClearAll();
                return;
            }

            Document document = e.GetDocument();
            if (document?.IsValidObject != true ||
                !document.IsFamilyDocument)
                return;

            // Undo may restore removed materials, but this module only queues
            // objects created by forward execution. Aborting a transaction or
            // undoing either the import or the material therefore removes the
            // pending cleanup instead of deleting an unrelated restored object.
            if (e.Operation != UndoOperation.TransactionRedone &&
                e.Operation != UndoOperation.TransactionCommitted)
                return;

            // Added ids are resolved once; ids that no longer resolve to an element are skipped
            // before both filters run over the same list.
            List<Element> added = e.GetAddedElementIds()
                .Select(document.GetElement)
                .Where(element => element != null)
                .ToList();

            List<string> imports = added
                .OfType<ImportInstance>()
                .Where(IsDwgImport)
                .Select(element => element.UniqueId)
                .ToList();
            // Requiring an import first means materials added in a transaction without any DWG
            // import are never queued.
            if (imports.Count == 0) return;

            List<string> materials = added
                .OfType<Material>()
                .Where(IsTargetMaterial)
                .Select(element => element.UniqueId)
                .ToList();
            if (materials.Count == 0) return;

            // Several transactions in one document each add their own entry; entries are merged
            // and de-duplicated only at cleanup time.
            if (!Pending.TryGetValue(document, out List<PendingImport> pending))
                Pending.Add(
                    document,
                    pending = new List<PendingImport>());
            pending.Add(new PendingImport(imports, materials));

            Logger.Write(
                $"Queued {materials.Count} new DWG import material(s) for " +
                $"cleanup in family '{document.Title}'.",
                LogLevel.Debug);
        }

        /// <summary>
        /// Only the active document is handled per call, so entries for other open documents wait
        /// until those documents become active or are closed.
        /// </summary>
        internal static void ProcessPendingChanges(UIApplication application)
        {
            if (_isCleaning || Pending.Count == 0) return;
            if (!Settings.ModuleDwgMaterialCleanupActive.Value)
            {
                ClearAll();
                return;
            }

            Document document = application?.ActiveUIDocument?.Document;
            // Cleanup needs a writable family document with no transaction already open.
            // IsModifiable is true while one is running, so in that case the queue is kept for a
            // later idle call.
            if (document?.IsValidObject != true ||
                !document.IsFamilyDocument ||
                document.IsReadOnly ||
                document.IsModifiable ||
                !Pending.TryGetValue(
                    document,
                    out List<PendingImport> pending))
                return;

            // The queue is removed before any work, so these entries are not tried again, whether
            // cleanup succeeds, finds nothing or throws.
            Pending.Remove(document);

            int removed = 0;
            // Set before the transaction, so the DocumentChanged raised by the deletion returns at
            // once. The outer finally always clears it, even on the early return when nothing
            // qualifies.
            _isCleaning = true;
            try
            {
                // Only delete a material if a DWG import that survived the
                // family transaction cites it; this keeps intentionally added
                // BYLAYER/GLOBAL materials untouched even if a temporary graphic
                // element disappeared later during the same session.
                List<ElementId> materialIds = pending
                    .Where(import => import.ImportIds.Any(id =>
                        document.GetElement(id) is ImportInstance instance &&
                        IsDwgImport(instance)))
                    .SelectMany(import => import.MaterialIds)
                    .Distinct()
                    .Select(id => document.GetElement(id) as Material)
                    .Where(IsTargetMaterial)
                    .Select(material => material.Id)
                    .ToList();
                // Returning here still runs the outer finally; removed stays 0, so no toast is
                // shown.
                if (materialIds.Count == 0) return;

                Logger.Write(
                    $"DWG material cleanup started for {materialIds.Count} " +
                    $"material(s) in family '{document.Title}'.",
                    LogLevel.Info);

                using (Transaction transaction = new Transaction(
                    document,
                    i18n.GetString("DwgMaterialCleanup_Transaction")))
                {
                    if (transaction.Start() !=
                        TransactionStatus.Started)
                        throw new InvalidOperationException(
                            "The DWG material cleanup transaction could " +
                            "not be started.");

                    // With CleanupFailures attached, any failure message ends the transaction in
                    // rollback instead of reaching the user. Clear-after-rollback discards those
                    // messages.
                    transaction.SetFailureHandlingOptions(
                        transaction.GetFailureHandlingOptions()
                            .SetFailuresPreprocessor(
                                new CleanupFailures())
                            .SetClearAfterRollback(true));
                    try
                    {
                        // Delete returns every element it removed, dependents included. Example:
                        // requesting m1 and m2 but getting back m1, m2 and a dependent x fails the
                        // first check; getting back only m1 fails the second. Either way the throw
                        // passes through the finally, which rolls back.
                        ICollection<ElementId> deleted =
                            document.Delete(materialIds);
                        if (deleted.Any(id =>
                                !materialIds.Contains(id)) ||
                            materialIds.Any(id =>
                                !deleted.Contains(id)))
                            throw new InvalidOperationException(
                                "DWG material deletion would remove " +
                                "dependent elements or leave requested " +
                                "materials behind.");

                        // Commit can still end in rollback when CleanupFailures reports a failure,
                        // so any status other than Committed is treated as an error.
                        TransactionStatus status = transaction.Commit();
                        if (status !=
                            TransactionStatus.Committed)
                            throw new InvalidOperationException(
                                "The DWG material cleanup transaction did " +
                                $"not commit: {status}.");
                    }
                    finally
                    {
                        // Runs on every path out of the try but only rolls back a transaction the
                        // try left open. A rollback that does not finish is logged, and the
                        // original exception keeps propagating.
                        if (transaction.GetStatus() ==
                                TransactionStatus.Started &&
                            transaction.RollBack() !=
                                TransactionStatus.RolledBack)
                        {
                            Logger.Write(
                                "DWG material cleanup rollback did not finish.",
                                LogLevel.Error);
                        }
                    }

                    // Reached only after a successful Commit, because every other path threw out
                    // of the try.
                    Logger.Write(
                        $"DWG material cleanup completed in family " +
                        $"'{document.Title}': removed " +
                        $"{materialIds.Count} material(s).",
                        LogLevel.Info);
                    removed = materialIds.Count;
                }
            }
            catch (Exception ex)
            {
                // Any failure, including a rejected deletion, is logged with its exception and
                // reported as one warning toast; nothing is rethrown to the idle handler.
                Logger.Write(
                    $"DWG material cleanup failed in family " +
                    $"'{document.Title}'.",
                    LogLevel.Error);
                Logger.Write(ex, LogLevel.Error);
                ToastService.Show(
                    i18n.GetString("DwgMaterialCleanup_Title"),
                    i18n.GetString(
                        "DwgMaterialCleanup_Failed",
                        document.Title),
                    6,
                    ToastKind.Warning);
            }
            finally
            {
                _isCleaning = false;
            }

            // The success toast is shown after the flag is cleared, and only when a deletion
            // committed.
            if (removed > 0)
                ToastService.Show(
                    i18n.GetString("DwgMaterialCleanup_Title"),
                    i18n.GetString(
                        "DwgMaterialCleanup_Succeeded",
                        document.Title,
                        removed),
                    6,
                    ToastKind.Information);
        }

        /// <summary>
        /// Called when a document closes, so the dictionary does not keep closed documents as keys.
        /// </summary>
        internal static void Clear(Document document)
        {
            if (document != null) Pending.Remove(document);
        }

        internal static void ClearAll()
            => Pending.Clear();
        /// <summary>
        /// Compares both names case-insensitively, so a material named ByLayer qualifies; null or
        /// invalid materials never do.
        /// </summary>
        private static bool IsTargetMaterial(Material material)
            => material?.IsValidObject == true &&
                (string.Equals(
                    material.Name,
                    "BYLAYER",
                    StringComparison.OrdinalIgnoreCase) ||
                string.Equals(
                    material.Name,
                    "GLOBAL",
                    StringComparison.OrdinalIgnoreCase));

        // Linked underlays stay untouched; only imports whose symbol or
        // category names a DWG file count.
        private static bool IsDwgImport(ImportInstance instance)
            => instance.IsValidObject &&
                !instance.IsLinked &&
                (instance.Document.GetElement(instance.GetTypeId())
                    ?.Name?.EndsWith(".dwg",
                        StringComparison.OrdinalIgnoreCase) == true ||
                instance.Category?.Name?.EndsWith(".dwg",
                    StringComparison.OrdinalIgnoreCase) == true);

        /// <summary>
        /// Looks only at whether any failure message exists, warnings included; with none, the
        /// transaction goes on to commit.
        /// </summary>
        private sealed class CleanupFailures : IFailuresPreprocessor
        {
            public FailureProcessingResult PreprocessFailures(
                FailuresAccessor failuresAccessor)
            {
                // Any failure means dependent elements would need an API
                // decision. Roll back instead of guessing, deleting dependents
                // or swallowing the failed operation.
                return failuresAccessor.GetFailureMessages().Count > 0
                    ? FailureProcessingResult.ProceedWithRollBack
                    : FailureProcessingResult.Continue;
            }
        }
    }
}
