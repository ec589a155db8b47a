/*
 * Queues elements that users add or change in documents with automatic mode turned on, then writes
 * reference values to them later. HandleDocumentChanged reads the newest history entry from
 * DocumentChangeTracker, skips entries made by this add-in's own transactions, and merges the
 * element ids into a per-document set. ProcessPendingChanges drains the active document's set once
 * no transaction is open and passes it to ApplyAutomatic. A static _isApplying flag stops both
 * queueing and re-entry while an automatic apply runs. All state is static and shared by every
 * open document.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using telretia.Core;
using telretia.Core.Helper.Revit;

namespace telretia.Modules.LRPS
{
    internal static class LrpsAutomaticParameterService
    {
        private sealed class PendingDocumentState
        {
            /// <summary>
            /// Keyed by the numeric id value, so repeated changes to the same element collapse into
            /// one entry.
            /// </summary>
            internal Dictionary<long, ElementId> ElementIds { get; } =
                new Dictionary<long, ElementId>();
        }

        /// <summary>
        /// Keyed by Document instance. Entries are only removed by draining, Clear or ClearAll.
        /// </summary>
        private static readonly Dictionary<Document, PendingDocumentState> PendingChangesByDocument =
            new Dictionary<Document, PendingDocumentState>();
        /// <summary>
        /// Set only for the duration of ApplyAutomatic. This keeps the apply's own changes from
        /// being queued again.
        /// </summary>
        private static bool _isApplying;

        internal static void ClearAll()
        {
            PendingChangesByDocument.Clear();
            _isApplying = false;
        }

        internal static bool IsEnabled(Document document)
        {
            // Family documents are never automatic. For other documents, the setting stored in the
            // document decides.
            return document != null
                   && !document.IsFamilyDocument
                   && LrpsAutomationStorage.LoadEnabled(document);
        }

        internal static bool IsAutomaticTransaction(DocumentChangedEventArgs e)
        {
            if (e == null) return false;
            var automaticTransactionName = i18n.GetString("LRPS_AutomationTransactionName");
            // Names are compared exactly and case-sensitively against the localized transaction
            // name. Any single match is enough.
            return e.GetTransactionNames()
                .Any(transactionName => string.Equals(
                    transactionName,
                    automaticTransactionName,
                    StringComparison.Ordinal));
        }

        internal static void HandleDocumentChanged(DocumentChangedEventArgs e)
        {
            // While an automatic apply is running, every change comes from that apply, so nothing
            // is queued.
            if (e == null || _isApplying) return;

            var document = e.GetDocument();
            if (!IsEnabled(document)) return;

            var snapshot = DocumentChangeTracker.GetSnapshot(document);
            // Only the newest history entry is read, so each DocumentChanged event adds the ids of
            // one transaction.
            var historyEntry = snapshot.HistoryEntries.LastOrDefault();
            if (historyEntry == null || ShouldIgnore(historyEntry)) return;

            if (!PendingChangesByDocument.TryGetValue(document, out var pendingState))
            {
                pendingState = new PendingDocumentState();
                PendingChangesByDocument.Add(document, pendingState);
            }

            foreach (var elementId in historyEntry.AddedElementIds.Concat(historyEntry.ModifiedElementIds))
            {
                var elementIdValue = elementId.ToLongValue();
                // Ids whose value is invalid are skipped rather than queued.
                if (ElementIdExtensions.IsInvalidElementIdValue(elementIdValue)) continue;
                pendingState.ElementIds[elementIdValue] = elementId;
            }

            Logger.Write(string.Format(
                "Queued {0} LRPS automatic update element(s) for '{1}'.",
                pendingState.ElementIds.Count,
                document.Title), LogLevel.Debug);
        }

        internal static void ProcessPendingChanges(UIApplication uiApplication)
        {
            if (_isApplying) return;

            var document = uiApplication?.ActiveUIDocument?.Document;
            if (document == null || document.IsFamilyDocument) return;
            if (!PendingChangesByDocument.TryGetValue(document, out var pendingState)
                || pendingState.ElementIds.Count == 0)
            {
                return;
            }

            // The setting is checked again because automatic mode may have been turned off since
            // the ids were queued. In that case the pending set is discarded rather than applied.
            if (!IsEnabled(document))
            {
                Clear(document);
                return;
            }

            // The run is skipped while a transaction is open or the document is read-only. The
            // pending set is kept for a later call.
            if (document.IsReadOnly || document.IsModifiable) return;

            var elementIds = pendingState.ElementIds.Values.ToList();
            // The entry is removed before the apply starts. If the apply fails, those ids are not
            // retried.
            PendingChangesByDocument.Remove(document);
            _isApplying = true;
            try
            {
                var changedCount = LrpsJsonApplyService.ApplyAutomatic(document, elementIds);
                Logger.Write(string.Format(
                    "LRPS automatic update completed for {0} changed element(s). Written parameters: {1}.",
                    elementIds.Count,
                    changedCount), changedCount > 0 ? LogLevel.Info : LogLevel.Debug);
            }
            catch (OperationCanceledException) when (TelretiaRuntime.Cancellation.IsCancellationRequested)
            {
                Logger.Write("LRPS automatic update cancelled during runtime shutdown.", LogLevel.Info);
            }
            catch (Exception ex)
            {
                Logger.Write(ex, LogLevel.Error);
            }
            finally
            {
                _isApplying = false;
            }
        }

        internal static void HandleSettingChanged(Document document, bool enabled)
        {
            // Turning automatic mode off drops the queued ids. Turning it on queues nothing until
            // the next user change.
            if (!enabled) Clear(document);
            Logger.Write(string.Format("LRPS automatic update setting changed. Enabled: {0}.", enabled), LogLevel.Info);
        }

        internal static void Clear(Document document)
        {
            if (document == null) return;
            PendingChangesByDocument.Remove(document);
        }

        private static bool ShouldIgnore(DocumentChangeTracker.HistoryEntry historyEntry)
        {
            if (historyEntry?.TransactionNames == null) return false;

            // The list is rebuilt from localized resources on every call. It covers this module's
            // apply, reference-file and storage transactions, plus the assembly parameter sync
            // transactions, none of which should trigger an automatic update.
            var ignoredTransactionNames = new[]
            {
                i18n.GetString("LRPS_AutomationTransactionName"),
                i18n.GetString("LRPS_AutomationStorageTransactionName"),
                i18n.GetString("LRPS_ApplyTransactionName"),
                i18n.GetString("LRPS_AddReferenceFileTransactionName"),
                i18n.GetString("LRPS_RemoveReferenceFileTransactionName"),
                i18n.GetString("LRPS_SaveReferenceFileStateTransactionName"),
                i18n.GetString("LRPS_SaveReferenceFileOrderTransactionName"),
                i18n.GetString("AssemblyParameterSync_SyncTransactionName"),
                i18n.GetString("AssemblyParameterSync_StorageTransactionName")
            };

            return historyEntry.TransactionNames.Any(transactionName =>
                ignoredTransactionNames.Any(ignoredTransactionName =>
                    string.Equals(transactionName, ignoredTransactionName, StringComparison.Ordinal)));
        }
    }
}
