/*
 * Reapplies reference values automatically to changed elements, using the cached reference data of
 * the active files. It also holds the transaction retry shared with the manual Apply, the
 * per-document cache of parsed stored files and the rules for which changed elements qualify.
 * ApplyAutomatic locates and matches elements before opening a transaction, then writes inside
 * ExecuteWithOwnershipRetry. The cache keeps parsed files per document until it is invalidated,
 * trimmed or cleared.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Newtonsoft.Json.Linq;
using telretia.Core;
using telretia.Core.Helper.Revit;
using telretia.Modules.LRPS.Windows;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using LrpsStatusMessageKind = telretia.Modules.LRPS.Windows.FileSelectionWindow.LrpsStatusMessageKind;

namespace telretia.Modules.LRPS
{
    internal static partial class LrpsJsonApplyService
    {
        /// <summary>
        /// Writes values for changed elements and returns the number of parameters written. It
        /// returns 0 when nothing qualifies or when the transaction did not commit. It needs a
        /// writable document with no transaction open, since it starts its own. Matching happens
        /// once, outside the transaction; each retry only filters out excluded ids and writes
        /// again, always overwriting existing values. Elements inside groups are not written here.
        /// </summary>
        internal static int ApplyAutomatic(Document document, IReadOnlyCollection<ElementId> changedElementIds)
        {
            if (document == null ||
                document.IsReadOnly ||
                document.IsModifiable ||
                changedElementIds == null ||
                changedElementIds.Count == 0)
            {
                return 0;
            }

            var referenceDataList = GetActiveCachedReferenceData(document);

            if (referenceDataList.Count == 0)
                return 0;

            var referenceCategories = GetReferenceCategories(referenceDataList);
            var targetElements = CollectAutomaticTargetElements(document, changedElementIds, referenceCategories);

            if (targetElements.Count == 0)
                return 0;

            var reporter = new LrpsApplyReporter(null, null);
            var elementLocations = GetElementLocations(
                document,
                targetElements,
                referenceDataList,
                reporter,
                0,
                40);

            var stats = new LrpsApplyStats();
            var assignments = CreateAssignments(
                referenceDataList,
                elementLocations,
                reporter,
                40,
                80,
                stats,
                TelretiaRuntime.Cancellation);

            if (assignments.Count == 0)
                return 0;

            var committed = ExecuteWithOwnershipRetry(
                document,
                i18n.GetString("LRPS_AutomationTransactionName"),
                reporter,
                (excludedIds, _) =>
                {
                    TelretiaRuntime.Cancellation.ThrowIfCancellationRequested();
                    // Reset for each attempt so a rolled-back attempt's counts are not carried
                    // into the result.
                    stats = new LrpsApplyStats();
                    var automaticAssignments = assignments
                        .Where(assignment => !excludedIds.Contains(assignment.Key))
                        .ToDictionary(assignment => assignment.Key, assignment => assignment.Value);

                    WriteParameters(
                        document,
                        automaticAssignments,
                        reporter,
                        80,
                        100,
                        stats);

                    TelretiaRuntime.Cancellation.ThrowIfCancellationRequested();
                });

            return committed ? stats.WrittenParameterCount : 0;
        }

        #region Model elements

        /// <summary>
        /// Runs applyChanges in a transaction up to three times. When a commit rolls back only
        /// because of ownership failures, the failing ids and their related groups and members are
        /// added to the excluded set, and the callback runs again on the restored model. Returns
        /// true on commit and false when a retry adds no new ids or the third attempt fails. Any
        /// other failure throws after rollback. Example: attempt one fails on one wall, the wall is
        /// excluded and attempt two commits.
        /// </summary>
        private static bool ExecuteWithOwnershipRetry(
            Document doc,
            string transactionName,
            LrpsApplyReporter reporter,
            Action<HashSet<ElementId>, LrpsOwnershipFailures> applyChanges)
        {
            var ownershipExcludedIds = new HashSet<ElementId>();

            for (var attempt = 0; attempt < 3; attempt++)
            {
                using var transaction = new Transaction(doc, transactionName);
                var ownershipFailures = new LrpsOwnershipFailures();

                try
                {
                    if (transaction.Start() != TransactionStatus.Started)
                        throw new InvalidOperationException("Could not start the LRPS transaction.");

                    // The preprocessor decides on rollback, and clearing after rollback keeps
                    // failures from one attempt out of the next.
                    transaction.SetFailureHandlingOptions(transaction.GetFailureHandlingOptions()
                        .SetFailuresPreprocessor(ownershipFailures)
                        .SetClearAfterRollback(true)
                        .SetForcedModalHandling(true));

                    applyChanges(ownershipExcludedIds, ownershipFailures);

                    var status = transaction.Commit();

                    if (status == TransactionStatus.Committed)
                        return true;

                    // Any other status that is not Committed, or a rollback not caused by
                    // ownership, is treated as an error.
                    if (status != TransactionStatus.RolledBack || !ownershipFailures.HasOwnershipConflicts)
                        throw new InvalidOperationException($"The LRPS transaction was not committed. Status: {status}.");
                }
                catch
                {
                    // Rolls back when the callback threw. A failed rollback replaces the original
                    // exception.
                    if (transaction.GetStatus() == TransactionStatus.Started &&
                        transaction.RollBack() != TransactionStatus.RolledBack)
                    {
                        throw new InvalidOperationException("The LRPS transaction could not be rolled back.");
                    }

                    throw;
                }

                var previousCount = ownershipExcludedIds.Count;
                ExcludeOwnershipConflicts(doc, ownershipFailures.FailingElementIds, ownershipExcludedIds);

                if (ownershipExcludedIds.Count == previousCount || attempt == 2)
                {
                    reporter.Report(
                        LrpsStatusMessageKind.Error,
                        "LRPS_ApplyStatusOwnershipStopped");
                    return false;
                }

                reporter.Report(
                    LrpsStatusMessageKind.Warning,
                    "LRPS_ApplyStatusOwnershipRetry",
                    ownershipExcludedIds.Count,
                    string.Join(", ", ownershipExcludedIds
                        .OrderBy(id => id.ToLongValue())
                        .Take(8)
                        .Select(id => id.ToLongValue().ToString(CultureInfo.InvariantCulture))));
            }

            return false;
        }

        /// <summary>
        /// Adds the failing ids and everything tied to them to excludedIds: the group containing an
        /// element, every member of a group, and every instance of a group type, followed
        /// transitively. Ids no longer in the document are skipped without being added, and the
        /// processed set stops cycles.
        /// </summary>
        private static void ExcludeOwnershipConflicts(
            Document doc,
            IEnumerable<ElementId> failingIds,
            HashSet<ElementId> excludedIds)
        {
            var pending = new Stack<ElementId>(failingIds);
            var processed = new HashSet<ElementId>();

            while (pending.Count > 0)
            {
                var id = pending.Pop();

                if (!processed.Add(id))
                    continue;

                var element = doc.GetElement(id);

                if (element == null)
                    continue;

                excludedIds.Add(id);

                if (doc.GetElement(element.GroupId) is Group containingGroup)
                    pending.Push(containingGroup.Id);

                if (element is Group group)
                {
                    foreach (var memberId in group.GetMemberIds())
                        pending.Push(memberId);
                }
                else if (element is GroupType)
                {
                    foreach (var groupInstance in new FilteredElementCollector(doc)
                        .OfClass(typeof(Group))
                        .Cast<Group>()
                        .Where(instance => instance.GroupType.Id == id))
                    {
                        pending.Push(groupInstance.Id);
                    }
                }
            }
        }
        #endregion

        #region Embedded reference storage

        /// <summary>
        /// Parsed stored files per open document, shared by automatic applies and previews. The
        /// dictionary is static, so entries stay until they are invalidated or cleared.
        /// </summary>
        private static readonly Dictionary<Document, List<LrpsStoredReferenceFile>> CachedReferenceFilesByDocument =
            new Dictionary<Document, List<LrpsStoredReferenceFile>>();

        /// <summary>
        /// Thrown when the stored order and activation data can't be read. Write paths rethrow it
        /// so the model data stays untouched.
        /// </summary>
        internal sealed class ReferenceFileStatesLoadException : IOException
        {
            internal ReferenceFileStatesLoadException(Exception inner)
                : base("LRPS reference file order and activation settings could not be loaded. Existing model data must not be replaced.", inner)
            {
            }
        }

        internal static void InvalidateReferenceFileCache(Document document)
        {
            if (document == null)
                return;

            CachedReferenceFilesByDocument.Remove(document);
            Logger.Write($"LRPS reference file cache invalidated for '{document.Title}'.", LogLevel.Debug);
        }

        /// <summary>
        /// Removes one file by name, case ignored. When the cached list becomes empty, the entry is
        /// dropped so the next read goes to the model again.
        /// </summary>
        internal static void RemoveReferenceFileFromCache(Document document, string fileName)
        {
            if (document == null || string.IsNullOrWhiteSpace(fileName))
                return;

            if (!CachedReferenceFilesByDocument.TryGetValue(document, out var storedReferenceFiles))
                return;

            var removed = storedReferenceFiles.RemoveAll(referenceFile =>
                string.Equals(referenceFile.FileName, fileName, StringComparison.OrdinalIgnoreCase));

            if (removed > 0)
                Logger.Write($"Removed LRPS reference file from memory cache: {fileName}", LogLevel.Debug);

            if (storedReferenceFiles.Count == 0)
                CachedReferenceFilesByDocument.Remove(document);
        }

        internal static void ClearReferenceFileCache(Document document)
        {
            if (document == null)
                return;

            if (CachedReferenceFilesByDocument.Remove(document))
                Logger.Write($"LRPS reference file cache released for '{document.Title}'.", LogLevel.Debug);
        }

        /// <summary>
        /// Reads and parses the stored files on first use for a document and caches the list. Read
        /// errors propagate, and nothing is cached in that case.
        /// </summary>
        private static IReadOnlyList<LrpsStoredReferenceFile> GetCachedStoredReferenceFiles(Document document)
        {
            if (!CachedReferenceFilesByDocument.TryGetValue(document, out var storedReferenceFiles))
            {
                storedReferenceFiles = ReadStoredReferenceFiles(document);
                CachedReferenceFilesByDocument.Add(document, storedReferenceFiles);

                Logger.Write(
                    $"LRPS reference files cached for '{document.Title}': {storedReferenceFiles.Count}.",
                    LogLevel.Debug);
            }

            return storedReferenceFiles;
        }

        /// <summary>
        /// Returns active reference data from the cache in saved order; files missing from the
        /// state list count as active. Reading the states throws when they are unreadable.
        /// </summary>
        private static List<ReferenceData> GetActiveCachedReferenceData(Document document)
        {
            var referenceFileStates = ReadReferenceFileStates(document);
            var activeStateByFileName = CreateReferenceFileActiveStateLookup(referenceFileStates);
            var orderedStoredReferenceFiles = OrderStoredReferenceFiles(
                GetCachedStoredReferenceFiles(document).ToList(),
                ReadReferenceFileOrder(document));

            return orderedStoredReferenceFiles
                .Where(referenceFile => referenceFile?.ReferenceData != null)
                .Where(referenceFile => IsReferenceFileActive(referenceFile, activeStateByFileName))
                .Select(referenceFile => referenceFile.ReferenceData)
                .ToList();
        }

        private static bool IsReferenceFileActive(
            LrpsStoredReferenceFile referenceFile,
            IReadOnlyDictionary<string, bool> activeStateByFileName)
        {
            var fileName = referenceFile?.FileName ?? string.Empty;

            return !activeStateByFileName.TryGetValue(fileName, out var isActive) || isActive;
        }

        /// <summary>
        /// Keeps each qualifying element once, keyed by its id value, so repeated ids in the input
        /// collapse.
        /// </summary>
        private static List<Element> CollectAutomaticTargetElements(
            Document document,
            IEnumerable<ElementId> elementIds,
            HashSet<BuiltInCategory> referenceCategories)
        {
            var targetElements = new Dictionary<long, Element>();

            foreach (var elementId in elementIds)
            {
                var element = document.GetElement(elementId);

                if (!IsAutomaticTargetElement(element, referenceCategories))
                    continue;

                targetElements[element.Id.ToLongValue()] = element;
            }

            return targetElements.Values.ToList();
        }

        /// <summary>
        /// Accepts only instances of a reference category that are not groups, group members, model
        /// lines or DirectShape elements. Category ids outside the int range are rejected before
        /// the cast.
        /// </summary>
        private static bool IsAutomaticTargetElement(Element element, HashSet<BuiltInCategory> referenceCategories)
        {
            if (element == null ||
                element is ElementType ||
                element is Group ||
                element is ModelLine ||
                element is DirectShape ||
                element.Category == null)
            {
                return false;
            }

            var groupId = element.GroupId;

            if (groupId != null && !groupId.ToLongValue().IsInvalidElementIdValue())
                return false;

            var categoryId = element.Category.Id.ToLongValue();

            if (categoryId < int.MinValue || categoryId > int.MaxValue)
                return false;

            return referenceCategories.Contains((BuiltInCategory)(int)categoryId);
        }
        #endregion
    }
}
