/*
 * Compares the visible elements of a workshared Revit model's bound 3D view with a saved history
 * snapshot, and colours each one as new, changed or unchanged. The target is either the live model
 * or a later snapshot. Compare validates the request and loads and checks the snapshots. It then
 * indexes elements by UniqueId, adding an ElementId fallback for snapshots whose document identity
 * differs, and applies the workset, user and change-type filters. ApplyOverrides then writes every
 * colour in one transaction. Frozen element states loaded from DocumentEditHistoryFreezeStorage
 * outrank every other colour, and ResetOverrides and LoadFilterOptions serve the reset and
 * filter-list actions. All distances are in feet, converted from the request's millimetre
 * tolerance.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using telretia.Core;
using telretia.Core.Helper.Revit;
using RegenerationFailedException = Autodesk.Revit.Exceptions.RegenerationFailedException;

namespace telretia.Modules.DocumentEditHistory
{
    /// <summary>Runs a comparison inside an ordinary Revit transaction.</summary>
    internal static class DocumentEditHistoryCompareService
    {
        /// <summary>
        /// Returns the tolerance in feet below which this pair counts as changed: IsChanged reports
        /// a change exactly when the tolerance is smaller than the returned value. It returns 0
        /// both when nothing differs and when alwaysChanged is set, so callers must read the out
        /// flag to tell these apart.
        /// </summary>
        internal static double GetChangeDistanceFeet(
            DocumentEditHistoryElementSnapshot previous,
            DocumentEditHistoryElementSnapshot observed,
            out bool alwaysChanged)
        {
            // A tolerance of double.MaxValue leaves only differences that no tolerance can hide:
            // one missing snapshot or location, local edits, category, version or dependency
            // changes, a location kind switch, a rotation step, or a bounding box present on one
            // side only.
            alwaysChanged = IsChanged(previous, observed, double.MaxValue);
            if (alwaysChanged || !IsChanged(previous, observed, 0d))
                return 0d;

            // Reaching here, nothing tolerance-free differs, yet a zero tolerance finds a change,
            // so both locations exist and share a kind; a one-sided location would already have
            // set alwaysChanged.
            DocumentEditHistoryLocationSnapshot left = previous.Location;
            DocumentEditHistoryLocationSnapshot right = observed.Location;
            double boundingChange = GetBoundingBoxDistance(
                left.BoundingBox,
                right.BoundingBox);
            // Mirrors the point branch of IsLocationChanged plus the box test in IsChanged, so the
            // result is the larger distance. Example: a point moved 0.010 ft with box corners
            // moved at most 0.012 ft gives 0.012, so a tolerance of 0.011 ft still reports a
            // change.
            if (left.Point != null || right.Point != null)
                return Math.Max(GetDistance(left.Point, right.Point),
                    boundingChange);
            // Curve elements take the worst of start shift, end shift and length difference, and
            // the box distance can only raise that value.
            if (left.CurveStart != null || right.CurveStart != null ||
                left.CurveEnd != null || right.CurveEnd != null)
                return Math.Max(Math.Max(Math.Max(
                    GetDistance(left.CurveStart, right.CurveStart),
                    GetDistance(left.CurveEnd, right.CurveEnd)),
                    Math.Abs(left.CurveLength - right.CurveLength)),
                    boundingChange);
            // Only boxes remain here, and both exist, because one missing box would have counted
            // as alwaysChanged; the larger corner shift is the result.
            return Math.Max(
                GetDistance(left.BoundingBox.Min, right.BoundingBox.Min),
                GetDistance(left.BoundingBox.Max, right.BoundingBox.Max));
        }

        /// <summary>
        /// Adds the names responsible for the step from previous to observed to the element's user
        /// set, creating that set with case-insensitive comparison on first use. Nothing is
        /// recorded when the element is absent from the observed state or is unchanged within the
        /// tolerance.
        /// </summary>
        internal static void RecordUserChanges(
            Dictionary<long, HashSet<string>> usersByElementId,
            long elementId,
            DocumentEditHistoryElementSnapshot previous,
            DocumentEditHistoryElementSnapshot observed,
            double toleranceFeet)
        {
            if (observed == null ||
                previous != null && !IsChanged(previous, observed, toleranceFeet))
                return;
            HashSet<string> users;
            if (!usersByElementId.TryGetValue(elementId, out users))
                usersByElementId[elementId] = users = new HashSet<string>(
                    StringComparer.OrdinalIgnoreCase);
            // A missing LastChangedBy is stored as an empty string, so the element still gets an
            // entry even when no editor name is known.
            users.Add(observed.LastChangedBy ?? string.Empty);
            // With no previous state the element appeared in this step, so its creator is credited
            // as well.
            if (previous == null && !string.IsNullOrWhiteSpace(observed.CreatedBy))
                users.Add(observed.CreatedBy);
        }

        /// <summary>
        /// Indexes snapshots by UniqueId with ordinal comparison. Null input yields an empty
        /// dictionary, null elements and blank ids are skipped, and a repeated UniqueId keeps the
        /// last element seen.
        /// </summary>
        internal static Dictionary<string, DocumentEditHistoryElementSnapshot> CreateElementDictionary(
            IEnumerable<DocumentEditHistoryElementSnapshot> snapshots)
        {
            Dictionary<string, DocumentEditHistoryElementSnapshot> values =
                new Dictionary<string, DocumentEditHistoryElementSnapshot>(StringComparer.Ordinal);
            if (snapshots != null)
                foreach (DocumentEditHistoryElementSnapshot element in snapshots)
                    if (!string.IsNullOrWhiteSpace(element?.UniqueId))
                        values[element.UniqueId] = element;
            return values;
        }

        /// <summary>
        /// Indexes snapshots by ElementId; callers build this index only for snapshots whose
        /// document identity differs from the current one, where UniqueId matching alone is not
        /// used.
        /// </summary>
        internal static Dictionary<long, DocumentEditHistoryElementSnapshot> CreateElementIdDictionary(
            IEnumerable<DocumentEditHistoryElementSnapshot> snapshots)
        {
            Dictionary<long, DocumentEditHistoryElementSnapshot> values =
                new Dictionary<long, DocumentEditHistoryElementSnapshot>();
            foreach (DocumentEditHistoryElementSnapshot element in snapshots)
                if (element != null)
                {
                    // An ElementId seen twice is ambiguous, so its entry becomes null instead of
                    // holding either element, and later lookups of that id find no match. Example:
                    // two snapshots with id 42 leave values[42] null, and a third one keeps it
                    // null.
                    if (values.ContainsKey(element.ElementId))
                        values[element.ElementId] = null;
                    else values.Add(element.ElementId, element);
                }
            return values;
        }

        /// <summary>
        /// Finds the counterpart of element in another snapshot set, first by exact UniqueId and
        /// then, if an ElementId index is given, by ElementId. A null element returns null.
        /// </summary>
        internal static DocumentEditHistoryElementSnapshot FindMatchingElement(
            DocumentEditHistoryElementSnapshot element,
            Dictionary<string, DocumentEditHistoryElementSnapshot> byUniqueId,
            Dictionary<long, DocumentEditHistoryElementSnapshot> predecessorByElementId = null)
        {
            if (element == null)
                return null;
            if (!string.IsNullOrEmpty(element.UniqueId) &&
                byUniqueId.TryGetValue(element.UniqueId, out DocumentEditHistoryElementSnapshot match))
                return match;
            // The ElementId fallback is accepted only when the categories agree, which rejects a
            // reused id on an unrelated element. An ambiguous null entry is read as category -1
            // and so returns null in every case.
            if (predecessorByElementId != null &&
                predecessorByElementId.TryGetValue(
                    element.ElementId,
                    out DocumentEditHistoryElementSnapshot elementMatch) &&
                (elementMatch?.CategoryId ?? -1L) == element.CategoryId)
                return elementMatch;
            return null;
        }

        /// <summary>
        /// Decides whether two states of one element differ, given a distance tolerance in feet.
        /// The checks run from cheapest to costliest and stop at the first difference; the rotation
        /// threshold inside IsLocationChanged does not scale with this tolerance.
        /// </summary>
        internal static bool IsChanged(
            DocumentEditHistoryElementSnapshot oldSnapshot,
            DocumentEditHistoryElementSnapshot targetSnapshot,
            double toleranceFeet)
        {
            // Exactly one null counts as a change, meaning the element was added or removed; two
            // nulls count as equal.
            if (oldSnapshot == null || targetSnapshot == null)
                return !ReferenceEquals(oldSnapshot, targetSnapshot);
            // Local edits on the target outrank every other check, so such elements are always
            // reported.
            if (targetSnapshot.HasLocalChanges)
                return true;
            if (oldSnapshot.CategoryId != targetSnapshot.CategoryId)
                return true;
            // Version and dependency values are compared only when both states carry the same
            // UniqueId. Pairs matched across documents by ElementId skip them, and only category
            // and geometry decide.
            if (string.Equals(oldSnapshot.UniqueId, targetSnapshot.UniqueId,
                    StringComparison.Ordinal))
            {
                if (!string.Equals(oldSnapshot.VersionGuid ?? string.Empty,
                        targetSnapshot.VersionGuid ?? string.Empty,
                        StringComparison.Ordinal))
                    return true;
                // A GeometryDependencyVersion missing on either side skips this test instead of
                // reporting a change.
                if (oldSnapshot.GeometryDependencyVersion != null &&
                    targetSnapshot.GeometryDependencyVersion != null &&
                    oldSnapshot.GeometryDependencyVersion !=
                        targetSnapshot.GeometryDependencyVersion)
                    return true;
            }
            if (IsLocationChanged(oldSnapshot.Location, targetSnapshot.Location,
                    toleranceFeet, out bool compared))
                return true;
            // This box test also catches extents that shifted while the location data stayed
            // within tolerance, such as an element resized around an unchanged insertion point.
            if (GetBoundingBoxDistance(
                    oldSnapshot.Location?.BoundingBox,
                    targetSnapshot.Location?.BoundingBox) > toleranceFeet)
                return true;
            return false;
        }

        /// <summary>
        /// Separates moved elements from ones that were only edited. It ignores version, category
        /// and local-edit flags and looks only at location and bounding box, treating a turn by a
        /// full revolution as no turn. Compare uses it to choose between ShowMovedElements and
        /// ShowEditedElements.
        /// </summary>
        internal static bool IsGeometryChanged(
            DocumentEditHistoryElementSnapshot baseline,
            DocumentEditHistoryElementSnapshot current,
            double toleranceFeet)
        {
            if (baseline == null || current == null)
                return !ReferenceEquals(baseline, current);
            if (IsLocationChanged(baseline.Location, current.Location,
                    toleranceFeet, out bool compared, true))
                return true;
            DocumentEditHistoryBoundingBoxSnapshot left = baseline.Location?.BoundingBox;
            DocumentEditHistoryBoundingBoxSnapshot right = current.Location?.BoundingBox;
            // With both boxes present the corner shift decides. Exactly one missing box counts as
            // a geometry change, and two missing boxes count as equal.
            if (left != null && right != null)
                return GetBoundingBoxDistance(left, right) > toleranceFeet;
            return !ReferenceEquals(left, right);
        }

        /// <summary>
        /// Compares two locations using the first kind of data either side has, in the order point,
        /// curve, box. compared tells whether anything was compared: it is false when both
        /// locations are null or neither carries point, curve or box data.
        /// </summary>
        private static bool IsLocationChanged(
            DocumentEditHistoryLocationSnapshot oldLocation,
            DocumentEditHistoryLocationSnapshot targetLocation,
            double toleranceFeet,
            out bool compared,
            bool wrapRotation = false)
        {
            compared = false;
            if (oldLocation == null || targetLocation == null)
            {
                compared = oldLocation != null || targetLocation != null;
                return !ReferenceEquals(oldLocation, targetLocation);
            }
            compared = true;
            // A different location kind, such as a point-based element against a curve-based one,
            // is a change regardless of distances.
            if (!string.Equals(oldLocation.Kind ?? string.Empty,
                    targetLocation.Kind ?? string.Empty, StringComparison.Ordinal))
                return true;
            if (oldLocation.Point != null || targetLocation.Point != null)
            {
                // A rotation present on only one side yields double.MaxValue and therefore always
                // counts as changed.
                double rotation = GetNullableDifference(
                    oldLocation.Rotation, targetLocation.Rotation);
                // With wrapRotation, Atan2 of the sine and cosine folds the difference into the
                // range −π to π before its size is taken. Example: rotations 0.0 and 6.28318
                // differ by 6.28318 raw but wrap to about 0.000005 rad, below the 0.0001 rad
                // threshold, so no rotation change is reported.
                if (wrapRotation && oldLocation.Rotation != null &&
                    targetLocation.Rotation != null)
                    rotation = Math.Abs(Math.Atan2(Math.Sin(rotation), Math.Cos(rotation)));
                // A point missing on one side gives a distance of double.MaxValue, which exceeds
                // any finite tolerance.
                return GetDistance(
                       oldLocation.Point, targetLocation.Point) > toleranceFeet ||
                    rotation > 0.0001;
            }
            // Curve locations compare each endpoint and the length. The length test catches curves
            // whose endpoints both stayed within tolerance while their length changed.
            if (oldLocation.CurveStart != null || targetLocation.CurveStart != null ||
                oldLocation.CurveEnd != null || targetLocation.CurveEnd != null)
                return GetDistance(
                           oldLocation.CurveStart, targetLocation.CurveStart) >
                           toleranceFeet ||
                    GetDistance(oldLocation.CurveEnd, targetLocation.CurveEnd) >
                        toleranceFeet ||
                    Math.Abs(oldLocation.CurveLength - targetLocation.CurveLength) >
                        toleranceFeet;
            if (oldLocation.BoundingBox != null || targetLocation.BoundingBox != null)
            {
                // A box on one side only counts as a change independent of the tolerance.
                if (oldLocation.BoundingBox == null || targetLocation.BoundingBox == null)
                    return true;
                return GetDistance(
                           oldLocation.BoundingBox.Min, targetLocation.BoundingBox.Min) >
                           toleranceFeet ||
                    GetDistance(
                        oldLocation.BoundingBox.Max, targetLocation.BoundingBox.Max) >
                        toleranceFeet;
            }
            // Neither side carries point, curve or box data, so nothing counts as changed and
            // compared is reset to false.
            compared = false;
            return false;
        }

        /// <summary>
        /// Returns the larger shift of the minimum or maximum corner. A box missing on either side
        /// yields 0, so callers handle one-sided boxes separately.
        /// </summary>
        private static double GetBoundingBoxDistance(
            DocumentEditHistoryBoundingBoxSnapshot first,
            DocumentEditHistoryBoundingBoxSnapshot second)
        {
            return first == null || second == null ? 0d :
                Math.Max(GetDistance(first.Min, second.Min),
                    GetDistance(first.Max, second.Max));
        }

        /// <summary>
        /// Returns the Euclidean distance in feet between two points. Two nulls give 0 and one null
        /// gives double.MaxValue, so a point that appears or disappears exceeds every finite
        /// tolerance.
        /// </summary>
        private static double GetDistance(DocumentEditHistoryXyzSnapshot first,
            DocumentEditHistoryXyzSnapshot second)
        {
            if (first == null || second == null)
                return ReferenceEquals(first, second) ? 0d : double.MaxValue;
            double dx = first.X - second.X, dy = first.Y - second.Y,
                dz = first.Z - second.Z;
            return Math.Sqrt(dx * dx + dy * dy + dz * dz);
        }

        /// <summary>
        /// Returns the absolute difference of two optional values under the same null rules as
        /// GetDistance: both missing gives 0, one missing gives double.MaxValue.
        /// </summary>
        private static double GetNullableDifference(double? first, double? second)
        {
            if (first == null && second == null)
                return 0d;
            return first == null || second == null ? double.MaxValue :
                Math.Abs(first.Value - second.Value);
        }

        /// <summary>
        /// Runs a comparison from validation through to painting the view. It checks the request
        /// against the live document and bound view and loads the freeze states. It then either
        /// runs a freeze-only pass or loads the old snapshot and the target, classifies every
        /// visible element and writes all overrides. Validation failures return Succeeded false
        /// with a message key, while load problems inside helpers can throw InvalidDataException.
        /// </summary>
        internal static DocumentEditHistoryCompareResult Compare(
            Document document,
            View3D view,
            DocumentEditHistoryCompareRequest request)
        {
            Stopwatch total = Stopwatch.StartNew();
            // The request records the view it was prepared for. If the active 3D view differs, or
            // the document is invalid or not workshared, the run stops before anything is loaded
            // or changed.
            if (document == null || view == null || request == null ||
                !document.IsValidObject || !document.IsWorkshared ||
                !view.IsValidObject || view.Id.ToLongValue() != request.BoundViewIdValue)
                return Fail("DocumentEditHistoryCompare_ErrorActiveViewChanged");
            // A reset request needs no snapshots and skips all loading.
            if (request.Action == DocumentEditHistoryCompareAction.ResetOverrides)
                return ResetOverrides(document, view);
            List<DocumentEditHistoryFreeze> freezes =
                DocumentEditHistoryFreezeStorage.Load(document);

            // Without an old snapshot only frozen states can be reported, and without freezes
            // either there is nothing to compare.
            if (string.IsNullOrWhiteSpace(request.OldSnapshotFilePath))
            {
                return freezes.Count == 0
                    ? Fail("DocumentEditHistoryCompare_ErrorOldSnapshotMissing")
                    : CompareFreezesOnly(document, view, request, freezes);
            }

            string identity = DocumentEditHistoryService.GetDocumentIdentity(document);
            string directory =
                DocumentEditHistoryService.GetSnapshotDirectoryForDocument(document);
            // Only the header metadata is read at first, so a snapshot from another document is
            // rejected before its full element list is loaded; the target header gets the same
            // check below.
            DocumentEditHistorySnapshot oldHeader =
                DocumentEditHistoryDatabase.LoadMetadata(request.OldSnapshotFilePath);
            if (!DocumentEditHistoryDatabase.IsDocumentCompatible(
                    directory, identity, oldHeader?.Document))
                return Fail("DocumentEditHistoryCompare_ErrorDifferentDocument");
            if (!request.CompareToCurrentDocument)
            {
                if (string.IsNullOrWhiteSpace(request.NewSnapshotFilePath))
                    return Fail("DocumentEditHistoryCompare_ErrorNewSnapshotMissing");
                DocumentEditHistorySnapshot targetHeader =
                    DocumentEditHistoryDatabase.LoadMetadata(request.NewSnapshotFilePath);
                if (!DocumentEditHistoryDatabase.IsDocumentCompatible(
                        directory, identity, targetHeader?.Document))
                    return Fail("DocumentEditHistoryCompare_ErrorDifferentDocument");
            }

            // The compatibility check is repeated on the fully loaded snapshot, because that is
            // the data the comparison actually uses.
            DocumentEditHistorySnapshot oldSnapshot =
                DocumentEditHistoryDatabase.LoadSnapshot(
                    request.OldSnapshotFilePath, 1);
            if (oldSnapshot == null)
                return Fail("DocumentEditHistoryCompare_ErrorOldSnapshotLoadFailed");
            if (!DocumentEditHistoryDatabase.IsDocumentCompatible(
                    directory, identity, oldSnapshot.Document))
                return Fail("DocumentEditHistoryCompare_ErrorDifferentDocument");

            // Captures the current states of the elements visible in the view; visibleElementIds
            // is also the exact list of elements ApplyOverrides will touch.
            Dictionary<long, DocumentEditHistoryElementSnapshot> currentSnapshotsById =
                DocumentEditHistoryService.CaptureVisibleElementSnapshots(
                    document, view, out List<ElementId> visibleElementIds);
            Dictionary<string, DocumentEditHistoryElementSnapshot> oldSnapshotsByUniqueId =
                CreateElementDictionary(oldSnapshot.Elements);
            // An ElementId index exists only when the old snapshot's document identity differs
            // from the current one, so FindMatchingElement can fall back to ElementId plus
            // category there; for the same identity, UniqueId alone is trusted.
            Dictionary<long, DocumentEditHistoryElementSnapshot> oldSnapshotsById =
                oldSnapshot.Document.MatchesIdentity(identity)
                    ? null : CreateElementIdDictionary(oldSnapshot.Elements);
            Dictionary<string, DocumentEditHistoryElementSnapshot> targetSnapshotsByUniqueId;
            Dictionary<long, DocumentEditHistoryElementSnapshot> targetSnapshotsById = null;
            IEnumerable<DocumentEditHistoryElementSnapshot> currentElementsForCompare =
                currentSnapshotsById.Values;
            // Against the live model the target set is the captured current states, so every
            // current element finds itself as its target.
            if (request.CompareToCurrentDocument)
            {
                targetSnapshotsByUniqueId = CreateElementDictionary(currentElementsForCompare);
            }
            else
            {
                // A null return means the target path was blank or the file failed to load; an
                // incompatible target throws instead.
                targetSnapshotsByUniqueId =
                    LoadTargetSnapshotDictionary(request.NewSnapshotFilePath, directory, identity,
                        out targetSnapshotsById);
                if (targetSnapshotsByUniqueId == null)
                    return Fail("DocumentEditHistoryCompare_ErrorNewSnapshotLoadFailed");
            }
            // The millimetre tolerance is clamped at zero and converted to feet, the unit every
            // distance check uses. Example: 10 mm becomes 10 / 304.8 ≈ 0.0328 ft.
            double toleranceFeet =
                Math.Max(0d, request.ToleranceMillimeters) / 304.8;
            // Frozen elements whose state changed are found once here, and later outrank every
            // other colour.
            HashSet<long> freezeChangedElementIds =
                DocumentEditHistoryFreezeService.FindChangedElementIds(
                    document, freezes, currentSnapshotsById.Values, toleranceFeet);
            // Both user lookups run only when the request names users; with those sets left null,
            // the loop below skips the user filter.
            Dictionary<long, HashSet<string>> userChanges =
                request.UserNames.Count == 0
                    ? null : GetUserChanges(
                        directory, identity, request, oldSnapshot, currentSnapshotsById,
                        targetSnapshotsByUniqueId, targetSnapshotsById);
            HashSet<long> recordedUserMatches =
                request.UserNames.Count == 0 ? null :
                    GetRecordedUserMatches(directory, identity, request, oldSnapshot,
                        currentSnapshotsById, targetSnapshotsByUniqueId, targetSnapshotsById);
            // hiddenByFilterIds does not hide anything. It is passed to ApplyOverrides as the
            // unchanged set, so these elements get the unchanged colour when that option is on and
            // are reset otherwise.
            HashSet<long> newElementIds = new HashSet<long>();
            HashSet<long> changedElementIds = new HashSet<long>();
            HashSet<long> hiddenByFilterIds = new HashSet<long>();
            int hiddenByChangeTypeCount = 0;
            foreach (KeyValuePair<long, DocumentEditHistoryElementSnapshot> current in
                currentSnapshotsById)
            {
                long elementId = current.Key;
                // The workset filter runs first, so elements on unselected worksets go to the
                // unchanged set without any snapshot matching.
                if (request.WorksetIds.Count > 0 &&
                    !request.WorksetIds.Contains(
                        document.GetElement(elementId.ToElementIdValue()).WorksetId.
                            IntegerValue))
                {
                    hiddenByFilterIds.Add(elementId);
                    continue;
                }
                DocumentEditHistoryElementSnapshot targetSnapshot =
                    FindMatchingElement(current.Value, targetSnapshotsByUniqueId,
                                        targetSnapshotsById);
                // An element with no counterpart in the target lands in none of the sets, so
                // ApplyOverrides resets it.
                if (targetSnapshot == null)
                    continue;
                // The old state is looked up from the current element and, failing that, from its
                // target counterpart, which covers cases where only the target state can be
                // matched into the old snapshot.
                DocumentEditHistoryElementSnapshot oldMatch =
                    FindMatchingElement(
                        current.Value, oldSnapshotsByUniqueId, oldSnapshotsById) ??
                    FindMatchingElement(
                        targetSnapshot, oldSnapshotsByUniqueId, oldSnapshotsById);
                // userMatches forces an element into the changed branch when a selected user
                // changed it within the range, even if its start and end states agree within
                // tolerance.
                bool userMatches = userChanges != null &&
                    userChanges.TryGetValue(elementId, out HashSet<string> changedBy) &&
                    changedBy.Overlaps(request.UserNames);
                // With a user filter, an element is kept only if a selected user appears in the
                // recorded history or as creator or last editor on the old or target state;
                // otherwise it is treated as unchanged.
                if (recordedUserMatches != null &&
                    !recordedUserMatches.Contains(elementId) &&
                    !HasRecordedUser(oldMatch, request.UserNames) &&
                    !HasRecordedUser(targetSnapshot, request.UserNames))
                {
                    hiddenByFilterIds.Add(elementId);
                    continue;
                }
                // No old match means the element was absent from the old snapshot, so it is new
                // regardless of the change-type filter.
                if (oldMatch == null)
                    newElementIds.Add(elementId);
                else if (userMatches || IsChanged(oldMatch, targetSnapshot, toleranceFeet))
                {
                    // A geometry change marks the element as moved, and anything else marks it as
                    // edited. Each kind is shown only if its option is on, and suppressed ones are
                    // counted for the log. Example: a wall whose VersionGuid changed while its
                    // location and box stayed within tolerance is edited, not moved.
                    bool topologyChanged = IsGeometryChanged(
                        oldMatch, targetSnapshot, toleranceFeet);
                    if (topologyChanged ? request.ShowMovedElements :
                        request.ShowEditedElements)
                        changedElementIds.Add(elementId);
                    else
                    {
                        hiddenByFilterIds.Add(elementId);
                        hiddenByChangeTypeCount++;
                    }
                }
                else
                    hiddenByFilterIds.Add(elementId);
            }
            // Colours come straight from the request's channels. The unchanged colour is null when
            // that option is off, which makes ApplyOverrides reset those elements instead.
            Color changedColor = new Color(request.ChangedColorRed,
                request.ChangedColorGreen, request.ChangedColorBlue);
            Color newColor = new Color(
                request.NewColorRed, request.NewColorGreen, request.NewColorBlue);
            Color unchangedColor = request.ColorUnchangedElements ?
                new Color(request.UnchangedColorRed, request.UnchangedColorGreen,
                    request.UnchangedColorBlue) : null;
            // A changed frozen element must not also count as changed or new; removing it here
            // keeps the result counts disjoint, matching the priority ApplyOverrides applies.
            changedElementIds.ExceptWith(freezeChangedElementIds);
            newElementIds.ExceptWith(freezeChangedElementIds);
            Color freezeColor = new Color(request.FreezeColorRed,
                request.FreezeColorGreen, request.FreezeColorBlue);
            // ApplyOverrides removes failed elements from the changed, new and freeze sets, so the
            // counts read after this call include only elements that were actually coloured.
            int resetCount = ApplyOverrides(
                document, view, visibleElementIds, changedElementIds, newElementIds,
                hiddenByFilterIds, changedColor, newColor, unchangedColor,
                freezeChangedElementIds, freezeColor, out int failedCount);
            total.Stop();
            Logger.Write(
                $"Document history comparison committed. Document: '{document.Title}'; " +
                $"view: {view.Id}; scanned: {visibleElementIds.Count}; " +
                $"changed: {changedElementIds.Count}; " +
                $"hidden by change type filter: {hiddenByChangeTypeCount}; new: {newElementIds.Count}; " +
                $"reset: {resetCount}; failed: {failedCount}; " +
                $"duration: '{total.Elapsed:mm\\:ss\\.fff}'.",
                failedCount > 0 ? LogLevel.Warning : LogLevel.Info);
            // The message key tells the caller whether freezes took part in the comparison.
            return new DocumentEditHistoryCompareResult
            {
                Succeeded = true,
                MessageKey = freezes.Count == 0
                    ? "DocumentEditHistoryCompare_ResultCompared"
                    : "DocumentEditHistoryCompare_ResultComparedWithFreezes",
                ScannedElementCount = visibleElementIds.Count,
                ChangedElementCount = changedElementIds.Count,
                NewElementCount = newElementIds.Count,
                FreezeChangedElementCount = freezeChangedElementIds.Count,
                FailedElementCount = failedCount,
                ResetElementCount = resetCount
            };
        }

        /// <summary>
        /// Runs when no old snapshot is chosen but freezes exist. Frozen elements whose state moved
        /// beyond tolerance get the freeze colour, unchanged frozen elements get the unchanged
        /// colour when enabled, and every other visible element is reset.
        /// </summary>
        private static DocumentEditHistoryCompareResult CompareFreezesOnly(
            Document document, View3D view, DocumentEditHistoryCompareRequest request,
            List<DocumentEditHistoryFreeze> freezes)
        {
            Dictionary<long, DocumentEditHistoryElementSnapshot> snapshots =
                DocumentEditHistoryService.CaptureVisibleElementSnapshots(
                    document, view, out List<ElementId> elementIds);
            HashSet<long> changedIds =
                DocumentEditHistoryFreezeService.FindChangedElementIds(
                    document, freezes, snapshots.Values,
                    Math.Max(0d, request.ToleranceMillimeters) / 304.8);
            Color freezeColor = new Color(request.FreezeColorRed,
                request.FreezeColorGreen, request.FreezeColorBlue);
            // The changed and new sets are empty, so the freeze colour passed for those two roles
            // is never applied.
            HashSet<long> emptyLongs = new HashSet<long>();
            // Frozen elements are recognised by UniqueId, so a frozen element that is visible and
            // unchanged joins the unchanged set.
            HashSet<string> frozenUniqueIds = new HashSet<string>(
                freezes.SelectMany(x => x.Elements).Select(x => x.Snapshot.UniqueId),
                StringComparer.Ordinal);
            HashSet<long> unchangedIds = new HashSet<long>(snapshots
                .Where(x => frozenUniqueIds.Contains(x.Value.UniqueId) &&
                    !changedIds.Contains(x.Key)).Select(x => x.Key));
            Color unchangedColor = request.ColorUnchangedElements
                ? new Color(request.UnchangedColorRed,
                    request.UnchangedColorGreen, request.UnchangedColorBlue)
                : null;
            int resetCount = ApplyOverrides(
                document, view, elementIds, emptyLongs, emptyLongs, unchangedIds,
                freezeColor, freezeColor, unchangedColor, changedIds, freezeColor,
                out int failedCount);
            Logger.Write(
                $"Document history freeze comparison committed. Document: '{document.Title}'; " +
                $"view: {view.Id}; " +
                $"scanned: {elementIds.Count}; changed: {changedIds.Count}; " +
                $"failed: {failedCount}.",
                failedCount > 0 ? LogLevel.Warning : LogLevel.Info);
            return new DocumentEditHistoryCompareResult
            {
                Succeeded = true,
                MessageKey = "DocumentEditHistoryCompare_ResultComparedWithFreezes",
                ScannedElementCount = elementIds.Count,
                FreezeChangedElementCount = changedIds.Count,
                ResetElementCount = resetCount,
                FailedElementCount = failedCount
            };
        }

        /// <summary>
        /// Clears every element override in the view for all visible elements in one transaction.
        /// Per-element failures are collected and logged. A RegenerationFailedException leaves the
        /// using block without a commit, so the transaction rolls back and no reset is kept.
        /// </summary>
        internal static DocumentEditHistoryCompareResult ResetOverrides(
            Document document, View3D view)
        {
            if (document == null || view == null || !document.IsValidObject ||
                !document.IsWorkshared || !view.IsValidObject)
                return Fail("DocumentEditHistoryCompare_ErrorActiveViewChanged");
            List<ElementId> elementIds;
            // Only the visible id list is used here; the returned snapshot dictionary is
            // discarded.
            DocumentEditHistoryService.CaptureVisibleElementSnapshots(document, view, out elementIds);
            List<long> failedIds = new List<long>();
            Exception firstFailure = null;
            int resetCount = 0;
            using (Transaction transaction = new Transaction(document,
                i18n.GetString("DocumentEditHistoryCompare_TransactionReset")))
            {
                // A transaction that cannot start or commit throws instead of returning a result
                // with Succeeded false.
                if (transaction.Start() != TransactionStatus.Started)
                    throw new InvalidOperationException(
                        "The document history reset transaction could not be started.");
                // An empty OverrideGraphicSettings clears every override on an element, and one
                // instance is shared by all elements.
                OverrideGraphicSettings reset = new OverrideGraphicSettings();
                foreach (ElementId elementId in elementIds)
                {
                    try
                    {
                        view.SetElementOverrides(elementId, reset);
                        resetCount++;
                    }
                    catch (RegenerationFailedException)
                    {
                        throw;
                    }
                    catch (Exception ex)
                    {
                        // Any other error skips only this element; its id and the first exception
                        // are kept for LogOverrideFailures.
                        failedIds.Add(elementId.ToLongValue());
                        if (firstFailure == null)
                            firstFailure = ex;
                    }
                }
                TransactionStatus status = transaction.Commit();
                if (status != TransactionStatus.Committed)
                    throw new InvalidOperationException(
                        "The document history reset transaction was not committed. " +
                        $"Status: {status}.");
            }
            LogOverrideFailures(document, view, "reset", failedIds, firstFailure);
            Logger.Write(
                $"Document history overrides reset. Document: '{document.Title}'; " +
                $"view: {view.Id}; reset: {resetCount}; " +
                $"failed: {failedIds.Count}.",
                failedIds.Count > 0 ? LogLevel.Warning : LogLevel.Info);
            return new DocumentEditHistoryCompareResult
            {
                Succeeded = true,
                MessageKey = "DocumentEditHistoryCompare_ResultReset",
                ScannedElementCount = elementIds.Count,
                ResetElementCount = resetCount,
                FailedElementCount = failedIds.Count
            };
        }

        /// <summary>
        /// Loads the second snapshot and returns its elements by UniqueId. byElementId gets an
        /// ElementId index only when the snapshot's document identity differs from the current one.
        /// A blank path or a failed load returns null, while a snapshot from an incompatible
        /// document throws InvalidDataException.
        /// </summary>
        private static Dictionary<string, DocumentEditHistoryElementSnapshot>
            LoadTargetSnapshotDictionary(
                string filePath, string directory, string identity,
                out Dictionary<long, DocumentEditHistoryElementSnapshot> byElementId)
        {
            byElementId = null;
            if (string.IsNullOrWhiteSpace(filePath))
                return null;
            DocumentEditHistorySnapshot snapshot =
                DocumentEditHistoryDatabase.LoadSnapshot(
                    filePath, 1);
            if (snapshot == null)
                return null;
            if (!DocumentEditHistoryDatabase.IsDocumentCompatible(
                    directory, identity, snapshot.Document))
                throw new InvalidDataException(
                    "The target snapshot belongs to a different document.");
            if (!snapshot.Document.MatchesIdentity(identity))
                byElementId = CreateElementIdDictionary(snapshot.Elements);
            return CreateElementDictionary(snapshot.Elements);
        }

        internal static DocumentEditHistoryCompareResult LoadFilterOptions(
            Document document, View3D view,
            DocumentEditHistoryCompareRequest request)
        {
            // Blocks on LoadFilterOptionsAsync for callers that need the result at once.
            return LoadFilterOptionsAsync(document, view, request)
                .GetAwaiter().GetResult();
        }

        /// <summary>
        /// Maps the integer id of each user workset to its name; these keys are the values Compare
        /// looks up in request.WorksetIds.
        /// </summary>
        internal static Dictionary<int, string> LoadWorksetFilterOptions(
            Document document)
        {
            return new FilteredWorksetCollector(document)
                .OfKind(WorksetKind.UserWorkset).ToWorksets()
                .ToDictionary(x => x.Id.IntegerValue, x => x.Name);
        }

        /// <summary>
        /// Worksets are read from the document on the calling thread, and only the database read of
        /// recorded user names runs on a pool thread through Task.Run. Without
        /// LoadUserFilterOptions an already completed task is returned and FilterUsers stays unset.
        /// </summary>
        internal static Task<DocumentEditHistoryCompareResult>
            LoadFilterOptionsAsync(
                Document document, View3D view,
                DocumentEditHistoryCompareRequest request)
        {
            Dictionary<int, string> worksets = LoadWorksetFilterOptions(document);
            if (!request.LoadUserFilterOptions)
                return Task.FromResult(new DocumentEditHistoryCompareResult
                { Succeeded = true, FilterWorksets = worksets });
            string identity =
                DocumentEditHistoryService.GetDocumentIdentity(document);
            string directory =
                DocumentEditHistoryService.GetSnapshotDirectoryForDocument(document);
            return Task.Run(() => new DocumentEditHistoryCompareResult
            {
                Succeeded = true,
                FilterWorksets = worksets,
                FilterUsers =
                    DocumentEditHistoryDatabase.LoadRecordedUsers(directory)
            });
        }

        /// <summary>
        /// Returns true when the element's creator or last editor, trimmed, is in users; whether
        /// case is ignored depends on the comparer of the set passed in.
        /// </summary>
        private static bool HasRecordedUser(
            DocumentEditHistoryElementSnapshot element,
            ISet<string> users)
        {
            return element != null && new[] { element.CreatedBy, element.LastChangedBy }
                .Any(x => !string.IsNullOrWhiteSpace(x) &&
                          users.Contains(x.Trim()));
        }

        /// <summary>
        /// Returns the current element ids that a selected user created or edited after the
        /// baseline snapshot and up to the end of the range. It uses the history database together
        /// with any predecessor snapshots in that range.
        /// </summary>
        private static HashSet<long> GetRecordedUserMatches(
            string directory, string identity,
            DocumentEditHistoryCompareRequest request,
            DocumentEditHistorySnapshot baseline,
            Dictionary<long, DocumentEditHistoryElementSnapshot> current,
            Dictionary<string, DocumentEditHistoryElementSnapshot> target,
            Dictionary<long, DocumentEditHistoryElementSnapshot> targetById)
        {
            HashSet<long> result = new HashSet<long>();
            // The range ends now for a live comparison, or at the target snapshot's creation time.
            DateTime end = request.CompareToCurrentDocument
                ? DateTime.UtcNow
                : DocumentEditHistoryDatabase.LoadMetadata(
                    request.NewSnapshotFilePath).CreatedUtc;
            // Each UniqueId maps to the current element ids it can stand for, collected from both
            // the current state and its target counterpart, so a database hit on either id marks
            // the element.
            Dictionary<string, HashSet<long>> elementIdsByUniqueId =
                new Dictionary<string, HashSet<long>>(StringComparer.Ordinal);
            foreach (KeyValuePair<long, DocumentEditHistoryElementSnapshot> item in current)
                foreach (DocumentEditHistoryElementSnapshot element in new[]
                    { item.Value, FindMatchingElement(item.Value, target, targetById) })
                    if (element?.UniqueId != null)
                    {
                        HashSet<long> ids;
                        if (!elementIdsByUniqueId.TryGetValue(element.UniqueId, out ids))
                            elementIdsByUniqueId[element.UniqueId] = ids =
                                new HashSet<long>();
                        ids.Add(item.Key);
                    }
            // Only snapshots strictly after the baseline and no later than the end count; with
            // none in range the database is not queried at all.
            List<DocumentEditHistorySnapshotInfo> snapshots =
                DocumentEditHistoryService.GetSnapshotInfos(directory, identity)
                .Where(x => x.CreatedUtc > baseline.CreatedUtc &&
                    x.CreatedUtc <= end).ToList();
            if (snapshots.Count > 0)
                foreach (string uniqueId in DocumentEditHistoryDatabase
                    .LoadRecordedUserMatches(
                        DocumentEditHistoryDatabase.GetDatabasePath(directory),
                        baseline.CreatedUtc, end, request.UserNames,
                        new HashSet<string>(elementIdsByUniqueId.Keys, StringComparer.Ordinal)))
                    result.UnionWith(elementIdsByUniqueId[uniqueId]);
            // Predecessor snapshots are loaded and inspected directly. Each current element, or
            // its target counterpart, is matched into the earlier snapshot and kept if a selected
            // user is recorded there; a predecessor that cannot be loaded or belongs to another
            // document throws.
            foreach (DocumentEditHistorySnapshotInfo info in
                snapshots.Where(x => x.IsPredecessor))
            {
                DocumentEditHistorySnapshot snapshot =
                    DocumentEditHistoryDatabase.LoadSnapshot(
                        info.FilePath, 1);
                if (snapshot == null || !DocumentEditHistoryDatabase.IsDocumentCompatible(
                    directory, identity, snapshot.Document))
                    throw new InvalidDataException(
                        "An element user record could not be loaded.");
                Dictionary<string, DocumentEditHistoryElementSnapshot> earlierByUniqueId =
                    CreateElementDictionary(snapshot.Elements);
                Dictionary<long, DocumentEditHistoryElementSnapshot> earlierById =
                    snapshot.Document.MatchesIdentity(identity)
                        ? null : CreateElementIdDictionary(snapshot.Elements);
                foreach (KeyValuePair<long, DocumentEditHistoryElementSnapshot> item in current)
                    if (HasRecordedUser(FindMatchingElement(item.Value,
                        earlierByUniqueId, earlierById) ??
                        FindMatchingElement(FindMatchingElement(
                            item.Value, target, targetById), earlierByUniqueId, earlierById),
                        request.UserNames))
                        result.Add(item.Key);
            }
            return result;
        }

        /// <summary>
        /// Builds, for each current element id, the set of users who changed it between the
        /// baseline and the target. Users come from the history database and, where needed, from
        /// replaying each saved snapshot in time order and crediting whoever caused each step.
        /// observeTarget controls whether the last step to the target state is replayed, and
        /// Compare always leaves it on.
        /// </summary>
        private static Dictionary<long, HashSet<string>> GetUserChanges(
            string directory, string identity,
            DocumentEditHistoryCompareRequest request,
            DocumentEditHistorySnapshot baseline,
            Dictionary<long, DocumentEditHistoryElementSnapshot> current,
            Dictionary<string, DocumentEditHistoryElementSnapshot> targetByUniqueId,
            Dictionary<long, DocumentEditHistoryElementSnapshot> targetByElementId,
            bool observeTarget = true)
        {
            DateTime targetUtc = request.CompareToCurrentDocument
                ? DateTime.UtcNow
                : DocumentEditHistoryDatabase.LoadMetadata(
                    request.NewSnapshotFilePath).CreatedUtc;
            double toleranceFeet = Math.Max(0d, request.ToleranceMillimeters) / 304.8;
            Dictionary<long, HashSet<string>> result =
                new Dictionary<long, HashSet<string>>();
            // target maps each current id to its counterpart in the target set, which may be null;
            // previous starts at the baseline state and advances as snapshots are replayed.
            Dictionary<long, DocumentEditHistoryElementSnapshot> target = current
                .ToDictionary(x => x.Key, x => FindMatchingElement(
                    x.Value, targetByUniqueId, targetByElementId));
            Dictionary<string, DocumentEditHistoryElementSnapshot> baselineByUniqueId =
                CreateElementDictionary(baseline.Elements);
            Dictionary<long, DocumentEditHistoryElementSnapshot> baselineByElementId =
                baseline.Document.MatchesIdentity(identity)
                    ? null : CreateElementIdDictionary(baseline.Elements);
            // The baseline state is looked up from the current element first and then from its
            // target counterpart.
            Dictionary<long, DocumentEditHistoryElementSnapshot> previous = current
                .ToDictionary(x => x.Key, x => FindMatchingElement(
                    x.Value, baselineByUniqueId, baselineByElementId) ??
                    FindMatchingElement(target[x.Key], baselineByUniqueId, baselineByElementId));
            // keysByUniqueId leads a UniqueId reported by a snapshot or the database back to every
            // current id it belongs to. An id can appear twice in one list, which is harmless
            // because users are merged into sets.
            Dictionary<string, List<long>> keysByUniqueId =
                new Dictionary<string, List<long>>(StringComparer.Ordinal);
            foreach (KeyValuePair<long, DocumentEditHistoryElementSnapshot> item in current)
                foreach (DocumentEditHistoryElementSnapshot element in new[]
                    { item.Value, target[item.Key] })
                    if (!string.IsNullOrEmpty(element?.UniqueId))
                    {
                        List<long> ids;
                        if (!keysByUniqueId.TryGetValue(element.UniqueId, out ids))
                            keysByUniqueId[element.UniqueId] = ids = new List<long>();
                        ids.Add(item.Key);
                    }
            // Snapshots between baseline and target are ordered by creation time, then by snapshot
            // id when times are equal. The target snapshot file itself is excluded, because the
            // final step is replayed against targetByUniqueId.
            List<DocumentEditHistorySnapshotInfo> snapshots =
                DocumentEditHistoryService.GetSnapshotInfos(directory, identity)
                .Where(x => x.CreatedUtc > baseline.CreatedUtc &&
                            x.CreatedUtc <= targetUtc &&
                            !string.Equals(x.FilePath, request.NewSnapshotFilePath,
                                StringComparison.OrdinalIgnoreCase))
                .OrderBy(x => x.CreatedUtc).ThenBy(x => x.SnapshotId,
                    StringComparer.Ordinal).ToList();
            string baseFilePath = request.OldSnapshotFilePath;
            string targetFilePath = request.CompareToCurrentDocument
                ? null : request.NewSnapshotFilePath;
            string databasePath =
                DocumentEditHistoryDatabase.GetReferencedDatabasePath(baseFilePath);
            // Fast path: when baseline and target share the current identity and no predecessor
            // snapshot lies in range, the database's per-element user records cover the range and
            // no snapshot replay is needed.
            if (baseline.Document.MatchesIdentity(identity) &&
                snapshots.All(x => !x.IsPredecessor))
            {
                if (request.CompareToCurrentDocument ||
                    DocumentEditHistoryDatabase.LoadMetadata(targetFilePath)
                        .Document.MatchesIdentity(identity))
                {
                    Dictionary<string, HashSet<string>> persistent =
                        DocumentEditHistoryDatabase.LoadEditingElementUsers(
                            databasePath, identity, baseline.CreatedUtc,
                            targetUtc, toleranceFeet, new HashSet<string>(
                                keysByUniqueId.Keys, StringComparer.Ordinal));
                    // A live comparison also credits users for differences between the latest
                    // saved snapshot in range, or the baseline when there is none, and the live
                    // state.
                    if (request.CompareToCurrentDocument && observeTarget)
                    {
                        string latestFilePath = snapshots.LastOrDefault()?.FilePath
                            ?? request.OldSnapshotFilePath;
                        DocumentEditHistorySnapshot latest =
                            DocumentEditHistoryDatabase.LoadSnapshot(
                                latestFilePath, 1);
                        Dictionary<string, DocumentEditHistoryElementSnapshot> latestByUniqueId =
                            CreateElementDictionary(latest.Elements);
                        foreach (KeyValuePair<long, DocumentEditHistoryElementSnapshot> item in current)
                            RecordUserChanges(result, item.Key,
                                FindMatchingElement(item.Value, latestByUniqueId, null),
                                target[item.Key], toleranceFeet);
                    }
                    // Database users are merged into every current id that shares the UniqueId.
                    foreach (KeyValuePair<string, HashSet<string>> item in persistent)
                        if (keysByUniqueId.TryGetValue(item.Key, out List<long> ids))
                            foreach (long id in ids)
                            {
                                HashSet<string> users;
                                if (!result.TryGetValue(id, out users))
                                    result[id] = users = new HashSet<string>(
                                        StringComparer.OrdinalIgnoreCase);
                                users.UnionWith(item.Value);
                            }
                    return result;
                }
            }

            // Replays one step for each element id, using all current ids unless a subset is
            // given. It finds the element's state in this step, credits users through
            // RecordUserChanges against the previous step's state, then stores this state as the
            // new previous. An element missing from a step leaves previous null, so if it
            // reappears it is treated as created and its creator is credited.
            void RecordChanges(
                Dictionary<string, DocumentEditHistoryElementSnapshot> byUniqueId,
                Dictionary<long, DocumentEditHistoryElementSnapshot> byElementId,
                IEnumerable<long> elementIds = null)
            {
                foreach (long elementId in elementIds ?? current.Keys)
                {
                    DocumentEditHistoryElementSnapshot observed =
                        FindMatchingElement(current[elementId], byUniqueId, byElementId) ??
                        FindMatchingElement(target[elementId], byUniqueId, byElementId);
                    RecordUserChanges(result, elementId, previous[elementId], observed,
                        toleranceFeet);
                    previous[elementId] = observed;
                }
            }

            // baseByUniqueId carries the state of the last replayed snapshot, so each
            // TryApplySnapshotChanges call starts from the previous step's elements and file.
            Dictionary<string, DocumentEditHistoryElementSnapshot> baseByUniqueId =
                baselineByUniqueId;
            bool baseCrossesDocuments = !baseline.Document.MatchesIdentity(identity);
            foreach (DocumentEditHistorySnapshotInfo snapshotInfo in snapshots)
            {
                HashSet<string> snapshotUniqueIds =
                    new HashSet<string>(StringComparer.Ordinal);
                IEnumerable<long> observedIds = null;
                // When the snapshot applies on top of baseByUniqueId, the dictionary is afterwards
                // read as this snapshot's state and snapshotUniqueIds as the UniqueIds it
                // reported.
                if (DocumentEditHistoryDatabase.TryApplySnapshotChanges(
                    snapshotInfo.FilePath, baseFilePath, baseByUniqueId,
                    snapshotUniqueIds, null))
                {
                    // Within one document, only elements whose UniqueIds the snapshot reported are
                    // revisited. After a predecessor, or across documents, every element is
                    // rechecked with an ElementId fallback.
                    if (!baseCrossesDocuments && !snapshotInfo.IsPredecessor)
                        observedIds = snapshotUniqueIds.Where(keysByUniqueId.ContainsKey)
                            .SelectMany(x => keysByUniqueId[x]).Distinct();
                    baseCrossesDocuments = snapshotInfo.IsPredecessor;
                }
                else
                {
                    // Otherwise the snapshot is loaded in full, and a missing or incompatible
                    // snapshot throws InvalidDataException.
                    DocumentEditHistorySnapshot snapshot =
                        DocumentEditHistoryDatabase.LoadSnapshot(
                            snapshotInfo.FilePath, 1);
                    if (snapshot == null ||
                        !DocumentEditHistoryDatabase.IsDocumentCompatible(
                            directory, identity, snapshot.Document))
                        throw new InvalidDataException(
                            "A snapshot in the selected comparison range could not be loaded.");
                    baseByUniqueId = CreateElementDictionary(snapshot.Elements);
                    baseCrossesDocuments = !snapshot.Document.MatchesIdentity(identity);
                }
                // The ElementId index is rebuilt from this step's states whenever the step crosses
                // documents.
                RecordChanges(baseByUniqueId,
                    baseCrossesDocuments
                        ? CreateElementIdDictionary(baseByUniqueId.Values)
                        : null, observedIds);
                // The next snapshot's changes are applied relative to this file.
                baseFilePath = snapshotInfo.FilePath;
            }
            // The last step compares the final replayed state with the target itself.
            if (observeTarget)
                RecordChanges(targetByUniqueId, targetByElementId);
            // Database records for the same range are merged in afterwards, so a user found by
            // either source is credited.
            Dictionary<string, HashSet<string>> persistentRevisionUsers =
                DocumentEditHistoryDatabase.LoadEditingElementUsers(
                    databasePath, identity, baseline.CreatedUtc, targetUtc,
                    toleranceFeet, new HashSet<string>(
                        keysByUniqueId.Keys, StringComparer.Ordinal));
            foreach (KeyValuePair<string, HashSet<string>> item in persistentRevisionUsers)
                if (keysByUniqueId.TryGetValue(item.Key, out List<long> ids))
                    foreach (long id in ids)
                    {
                        HashSet<string> users;
                        if (!result.TryGetValue(id, out users))
                            result[id] = users = new HashSet<string>(
                                StringComparer.OrdinalIgnoreCase);
                        users.UnionWith(item.Value);
                    }
            return result;
        }

        /// <summary>
        /// Writes one override per visible element inside a single transaction, in priority order:
        /// freeze change, new, changed, unchanged (only when an unchanged colour is given),
        /// otherwise reset. It returns how many elements were reset and reports failures through
        /// failedCount. It also modifies its set arguments, removing failed ids from the changed,
        /// new and freeze sets.
        /// </summary>
        private static int ApplyOverrides(
            Document document,
            View3D view,
            List<ElementId> visibleElementIds,
            HashSet<long> changedElementIds,
            HashSet<long> newElementIds,
            HashSet<long> unchangedElementIds,
            Color changedColor,
            Color newColor,
            Color unchangedColor,
            HashSet<long> freezeChangedElementIds,
            Color freezeColor,
            out int failedCount)
        {
            int resetCount = 0;
            List<long> failedIds = new List<long>();
            Exception firstFailure = null;
            // Each settings object is built once and shared by every element of that class.
            OverrideGraphicSettings changedSettings = CreateOverrideGraphicSettings(
                document, changedColor);
            OverrideGraphicSettings newSettings = CreateOverrideGraphicSettings(
                document, newColor);
            OverrideGraphicSettings unchangedSettings = unchangedColor == null
                ? null : CreateOverrideGraphicSettings(document, unchangedColor);
            OverrideGraphicSettings reset = new OverrideGraphicSettings();
            OverrideGraphicSettings freezeSettings = CreateOverrideGraphicSettings(
                document, freezeColor);
            using (Transaction transaction = new Transaction(
                document, i18n.GetString("DocumentEditHistoryCompare_TransactionCompare")))
            {
                if (transaction.Start() != TransactionStatus.Started)
                    throw new InvalidOperationException(
                        "The document history comparison transaction could not be started.");
                foreach (ElementId elementId in visibleElementIds)
                {
                    long id = elementId.ToLongValue();
                    try
                    {
                        // The order of these tests sets the priority, so an element in several
                        // sets gets the first matching colour. Example: a new element that is also
                        // a changed frozen element gets the freeze colour.
                        if (freezeChangedElementIds.Contains(id))
                            view.SetElementOverrides(elementId, freezeSettings);
                        else if (newElementIds.Contains(id))
                            view.SetElementOverrides(elementId, newSettings);
                        else if (changedElementIds.Contains(id))
                            view.SetElementOverrides(elementId, changedSettings);
                        else if (unchangedSettings != null &&
                                 unchangedElementIds.Contains(id))
                            view.SetElementOverrides(elementId, unchangedSettings);
                        else
                        {
                            // Every element not coloured is cleared, so overrides from an earlier
                            // run do not linger; resetCount counts these elements.
                            view.SetElementOverrides(elementId, reset);
                            resetCount++;
                        }
                    }
                    catch (RegenerationFailedException)
                    {
                        // A regeneration failure propagates, and the transaction is disposed
                        // without a commit, so none of this run's overrides are kept.
                        throw;
                    }
                    catch (Exception ex)
                    {
                        // Any other error skips only this element, and it is dropped from the
                        // result sets so the reported counts stay accurate.
                        failedIds.Add(id);
                        if (firstFailure == null)
                            firstFailure = ex;
                        changedElementIds.Remove(id);
                        newElementIds.Remove(id);
                        freezeChangedElementIds.Remove(id);
                    }
                }
                TransactionStatus status = transaction.Commit();
                if (status != TransactionStatus.Committed)
                    throw new InvalidOperationException(
                        "The document history comparison transaction was not committed. " +
                        $"Status: {status}.");
            }
            failedCount = failedIds.Count;
            LogOverrideFailures(document, view, "apply", failedIds, firstFailure);
            return resetCount;
        }

        /// <summary>
        /// Writes nothing when no element failed. Otherwise it logs the failure count with at most
        /// the first eight ids, plus the first exception only.
        /// </summary>
        private static void LogOverrideFailures(
            Document document, View3D view, string operation,
            List<long> failedIds, Exception firstFailure)
        {
            if (firstFailure == null)
                return;
            Logger.Write(
                $"Document history override {operation} completed with skipped elements. " +
                $"Document: '{document.Title}'; view: {view.Id}; " +
                $"failed: {failedIds.Count}; " +
                $"first IDs: {string.Join(", ", failedIds.Take(8))}.",
                LogLevel.Warning);
            Logger.Write(firstFailure, LogLevel.Warning);
        }

        /// <summary>
        /// Builds settings that fill surfaces and cuts with the given colour and draw projection
        /// and cut lines at half brightness.
        /// </summary>
        private static OverrideGraphicSettings CreateOverrideGraphicSettings(
            Document document, Color color)
        {
            OverrideGraphicSettings settings = new OverrideGraphicSettings();
            Color lineColor = CreateDarkerColor(color, 0.5);
            settings.SetProjectionLineColor(lineColor);
            settings.SetCutLineColor(lineColor);
            settings.SetSurfaceForegroundPatternColor(color);
            settings.SetCutForegroundPatternColor(color);
            // An invalid id means no solid fill pattern was found; the pattern ids are then left
            // unset, while the colours still apply.
            ElementId solidFillPatternId = GetSolidFillPatternId(document);
            if (solidFillPatternId != null &&
                !solidFillPatternId.ToLongValue().IsInvalidElementIdValue())
            {
                settings.SetSurfaceForegroundPatternId(solidFillPatternId);
                settings.SetCutForegroundPatternId(solidFillPatternId);
            }
            return settings;
        }

        /// <summary>
        /// Scales each channel by factor. Example with 0.5: (201, 100, 51) becomes (100, 50, 26),
        /// because Math.Round rounds 100.5 and 25.5 to the even neighbour. A null colour gives
        /// black.
        /// </summary>
        private static Color CreateDarkerColor(Color color, double factor)
        {
            if (color == null)
                return new Color(0, 0, 0);
            return new Color(
                ScaleColorChannel(color.Red, factor),
                ScaleColorChannel(color.Green, factor),
                ScaleColorChannel(color.Blue, factor));
        }

        private static byte ScaleColorChannel(byte value, double factor)
        {
            // Clamping to 0–255 keeps factors above 1 or below 0 within the byte range before the
            // cast.
            double scaled = Math.Max(0d, Math.Min(255d, value * factor));
            return (byte)Math.Round(scaled);
        }

        /// <summary>
        /// Returns the first fill pattern element whose pattern is solid, or InvalidElementId when
        /// none exists or the search throws; a failure is logged, not raised.
        /// </summary>
        private static ElementId GetSolidFillPatternId(Document document)
        {
            try
            {
                FillPatternElement solidFill = new FilteredElementCollector(document)
                    .OfClass(typeof(FillPatternElement))
                    .Cast<FillPatternElement>()
                    .FirstOrDefault(x => x.GetFillPattern()?.IsSolidFill == true);
                if (solidFill != null)
                    return solidFill.Id;
            }
            catch (Exception ex)
            {
                Logger.Write(
                    $"Document history comparison could not find a solid fill pattern. " +
                    $"Document: '{document.Title}'; color fills will be unavailable.",
                    LogLevel.Warning);
                Logger.Write(ex, LogLevel.Warning);
            }
            return ElementId.InvalidElementId;
        }

        /// <summary>
        /// Builds an unsuccessful result that carries only the message key.
        /// </summary>
        private static DocumentEditHistoryCompareResult Fail(string messageKey)
        {
            return new DocumentEditHistoryCompareResult { Succeeded = false, MessageKey = messageKey };
        }
    }
}
