/*
 * Captures selected model elements, together with their assembly, family sub-component and group
 * members, as frozen snapshots. It compares them with the current model and stores each freeze as
 * JSON in an extensible-storage DataStorage element. Capture records each element's direct
 * children so GetMembershipChanges can diff them later, while Evaluate and FindChangedElementIds
 * look up current snapshots by UniqueId. Save and Delete need an open transaction, and Save writes
 * StorageElementId back so later calls address the same storage element.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using telretia.Core;
using telretia.Core.Helper.Revit;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;
using Newtonsoft.Json;
namespace telretia.Modules.DocumentEditHistory;

internal static class DocumentEditHistoryFreezeService {
    internal static DocumentEditHistoryFreeze Capture(
        Document document, IEnumerable<ElementId> selection, string name) {
        // Selected elements that fail CanCaptureElement are neither roots nor traversed.
        var roots = selection.Select(document.GetElement)
            .Where(DocumentEditHistoryService.CanCaptureElement).ToList();
        var freeze = new DocumentEditHistoryFreeze {
            FormatVersion = 1, Id = Guid.NewGuid().ToString("D"), Name = name.Trim(),
            CreatedUtc = DateTime.UtcNow, CreatedBy = Globals.RevitUserName,
            RootUniqueIds = roots.Select(x => x.UniqueId).Distinct(StringComparer.Ordinal).ToList()
        };
        var queue = new Queue<Element>(roots);
        var captured = new HashSet<string>(StringComparer.Ordinal);
        while (queue.Count>0) {
            var element = queue.Dequeue();
            // Breadth-first walk; this UniqueId set keeps each element once in Elements, even when
            // it is both selected and a member of another selected element.
            if (!captured.Add(element.UniqueId)) continue;
            // The same child list is both queued and stored in ChildUniqueIds, so the recorded
            // membership matches what was traversed.
            var children = GetChildren(document, element);
            foreach (var child in children) queue.Enqueue(child);
            var snapshot = DocumentEditHistoryService.CaptureElementSnapshot(document, element, false);
            // One element that cannot be snapshotted aborts the whole capture rather than leaving
            // a partial freeze.
            if (snapshot == null)
                throw new InvalidOperationException("A selected model element could not be captured for the document history freeze.");
            freeze.Elements.Add(new DocumentEditHistoryFrozenElement {
                Name = element.Name ?? string.Empty, Snapshot = snapshot,
                ChildUniqueIds = children.Select(x => x.UniqueId).ToList() });
        }
        return freeze;
    }

    internal static List<DocumentEditHistoryFreezeElementStatus> Evaluate(
        Document document, DocumentEditHistoryFreeze freeze, double toleranceFeet,
        Dictionary<string, DocumentEditHistoryElementSnapshot> cache) {
        var statuses = new List<DocumentEditHistoryFreezeElementStatus>();
        foreach (var frozen in freeze.Elements) {
            var uniqueId = frozen.Snapshot.UniqueId;
            var element = document.GetElement(uniqueId);
            // The caller's cache outlives this call and also stores null for deleted elements, so
            // each UniqueId is resolved and captured at most once per cache.
            if (!cache.TryGetValue(uniqueId, out var current)) {
                current = element == null ? null : DocumentEditHistoryService.CaptureElementSnapshot(document, element, false);
                cache[uniqueId] = current;
            }
            GetMembershipChanges(document, frozen, out var added, out var removed);
            // A deleted element reports IsDeleted true and IsChanged false, with added 0 and
            // removed equal to its recorded child count.
            statuses.Add(new DocumentEditHistoryFreezeElementStatus {
                Frozen = frozen, Current = current, IsDeleted = element == null,
                IsChanged = current != null && DocumentEditHistoryCompareService.IsGeometryChanged(frozen.Snapshot, current, toleranceFeet),
                AddedChildCount = added, RemovedChildCount = removed
            });
        }
        return statuses;
    }

    /// <summary>
    /// Returns the current ElementIds of frozen elements whose geometry differs beyond
    /// toleranceFeet; elements missing from current are not reported, so deletions never appear
    /// here.
    /// </summary>
    internal static HashSet<long> FindChangedElementIds(
        IEnumerable<DocumentEditHistoryFreeze> freezes,
        IEnumerable<DocumentEditHistoryElementSnapshot> current, double toleranceFeet) {
        var elements = DocumentEditHistoryCompareService.CreateElementDictionary(current);
        var changed = new HashSet<long>();
        foreach (var freeze in freezes)
        foreach (var frozen in freeze.Elements) {
            if (elements.TryGetValue(frozen.Snapshot.UniqueId, out var c) &&
                DocumentEditHistoryCompareService.IsGeometryChanged(frozen.Snapshot, c, toleranceFeet))
                changed.Add(c.ElementId);
        }
        return changed;
    }

    /// <summary>
    /// Captures frozen elements that are absent from the visible snapshots before comparing, so
    /// frozen elements outside the visible set are still checked.
    /// </summary>
    internal static HashSet<long> FindChangedElementIds(
        Document document, IReadOnlyList<DocumentEditHistoryFreeze> freezes,
        IEnumerable<DocumentEditHistoryElementSnapshot> visible, double toleranceFeet) {
        if (freezes.Count == 0) return new HashSet<long>();
        var snapshots = DocumentEditHistoryCompareService.CreateElementDictionary(visible);
        foreach (var frozen in freezes.SelectMany(x => x.Elements)) {
            var uniqueId = frozen.Snapshot.UniqueId;
            if (!snapshots.ContainsKey(uniqueId)) {
                var element = document.GetElement(uniqueId);
                snapshots[uniqueId] = element == null ? null :
                    DocumentEditHistoryService.CaptureElementSnapshot(document, element, false);
            }
        }
        return FindChangedElementIds(freezes, snapshots.Values, toleranceFeet);
    }

    /// <summary>
    /// False for a null snapshot or location; true when any of point, curve start, curve end or
    /// bounding box is set.
    /// </summary>
    internal static bool HasGeometry(DocumentEditHistoryElementSnapshot snapshot) {
        var location = snapshot?.Location;
        return location?.Point != null || location?.CurveStart != null ||
            location?.CurveEnd != null || location?.BoundingBox != null;
    }

    /// <summary>
    /// Diffs direct children by UniqueId between capture time and now; a deleted element counts as
    /// childless and a null recorded list as empty. Example: recorded {A, B} and now {B, C} gives
    /// added 1 and removed 1.
    /// </summary>
    internal static void GetMembershipChanges(
        Document document, DocumentEditHistoryFrozenElement frozen, out int added,
        out int removed) {
        var current = document.GetElement(frozen.Snapshot.UniqueId);
        var currentIds = new HashSet<string>(current == null ? Enumerable.Empty<string>() :
            GetChildren(document, current).Select(x => x.UniqueId), StringComparer.Ordinal);
        var previousIds = new HashSet<string>(frozen.ChildUniqueIds ?? new List<string>(), StringComparer.Ordinal);
        added = currentIds.Except(previousIds).Count();
        removed = previousIds.Except(currentIds).Count();
    }

    /// <summary>
    /// Returns direct members only, filtered by CanCaptureElement; other element types have none,
    /// and deeper levels are reached through Capture's queue.
    /// </summary>
    private static List<Element> GetChildren(Document document, Element element) {
        IEnumerable<ElementId> ids;
        if (element is AssemblyInstance assembly) ids = assembly.GetMemberIds();
        else if (element is FamilyInstance family) ids = family.GetSubComponentIds();
        else if (element is Group group) ids = group.GetMemberIds();
        else ids = Enumerable.Empty<ElementId>();
        return ids.Select(document.GetElement)
            .Where(DocumentEditHistoryService.CanCaptureElement).ToList();
    }
}

/// <summary>
/// Each freeze lives in its own DataStorage element as an entity of a fixed schema whose Payload
/// field holds the JSON split into strings.
/// </summary>
internal static class DocumentEditHistoryFreezeStorage {
    private static readonly Guid SchemaGuid = new("B939B625-FA67-4F92-B1EA-AB8F1F763E4C");

    internal static List<DocumentEditHistoryFreeze> Load(Document document) {
        var schema = Schema.Lookup(SchemaGuid);
        var freezes = new List<DocumentEditHistoryFreeze>();
        // A model where the schema was never created holds no freezes.
        if (schema == null) return freezes;
        foreach (var storage in new FilteredElementCollector(document).OfClass(typeof(DataStorage)).Cast<DataStorage>()) {
            var entity = storage.GetEntity(schema);
            if (!entity.IsValid()) continue;
            var freeze = JsonConvert.DeserializeObject<DocumentEditHistoryFreeze>(
                string.Concat(entity.Get<IList<string>>("Payload")));
            // Any malformed freeze, including one with duplicate element UniqueIds, makes the
            // whole load throw instead of being skipped.
            if (freeze?.FormatVersion != 1 || !Guid.TryParse(freeze.Id, out _) ||
                freeze.CreatedUtc == DateTime.MinValue || string.IsNullOrWhiteSpace(freeze.Name) ||
                freeze.RootUniqueIds == null || freeze.Elements == null || freeze.Elements.Count == 0 ||
                freeze.Elements.Any(x => x?.Snapshot == null || string.IsNullOrWhiteSpace(x.Snapshot.UniqueId)) ||
                freeze.Elements.GroupBy(x => x.Snapshot.UniqueId, StringComparer.Ordinal).Any(x => x.Count() > 1))
                throw new System.IO.InvalidDataException("The model contains an invalid or unsupported document history freeze.");
            // StorageElementId comes from the holding element, not from the JSON, so Save and
            // Delete target that element.
            freeze.StorageElementId = storage.Id.ToLongValue();
            freezes.Add(freeze);
        }
        if (freezes.GroupBy(x => x.Id, StringComparer.Ordinal).Any(x => x.Count() > 1))
            throw new System.IO.InvalidDataException("The model contains duplicate document history freeze identities.");
        // Newest first; equal timestamps are ordered by name, ignoring case.
        return freezes.OrderByDescending(x => x.CreatedUtc).ThenBy(
            x => x.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
    }

    internal static void Save(Document document, DocumentEditHistoryFreeze freeze) {
        if (!document.IsModifiable)
            throw new InvalidOperationException("Saving a document history freeze requires an active transaction.");
        var schema = Schema.Lookup(SchemaGuid);
        // The schema is created on the first save, with vendor-level read and write access tied to
        // the add-in's vendor id.
        if (schema == null) {
            var builder = new SchemaBuilder(SchemaGuid);
            builder.SetSchemaName("TelretiaDocumentEditHistoryFreezeV1");
            builder.SetReadAccessLevel(AccessLevel.Vendor);
            builder.SetWriteAccessLevel(AccessLevel.Vendor);
            builder.SetVendorId(Globals.AddinVendorId);
            builder.AddArrayField("Payload", typeof(string));
            schema = builder.Finish();
        }
        // An id of 0 means the freeze was never stored; otherwise GetStorage confirms the element
        // still holds this freeze before it is overwritten.
        var storage = freeze.StorageElementId == 0 ? DataStorage.Create(document) :
            GetStorage(document, freeze);
        var json = JsonConvert.SerializeObject(freeze, Formatting.None,
            new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore });
        var chunks = new List<string>();
        // Splits the JSON into strings of at most 1,000,000 characters, so 2,500,000 characters
        // become 1,000,000, 1,000,000 and 500,000; Load rejoins them with string.Concat.
        for (var offset = 0; offset < json.Length;) {
            var length = Math.Min(1000000, json.Length - offset);
            // A piece ending on a high surrogate is shortened by one, so a surrogate pair never
            // straddles two strings.
            if (offset + length < json.Length && char.IsHighSurrogate(json[offset + length - 1])) length--;
            chunks.Add(json.Substring(offset, length));
            offset += length;
        }
        var entity = new Entity(schema);
        entity.Set<IList<string>>("Payload", chunks);
        storage.SetEntity(entity);
        freeze.StorageElementId = storage.Id.ToLongValue();
    }

    internal static void Delete(Document document, DocumentEditHistoryFreeze freeze) {
        if (!document.IsModifiable)
            throw new InvalidOperationException("Deleting a document history freeze requires an active transaction.");
        document.Delete(GetStorage(document, freeze).Id);
    }

    /// <summary>
    /// Rejects the element unless it is a DataStorage whose entity of this schema deserializes to
    /// the same freeze Id, so a stale or reused id is never overwritten or deleted.
    /// </summary>
    private static DataStorage GetStorage(Document document, DocumentEditHistoryFreeze freeze) {
        var storage = document.GetElement(freeze.StorageElementId.ToElementIdValue()) as DataStorage;
        var schema = Schema.Lookup(SchemaGuid);
        var entity = storage?.GetEntity(schema);
        if (entity == null || !entity.IsValid() || JsonConvert.DeserializeObject<DocumentEditHistoryFreeze>(
            string.Concat(entity.Get<IList<string>>("Payload")))?.Id != freeze.Id)
            throw new InvalidOperationException("The document history freeze has changed or no longer exists.");
        return storage;
    }
}
