/*
 * Keeps a per-document record of Revit element changes, fed by document-changed events and read by
 * other features as immutable snapshots. HandleDocumentChanged finds or creates a
 * DocumentChangeState for the document and merges the event's ids into it. Merge appends one
 * HistoryEntry per event, capped at 1000. Only once RememberCategories has switched tracking on
 * does CaptureCategories add category counts to that newest entry. Every read and write of the
 * shared dictionary goes through one lock, and snapshots copy the id collections so callers can
 * use them outside it.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Autodesk.Revit.DB.Events;
using DB = Autodesk.Revit.DB;
using telretia.Core.Helper.Revit;

namespace telretia.Core
{
    /// <summary>
    /// Caches Revit document changes per document, with a bounded history of change events.
    /// </summary>
    internal static class DocumentChangeTracker
    {
        /// <summary>
        /// Guards ChangesByDocument and every DocumentChangeState inside it, including category
        /// capture, which runs under the same lock.
        /// </summary>
        private static readonly object LockObject = new object();
        /// <summary>
        /// Holds one change state per open document; an entry is created on the first tracked
        /// change or the first RememberCategories call, and removed only by Clear or ClearAll.
        /// </summary>
        private static readonly Dictionary<DB.Document, DocumentChangeState> ChangesByDocument =
            new Dictionary<DB.Document, DocumentChangeState>();

        /// <summary>
        /// Generated once when the class is first used, so it stays the same for the whole process;
        /// each DocumentChangeState has its own separate epoch.
        /// </summary>
        internal static string Epoch { get; } = Guid.NewGuid().ToString("N");
        /// <summary>
        /// Once Merge takes the list past this size, TrimHistory drops the oldest entries.
        /// </summary>
        private const int MaxHistoryEntryCount = 1000;

        /// <summary>
        /// Copies of a document's state taken under the lock. The id lists are fresh arrays, but
        /// the HistoryEntry objects are shared with the state.
        /// </summary>
        internal sealed class Snapshot
        {
            internal string Epoch { get; set; }
            internal IReadOnlyList<DB.ElementId> AddedElementIds { get; }
            internal IReadOnlyList<DB.ElementId> ModifiedElementIds { get; }
            internal IReadOnlyList<DB.ElementId> DeletedElementIds { get; }
            internal IReadOnlyList<HistoryEntry> HistoryEntries { get; }
            internal DateTime? LastChangedAtUtc { get; }
            internal int ChangeEventCount { get; }
            /// <summary>
            /// True even when all three id lists are empty, if history remains, for example after
            /// an element was added and then deleted in the same session.
            /// </summary>
            internal bool HasChanges =>
                AddedElementIds.Count > 0 ||
                ModifiedElementIds.Count > 0 ||
                DeletedElementIds.Count > 0 ||
                HistoryEntries.Count > 0;

            internal Snapshot(
                IReadOnlyList<DB.ElementId> addedElementIds,
                IReadOnlyList<DB.ElementId> modifiedElementIds,
                IReadOnlyList<DB.ElementId> deletedElementIds,
                IReadOnlyList<HistoryEntry> historyEntries,
                DateTime? lastChangedAtUtc,
                int changeEventCount)
            {
                AddedElementIds = addedElementIds;
                ModifiedElementIds = modifiedElementIds;
                DeletedElementIds = deletedElementIds;
                HistoryEntries = historyEntries;
                LastChangedAtUtc = lastChangedAtUtc;
                ChangeEventCount = changeEventCount;
            }

            /// <summary>
            /// Returned for a null or untracked document; its Epoch stays null because it is not
            /// built through ToSnapshot.
            /// </summary>
            internal static Snapshot Empty { get; } = new Snapshot(
                Array.Empty<DB.ElementId>(),
                Array.Empty<DB.ElementId>(),
                Array.Empty<DB.ElementId>(),
                Array.Empty<HistoryEntry>(),
                null,
                0);
        }

        /// <summary>
        /// One document-changed event. The ids are the filtered lists from Merge, not the merged
        /// totals.
        /// </summary>
        internal sealed class HistoryEntry
        {
            internal string Operation { get; set; }
            /// <summary>
            /// Maps a category id value to a count of non-type elements. These stay null unless
            /// category tracking was on when the event arrived, and 0 is the key for an unknown
            /// category.
            /// </summary>
            internal IReadOnlyDictionary<long, int> AddedCategories { get; set; }
            internal IReadOnlyDictionary<long, int> ModifiedCategories { get; set; }
            internal IReadOnlyDictionary<long, int> DeletedCategories { get; set; }
            /// <summary>
            /// Same shape as the maps above, but it counts only elements that were ElementType
            /// instances, or that the cache had marked as types.
            /// </summary>
            internal IReadOnlyDictionary<long, int> AddedTypeCategories { get; set; }
            internal IReadOnlyDictionary<long, int> ModifiedTypeCategories { get; set; }
            internal IReadOnlyDictionary<long, int> DeletedTypeCategories { get; set; }
            /// <summary>
            /// Set from the running event counter. It keeps rising after trimming, so the first
            /// surviving entry can have an index above 1.
            /// </summary>
            internal int ChangeEventIndex { get; }
            internal DateTime ChangedAtUtc { get; }
            internal IReadOnlyList<string> TransactionNames { get; }
            internal IReadOnlyList<DB.ElementId> AddedElementIds { get; }
            internal IReadOnlyList<DB.ElementId> ModifiedElementIds { get; }
            internal IReadOnlyList<DB.ElementId> DeletedElementIds { get; }

            internal HistoryEntry(
                int changeEventIndex,
                DateTime changedAtUtc,
                IReadOnlyList<string> transactionNames,
                IReadOnlyList<DB.ElementId> addedElementIds,
                IReadOnlyList<DB.ElementId> modifiedElementIds,
                IReadOnlyList<DB.ElementId> deletedElementIds)
            {
                ChangeEventIndex = changeEventIndex;
                ChangedAtUtc = changedAtUtc;
                TransactionNames = transactionNames;
                AddedElementIds = addedElementIds;
                ModifiedElementIds = modifiedElementIds;
                DeletedElementIds = deletedElementIds;
            }
        }

        /// <summary>
        /// Mutable state for one document; it is touched only while LockObject is held.
        /// </summary>
        private sealed class DocumentChangeState
        {
            internal bool TrackCategories { get; set; }
            /// <summary>
            /// New for each state, so after Clear a fresh state gets a different epoch, and readers
            /// can tell that its history restarted.
            /// </summary>
            private readonly string _epoch = Guid.NewGuid().ToString("N");
            /// <summary>
            /// Caches element id value to category id value. Deleted elements can no longer be read
            /// from the document, so their category can only come from here.
            /// </summary>
            private readonly Dictionary<long, long> _categories = new Dictionary<long, long>();
            /// <summary>
            /// Marks which cached element ids are element types; it is kept in step with
            /// _categories by RememberCategory and by deletion in GetCategories.
            /// </summary>
            private readonly HashSet<long> _typeIds = new HashSet<long>();
            /// <summary>
            /// These three maps hold the net result of all merged events, keyed by id value, and an
            /// id is never in both the added and deleted maps at once.
            /// </summary>
            private readonly Dictionary<long, DB.ElementId> _addedElementIds = new Dictionary<long, DB.ElementId>();
            private readonly Dictionary<long, DB.ElementId> _modifiedElementIds = new Dictionary<long, DB.ElementId>();
            private readonly Dictionary<long, DB.ElementId> _deletedElementIds = new Dictionary<long, DB.ElementId>();
            private readonly List<HistoryEntry> _historyEntries = new List<HistoryEntry>();
            private DateTime? _lastChangedAtUtc;
            private int _changeEventCount;

            /// <summary>
            /// Overwrites any earlier category for the id and sets or clears its type flag to
            /// match.
            /// </summary>
            internal void RememberCategory(long id, long category, bool isType)
            {
                // Once the cache holds 250000 ids, new ids are skipped, but ids already cached can
                // still be updated.
                if (_categories.Count >= 250000 && !_categories.ContainsKey(id)) return;
                _categories[id] = category;
                if (isType) _typeIds.Add(id);
                else _typeIds.Remove(id);
            }

            /// <summary>
            /// Must run right after Merge, because it fills in the last history entry, and Merge
            /// always adds one first.
            /// </summary>
            internal void CaptureCategories(DB.Document document, string operation)
            {
                // Shared by reference across the three GetCategories calls, so the log reports one
                // total failure count and the first failure of all three lists.
                var failures = (FailedCount: 0, FirstElementId: 0L, FirstException: (Exception)null);
                var historyEntry = _historyEntries[_historyEntries.Count - 1];
                historyEntry.Operation = operation;
                historyEntry.AddedCategories = GetCategories(
                    document,
                    historyEntry.AddedElementIds,
                    false,
                    out var addedTypes,
                    ref failures);
                historyEntry.ModifiedCategories = GetCategories(
                    document,
                    historyEntry.ModifiedElementIds,
                    false,
                    out var modifiedTypes,
                    ref failures);
                // For deleted ids this passes true, so categories come from the cache and those
                // ids are then dropped from it.
                historyEntry.DeletedCategories = GetCategories(
                    document,
                    historyEntry.DeletedElementIds,
                    true,
                    out var deletedTypes,
                    ref failures);

                historyEntry.AddedTypeCategories = addedTypes;
                historyEntry.ModifiedTypeCategories = modifiedTypes;
                historyEntry.DeletedTypeCategories = deletedTypes;

                // The counts are still stored when reads fail; elements that failed are counted
                // under category 0.
                if (failures.FirstException != null)
                {
                    Logger.Write(
                        "Document change category capture was incomplete. Document: '" +
                        document.Title + "'; operation: '" + operation + "'; " +
                        $"failed reads: {failures.FailedCount}; first element: {failures.FirstElementId}. " +
                        "Affected categories are recorded as unknown.",
                        LogLevel.Warning);
                    Logger.Write(failures.FirstException, LogLevel.Warning);
                }
            }

            /// <summary>
            /// Returns counts of non-type elements per category and gives type counts through
            /// types. As it goes, it records read categories in the cache for non-deleted ids.
            /// </summary>
            private Dictionary<long, int> GetCategories(
                DB.Document document,
                IReadOnlyList<DB.ElementId> ids,
                bool deleted,
                out Dictionary<long, int> types,
                ref (int FailedCount, long FirstElementId, Exception FirstException) failures)
            {
                var categories = new Dictionary<long, int>();
                types = new Dictionary<long, int>();
                foreach (var id in ids)
                {
                    var elementId = id.ToLongValue();
                    var category = 0L;
                    var isType = false;
                    if (deleted)
                    {
                        // When the id was never cached, TryGetValue leaves category at 0 and the
                        // element is counted as unknown.
                        _categories.TryGetValue(elementId, out category);
                        _categories.Remove(elementId);
                        // HashSet.Remove returns true only when the id was marked as a type, so
                        // this both reads and clears the flag.
                        isType = _typeIds.Remove(elementId);
                    }
                    else
                    {
                        // Per-element failures are caught so that one bad read does not stop the
                        // rest; category and isType then keep their defaults of 0 and false.
                        try
                        {
                            var element = document.GetElement(id);
                            category = element?.Category?.Id.ToLongValue() ?? 0L;
                            isType = element is DB.ElementType;
                        }
                        catch (Exception ex)
                        {
                            failures.FailedCount++;
                            if (failures.FirstException == null)
                            {
                                failures.FirstException = ex;
                                failures.FirstElementId = elementId;
                            }
                        }

                        // Runs even after a failed read, which caches category 0 for that id.
                        RememberCategory(elementId, category, isType);
                    }

                    // Example: two walls with category id value 5 and one wall type in the same
                    // category give categories {5: 2} and types {5: 1}.
                    var targetCounts = isType ? types : categories;
                    targetCounts[category] = targetCounts.TryGetValue(category, out var count)
                        ? count + 1
                        : 1;
                }

                return categories;
            }

            /// <summary>
            /// Folds one event into the net sets. The end state of an id depends on the order it
            /// moved through them: added then modified stays added; added then deleted ends as
            /// deleted only; deleted then added ends as added.
            /// </summary>
            internal void Merge(
                IEnumerable<DB.ElementId> addedElementIds,
                IEnumerable<DB.ElementId> modifiedElementIds,
                IEnumerable<DB.ElementId> deletedElementIds,
                IEnumerable<string> transactionNames,
                DateTime changedAtUtc)
            {
                var addedElements = CreateValidElementIdSnapshot(addedElementIds);
                var modifiedElements = CreateValidElementIdSnapshot(modifiedElementIds);
                var deletedElements = CreateValidElementIdSnapshot(deletedElementIds);
                var transactions = CreateTransactionNameSnapshot(transactionNames);
                // Incremented before the entry is built, so the first event gets index 1.
                _changeEventCount++;
                _lastChangedAtUtc = changedAtUtc;
                _historyEntries.Add(new HistoryEntry(
                    _changeEventCount,
                    changedAtUtc,
                    transactions,
                    addedElements,
                    modifiedElements,
                    deletedElements));
                // Trims before the net sets are updated; trimming affects only history, not the
                // net added, modified and deleted sets.
                TrimHistory();

                // Added wins over an earlier delete or modify of the same id value.
                foreach (var id in addedElements)
                {
                    var elementId = id.ToLongValue();
                    _deletedElementIds.Remove(elementId);
                    _modifiedElementIds.Remove(elementId);
                    _addedElementIds[elementId] = id;
                }

                // Modification is recorded only for ids that are neither newly added nor already
                // deleted, since those states already say more.
                foreach (var id in modifiedElements)
                {
                    var elementId = id.ToLongValue();
                    if (!_addedElementIds.ContainsKey(elementId) &&
                        !_deletedElementIds.ContainsKey(elementId))
                    {
                        _modifiedElementIds[elementId] = id;
                    }
                }

                // Deletion wins over everything before it, so an id both added and deleted during
                // tracking appears only in the deleted set.
                foreach (var id in deletedElements)
                {
                    var elementId = id.ToLongValue();
                    _addedElementIds.Remove(elementId);
                    _modifiedElementIds.Remove(elementId);
                    _deletedElementIds[elementId] = id;
                }

            }

            /// <summary>
            /// Copies the ids into a new list and drops those that the helper flags as invalid.
            /// </summary>
            private static IReadOnlyList<DB.ElementId> CreateValidElementIdSnapshot(
                IEnumerable<DB.ElementId> elementIds)
            {
                var result = new List<DB.ElementId>();
                foreach (var elementId in elementIds)
                {
                    var id = elementId.ToLongValue();
                    if (!id.IsInvalidElementIdValue()) result.Add(elementId);
                }
                return result;
            }

            /// <summary>
            /// Trims names and drops blank ones; an event with no usable name still gets one entry,
            /// the placeholder.
            /// </summary>
            private static IReadOnlyList<string> CreateTransactionNameSnapshot(
                IEnumerable<string> transactionNames)
            {
                var result = new List<string>();
                foreach (var name in transactionNames)
                {
                    if (!string.IsNullOrWhiteSpace(name)) result.Add(name.Trim());
                }
                if (result.Count == 0) result.Add("Unknown transaction");
                return result;
            }

            /// <summary>
            /// Example: with 1001 entries, removeCount is 1 and the oldest entry is removed.
            /// </summary>
            private void TrimHistory()
            {
                var removeCount = _historyEntries.Count - MaxHistoryEntryCount;
                if (removeCount > 0) _historyEntries.RemoveRange(0, removeCount);
            }

            /// <summary>
            /// The ToArray copies mean later merges do not change a snapshot's lists. The order of
            /// the net id lists follows the dictionaries' enumeration order.
            /// </summary>
            internal Snapshot ToSnapshot()
            {
                return new Snapshot(
                    new ReadOnlyCollection<DB.ElementId>(_addedElementIds.Values.ToArray()),
                    new ReadOnlyCollection<DB.ElementId>(_modifiedElementIds.Values.ToArray()),
                    new ReadOnlyCollection<DB.ElementId>(_deletedElementIds.Values.ToArray()),
                    new ReadOnlyCollection<HistoryEntry>(_historyEntries.ToArray()),
                    _lastChangedAtUtc,
                    _changeEventCount)
                {
                    Epoch = _epoch,
                };
            }
        }

        /// <summary>
        /// Reads all event data before taking the lock, and logs after releasing it, so the locked
        /// section stays as short as possible.
        /// </summary>
        internal static void HandleDocumentChanged(DocumentChangedEventArgs e)
        {
            if (e == null) return;

            var document = e.GetDocument();
            if (document == null) return;

            var added = e.GetAddedElementIds();
            var modified = e.GetModifiedElementIds();
            var deleted = e.GetDeletedElementIds();
            // Events with no changes create no state and no history entry.
            if (added.Count == 0 && modified.Count == 0 && deleted.Count == 0) return;

            // Captured along with the timestamp outside the lock, so under contention the entry
            // time is when the event was handled, not when the lock was taken.
            var transactionNames = e.GetTransactionNames();
            var changedAtUtc = DateTime.UtcNow;

            // Creating the state, merging and capturing categories all happen under one lock, so
            // readers never see an entry whose category maps are still being filled.
            lock (LockObject)
            {
                if (!ChangesByDocument.TryGetValue(document, out var state))
                {
                    state = new DocumentChangeState();
                    ChangesByDocument[document] = state;
                }

                state.Merge(added, modified, deleted, transactionNames, changedAtUtc);
                // Tracking is off for a state made here until RememberCategories turns it on;
                // category maps for entries merged before then stay null.
                if (state.TrackCategories)
                    state.CaptureCategories(document, e.Operation.ToString());
            }

            // These counts come straight from the event, before invalid ids are filtered out.
            Logger.Write(
                $"Tracked document changes for '{document.Title}': +{added.Count}, ~{modified.Count}, -{deleted.Count}.",
                LogLevel.Debug);
        }

        /// <summary>
        /// Returns Empty for a null document or a document with no state; otherwise it returns a
        /// new copy on each call.
        /// </summary>
        internal static Snapshot GetSnapshot(DB.Document document)
        {
            if (document == null) return Snapshot.Empty;

            lock (LockObject)
            {
                return ChangesByDocument.TryGetValue(document, out var state)
                    ? state.ToSnapshot()
                    : Snapshot.Empty;
            }
        }

        /// <summary>
        /// Builds a new dictionary under the lock, so callers can enumerate it without holding
        /// LockObject.
        /// </summary>
        internal static IReadOnlyDictionary<DB.Document, Snapshot> GetSnapshots()
        {
            lock (LockObject)
            {
                var result = new Dictionary<DB.Document, Snapshot>();
                foreach (var pair in ChangesByDocument)
                    result[pair.Key] = pair.Value.ToSnapshot();
                return result;
            }
        }

        /// <summary>
        /// Drops the whole state, including the category cache and the tracking flag; the next
        /// change creates a fresh state with a new epoch and tracking off.
        /// </summary>
        internal static void Clear(DB.Document document)
        {
            if (document == null) return;

            lock (LockObject)
            {
                ChangesByDocument.Remove(document);
            }
        }

        /// <summary>
        /// Seeds the category cache, for example with elements that existed before tracking, and
        /// turns on category capture for later events in this document.
        /// </summary>
        internal static void RememberCategories(
            DB.Document document,
            IDictionary<long, long> categories,
            ISet<long> typeIds = null)
        {
            lock (LockObject)
            {
                if (!ChangesByDocument.TryGetValue(document, out var state))
                    ChangesByDocument[document] = state = new DocumentChangeState();
                // Stays on until the state is removed by Clear or ClearAll.
                state.TrackCategories = true;
                foreach (var pair in categories)
                {
                    state.RememberCategory(
                        pair.Key,
                        pair.Value,
                        typeIds?.Contains(pair.Key) == true);
                }
            }
        }

        /// <summary>
        /// Removes state for all documents, so every later snapshot starts again with Empty or a
        /// fresh state.
        /// </summary>
        internal static void ClearAll()
        {
            lock (LockObject)
            {
                ChangesByDocument.Clear();
            }
        }
    }
}
