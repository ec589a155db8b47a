/*
 * Rebuilds the timeline of one element, identified by its unique id, across saved snapshots and,
 * optionally, the live document. It first loads the element's history in bulk from each distinct
 * database that the snapshots reference. It then walks the snapshots oldest first and labels each
 * version Created, Edited or Moved, measuring movement in millimetres from a reference point.
 * Optionally it compares one older snapshot against a target, and it gathers every database that
 * could not be read into a shared failure set. Once a database has failed, its remaining snapshots
 * are skipped rather than retried, and the failures are both summarized in the result and logged.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using telretia.Core;

namespace telretia.Modules.DocumentEditHistory
{
    /// <summary>
    /// One row of the timeline. The four delta and distance values stay null unless ChangeKind is
    /// Moved, and CloudVersion and SyncedBy come from the snapshot rather than from the element.
    /// </summary>
    internal sealed class DocumentEditHistoryElementHistoryEntry
    {
        public DateTime CreatedUtc { get; set; }
        public bool IsCurrent { get; set; }
        public DocumentEditHistoryElementHistoryChangeKind ChangeKind { get; set; }
        public string LastChangedBy { get; set; } = string.Empty;
        public string CreatedBy { get; set; }
        public int? CloudVersion { get; set; }
        public double? DeltaXMillimeters { get; set; }
        public double? DeltaYMillimeters { get; set; }
        public double? DeltaZMillimeters { get; set; }
        public double? DistanceMillimeters { get; set; }
        public string SyncedBy { get; set; } = string.Empty;
    }

    /// <summary>
    /// TotalMovementMillimeters sums the distances of the Moved entries only. UnreadableSources
    /// lists at most three file names, while UnreadableSourceCount counts all failed databases.
    /// </summary>
    internal sealed class DocumentEditHistoryElementHistoryResult
    {
        public bool HasReadFailures { get; set; }
        public int UnreadableSourceCount { get; set; }
        public string UnreadableSources { get; set; } = string.Empty;
        public int MovedCount { get; set; }
        public double TotalMovementMillimeters { get; set; }
        public DocumentEditHistoryElementHistoryComparisonKind ComparisonKind { get; set; }
        public List<DocumentEditHistoryElementHistoryEntry> Entries { get; } = new List<DocumentEditHistoryElementHistoryEntry>();
    }

    internal static class DocumentEditHistoryElementHistoryService
    {
        /// <summary>
        /// Snapshot coordinates are in feet, and one foot is exactly 304.8 mm.
        /// </summary>
        private const double FeetToMillimeters = 304.8;

        internal static DocumentEditHistoryElementHistoryResult Build(IReadOnlyList<DocumentEditHistorySnapshotInfo> snapshots,
            string uniqueId, double toleranceMillimeters, CancellationToken cancellationToken, string oldSnapshotPath = null,
            string targetSnapshotPath = null, DocumentEditHistoryElementSnapshot currentElement = null,
            DocumentEditHistoryElementSnapshot selectedElement = null)
        {
            var result = new DocumentEditHistoryElementHistoryResult();
            // Finds the target by exact, case-sensitive path match. If no target path is given or
            // none matches, targetInfo is null and no time cut-off is applied.
            var targetInfo = (snapshots ?? Array.Empty<DocumentEditHistorySnapshotInfo>()).FirstOrDefault(x => x.FilePath == targetSnapshotPath);
            // Snapshots later than the target are dropped. Ties on CreatedUtc are broken by
            // ordinal SnapshotId so the walk order is repeatable.
            var ordered = (snapshots ?? Array.Empty<DocumentEditHistorySnapshotInfo>())
                .Where(x => targetInfo == null || x.CreatedUtc <= targetInfo.CreatedUtc)
                .OrderBy(x => x.CreatedUtc).ThenBy(x => x.SnapshotId, StringComparer.Ordinal)
                .ToList();
            // Cache shared by the bulk preload and TryLoadElement; keys compare
            // case-insensitively.
            var databaseHistory = new Dictionary<string, DocumentEditHistoryElementSnapshot>(StringComparer.OrdinalIgnoreCase);
            var failedSources = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var failedSnapshots = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            Exception firstFailure = null;
            string firstFailureSource = null;

            // Each database is preloaded once, however many snapshots point into it. A database
            // that throws is marked failed, so TryLoadElement later skips all of its snapshots.
            foreach (var databaseSource in ordered.Select(x => x.FilePath).Select(DocumentEditHistoryDatabase.GetReferencedDatabasePath).Distinct(StringComparer.OrdinalIgnoreCase))
            {
                cancellationToken.ThrowIfCancellationRequested();
                try
                {
                    // Passes the selected element's id and category, or the live element's when
                    // nothing is selected, to narrow the bulk query.
                    var requestedSelection = selectedElement ?? currentElement;
                    foreach (var element in DocumentEditHistoryDatabase.LoadElementHistory(databaseSource, uniqueId, cancellationToken, requestedSelection?.ElementId, requestedSelection?.CategoryId))
                        databaseHistory[databaseSource + "|" + element.Key] = element.Value;
                }
                catch (OperationCanceledException) { throw; }
                catch (Exception exception)
                {
                    failedSources.Add(databaseSource);
                    if (firstFailure == null) { firstFailure = exception; firstFailureSource = databaseSource; }
                }
            }

            DocumentEditHistoryElementSnapshot previousElement = null;
            var previousElementWasMissing = false;
            // Turns the millimetre tolerance into feet for IsChanged, with negatives clamped to
            // zero; for example, 0.5 mm becomes about 0.00164 ft.
            var referenceTolerance = Math.Max(0, toleranceMillimeters) / FeetToMillimeters;
            // Adds the live document as a path-less entry stamped now. Because it is appended
            // after sorting, it is always the last step of the walk, and it is only added when no
            // target snapshot limits the range.
            if (currentElement != null && string.IsNullOrEmpty(targetSnapshotPath))
                ordered.Add(new DocumentEditHistorySnapshotInfo { CreatedUtc = DateTime.UtcNow });

            foreach (var snapshotInfo in ordered)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // An empty FilePath can only come from the appended live entry.
                var isCurrent = string.IsNullOrEmpty(snapshotInfo.FilePath);
                DocumentEditHistoryElementSnapshot observedElement;
                if (isCurrent)
                {
                    observedElement = currentElement;
                }
                else if (!TryLoadElement(snapshotInfo.FilePath, out observedElement))
                {
                    // An unreadable snapshot breaks the chain. The next version found is therefore
                    // labelled Edited, because neither its predecessor nor its absence is known.
                    previousElement = null;
                    previousElementWasMissing = false;
                    continue;
                }

                cancellationToken.ThrowIfCancellationRequested();
                // The element is absent from this snapshot, so its next appearance is labelled
                // Created.
                if (observedElement == null)
                {
                    previousElementWasMissing = true;
                    previousElement = null;
                    continue;
                }

                // A first sighting with no known absence before it is labelled Edited. This covers
                // the element already existing in the oldest readable snapshot.
                if (previousElement == null)
                    AddEntry(result, isCurrent, snapshotInfo,
                        previousElementWasMissing ? DocumentEditHistoryElementHistoryChangeKind.Created : DocumentEditHistoryElementHistoryChangeKind.Edited,
                        observedElement);
                else if (DocumentEditHistoryCompareService.IsChanged(previousElement, observedElement, referenceTolerance))
                {
                    // Example: reference points (0,0,0) and (1,0,0) in feet give deltaX 304.8 mm
                    // and distance 304.8 mm. With a 1 mm tolerance that is Moved, which raises
                    // MovedCount by one and the total by 304.8.
                    var movement = CreateMovement(previousElement.Location, observedElement.Location);
                    var movementDistance = movement == null ? 0d : movement.DistanceMillimeters;
                    // If there is no reference point or the shift is within tolerance, the change
                    // is still recorded, but as Edited.
                    if (movement != null && movementDistance > Math.Max(0, toleranceMillimeters))
                    {
                        var movedEntry = AddEntry(result, isCurrent, snapshotInfo, DocumentEditHistoryElementHistoryChangeKind.Moved, observedElement);
                        movedEntry.DeltaXMillimeters = movement.DeltaXMillimeters;
                        movedEntry.DeltaYMillimeters = movement.DeltaYMillimeters;
                        movedEntry.DeltaZMillimeters = movement.DeltaZMillimeters;
                        movedEntry.DistanceMillimeters = movement.DistanceMillimeters;
                        result.MovedCount++;
                        result.TotalMovementMillimeters += movement.DistanceMillimeters;
                    }
                    else
                    {
                        AddEntry(result, isCurrent, snapshotInfo, DocumentEditHistoryElementHistoryChangeKind.Edited, observedElement);
                    }
                }
                else if (!string.Equals(previousElement.CreatedBy, observedElement.CreatedBy, StringComparison.Ordinal)
                    || !string.Equals(previousElement.LastChangedBy, observedElement.LastChangedBy, StringComparison.Ordinal))
                {
                    // The geometry is unchanged, but a differing author field still counts as an
                    // edit. If neither changed, no entry is added, yet the walk still advances.
                    AddEntry(result, isCurrent, snapshotInfo, DocumentEditHistoryElementHistoryChangeKind.Edited, observedElement);
                }

                // Every readable version becomes the baseline for the next, including versions
                // that added no entry.
                previousElement = observedElement;
                previousElementWasMissing = false;
            }

            if (!string.IsNullOrEmpty(oldSnapshotPath))
            {
                try
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    DocumentEditHistoryElementSnapshot oldElement;
                    var oldLoaded = TryLoadElement(oldSnapshotPath, out oldElement);
                    var targetElement = currentElement;
                    // With no target path the live element is the target, and it counts as loaded
                    // even when it is null.
                    var targetLoaded = string.IsNullOrEmpty(targetSnapshotPath) || TryLoadElement(targetSnapshotPath, out targetElement);
                    if (oldLoaded && targetLoaded)
                    {
                        // ComparisonKind keeps its default when either side failed to load, or
                        // when there is neither a target path nor a live element.
                        if (targetElement != null || !string.IsNullOrEmpty(targetSnapshotPath))
                        {
                            // The target's absence is checked before the source's, so an element
                            // missing from both snapshots reports TargetMissing.
                            result.ComparisonKind = targetElement == null
                                ? DocumentEditHistoryElementHistoryComparisonKind.TargetMissing
                                : oldElement == null
                                    ? DocumentEditHistoryElementHistoryComparisonKind.SourceMissing
                                    : DocumentEditHistoryCompareService.IsChanged(oldElement, targetElement, referenceTolerance)
                                        ? DocumentEditHistoryElementHistoryComparisonKind.Modified
                                        : DocumentEditHistoryElementHistoryComparisonKind.NoChanges;
                        }
                    }
                }
                catch (OperationCanceledException) { throw; }
                catch (Exception exception)
                {
                    // A failure here that did not come from TryLoadElement is charged to the old
                    // snapshot's database.
                    var failedSource = GetDatabasePath(oldSnapshotPath);
                    failedSources.Add(failedSource);
                    if (firstFailure == null) { firstFailure = exception; firstFailureSource = failedSource; }
                }
            }

            if (failedSources.Count > 0)
            {
                result.HasReadFailures = true;
                result.UnreadableSourceCount = failedSources.Count;
                // Shows up to three distinct file names for display, while the log line below
                // lists up to eight full database paths.
                result.UnreadableSources = string.Join(", ", failedSources.Select(Path.GetFileName).Distinct(StringComparer.OrdinalIgnoreCase).Take(3));
                Logger.Write($"Element history is incomplete. Element: '{uniqueId}'; unreadable sources: {failedSources.Count}; skipped snapshots: {failedSnapshots.Count}; " +
                    $"first source files: {string.Join(", ", failedSources.Take(8))}; first exception source: '{firstFailureSource}'. Failed sources were not retried during this operation.", LogLevel.Warning);

                Logger.Write(firstFailure, LogLevel.Warning);
            }

            return result;

            // Serves from the cache when possible and otherwise loads the element and caches it; a
            // null result means the element is absent. Returns false, and records the snapshot as
            // skipped, when its database has already failed or fails now. Cancellation is always
            // rethrown, never recorded as a failure.
            bool TryLoadElement(string path, out DocumentEditHistoryElementSnapshot element)
            {
                element = null;
                var databasePath = GetDatabasePath(path);
                if (!failedSources.Contains(databasePath))
                {
                    try
                    {
                        if (!databaseHistory.TryGetValue(path, out element))
                            databaseHistory[path] = element = DocumentEditHistoryDatabase.LoadElement(path, uniqueId, cancellationToken);
                        return true;
                    }
                    catch (OperationCanceledException) { throw; }
                    catch (Exception exception)
                    {
                        failedSources.Add(databasePath);
                        if (firstFailure == null) { firstFailure = exception; firstFailureSource = databasePath; }
                    }
                }

                failedSnapshots.Add(path);
                return false;
            }
        }

        /// <summary>
        /// Copies time, cloud version and SyncedBy from the snapshot and the author fields from the
        /// element. A null LastChangedBy becomes empty. Callers fill in the movement fields
        /// afterwards.
        /// </summary>
        private static DocumentEditHistoryElementHistoryEntry AddEntry(DocumentEditHistoryElementHistoryResult result, bool isCurrent,
            DocumentEditHistorySnapshotInfo snapshotInfo, DocumentEditHistoryElementHistoryChangeKind kind,
            DocumentEditHistoryElementSnapshot observedElement)
        {
            var entry = new DocumentEditHistoryElementHistoryEntry {
                CreatedUtc = snapshotInfo.CreatedUtc,
                IsCurrent = isCurrent,
                ChangeKind = kind,
                LastChangedBy = observedElement.LastChangedBy ?? string.Empty,
                CreatedBy = observedElement.CreatedBy,
                CloudVersion = snapshotInfo.CloudVersion,
                SyncedBy = snapshotInfo.SyncedBy
            };
            result.Entries.Add(entry);
            return entry;
        }

        private sealed class DocumentEditHistoryElementMovement
        {
            internal double DeltaXMillimeters { get; set; }
            internal double DeltaYMillimeters { get; set; }
            internal double DeltaZMillimeters { get; set; }
            internal double DistanceMillimeters { get; set; }
        }

        /// <summary>
        /// Returns null when either location yields no reference point. Otherwise the deltas are
        /// new minus old, converted to millimetres, and the distance is their Euclidean length.
        /// </summary>
        private static DocumentEditHistoryElementMovement CreateMovement(
            DocumentEditHistoryLocationSnapshot oldLocation,
            DocumentEditHistoryLocationSnapshot newLocation)
        {
            var oldPoint = GetReferencePoint(oldLocation);
            var newPoint = GetReferencePoint(newLocation);
            if (oldPoint == null || newPoint == null)
                return null;

            var deltaX = (newPoint.X - oldPoint.X) * FeetToMillimeters;
            var deltaY = (newPoint.Y - oldPoint.Y) * FeetToMillimeters;
            var deltaZ = (newPoint.Z - oldPoint.Z) * FeetToMillimeters;
            return new DocumentEditHistoryElementMovement {
                DeltaXMillimeters = deltaX,
                DeltaYMillimeters = deltaY,
                DeltaZMillimeters = deltaZ,
                DistanceMillimeters = Math.Sqrt((deltaX * deltaX) + (deltaY * deltaY) + (deltaZ * deltaZ))
            };
        }

        /// <summary>
        /// The reference point is taken in this order: the explicit point, then the curve midpoint,
        /// then the bounding-box centre. For example, a curve from (0,0,0) to (10,0,0) gives
        /// (5,0,0). A location with none of these yields null.
        /// </summary>
        private static DocumentEditHistoryXyzSnapshot GetReferencePoint(DocumentEditHistoryLocationSnapshot location)
        {
            if (location == null)
                return null;
            if (location.Point != null)
                return location.Point;
            if (location.CurveStart != null && location.CurveEnd != null)
                return CreateCenter(location.CurveStart, location.CurveEnd);
            if (location.BoundingBox?.Min != null && location.BoundingBox.Max != null)
                return CreateCenter(location.BoundingBox.Min, location.BoundingBox.Max);
            return null;
        }

        private static DocumentEditHistoryXyzSnapshot CreateCenter(
            DocumentEditHistoryXyzSnapshot first,
            DocumentEditHistoryXyzSnapshot second)
        {
            return new DocumentEditHistoryXyzSnapshot(
                (first.X + second.X) / 2,
                (first.Y + second.Y) / 2,
                (first.Z + second.Z) / 2);
        }

        /// <summary>
        /// Maps a snapshot path to its database path, so that the preload loop, TryLoadElement and
        /// the comparison all key failedSources the same way.
        /// </summary>
        internal static string GetDatabasePath(string path) { return DocumentEditHistoryDatabase.GetReferencedDatabasePath(path); }
    }
}
