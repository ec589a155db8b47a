/*
 * Freezes a selection by walking breadth-first from the selected elements through assembly
 * members, family sub-components and group members, storing a snapshot and the child UniqueIds of
 * each element reached. Later calls look each frozen element up again by UniqueId and compare it
 * with its current state. Evaluate reports, per element, whether it was deleted, changed in
 * geometry beyond a tolerance in feet, or gained or lost children. FindChangedElementIds returns
 * only the current ElementId values of changed elements.
 */
using Autodesk.Revit.DB;
using telretia.Core;
using System;
using System.Collections.Generic;
using System.Linq;

namespace telretia.Modules.DocumentEditHistory
{
    internal static class DocumentEditHistoryFreezeService
    {
        /// <summary>
        /// name must not be null, since it is trimmed. If any reached element cannot be snapshotted
        /// the method throws, so a freeze is either complete or not produced at all.
        /// </summary>
        internal static DocumentEditHistoryFreeze Capture(Document document, IEnumerable<ElementId> selection, string name)
        {
            List<Element> roots = selection.Select(document.GetElement).Where(DocumentEditHistoryService.CanCaptureElement).ToList();
            var freeze = new DocumentEditHistoryFreeze { FormatVersion = 1, Id = Guid.NewGuid().ToString("D"), Name = name.Trim(), CreatedUtc = DateTime.UtcNow, CreatedBy = Globals.RevitUserName,
                RootUniqueIds = roots.Select(x => x.UniqueId).Distinct(StringComparer.Ordinal).ToList() };
            // The queue order makes the walk breadth-first; seen stops shared members and
            // duplicate roots from being captured twice.
            var queue = new Queue<Element>(roots); var seen = new HashSet<string>(StringComparer.Ordinal);
            while (queue.Count > 0)
            {
                Element element = queue.Dequeue(); if (!seen.Add(element.UniqueId)) continue;
                // Children are recorded in full even when already seen, so each frozen element
                // keeps its exact membership for later comparison.
                List<Element> children = GetChildren(document, element); foreach (Element child in children) queue.Enqueue(child);
                DocumentEditHistoryElementSnapshot snapshot = DocumentEditHistoryService.CaptureElementSnapshot(document, element, false);
                if (snapshot == null) throw new InvalidOperationException("A selected model element could not be captured for the document history freeze.");
                freeze.Elements.Add(new DocumentEditHistoryFrozenElement { Name = element.Name ?? string.Empty, Snapshot = snapshot, ChildUniqueIds = children.Select(x => x.UniqueId).ToList() });
            }
            return freeze;
        }

        /// <summary>
        /// cache maps each UniqueId to its current snapshot and stores null for deleted elements.
        /// Entries are reused as they are, so each element is snapshotted at most once per cache,
        /// even across several freezes.
        /// </summary>
        internal static List<DocumentEditHistoryFreezeElementStatus> Evaluate(Document document, DocumentEditHistoryFreeze freeze, double toleranceFeet, Dictionary<string, DocumentEditHistoryElementSnapshot> cache)
        {
            var result = new List<DocumentEditHistoryFreezeElementStatus>();
            foreach (DocumentEditHistoryFrozenElement frozen in freeze.Elements)
            {
                string id = frozen.Snapshot.UniqueId; Element element = document.GetElement(id);
                DocumentEditHistoryElementSnapshot current;
                if (!cache.TryGetValue(id, out current)) { current = element == null ? null : DocumentEditHistoryService.CaptureElementSnapshot(document, element, false); cache[id] = current; }
                // A deleted element is never marked changed, and all of its frozen children count
                // as removed.
                int added, removed; GetMembershipChanges(document, frozen, out added, out removed);
                result.Add(new DocumentEditHistoryFreezeElementStatus { Frozen = frozen, Current = current, IsDeleted = element == null,
                    IsChanged = current != null && DocumentEditHistoryCompareService.IsGeometryChanged(frozen.Snapshot, current, toleranceFeet),
                    AddedChildCount = added, RemovedChildCount = removed });
            }
            return result;
        }

        /// <summary>
        /// Frozen elements absent from current are skipped, and the ids returned are the current
        /// ones rather than those stored at freeze time.
        /// </summary>
        internal static HashSet<long> FindChangedElementIds(IEnumerable<DocumentEditHistoryFreeze> freezes, IEnumerable<DocumentEditHistoryElementSnapshot> current, double toleranceFeet)
        {
            Dictionary<string, DocumentEditHistoryElementSnapshot> dictionary = DocumentEditHistoryCompareService.CreateElementDictionary(current);
            var result = new HashSet<long>();
            foreach (DocumentEditHistoryFreeze freeze in freezes) foreach (DocumentEditHistoryFrozenElement frozen in freeze.Elements)
            {
                DocumentEditHistoryElementSnapshot value;
                if (dictionary.TryGetValue(frozen.Snapshot.UniqueId, out value) && DocumentEditHistoryCompareService.IsGeometryChanged(frozen.Snapshot, value, toleranceFeet)) result.Add(value.ElementId);
            }
            return result;
        }

        /// <summary>
        /// Adds snapshots for frozen elements missing from the given set, so changes outside that
        /// set are still found; deleted elements are entered as null.
        /// </summary>
        internal static HashSet<long> FindChangedElementIds(Document document, IReadOnlyList<DocumentEditHistoryFreeze> freezes, IEnumerable<DocumentEditHistoryElementSnapshot> visible, double toleranceFeet)
        {
            if (freezes.Count == 0) return new HashSet<long>();
            Dictionary<string, DocumentEditHistoryElementSnapshot> current = DocumentEditHistoryCompareService.CreateElementDictionary(visible);
            foreach (DocumentEditHistoryFrozenElement frozen in freezes.SelectMany(x => x.Elements))
            {
                string id = frozen.Snapshot.UniqueId;
                if (!current.ContainsKey(id))
                {
                    Element element = document.GetElement(id);
                    current[id] = element == null ? null : DocumentEditHistoryService.CaptureElementSnapshot(document, element, false);
                }
            }
            return FindChangedElementIds(freezes, current.Values, toleranceFeet);
        }

        /// <summary>
        /// True when any location part exists; false for a null snapshot or a missing location.
        /// </summary>
        internal static bool HasGeometry(DocumentEditHistoryElementSnapshot snapshot)
        {
            DocumentEditHistoryLocationSnapshot location = snapshot?.Location;
            return location != null && (location.Point != null || location.CurveStart != null || location.CurveEnd != null || location.BoundingBox != null);
        }

        /// <summary>
        /// Set difference by UniqueId: frozen children {A, B} and current children {B, C} give one
        /// added and one removed. A deleted parent has no current children, and a null frozen list
        /// counts as empty.
        /// </summary>
        internal static void GetMembershipChanges(Document document, DocumentEditHistoryFrozenElement frozen, out int added, out int removed)
        {
            Element element = document.GetElement(frozen.Snapshot.UniqueId);
            var current = new HashSet<string>(element == null ? Enumerable.Empty<string>() : GetChildren(document, element).Select(x => x.UniqueId), StringComparer.Ordinal);
            var previous = new HashSet<string>(frozen.ChildUniqueIds ?? new List<string>(), StringComparer.Ordinal);
            added = current.Except(previous).Count(); removed = previous.Except(current).Count();
        }

        /// <summary>
        /// Only assemblies, family instances and groups yield children here, and every child is
        /// filtered through CanCaptureElement.
        /// </summary>
        private static List<Element> GetChildren(Document document, Element element)
        {
            IEnumerable<ElementId> ids;
            if (element is AssemblyInstance assembly) ids = assembly.GetMemberIds();
            else if (element is FamilyInstance family) ids = family.GetSubComponentIds();
            else if (element is Group group) ids = group.GetMemberIds();
            else ids = Enumerable.Empty<ElementId>();
            return ids.Select(document.GetElement).Where(DocumentEditHistoryService.CanCaptureElement).ToList();
        }
    }
}
