/*
 * Copies parameter values from reference files stored inside the model onto elements whose
 * location falls inside an exported volume, all within one transaction. Apply drives the run. It
 * reads the stored files with their saved order and active flags, may create shared parameters,
 * collects elements and computes one point for each. LrpsSpatialMatcher then picks volumes on a
 * background task. Apply dissolves the groups around elements that will change, writes the values,
 * rebuilds the groups and writes group-level values. Model changes run through
 * ExecuteWithOwnershipRetry. The storage half keeps each file in its own DataStorage entity, and
 * the order and active flags as JSON in a single separate entity.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using telretia.Core;
using telretia.Core.Helper;
using telretia.Core.Helper.Revit;
using telretia.Modules.LRPS.Windows;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Media.Media3D;
using UIResult = Autodesk.Revit.UI.Result;
using LrpsStatusMessageKind = telretia.Modules.LRPS.Windows.FileSelectionWindow.LrpsStatusMessageKind;

namespace telretia.Modules.LRPS
{
    /// <summary>
    /// Applies exported spatial reference data to model elements.
    /// </summary>
    internal static partial class LrpsJsonApplyService
    {
        /// <summary>
        /// Name of the single string field that holds the order and activation JSON. The same field
        /// carries either a bare array of file names or an object with a ReferenceFiles list,
        /// depending on which save path wrote it.
        /// </summary>
        private const string ReferenceFileOrderJsonFieldName = "ReferenceFileOrderJson";
        private const string LrpsFileExtension = ".lrps";
        /// <summary>
        /// Reference data is read only when its ExportSchemaVersion equals one of these two strings
        /// exactly, compared ordinally. Data marked with the legacy version gets its volume bounds
        /// recomputed while loading.
        /// </summary>
        private const string ExportSchemaVersion = "2.1";
        private const string LegacyBoundsExportSchemaVersion = "2.0";
        /// <summary>
        /// Absolute tolerance for deciding whether a double parameter value changed. For example,
        /// 2.5 against 2.5000000001 differs by 1e-10, so no write happens and the element is not
        /// counted.
        /// </summary>
        private const double GeometryTolerance = 0.000000001;
        /// <summary>
        /// Field names of the per-file storage schema. FileName is also the property name read from
        /// object entries in the order JSON, so renaming it affects both stores.
        /// </summary>
        private const string FileNameFieldName = "FileName";
        private const string FileContentBase64FieldName = "FileContentBase64";
        private const string ImportedAtUtcFieldName = "ImportedAtUtc";
        private const string ExportedAtUtcFieldName = "ExportedAtUtc";
        private const string UserNameFieldName = "UserName";
        /// <summary>
        /// Files are imported and exported only under this extension, compared without regard to
        /// case.
        /// </summary>
        private const string JsonFileExtension = ".json";
        #region Shared parameters

        /// <summary>
        /// Creates or updates one shared parameter per distinct GUID found across all reference
        /// files. Each parameter is bound to the union of categories from every file, not only to
        /// the categories of the file that defined it. When two files carry the same GUID, the
        /// first definition in list order wins. Returns the count
        /// SharedParameterManager.AddOrUpdateParameters reports, or 0 when no category or usable
        /// definition exists. It runs inside the apply transaction, so a later rollback discards
        /// these changes too.
        /// </summary>
        private static int EnsureSharedParameters(
            Document doc,
            IReadOnlyList<ReferenceData> referenceDataList)
        {
            var categoryIds = GetSharedParameterCategoryIds(referenceDataList);

            // Without categories there is nothing to bind a parameter to, so nothing is created
            // even when shared definitions exist.
            if (!categoryIds.Any())
            {
                Logger.Write(
                    "LRPS shared parameter update skipped because no valid categories were found.",
                    LogLevel.Warning);

                return 0;
            }

            // Non-shared definitions and those with an empty GUID are left out here. They can
            // still be written later through a built-in id or by name if the model already has a
            // matching parameter.
            var definitions = referenceDataList
                .SelectMany(referenceData => referenceData.ParameterDefinitions ?? Enumerable.Empty<telretia.Modules.LRPS.ParameterDefinition>())
                .Where(definition => definition != null)
                .Where(definition => definition.IsShared)
                .Where(definition => definition.Guid != Guid.Empty)
                .GroupBy(definition => definition.Guid)
                .Select(group => CreateSharedParameterDefinition(group.First(), categoryIds, referenceDataList))
                .Where(definition => definition != null)
                .ToList();

            if (!definitions.Any())
                return 0;

            return SharedParameterManager.AddOrUpdateParameters(doc, definitions);
        }

        /// <summary>
        /// Builds the definition handed to SharedParameterManager. An explicit Datatype wins;
        /// otherwise the type is derived from the storage type and the stored values. A definition
        /// is dropped with a warning only when neither a DataTypeId nor a datatype string is
        /// available. A definition with a DataTypeId therefore passes even when inference returns
        /// an empty string.
        /// </summary>
        private static SharedParameterDefinition CreateSharedParameterDefinition(
            telretia.Modules.LRPS.ParameterDefinition parameterDefinition,
            List<int> categoryIds,
            IReadOnlyList<ReferenceData> referenceDataList)
        {
            var inferredDatatype = string.IsNullOrWhiteSpace(parameterDefinition.Datatype)
                ? GetSharedParameterDataType(parameterDefinition, referenceDataList)
                : parameterDefinition.Datatype;
            var hasUsableDataType = !string.IsNullOrWhiteSpace(parameterDefinition.DataTypeId) ||
                !string.IsNullOrWhiteSpace(inferredDatatype);

            if (!hasUsableDataType)
            {
                Logger.Write(
                    "LRPS shared parameter skipped because its datatype could not be inferred: " +
                    parameterDefinition.ParameterName,
                    LogLevel.Warning);

                return null;
            }

            return new SharedParameterDefinition
            {
                Name = parameterDefinition.ParameterName,
                Guid = parameterDefinition.Guid,
                DataTypeId = parameterDefinition.DataTypeId,
                Datatype = inferredDatatype,
                Visible = parameterDefinition.Visible,
                Description = parameterDefinition.Description,
                UserModifiable = parameterDefinition.UserModifiable,
                HideWhenNoValue = parameterDefinition.HideWhenNoValue,
                IsTypeParameter = parameterDefinition.IsTypeParameter,
                ParameterGroupId = parameterDefinition.ParameterGroupId,
                BuiltInParameterGroupId = parameterDefinition.BuiltInParameterGroupId,
                BuiltInCategoryIds = categoryIds
            };
        }

        /// <summary>
        /// Maps the exported storage type to a datatype string. String gives TEXT and Double gives
        /// NUMBER. Integer gives YESNO when any stored value for the parameter is a JSON boolean,
        /// and INTEGER otherwise. ElementId and any other storage type give an empty string, which
        /// leaves the definition unusable unless it carries a DataTypeId.
        /// </summary>
        private static string GetSharedParameterDataType(
            telretia.Modules.LRPS.ParameterDefinition parameterDefinition,
            IReadOnlyList<ReferenceData> referenceDataList)
        {
            switch (parameterDefinition.StorageType)
            {
                case StorageType.String:
                    return "TEXT";
                case StorageType.Integer:
                    return HasBooleanParameterValues(parameterDefinition, referenceDataList)
                        ? "YESNO"
                        : "INTEGER";
                case StorageType.Double:
                    return "NUMBER";
                default:
                    return string.Empty;
            }
        }

        /// <summary>
        /// Scans every volume of every reference file, not just the defining file, for values with
        /// the same ParameterReference, compared ordinally and case-sensitively. One boolean among
        /// them is enough to return true. Values are unwrapped first so a JValue holding true is
        /// seen as a bool.
        /// </summary>
        private static bool HasBooleanParameterValues(
            telretia.Modules.LRPS.ParameterDefinition parameterDefinition,
            IReadOnlyList<ReferenceData> referenceDataList)
        {
            return referenceDataList
                .SelectMany(referenceData => referenceData.VolumeElementInfo ?? Enumerable.Empty<VolumeElementInfo>())
                .SelectMany(volumeInfo => volumeInfo.ParameterValues ?? Enumerable.Empty<ParameterValueReference>())
                .Where(valueReference => StringComparer.Ordinal.Equals(
                    valueReference.ParameterReference,
                    parameterDefinition.ParameterReference))
                .Select(valueReference => NormalizeJsonValue(valueReference.Value))
                .Any(value => value is bool);
        }

        /// <summary>
        /// Converts the reference categories to the int values that
        /// SharedParameterDefinition.BuiltInCategoryIds expects.
        /// </summary>
        private static List<int> GetSharedParameterCategoryIds(IReadOnlyList<ReferenceData> referenceDataList)
        {
            return GetReferenceCategories(referenceDataList)
                .Select(category => (int)category)
                .Distinct()
                .ToList();
        }

        /// <summary>
        /// Collects the categories the reference files name. An explicit BuiltInCategory wins.
        /// Otherwise CategoryId is used only when it fits in an int and is a defined
        /// BuiltInCategory value, so ids of project-specific categories drop out. Null entries and
        /// files without definitions add nothing, and repeats across files collapse in the set.
        /// </summary>
        private static HashSet<BuiltInCategory> GetReferenceCategories(IReadOnlyList<ReferenceData> referenceDataList)
        {
            var categories = new HashSet<BuiltInCategory>();

            foreach (var categoryDefinition in referenceDataList
                .SelectMany(referenceData => referenceData.ModelCategoryDefinitions ?? Enumerable.Empty<ModelCategoryDefinition>()))
            {
                if (categoryDefinition == null)
                    continue;

                if (categoryDefinition.BuiltInCategory.HasValue)
                {
                    categories.Add(categoryDefinition.BuiltInCategory.Value);
                    continue;
                }

                // CategoryId is wider than int here, and this range check keeps the cast below
                // from wrapping into an unrelated value.
                if (categoryDefinition.CategoryId >= int.MinValue &&
                    categoryDefinition.CategoryId <= int.MaxValue)
                {
                    int categoryId = (int)categoryDefinition.CategoryId;

                    if (Enum.IsDefined(typeof(BuiltInCategory), categoryId))
                        categories.Add((BuiltInCategory)categoryId);
                }
            }

            return categories;
        }

        #endregion

        #region Model elements

        /// <summary>
        /// Ungroups every group that contains an element about to receive at least one changed
        /// value, together with all enclosing groups, because group members can't be edited in
        /// place. A group stays intact when its element is outside the view filter, has no
        /// effective change or is owned by another user. The returned sessions hold what is needed
        /// to rebuild each group. Apply must call FinishEditing on them in reverse order inside the
        /// same transaction.
        /// </summary>
        private static List<LrpsGroupEditSession> DissolveGroups(
            Document doc,
            LrpsApplyReporter reporter,
            Dictionary<ElementId, Dictionary<string, LrpsParameterAssignment>> assignments,
            HashSet<ElementId> targetElementIds,
            IEnumerable<telretia.Modules.LRPS.ParameterDefinition> groupParameters,
            bool overwriteExistingValues = true)
        {
            var groupsToDissolve = new List<Group>();
            var queuedGroupElementIds = new HashSet<ElementId>();

            foreach (var assignment in assignments)
            {
                var element = doc.GetElement(assignment.Key);

                if (element == null)
                    continue;

                if (targetElementIds != null && !targetElementIds.Contains(element.Id))
                    continue;

                // Uses the same change test as WriteParameters, so a group is dissolved only when
                // a write will really follow. With overwriting off, an element whose target
                // parameters are all filled keeps its group.
                var hasEffectiveAssignment = assignment.Value.Values
                    .Any(parameterAssignment =>
                        TryGetChangedParameterValue(
                            GetTargetParameter(element, parameterAssignment.Definition),
                            parameterAssignment.Value,
                            overwriteExistingValues,
                            out _));

                if (!hasEffectiveAssignment || IsElementOwnedByOtherUser(doc, element.Id))
                    continue;

                // Walks outward from the element through nested groups. The stack puts the
                // outermost group first when the groups are added to the list. Example: an element
                // in G1 inside G0 pushes G1 and then G0, and AddRange yields G0, G1.
                var groupsFromHighestParent = new Stack<Group>();

                // The walk stops at the first group that is already queued, because the earlier
                // walk queued its enclosing groups too. This keeps every group in the list exactly
                // once.
                while (doc.GetElement(element.GroupId) is Group containingGroup &&
                    queuedGroupElementIds.Add(containingGroup.Id))
                {
                    groupsFromHighestParent.Push(containingGroup);
                    element = containingGroup;
                }

                groupsToDissolve.AddRange(groupsFromHighestParent);
            }

            if (!groupsToDissolve.Any())
                return new List<LrpsGroupEditSession>();

            reporter.Report(
                LrpsStatusMessageKind.Info,
                "LRPS_ApplyStatusDissolveGroups",
                groupsToDissolve.Count);

            var groupEditSessions = new List<LrpsGroupEditSession>();

            // Sessions start in list order, outer groups before inner ones. Ungrouping an outer
            // group therefore releases the inner group instance before that inner group is
            // ungrouped in turn.
            foreach (var group in groupsToDissolve)
            {
                // The session captures the group's current values for the reference parameters
                // before StartEditing destroys the group, so they can be restored on the rebuilt
                // group.
                var groupEditSession = new LrpsGroupEditSession(group, groupParameters);
                groupEditSession.StartEditing();
                groupEditSessions.Add(groupEditSession);
            }

            return groupEditSessions;
        }

        /// <summary>
        /// Used only to decide whether to warn that existing groups will be skipped.
        /// </summary>
        private static bool HasGroups(Document doc)
        {
            return new FilteredElementCollector(doc)
                .OfClass(typeof(Group))
                .Any();
        }

        /// <summary>
        /// Returns instances of the given categories, limited to targetElementIds when that set is
        /// not null. Group members are kept only when includeGroupMembers is true. Groups
        /// themselves, model lines and DirectShape elements are always excluded. An empty or null
        /// category set returns an empty list instead of building a filter with no categories.
        /// </summary>
        private static List<Element> CollectModelElements(
            Document doc,
            HashSet<BuiltInCategory> categories,
            bool includeGroupMembers,
            HashSet<ElementId> targetElementIds)
        {
            if (categories == null || categories.Count == 0)
                return new List<Element>();

            var categoryFilter = new ElementMulticategoryFilter(categories);

            // Everything after WherePasses runs in memory, element by element, on the collector's
            // results.
            return new FilteredElementCollector(doc)
                .WhereElementIsNotElementType()
                .WherePasses(categoryFilter)
                .Where(element => targetElementIds == null || targetElementIds.Contains(element.Id))
                .Where(element => element?.Category != null)
                .Where(element => includeGroupMembers || element.GroupId == ElementId.InvalidElementId)
                .Where(element => !(element is Group))
                .Where(element => !(element is ModelLine))
                .Where(element => !(element is DirectShape))
                .ToList();
        }

        /// <summary>
        /// Computes one point per element in the coordinate system of each reference file and moves
        /// progress linearly from startProgress to endProgress. Elements without a usable location
        /// are dropped, so they are neither matched nor counted as unmatched later. Example: with 4
        /// elements between 10 and 30, progress after the second element is 10 + 20 * 2 / 4 = 20.
        /// </summary>
        private static List<LrpsElementLocation> GetElementLocations(
            Document doc,
            IReadOnlyList<Element> elements,
            IReadOnlyList<ReferenceData> referenceDataList,
            LrpsApplyReporter reporter,
            double startProgress,
            double endProgress)
        {
            var locations = new List<LrpsElementLocation>();

            if (elements == null || elements.Count == 0)
            {
                // Progress still jumps to the end of the range so the overall bar stays in step
                // with the later steps.
                reporter.SetProgress(endProgress);
                return locations;
            }

            for (int index = 0; index < elements.Count; index++)
            {
                var element = elements[index];

                // The model point is converted once for each reference file, into the coordinate
                // option that file was exported with.
                if (TryGetElementLocation(doc, element, CoordinateSystemOption.Internal, out var point))
                {
                    locations.Add(new LrpsElementLocation
                    {
                        ElementId = element.Id,
                        Points = referenceDataList
                            .Select(referenceData => ConvertPoint(doc, point, referenceData.CoordinateSystemOption))
                            .ToArray()
                    });
                }

                reporter.SetProgress(startProgress + ((endProgress - startProgress) * (index + 1) / elements.Count));
            }

            reporter.Report(
                LrpsStatusMessageKind.Info,
                "LRPS_ApplyStatusElementLocationsCollected",
                locations.Count);

            return locations;
        }

        /// <summary>
        /// Groups and assemblies use their insertion point when they have a LocationPoint. Every
        /// other element, and those two kinds without one, use the centre of the model bounding
        /// box; Min (0,0,0) and Max (10,4,3) give (5,2,1.5) before conversion. Returns false for
        /// null or invalid elements, for elements without a bounding box and when Revit throws
        /// InvalidOperationException.
        /// </summary>
        private static bool TryGetElementLocation(
            Document doc,
            Element element,
            CoordinateSystemOption coordinateSystemOption,
            out XYZ point)
        {
            point = null;

            if (element == null || element.Id == ElementId.InvalidElementId)
                return false;

            try
            {
                if (element is Group || element is AssemblyInstance)
                {
                    if (element.Location is LocationPoint groupLocation)
                    {
                        point = ConvertPoint(doc, groupLocation.Point, coordinateSystemOption);
                        return true;
                    }
                }

                // Passing null asks for the model bounding box rather than the box in a particular
                // view.
                var boundingBox = element.get_BoundingBox(null);

                if (boundingBox == null)
                    return false;

                var pointInModelCoordinates = (boundingBox.Min + boundingBox.Max) / 2.0;
                point = ConvertPoint(doc, pointInModelCoordinates, coordinateSystemOption);
                return true;
            }
            catch (Autodesk.Revit.Exceptions.InvalidOperationException)
            {
                return false;
            }
        }

        /// <summary>
        /// For every reference file, finds the volume that holds each element point and builds a
        /// per-element map from ParameterReference to the value and definition to write. Matching
        /// runs on a background task while this thread polls its progress; the LrpsSpatialPoint
        /// copies give that task plain coordinates instead of Revit objects. Files are visited in
        /// list order and the first value for a ParameterReference wins. Elements whose point lands
        /// in no volume add to stats.UnmatchedElementCount.
        /// </summary>
        private static Dictionary<ElementId, Dictionary<string, LrpsParameterAssignment>> CreateAssignments(
            IReadOnlyList<ReferenceData> referenceDataList,
            IReadOnlyList<LrpsElementLocation> elementLocations,
            LrpsApplyReporter reporter,
            double startProgress,
            double endProgress,
            LrpsApplyStats stats,
            System.Threading.CancellationToken cancellation = default)
        {
            var assignments = new Dictionary<ElementId, Dictionary<string, LrpsParameterAssignment>>();
            // Reference count times point count, at least 1 so the later division cannot divide by
            // zero when either side is empty. The multiplication is done in long to avoid int
            // overflow on large models.
            var totalWorkload = Math.Max((long)referenceDataList.Count * elementLocations.Count, 1);
            long processedWorkload = 0;
            var hasDuplicateAssignments = false;

            // One array of points per reference file, each in that file's coordinate system.
            var points = referenceDataList
                .Select((referenceData, referenceIndex) => elementLocations
                    .Select(location => location.Points[referenceIndex])
                    .Select(point => new LrpsSpatialPoint(point.X, point.Y, point.Z))
                    .ToArray())
                .ToArray();
            // LrpsMatchingProgress receives the total number of volumes and the number of
            // file-point pairs. Its Fraction drives the first 95% of this step's progress range.
            var progress = new LrpsMatchingProgress(
                referenceDataList.Sum(reference => (long)(reference.VolumeElementInfo?.Count ?? 0)),
                (long)referenceDataList.Count * elementLocations.Count);

            Logger.Write(
                $"LRPS spatial matching started. Elements: {elementLocations.Count}; " +
                $"reference files: {referenceDataList.Count}; available workers: {Environment.ProcessorCount}.");

            // A linked source lets the finally block stop the matcher on its own without
            // cancelling the caller's token.
            using var matchingCancellation =
                System.Threading.CancellationTokenSource.CreateLinkedTokenSource(cancellation);

            var matchingTask = TelretiaRuntime.Track(Task.Run(
                () => LrpsSpatialMatcher.Match(referenceDataList, points, progress, matchingCancellation.Token),
                matchingCancellation.Token));

            try
            {
                // Polls every 25 ms. Example: with range 40 to 80 and Fraction 0.5, the bar shows
                // 40 + 40 * 0.5 * 0.95 = 59.
                while (!matchingTask.IsCompleted)
                {
                    reporter.SetProgress(
                        startProgress +
                        ((endProgress - startProgress) * progress.Fraction * 0.95));

                    if (!matchingTask.IsCompleted)
                        System.Threading.Thread.Sleep(25);
                }
            }
            finally
            {
                // A still-running task is reached here only when the loop left through an
                // exception. The task is then cancelled and awaited, so it never outlives this
                // call.
                if (!matchingTask.IsCompleted)
                    matchingCancellation.Cancel();

                try
                {
                    // Observes the task's outcome. A cancellation caused by the linked source is
                    // expected here and swallowed; other faults propagate.
                    matchingTask.GetAwaiter().GetResult();
                }
                catch (OperationCanceledException)
                    when (matchingCancellation.IsCancellationRequested)
                {
                }
            }

            // Returns the result or rethrows the task's failure. The caller's token is checked
            // next, so an outer cancellation ends the run even if matching finished.
            var matchingResult = matchingTask.GetAwaiter().GetResult();
            cancellation.ThrowIfCancellationRequested();

            Logger.Write(
                $"LRPS spatial matching completed. Workers: {matchingResult.WorkerCount}; " +
                $"triangles: {matchingResult.TriangleCount}; " +
                $"reused references: {matchingResult.CacheHits}; " +
                $"skipped triangles: {matchingResult.SkippedTriangles}; " +
                $"preparation: {matchingResult.PreparationSeconds:F3}s; " +
                $"matching: {matchingResult.MatchingSeconds:F3}s.",
                matchingResult.SkippedTriangles > 0 ? LogLevel.Warning : LogLevel.Info);

            for (int referenceIndex = 0; referenceIndex < referenceDataList.Count; referenceIndex++)
            {
                var referenceData = referenceDataList[referenceIndex];
                // Lookup of this file's definitions by ParameterReference. Blank references are
                // ignored, and when a file repeats a reference the first definition is used.
                var parameterLookup = (referenceData.ParameterDefinitions ??
                        new List<telretia.Modules.LRPS.ParameterDefinition>())
                    .Where(definition => definition != null)
                    .Where(definition => !string.IsNullOrWhiteSpace(definition.ParameterReference))
                    .GroupBy(definition => definition.ParameterReference)
                    .ToDictionary(group => group.Key, group => group.First());

                for (int pointIndex = 0; pointIndex < elementLocations.Count; pointIndex++)
                {
                    cancellation.ThrowIfCancellationRequested();

                    var locationInfo = elementLocations[pointIndex];
                    processedWorkload++;
                    // VolumeIndexes is indexed first by file, then by point in elementLocations
                    // order. A negative index means the point lies in no volume of that file.
                    var volumeIndex = matchingResult.VolumeIndexes[referenceIndex][pointIndex];

                    var volumeInfo = volumeIndex >= 0 ? referenceData.VolumeElementInfo[volumeIndex] : null;

                    if (volumeInfo != null)
                    {
                        // The element gets an entry as soon as it sits in a volume, even when none
                        // of the volume's values pass the checks below. Such an element is
                        // therefore not counted as unmatched.
                        var elementAssignments = GetOrCreateElementAssignments(assignments, locationInfo.ElementId);

                        foreach (var valueReference in volumeInfo.ParameterValues ?? new List<ParameterValueReference>())
                        {
                            // Values without a reference, or whose reference has no definition in
                            // the same file, are skipped.
                            if (valueReference == null ||
                                string.IsNullOrWhiteSpace(valueReference.ParameterReference) ||
                                !parameterLookup.TryGetValue(valueReference.ParameterReference, out var parameterDefinition))
                            {
                                continue;
                            }

                            // On a key collision the value stored first, from an earlier file or
                            // volume, stays. Example: file 1 sets Zone to A and file 2 sets Zone
                            // to B, so A is written and the duplicate flag is set.
                            if (elementAssignments.ContainsKey(valueReference.ParameterReference))
                            {
                                hasDuplicateAssignments = true;
                                continue;
                            }

                            elementAssignments.Add(
                                valueReference.ParameterReference,
                                new LrpsParameterAssignment
                                {
                                    Definition = parameterDefinition,
                                    Value = valueReference.Value
                                });
                        }
                    }

                    // Progress is refreshed every 256 pairs and fills the last 5% of the range. At
                    // 512 of 1024 pairs with range 40 to 80 it shows 40 + 40 * (0.95 + 0.025) =
                    // 79.
                    if ((processedWorkload & 0xFF) == 0)
                    {
                        reporter.SetProgress(
                            startProgress +
                            ((endProgress - startProgress) * (0.95 + (0.05 * processedWorkload / totalWorkload))));
                    }
                }
            }

            // The counter grows by at most one per call, however many duplicates were seen.
            if (hasDuplicateAssignments)
            {
                stats.DuplicateAssignmentCount++;

                reporter.Report(
                    LrpsStatusMessageKind.Info,
                    "LRPS_ApplyStatusDuplicateAssignments");
            }

            // Counted by distinct element id, so an element located twice is counted once.
            stats.UnmatchedElementCount += elementLocations
                .Select(location => location.ElementId)
                .Distinct()
                .Count(elementId => !assignments.ContainsKey(elementId));

            reporter.Report(
                LrpsStatusMessageKind.Info,
                "LRPS_ApplyStatusAssignmentsCreated",
                assignments.Count);

            reporter.SetProgress(endProgress);

            return assignments;
        }

        /// <summary>
        /// Returns the per-element map, adding an empty one on first use so callers can always add
        /// to the result.
        /// </summary>
        private static Dictionary<string, LrpsParameterAssignment> GetOrCreateElementAssignments(
            Dictionary<ElementId, Dictionary<string, LrpsParameterAssignment>> assignments,
            ElementId elementId)
        {
            if (!assignments.TryGetValue(elementId, out var elementAssignments))
            {
                elementAssignments = new Dictionary<string, LrpsParameterAssignment>();
                assignments.Add(elementId, elementAssignments);
            }

            return elementAssignments;
        }

        /// <summary>
        /// Writes the prepared values element by element in the open transaction and counts written
        /// parameters and elements in stats. A missing target parameter produces one warning per
        /// parameter name and category. The ownership check runs only at an element's first real
        /// change; a locked element is then skipped whole and counts once in the warning. Unchanged
        /// values, read-only parameters and failed conversions are skipped without a status
        /// message.
        /// </summary>
        private static void WriteParameters(
            Document doc,
            Dictionary<ElementId, Dictionary<string, LrpsParameterAssignment>> assignments,
            LrpsApplyReporter reporter,
            double startProgress,
            double endProgress,
            LrpsApplyStats stats,
            bool overwriteExistingValues = true)
        {
            if (assignments == null || assignments.Count == 0)
            {
                reporter.SetProgress(endProgress);
                return;
            }

            int processedElements = 0;
            var skippedForOwnershipCount = 0;
            var unavailableParameterWarnings = new HashSet<string>();

            foreach (var assignment in assignments)
            {
                processedElements++;
                var element = doc.GetElement(assignment.Key);

                // The element may no longer exist, for example after a group rebuild. Progress
                // still advances.
                if (element == null)
                {
                    reporter.SetProgress(startProgress + ((endProgress - startProgress) * processedElements / assignments.Count));
                    continue;
                }

                var elementModified = false;
                var hasPendingWrite = false;

                foreach (var parameterAssignment in assignment.Value.Values)
                {
                    var parameterDefinition = parameterAssignment.Definition;
                    var targetParameter = GetTargetParameter(element, parameterDefinition);

                    if (targetParameter == null)
                    {
                        ReportUnavailableParameterOnce(element, parameterDefinition, unavailableParameterWarnings, reporter);
                        continue;
                    }

                    if (!TryGetChangedParameterValue(
                        targetParameter,
                        parameterAssignment.Value,
                        overwriteExistingValues,
                        out var newValue))
                    {
                        continue;
                    }

                    // hasPendingWrite limits the checkout query to once per element. Values that
                    // would not change never trigger it, and after the first write it is not
                    // repeated.
                    if (!hasPendingWrite && IsElementOwnedByOtherUser(doc, element.Id))
                    {
                        skippedForOwnershipCount++;
                        // break also drops the rest of this element's assignments.
                        break;
                    }

                    hasPendingWrite = true;

                    // A failed Set leaves elementModified false, so an element is counted only
                    // when at least one write succeeded.
                    if (TryWriteParameterValue(targetParameter, newValue))
                    {
                        stats.WrittenParameterCount++;
                        elementModified = true;
                    }
                }

                if (elementModified)
                    stats.WrittenElementCount++;

                reporter.SetProgress(startProgress + ((endProgress - startProgress) * processedElements / assignments.Count));
            }

            if (skippedForOwnershipCount > 0)
            {
                reporter.Report(
                    LrpsStatusMessageKind.Warning,
                    "LRPS_ApplyStatusLockedElementsSkipped",
                    skippedForOwnershipCount);
            }
        }

        /// <summary>
        /// Non-workshared documents and null ids are never treated as locked. Only OwnedByOtherUser
        /// returns true; every other checkout status returns false.
        /// </summary>
        private static bool IsElementOwnedByOtherUser(Document doc, ElementId elementId)
        {
            if (doc == null || !doc.IsWorkshared || elementId == null)
                return false;

            return WorksharingUtils.GetCheckoutStatus(doc, elementId) ==
                CheckoutStatus.OwnedByOtherUser;
        }

        /// <summary>
        /// Finds the element parameter a definition stands for. It tries, in order, the shared
        /// parameter by GUID, a scan of all parameters for a shared one with that GUID, the
        /// built-in parameter, and the first parameter with the definition's name. A shared
        /// definition whose GUID is absent can still match a same-named non-shared parameter in the
        /// last step. Returns null for null input or when nothing matches.
        /// </summary>
        private static Parameter GetTargetParameter(
            Element element,
            telretia.Modules.LRPS.ParameterDefinition definition)
        {
            if (element == null || definition == null)
                return null;

            if (definition.IsShared && definition.Guid != Guid.Empty)
            {
                var sharedParameter = element.get_Parameter(definition.Guid);

                if (sharedParameter != null)
                    return sharedParameter;

                foreach (Parameter parameter in element.Parameters)
                {
                    if (parameter != null &&
                        parameter.IsShared &&
                        parameter.GUID == definition.Guid)
                    {
                        return parameter;
                    }
                }
            }

            if (definition.BuiltInParameter.HasValue)
            {
                var builtInParameter = element.get_Parameter(definition.BuiltInParameter.Value);

                if (builtInParameter != null)
                    return builtInParameter;
            }

            return string.IsNullOrWhiteSpace(definition.ParameterName)
                ? null
                : element.LookupParameter(definition.ParameterName);
        }

        /// <summary>
        /// Deduplicates warnings by parameter name and category name joined by a pipe, so 500 walls
        /// that lack Zone produce one warning keyed Zone|Walls. The set lives for one
        /// WriteParameters call.
        /// </summary>
        private static void ReportUnavailableParameterOnce(
            Element element,
            telretia.Modules.LRPS.ParameterDefinition definition,
            HashSet<string> unavailableParameterWarnings,
            LrpsApplyReporter reporter)
        {
            var categoryName = element.Category?.Name ?? string.Empty;
            var parameterName = definition?.ParameterName ?? string.Empty;
            var warningKey = parameterName + "|" + categoryName;

            if (!unavailableParameterWarnings.Add(warningKey))
                return;

            reporter.Report(
                LrpsStatusMessageKind.Warning,
                "LRPS_ApplyStatusParameterUnavailable",
                parameterName,
                categoryName);
        }

        /// <summary>
        /// Returns true only when a differing value was written. A value that already matches also
        /// returns false, which is why FinishEditing compares the values before calling this.
        /// </summary>
        private static bool TrySetParameterValue(
            Parameter parameter,
            object value,
            bool overwriteExistingValues = true)
        {
            return TryGetChangedParameterValue(
                    parameter,
                    value,
                    overwriteExistingValues,
                    out var newValue) &&
                TryWriteParameterValue(parameter, newValue);
        }

        /// <summary>
        /// Writes a value produced by TryGetChangedParameterValue. The casts rely on that method
        /// having converted the value to int, double, string or ElementId for the same storage
        /// type. Exceptions from Set are logged and reported as false.
        /// </summary>
        private static bool TryWriteParameterValue(Parameter parameter, object newValue)
        {
            try
            {
                switch (parameter.StorageType)
                {
                    case StorageType.Integer:
                        return parameter.Set((int)newValue);
                    case StorageType.Double:
                        return parameter.Set((double)newValue);
                    case StorageType.String:
                        return parameter.Set((string)newValue);
                    case StorageType.ElementId:
                        return parameter.Set((ElementId)newValue);
                    default:
                        return false;
                }
            }
            catch (Exception ex)
            {
                Logger.Write(ex, LogLevel.Warning);
                return false;
            }
        }

        /// <summary>
        /// Converts the stored value to the parameter's storage type and reports whether writing it
        /// would change anything. Returns false for a missing or read-only parameter, a null value,
        /// a filled parameter when overwriting is off, an unsupported storage type and any
        /// conversion failure, which is logged. A number parameter without a value always counts as
        /// changed; for strings a null existing value equals an empty new one.
        /// </summary>
        private static bool TryGetChangedParameterValue(
            Parameter parameter,
            object value,
            bool overwriteExistingValues,
            out object newValue)
        {
            newValue = null;

            if (parameter == null || parameter.IsReadOnly || value == null)
                return false;

            if (!overwriteExistingValues && HasExistingParameterValue(parameter))
                return false;

            var normalizedValue = NormalizeJsonValue(value);

            try
            {
                switch (parameter.StorageType)
                {
                    case StorageType.Integer:
                        // Booleans become 1 or 0, so a Yes/No parameter accepts true and false
                        // from the JSON.
                        var intValue = ConvertToInteger(normalizedValue);
                        newValue = intValue;
                        return !parameter.HasValue || parameter.AsInteger() != intValue;

                    case StorageType.Double:
                        // No unit conversion is done. Parameter.Set(double) takes Revit internal
                        // units, so the exported number is written as it is.
                        var doubleValue = Convert.ToDouble(normalizedValue, CultureInfo.InvariantCulture);
                        newValue = doubleValue;
                        return !parameter.HasValue ||
                            Math.Abs(parameter.AsDouble() - doubleValue) > GeometryTolerance;

                    case StorageType.String:
                        // Strings are compared ordinally, so a change of letter case alone counts
                        // as a change.
                        var stringValue = Convert.ToString(normalizedValue, CultureInfo.InvariantCulture) ?? string.Empty;
                        var existingStringValue = parameter.HasValue ? parameter.AsString() ?? string.Empty : string.Empty;
                        newValue = stringValue;
                        return !string.Equals(existingStringValue, stringValue, StringComparison.Ordinal);

                    case StorageType.ElementId:
                        var elementIdValue = ConvertToElementId(normalizedValue);
                        var existingElementId = parameter.HasValue ? parameter.AsElementId() : ElementId.InvalidElementId;
                        newValue = elementIdValue;
                        // Ids are compared by numeric value rather than by object reference.
                        return existingElementId.ToLongValue() != elementIdValue.ToLongValue();

                    default:
                        return false;
                }
            }
            catch (Exception ex)
            {
                Logger.Write(ex, LogLevel.Warning);
                return false;
            }
        }

        /// <summary>
        /// Unwraps a Newtonsoft JValue to its underlying value, so type checks and Convert calls
        /// see a plain bool, number or string. Anything else passes through unchanged.
        /// </summary>
        private static object NormalizeJsonValue(object value)
        {
            return value is JValue jsonValue ? jsonValue.Value : value;
        }

        /// <summary>
        /// A string parameter holding an empty string counts as empty, so it is filled even with
        /// overwriting off. Any other parameter with HasValue counts as filled, including one
        /// holding zero.
        /// </summary>
        private static bool HasExistingParameterValue(Parameter parameter)
        {
            return parameter != null &&
                parameter.HasValue &&
                (parameter.StorageType != StorageType.String ||
                    !string.IsNullOrEmpty(parameter.AsString()));
        }

        /// <summary>
        /// Reads the raw value in its storage type; used to capture and compare group values. Null
        /// parameters and unsupported storage types give null.
        /// </summary>
        private static object GetParameterValue(Parameter parameter)
        {
            return parameter?.StorageType switch
            {
                StorageType.Integer => parameter.AsInteger(),
                StorageType.Double => parameter.AsDouble(),
                StorageType.String => parameter.AsString(),
                StorageType.ElementId => parameter.AsElementId(),
                _ => null
            };
        }

        /// <summary>
        /// Booleans map to 1 and 0. Everything else goes through Convert.ToInt32 with the invariant
        /// culture, which rounds doubles to the nearest even integer (2.5 gives 2, 3.5 gives 4). It
        /// throws on non-numeric text or overflow, and the caller catches those failures.
        /// </summary>
        private static int ConvertToInteger(object value)
        {
            if (value is bool boolValue)
                return boolValue ? 1 : 0;

            return Convert.ToInt32(value, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Accepts numbers or numeric text through Convert.ToInt64 and builds the ElementId from
        /// that value cast to int.
        /// </summary>
        private static ElementId ConvertToElementId(object value)
        {
            long id = Convert.ToInt64(value, CultureInfo.InvariantCulture);
            return new ElementId((int)id);
        }

        /// <summary>
        /// Expresses a model point in the coordinate system the reference data was exported in.
        /// Project subtracts the project base point position and SurveyPoint subtracts the survey
        /// point position; with the base point at (100,50,0), an element at (110,52,3) becomes
        /// (10,2,3). Shared goes through the active project location. A null point becomes the
        /// origin, and unknown options leave the point as it is.
        /// </summary>
        private static XYZ ConvertPoint(
            Document doc,
            XYZ point,
            CoordinateSystemOption coordinateSystemOption)
        {
            if (point == null)
                return XYZ.Zero;

            switch (coordinateSystemOption)
            {
                case CoordinateSystemOption.Internal:
                    return point;

                case CoordinateSystemOption.Project:
                    return point - GetProjectBasePointPosition(doc);

                case CoordinateSystemOption.Shared:
                    return ConvertToSharedCoordinates(doc, point);

                case CoordinateSystemOption.SurveyPoint:
                    return point - GetSurveyPointPosition(doc);

                default:
                    return point;
            }
        }

        /// <summary>
        /// Takes the east-west, north-south and elevation values that
        /// ProjectLocation.GetProjectPosition returns for the point in the active project location.
        /// </summary>
        private static XYZ ConvertToSharedCoordinates(Document doc, XYZ point)
        {
            var projectLocation = doc.ActiveProjectLocation;
            var projectPosition = projectLocation.GetProjectPosition(point);

            return new XYZ(
                projectPosition.EastWest,
                projectPosition.NorthSouth,
                projectPosition.Elevation);
        }

        /// <summary>
        /// Uses the first project base point instance, found by category. When there is none the
        /// origin is used, which leaves Project points unchanged.
        /// </summary>
        private static XYZ GetProjectBasePointPosition(Document doc)
        {
            var projectBasePoint = new FilteredElementCollector(doc)
                .OfCategory(BuiltInCategory.OST_ProjectBasePoint)
                .WhereElementIsNotElementType()
                .FirstElement() as BasePoint;

            return projectBasePoint?.Position ?? XYZ.Zero;
        }

        /// <summary>
        /// Picks the first BasePoint whose IsShared flag is set. Without one the origin is used.
        /// </summary>
        private static XYZ GetSurveyPointPosition(Document doc)
        {
            var surveyPoint = new FilteredElementCollector(doc)
                .OfClass(typeof(BasePoint))
                .Cast<BasePoint>()
                .FirstOrDefault(basePoint => basePoint.IsShared);

            return surveyPoint?.Position ?? XYZ.Zero;
        }

        #endregion

        /// <summary>
        /// Runs a full manual apply and returns Succeeded, Cancelled or Failed, sending progress
        /// and localized status to the optional callbacks. Argument checks and reading of stored
        /// files happen before any transaction. All model changes run in one callback that
        /// ExecuteWithOwnershipRetry may run up to three times, each time on a rolled-back model
        /// with more ids excluded. Cancellation is checked between steps, and a cancellation from
        /// the linked source ends in a rollback and Cancelled.
        /// </summary>
        internal static UIResult Apply(
            Document doc,
            LrpsApplyOptions options,
            Action<string, LrpsStatusMessageKind> appendStatus = null,
            Action<double> setProgress = null)
        {
            var reporter = new LrpsApplyReporter(appendStatus, setProgress);
            var stopwatch = Stopwatch.StartNew();

            if (doc == null)
            {
                Logger.Write("LRPS apply failed because the document is null.", LogLevel.Error);

                reporter.Report(
                    LrpsStatusMessageKind.Error,
                    "LRPS_ApplyStatusNoDocument");

                return UIResult.Failed;
            }

            if (options == null)
            {
                Logger.Write("LRPS apply failed because the options are null.", LogLevel.Error);

                reporter.Report(
                    LrpsStatusMessageKind.Error,
                    "LRPS_ApplyStatusFailed");

                return UIResult.Failed;
            }

            // Either the caller's token or the runtime-wide token cancels the run.
            using var operationCancellation = System.Threading.CancellationTokenSource.CreateLinkedTokenSource(
                options.Cancellation,
                TelretiaRuntime.Cancellation);

            try
            {
                operationCancellation.Token.ThrowIfCancellationRequested();
                reporter.SetProgress(0);
                HashSet<ElementId> targetElementIds = null;

                // With OnlyActiveView the run is restricted to non-type elements visible in the
                // active view. A view that can't be used for element collection stops the run as
                // Cancelled.
                if (options.OnlyActiveView)
                {
                    var activeView = doc.ActiveView;

                    if (activeView == null ||
                        !FilteredElementCollector.IsViewValidForElementIteration(doc, activeView.Id))
                    {
                        reporter.Report(
                            LrpsStatusMessageKind.Warning,
                            "LRPS_ApplyStatusInvalidView");

                        return UIResult.Cancelled;
                    }

                    targetElementIds = new FilteredElementCollector(doc, activeView.Id)
                        .WhereElementIsNotElementType()
                        .ToElementIds()
                        .ToHashSet();
                }

                Logger.Write(
                    $"LRPS manual apply options. Overwrite existing values: {options.OverwriteExistingValues}; " +
                    $"active view only: {options.OnlyActiveView}.");

                reporter.Report(
                    LrpsStatusMessageKind.Info,
                    "LRPS_ApplyStatusLoadingReferenceFiles");
                // The result is discarded. The call makes the run fail early with
                // ReferenceFileStatesLoadException when the stored order and activation data can't
                // be read.
                ReadReferenceFileStates(doc);
                // Explicit paths in the options decide the order; without them the order stored in
                // the model is used.
                var referenceFilePaths =
                    options.ReferenceFilePaths?.Count > 0 ? options.ReferenceFilePaths : ReadReferenceFileOrder(doc);
                var storedReferenceFiles = OrderStoredReferenceFiles(
                    ReadStoredReferenceFiles(doc),
                    referenceFilePaths);

                // With LimitToReferenceFilePaths, only stored files whose names appear in the
                // options are kept, compared by file name without case. An empty or null list then
                // keeps none, and the run stops below.
                if (options.LimitToReferenceFilePaths)
                {
                    var referenceFileNameSet = new HashSet<string>(
                        NormalizeReferenceFileOrder(options.ReferenceFilePaths),
                        StringComparer.OrdinalIgnoreCase);

                    storedReferenceFiles = storedReferenceFiles
                        .Where(referenceFile => referenceFileNameSet.Contains(referenceFile.FileName ?? string.Empty))
                        .ToList();
                }

                if (!storedReferenceFiles.Any())
                {
                    reporter.Report(
                        LrpsStatusMessageKind.Warning,
                        "LRPS_ApplyStatusNoStoredReferenceFiles");

                    return UIResult.Cancelled;
                }

                // referenceDataList keeps the order computed above, and that order decides which
                // file wins when two assign the same parameter.
                var referenceDataList = storedReferenceFiles
                    .Select(referenceFile => referenceFile.ReferenceData)
                    .Where(referenceData => referenceData != null)
                    .ToList();
                // This second ordering changes only storedReferenceFiles, which from here on is
                // used only for counts in the report and log.
                storedReferenceFiles = OrderStoredReferenceFiles(
                    storedReferenceFiles,
                    options.ReferenceFilePaths);

                if (!referenceDataList.Any())
                {
                    reporter.Report(
                        LrpsStatusMessageKind.Warning,
                        "LRPS_ApplyStatusNoValidReferenceFiles");

                    return UIResult.Cancelled;
                }

                var referenceCategories = GetReferenceCategories(referenceDataList);
                var processGroups = options.IncludeGroups;
                // Group-level values are written only when some reference file lists the model
                // group category.
                var processGroupParameters = referenceCategories.Contains(BuiltInCategory.OST_IOSModelGroups);

                reporter.Report(
                    LrpsStatusMessageKind.Success,
                    "LRPS_ApplyStatusReferenceFilesLoaded",
                    storedReferenceFiles.Count);

                reporter.SetProgress(LrpsApplyProgress.References.End);

                LrpsApplyStats stats = null;
                var changedSharedParameterCount = 0;

                // The callback runs again after an ownership rollback. It therefore recomputes
                // everything from the model and resets its counters, and every step must leave out
                // the ids passed in.
                var committedModel = ExecuteWithOwnershipRetry(
                    doc,
                    i18n.GetString("LRPS_ApplyTransactionName"),
                    reporter,
                    (ownershipExcludedIds, ownershipFailures) =>
                {
                    operationCancellation.Token.ThrowIfCancellationRequested();
                    // Reset because a rolled-back attempt leaves its count behind.
                    changedSharedParameterCount = 0;

                    if (options.CreateMissingSharedParameters)
                    {
                        reporter.Report(
                            LrpsStatusMessageKind.Info,
                            "LRPS_ApplyStatusSharedParameters");

                        changedSharedParameterCount = EnsureSharedParameters(doc, referenceDataList);

                        reporter.Report(
                            LrpsStatusMessageKind.Success,
                            "LRPS_ApplyStatusSharedParametersDone",
                            changedSharedParameterCount);
                    }

                    reporter.SetProgress(LrpsApplyProgress.SharedParameters.End);

                    var groupEditSessions = new List<LrpsGroupEditSession>();
                    // Groups that will receive their own values in the group pass. This needs both
                    // group processing and the group category, respects the view filter and leaves
                    // out excluded ids.
                    var groupElementIds = processGroups && processGroupParameters
                        ? new FilteredElementCollector(doc)
                            .OfClass(typeof(Group))
                            .Cast<Group>()
                            .Where(group => targetElementIds == null || targetElementIds.Contains(group.Id))
                            .Where(group => !ownershipExcludedIds.Contains(group.Id))
                            .Select(group => group.Id)
                            .ToHashSet()
                        : new HashSet<ElementId>();

                    if (!processGroups && HasGroups(doc))
                    {
                        reporter.Report(
                            LrpsStatusMessageKind.Warning,
                            "LRPS_ApplyStatusGroupsSkipped");
                    }

                    // Group instances are located and written in the later group pass, so their
                    // category is removed from member collection.
                    var categoriesWithoutGroups = referenceCategories
                        .Where(category => category != BuiltInCategory.OST_IOSModelGroups)
                        .ToHashSet();

                    reporter.Report(
                        LrpsStatusMessageKind.Info,
                        "LRPS_ApplyStatusCollectElements",
                        categoriesWithoutGroups.Count);

                    // processGroups also serves as includeGroupMembers. With group processing off,
                    // elements inside groups are not collected at all.
                    var targetElements = CollectModelElements(
                        doc,
                        categoriesWithoutGroups,
                        processGroups,
                        targetElementIds)
                        .Where(element => !ownershipExcludedIds.Contains(element.Id))
                        .ToList();

                    reporter.Report(
                        LrpsStatusMessageKind.Success,
                        "LRPS_ApplyStatusElementsCollected",
                        targetElements.Count);

                    reporter.SetProgress(LrpsApplyProgress.CollectElements.End);

                    // A fresh stats object for each attempt, so only the committed attempt's
                    // counts are reported.
                    stats = new LrpsApplyStats();

                    if (targetElements.Any())
                    {
                        reporter.Report(
                            LrpsStatusMessageKind.Info,
                            "LRPS_ApplyStatusGetElementLocations");

                        var elementLocations = GetElementLocations(
                            doc,
                            targetElements,
                            referenceDataList,
                            reporter,
                            LrpsApplyProgress.ElementLocations.Start,
                            LrpsApplyProgress.ElementLocations.End);

                        reporter.Report(
                            LrpsStatusMessageKind.Info,
                            "LRPS_ApplyStatusAssignParameterValues");

                        var assignments = CreateAssignments(
                            referenceDataList,
                            elementLocations,
                            reporter,
                            LrpsApplyProgress.AssignValues.Start,
                            LrpsApplyProgress.AssignValues.End,
                            stats,
                            operationCancellation.Token);

                        // Groups are dissolved only after the assignments exist, so only groups
                        // around elements that will really change are taken apart.
                        if (processGroups)
                        {
                            // Every definition from every file goes to the sessions, so existing
                            // group values for these parameters survive the rebuild.
                            var groupParameters = referenceDataList
                                .SelectMany(data => data.ParameterDefinitions ?? new List<telretia.Modules.LRPS.ParameterDefinition>())
                                .ToList();

                            groupEditSessions = DissolveGroups(
                                doc,
                                reporter,
                                assignments,
                                targetElementIds,
                                groupParameters,
                                options.OverwriteExistingValues);
                        }

                        reporter.SetProgress(LrpsApplyProgress.DissolveGroups.End);

                        reporter.Report(
                            LrpsStatusMessageKind.Info,
                            "LRPS_ApplyStatusWriteParameters");

                        WriteParameters(
                            doc,
                            assignments,
                            reporter,
                            LrpsApplyProgress.WriteValues.Start,
                            LrpsApplyProgress.WriteValues.End,
                            stats,
                            options.OverwriteExistingValues);
                    }
                    else
                    {
                        reporter.Report(
                            LrpsStatusMessageKind.Warning,
                            "LRPS_ApplyStatusNoModelElements");

                        reporter.SetProgress(LrpsApplyProgress.WriteValues.End);
                    }

                    var recreatedGroupIdsByOriginal = new Dictionary<ElementId, ElementId>();

                    if (processGroups && groupEditSessions.Any())
                    {
                        reporter.Report(
                            LrpsStatusMessageKind.Info,
                            "LRPS_ApplyStatusRecreateGroups");

                        // Sessions finish in reverse order, inner groups first. Each rebuilt
                        // group's id is recorded, so an outer group, whose member list still holds
                        // the inner group's old id, is rebuilt around the new instance.
                        for (int index = 0; index < groupEditSessions.Count; index++)
                        {
                            var session = groupEditSessions[groupEditSessions.Count - 1 - index];
                            var recreatedGroup = session.FinishEditing(recreatedGroupIdsByOriginal);
                            recreatedGroupIdsByOriginal.Add(session.OriginalGroupId, recreatedGroup.Id);
                            // Failures reported on the rebuilt group or its type are mapped back
                            // to the original ids, which are the ones that exist again after a
                            // rollback.
                            ownershipFailures.RegisterReplacement(recreatedGroup.Id, session.OriginalGroupId);
                            ownershipFailures.RegisterReplacement(recreatedGroup.GroupType.Id, session.OriginalGroupTypeId);

                            // Keeps the group pass pointed at the rebuilt instance when the
                            // original group was due for group values.
                            if (groupElementIds.Remove(session.OriginalGroupId))
                                groupElementIds.Add(recreatedGroup.Id);

                            reporter.SetProgress(
                                LrpsApplyProgress.RecreateGroups.Start +
                                (LrpsApplyProgress.RecreateGroups.End - LrpsApplyProgress.RecreateGroups.Start) *
                                (index + 1) / groupEditSessions.Count);
                        }

                        reporter.Report(
                            LrpsStatusMessageKind.Success,
                            "LRPS_ApplyStatusGroupsRecreated",
                            groupEditSessions.Count);
                    }

                    reporter.SetProgress(LrpsApplyProgress.RecreateGroups.End);

                    // Group pass: groups are located by their insertion point, matched against the
                    // same reference data and written like elements, adding to the same stats.
                    if (processGroupParameters && groupElementIds.Any())
                    {
                        reporter.Report(
                            LrpsStatusMessageKind.Info,
                            "LRPS_ApplyStatusWriteGroupParameters");

                        var groupLocations = GetElementLocations(
                            doc,
                            groupElementIds.Select(doc.GetElement).Where(group => group != null).ToList(),
                            referenceDataList,
                            reporter,
                            LrpsApplyProgress.GroupLocations.Start,
                            LrpsApplyProgress.GroupLocations.End);

                        var groupAssignments = CreateAssignments(
                            referenceDataList,
                            groupLocations,
                            reporter,
                            LrpsApplyProgress.AssignGroupValues.Start,
                            LrpsApplyProgress.AssignGroupValues.End,
                            stats,
                            operationCancellation.Token);

                        WriteParameters(
                            doc,
                            groupAssignments,
                            reporter,
                            LrpsApplyProgress.WriteGroupValues.Start,
                            LrpsApplyProgress.WriteGroupValues.End,
                            stats,
                            options.OverwriteExistingValues);
                    }

                    reporter.SetProgress(LrpsApplyProgress.Commit.Start);
                    // Last cancellation check before ExecuteWithOwnershipRetry commits; cancelling
                    // here still rolls everything back.
                    operationCancellation.Token.ThrowIfCancellationRequested();
                });

                // False means ownership conflicts remained after the retries, and
                // ExecuteWithOwnershipRetry has already reported that.
                if (!committedModel)
                    return UIResult.Failed;

                stopwatch.Stop();
                reporter.SetProgress(100);

                // stats holds the counts of the last, committed attempt.
                reporter.Report(
                    LrpsStatusMessageKind.Success,
                    "LRPS_ApplyStatusFinishedDetails",
                    stats.WrittenParameterCount,
                    stats.WrittenElementCount,
                    stopwatch.Elapsed.ToString(@"mm\:ss\.fff", CultureInfo.InvariantCulture),
                    stats.UnmatchedElementCount);

                Logger.Write(
                    $"LRPS apply completed. Reference files: {storedReferenceFiles.Count}; " +
                    $"elements: {stats.WrittenElementCount}; parameters: {stats.WrittenParameterCount}; " +
                    $"elements without a matching volume: {stats.UnmatchedElementCount}; " +
                    $"shared parameter changes: {changedSharedParameterCount}; duration: " +
                    $"{stopwatch.Elapsed.ToString(@"mm\:ss\.fff", CultureInfo.InvariantCulture)}.");

                return UIResult.Succeeded;
            }
            catch (OperationCanceledException) when (operationCancellation.IsCancellationRequested)
            {
                // Reached only for cancellations from the linked source. Any other
                // OperationCanceledException is handled by the general failure branch below.
                Logger.Write("LRPS apply cancelled; no staged model changes were committed.");

                reporter.Report(
                    LrpsStatusMessageKind.Info,
                    "LRPS_ApplyStatusCancelled");

                return UIResult.Cancelled;
            }
            catch (Exception ex)
            {
                Logger.Write(ex, LogLevel.Error);

                // An unreadable order and activation store gets its own message, so the user can
                // tell it apart from other failures.
                reporter.Report(
                    LrpsStatusMessageKind.Error,
                    ex is ReferenceFileStatesLoadException
                        ? "LRPS_ReferenceStatesLoadBlocked"
                        : "LRPS_ApplyStatusFailed");

                return UIResult.Failed;
            }
        }

        #region Embedded reference storage

        /// <summary>
        /// Fixed GUIDs that Schema.Lookup uses to find the two extensible storage schemas. The data
        /// already stored in a model is reachable only under these values.
        /// </summary>
        private static readonly Guid ReferenceFileSchemaGuid =
            new Guid("B5E93A91-9E4E-4C4A-91DE-0C4F88E24D62");

        private static readonly Guid ReferenceFileOrderSchemaGuid =
            new Guid("0D0EF7E3-B7AE-49F7-8E10-95BCB0344E66");

        /// <summary>
        /// Returns preview data for the named stored files from the per-document cache, matched by
        /// name without case. Each entry carries the file's coordinate option and the transform
        /// from GetPreviewTransform. Files without reference data and names that are not stored are
        /// left out. Volumes refers to the ReferenceData's own list.
        /// </summary>
        internal static IReadOnlyList<LrpsPreviewSource> GetPreviewSources(Document document, IReadOnlyList<string> fileNames)
        {
            var names = new HashSet<string>(fileNames ?? Array.Empty<string>(), StringComparer.OrdinalIgnoreCase);
            return GetCachedStoredReferenceFiles(document)
                .Where(file => file.ReferenceData != null && names.Contains(file.FileName))
                .Select(file => new LrpsPreviewSource
                {
                    FileName = file.FileName,
                    CoordinateSystem = file.ReferenceData.CoordinateSystemOption,
                    Transform = GetPreviewTransform(document, file.ReferenceData.CoordinateSystemOption),
                    Volumes = file.ReferenceData.VolumeElementInfo
                }).ToArray();
        }

        /// <summary>
        /// Builds the affine transform that ConvertPoint applies by converting the origin and the
        /// three unit axes. It returns the inverse as twelve numbers: the X, Y and Z bases, then
        /// the origin. The inverse maps exported coordinates back into internal coordinates.
        /// Example: with Project and the base point at (100,50,0), the forward origin is
        /// (-100,-50,0) with unit axes, so the returned origin is (100,50,0).
        /// </summary>
        internal static double[] GetPreviewTransform(Document document, CoordinateSystemOption coordinateSystem)
        {
            var origin = ConvertPoint(document, XYZ.Zero, coordinateSystem);

            // Revit Transform objects are disposable, hence the using declarations.
            using var transform = Transform.Identity;
            transform.Origin = origin;
            transform.BasisX = ConvertPoint(document, XYZ.BasisX, coordinateSystem) - origin;
            transform.BasisY = ConvertPoint(document, XYZ.BasisY, coordinateSystem) - origin;
            transform.BasisZ = ConvertPoint(document, XYZ.BasisZ, coordinateSystem) - origin;

            using var inverseTransform = transform.Inverse;

            return new[]
            {
                inverseTransform.BasisX.X, inverseTransform.BasisX.Y, inverseTransform.BasisX.Z,
                inverseTransform.BasisY.X, inverseTransform.BasisY.Y, inverseTransform.BasisY.Z,
                inverseTransform.BasisZ.X, inverseTransform.BasisZ.Y, inverseTransform.BasisZ.Z,
                inverseTransform.Origin.X, inverseTransform.Origin.Y, inverseTransform.Origin.Z
            };
        }

        /// <summary>
        /// Builds the list shown to the user: stored files ordered by the saved states. Errors from
        /// reading the states or the stored content propagate, while a null document gives an empty
        /// list. FilePath is set to the file name because stored files keep no path.
        /// </summary>
        internal static IReadOnlyList<LrpsReferenceFileViewModel> GetReferenceFiles(Document doc)
        {
            if (doc == null)
            {
                Logger.Write("LRPS reference file loading skipped because the document is null.", LogLevel.Warning);
                return Array.Empty<LrpsReferenceFileViewModel>();
            }

            var referenceFileStates = ReadReferenceFileStates(doc);
            var activeStateByFileName = CreateReferenceFileActiveStateLookup(referenceFileStates);

            var orderedStoredReferenceFiles = OrderStoredReferenceFiles(
                ReadStoredReferenceFiles(doc),
                referenceFileStates.Select(referenceFileState => referenceFileState.FileName).ToList());

            var referenceFiles = orderedStoredReferenceFiles
                .Select(referenceFile =>
                {
                    // A file with no state entry counts as active.
                    var isActive = !activeStateByFileName.TryGetValue(
                        referenceFile.FileName ?? string.Empty,
                        out var activeState) || activeState;

                    // A default DateTime means the export carried no date, and it is shown as
                    // blank text.
                    return new LrpsReferenceFileViewModel
                    {
                        DisplayName = Path.GetFileNameWithoutExtension(referenceFile.FileName),
                        FileName = referenceFile.FileName,
                        FilePath = referenceFile.FileName,
                        DateTimeText = referenceFile.ReferenceData.DateTime == default(DateTime)
                            ? string.Empty
                            : referenceFile.ReferenceData.DateTime.ToString("g", CultureInfo.CurrentCulture),
                        UserName = referenceFile.ReferenceData.UserName ?? string.Empty,
                        IsActive = isActive
                    };
                })
                .ToList();

            Logger.Write(
                $"LRPS stored reference files loaded: {referenceFiles.Count}",
                LogLevel.Debug);

            return referenceFiles;
        }

        /// <summary>
        /// Creates options for a run limited to the files marked active, in their stored order,
        /// with group processing and shared parameter creation on. When no file is active the list
        /// is empty, and Apply stops with the no-stored-files warning.
        /// </summary>
        internal static LrpsApplyOptions CreateApplyOptions(Document doc)
        {
            var activeReferenceFilePaths = GetReferenceFiles(doc)
                .Where(referenceFile => referenceFile.IsActive)
                .Select(referenceFile => referenceFile.FileName)
                .Where(fileName => !string.IsNullOrWhiteSpace(fileName))
                .ToList();

            return new LrpsApplyOptions
            {
                ReferenceFilePaths = activeReferenceFilePaths,
                LimitToReferenceFilePaths = true,
                IncludeGroups = true,
                CreateMissingSharedParameters = true
            };
        }

        /// <summary>
        /// Saves the order and active flags in a transaction of its own. A
        /// ReferenceFileStatesLoadException, raised when the states already stored can't be read,
        /// is rethrown after rollback so the caller can block the action. Other failures are logged
        /// and return Failed.
        /// </summary>
        internal static UIResult SaveReferenceFileStates(
            Document doc,
            IReadOnlyList<LrpsReferenceFileState> referenceFileStates)
        {
            if (doc == null)
            {
                Logger.Write(
                    "LRPS reference file state save failed because the document is null.",
                    LogLevel.Error);

                return UIResult.Failed;
            }

            using var transaction = new Transaction(doc, i18n.GetString("LRPS_SaveReferenceFileStateTransactionName"));

            try
            {
                if (transaction.Start() != TransactionStatus.Started)
                    throw new InvalidOperationException("LRPS reference file transaction could not be started.");

                SaveReferenceFileStatesInOpenTransaction(doc, referenceFileStates);

                if (transaction.Commit() != TransactionStatus.Committed)
                    throw new InvalidOperationException("LRPS reference file transaction was not committed.");

                Logger.Write("LRPS reference file state saved.");

                return UIResult.Succeeded;
            }
            catch (Exception ex)
            {
                if (transaction.GetStatus() == TransactionStatus.Started)
                    transaction.RollBack();

                if (ex is ReferenceFileStatesLoadException)
                    throw;

                Logger.Write(ex, LogLevel.Error);
                return UIResult.Failed;
            }
        }

        /// <summary>
        /// True only for an existing file with a .json extension, case ignored. The content is
        /// checked separately.
        /// </summary>
        internal static bool IsReferenceFilePath(string filePath)
        {
            return !string.IsNullOrWhiteSpace(filePath) &&
                File.Exists(filePath) &&
                string.Equals(
                    Path.GetExtension(filePath),
                    JsonFileExtension,
                    StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Single-file form of AddReferenceFiles with the same results.
        /// </summary>
        internal static UIResult AddReferenceFile(Document doc, string sourceFilePath)
        {
            return AddReferenceFiles(doc, new[] { sourceFilePath });
        }

        /// <summary>
        /// Imports JSON reference files into the model. Each file is validated by parsing before
        /// any transaction starts. Valid files are stored gzip-compressed and base64-encoded,
        /// replace any stored file with the same name, and are appended to the order list. One
        /// invalid file makes the result Cancelled while the valid ones are still committed; when
        /// none is valid nothing is written.
        /// </summary>
        internal static UIResult AddReferenceFiles(Document doc, IReadOnlyList<string> sourceFilePaths)
        {
            if (doc == null)
            {
                Logger.Write(
                    "LRPS reference file add failed because the document is null.",
                    LogLevel.Error);

                return UIResult.Failed;
            }

            if (sourceFilePaths == null || sourceFilePaths.Count == 0)
            {
                Logger.Write(
                    "LRPS reference file add skipped because no source file paths were supplied.",
                    LogLevel.Warning);

                return UIResult.Cancelled;
            }

            var storedReferenceFiles = new List<(string FileName, string Base64Content, ReferenceData ReferenceData)>();
            var result = UIResult.Succeeded;

            foreach (var sourceFilePath in sourceFilePaths)
            {
                if (string.IsNullOrWhiteSpace(sourceFilePath))
                    continue;

                if (!IsReferenceFilePath(sourceFilePath))
                {
                    Logger.Write(
                        $"LRPS reference file add skipped because the file is not a valid LRPS JSON path: {sourceFilePath}",
                        LogLevel.Warning);

                    result = UIResult.Cancelled;
                    continue;
                }

                var fileBytes = File.ReadAllBytes(sourceFilePath);

                if (!TryReadReferenceData(fileBytes, out var referenceData))
                {
                    Logger.Write(
                        $"LRPS reference file add skipped because the file content is not compatible: {sourceFilePath}",
                        LogLevel.Warning);

                    result = UIResult.Cancelled;
                    continue;
                }

                // The text is read again from the same bytes, which may be gzip or may start with
                // a byte order mark, and then recompressed. The stored form is therefore always
                // gzip.
                var referenceDataJson = ReadReferenceDataJson(fileBytes);
                var compressedReferenceData = CompressReferenceDataJson(referenceDataJson);

                storedReferenceFiles.Add((
                    Path.GetFileName(sourceFilePath),
                    Convert.ToBase64String(compressedReferenceData),
                    referenceData));
            }

            if (storedReferenceFiles.Count == 0)
            {
                Logger.Write(
                    "LRPS reference file add skipped because no valid reference files were supplied.",
                    LogLevel.Warning);

                return UIResult.Cancelled;
            }

            // Looked up or built once before the transaction, and the same schema object serves
            // every file in the loop.
            var schema = GetOrCreateReferenceFileSchema();

            using var transaction = new Transaction(doc, i18n.GetString("LRPS_AddReferenceFileTransactionName"));

            try
            {
                if (transaction.Start() != TransactionStatus.Started)
                    throw new InvalidOperationException("LRPS reference file transaction could not be started.");

                // Reading the states first aborts the import before any storage is deleted when
                // the stored order data can't be parsed.
                ReadReferenceFileStates(doc);

                foreach (var referenceFile in storedReferenceFiles)
                {
                    var fileName = referenceFile.FileName;
                    var base64Content = referenceFile.Base64Content;
                    var referenceData = referenceFile.ReferenceData;

                    // Storage for a file with the same name, compared without case, is deleted
                    // first, so a reimport replaces the content instead of adding a second copy.
                    var existingStorages = GetReferenceFileDataStorages(doc, schema)
                        .Where(dataStorage => HasFileName(dataStorage, schema, fileName))
                        .ToList();

                    foreach (var existingStorage in existingStorages)
                        doc.Delete(existingStorage.Id);

                    var dataStorage = DataStorage.Create(doc);
                    var entity = new Entity(schema);
                    entity.Set(schema.GetField(FileNameFieldName), fileName);
                    entity.Set(schema.GetField(FileContentBase64FieldName), base64Content);
                    entity.Set(
                        schema.GetField(ImportedAtUtcFieldName),
                        DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture));
                    // ExportedAtUtc keeps the export time from the file in round-trip format;
                    // ImportedAtUtc is the current UTC time.
                    entity.Set(
                        schema.GetField(ExportedAtUtcFieldName),
                        referenceData.DateTime.ToString("O", CultureInfo.InvariantCulture));
                    entity.Set(schema.GetField(UserNameFieldName), referenceData.UserName ?? string.Empty);
                    dataStorage.SetEntity(entity);
                    // The name is added to the order list only when missing, so a reimported file
                    // keeps its place and active flag.
                    AddReferenceFileOrderEntryInOpenTransaction(doc, fileName);

                    Logger.Write($"LRPS reference file staged in model: {fileName}", LogLevel.Debug);
                }

                if (transaction.Commit() != TransactionStatus.Committed)
                    throw new InvalidOperationException("LRPS reference file transaction was not committed.");

                // The skipped count includes blank and invalid paths alike.
                Logger.Write(
                    $"LRPS reference file import committed. Stored: {storedReferenceFiles.Count}; " +
                    $"Skipped: {sourceFilePaths.Count - storedReferenceFiles.Count}.",
                    result == UIResult.Succeeded ? LogLevel.Info : LogLevel.Warning);

                return result;
            }
            catch (Exception ex)
            {
                if (transaction.GetStatus() == TransactionStatus.Started)
                    transaction.RollBack();

                if (ex is ReferenceFileStatesLoadException)
                    throw;

                Logger.Write(ex, LogLevel.Error);
                return UIResult.Failed;
            }
        }

        /// <summary>
        /// Deletes every storage whose file name matches, case ignored, and drops the name from the
        /// order list in one transaction. A missing schema or storage returns Cancelled without
        /// starting a transaction. The in-memory cache is not touched here.
        /// </summary>
        internal static UIResult RemoveReferenceFile(
            Document doc,
            LrpsReferenceFileViewModel referenceFile)
        {
            if (doc == null)
            {
                Logger.Write(
                    "LRPS reference file removal failed because the document is null.",
                    LogLevel.Error);

                return UIResult.Failed;
            }

            if (referenceFile == null || string.IsNullOrWhiteSpace(referenceFile.FileName))
            {
                Logger.Write(
                    "LRPS reference file removal skipped because no reference file was supplied.",
                    LogLevel.Warning);

                return UIResult.Cancelled;
            }

            var schema = Schema.Lookup(ReferenceFileSchemaGuid);

            if (schema == null)
            {
                Logger.Write(
                    "LRPS reference file removal skipped because the schema does not exist.",
                    LogLevel.Warning);

                return UIResult.Cancelled;
            }

            var existingStorages = GetReferenceFileDataStorages(doc, schema)
                .Where(dataStorage => HasFileName(dataStorage, schema, referenceFile.FileName))
                .ToList();

            if (!existingStorages.Any())
            {
                Logger.Write(
                    $"LRPS reference file removal skipped because the file was not found in model storage: " +
                    $"{referenceFile.FileName}",
                    LogLevel.Warning);

                return UIResult.Cancelled;
            }

            using var transaction = new Transaction(doc, i18n.GetString("LRPS_RemoveReferenceFileTransactionName"));

            try
            {
                if (transaction.Start() != TransactionStatus.Started)
                    throw new InvalidOperationException("LRPS reference file transaction could not be started.");

                // An unreadable order store stops the removal before anything is deleted.
                ReadReferenceFileStates(doc);

                foreach (var dataStorage in existingStorages)
                    doc.Delete(dataStorage.Id);

                RemoveReferenceFileOrderEntryInOpenTransaction(doc, referenceFile.FileName);

                if (transaction.Commit() != TransactionStatus.Committed)
                    throw new InvalidOperationException("LRPS reference file transaction was not committed.");

                Logger.Write($"LRPS reference file removed from model: {referenceFile.FileName}");

                return UIResult.Succeeded;
            }
            catch (Exception ex)
            {
                if (transaction.GetStatus() == TransactionStatus.Started)
                    transaction.RollBack();

                if (ex is ReferenceFileStatesLoadException)
                    throw;

                Logger.Write(ex, LogLevel.Error);
                return UIResult.Failed;
            }
        }

        /// <summary>
        /// Writes a stored reference file back to disk as plain JSON at a path chosen through a
        /// save dialog. The stored base64 is decoded, and decompressed when it is gzip; any read
        /// failure returns Failed before the dialog opens. Cancelling the dialog returns Cancelled,
        /// and savedFilePath is set only on success.
        /// </summary>
        internal static UIResult ExportReferenceFile(
            Document doc,
            LrpsReferenceFileViewModel referenceFile,
            System.Windows.Window owner,
            out string savedFilePath)
        {
            savedFilePath = null;

            if (doc == null || referenceFile == null || string.IsNullOrWhiteSpace(referenceFile.FileName))
            {
                Logger.Write(
                    "LRPS reference file export skipped because no reference file was supplied.",
                    LogLevel.Warning);

                return UIResult.Cancelled;
            }

            var schema = Schema.Lookup(ReferenceFileSchemaGuid);
            var dataStorage = schema == null
                ? null
                : GetReferenceFileDataStorages(doc, schema)
                    .FirstOrDefault(storage => HasFileName(storage, schema, referenceFile.FileName));

            if (dataStorage == null)
            {
                Logger.Write(
                    $"LRPS reference file export skipped because the file was not found in model storage: " +
                    $"{referenceFile.FileName}",
                    LogLevel.Warning);

                return UIResult.Cancelled;
            }

            string referenceDataJson;

            try
            {
                var entity = dataStorage.GetEntity(schema);
                var base64Content = GetStringValue(entity, schema, FileContentBase64FieldName);

                if (string.IsNullOrWhiteSpace(base64Content))
                    throw new InvalidDataException("The stored LRPS reference file has no content.");

                referenceDataJson = ReadReferenceDataJson(Convert.FromBase64String(base64Content));
            }
            catch (Exception ex)
            {
                Logger.Write(
                    $"LRPS reference file export failed while reading the stored file: {referenceFile.FileName}",
                    LogLevel.Error);

                Logger.Write(ex, LogLevel.Error);
                return UIResult.Failed;
            }

            // Suggests the stored name, adding .json when it lacks that extension.
            var defaultFileName = string.Equals(
                Path.GetExtension(referenceFile.FileName),
                JsonFileExtension,
                StringComparison.OrdinalIgnoreCase)
                ? referenceFile.FileName
                : referenceFile.FileName + JsonFileExtension;

            var filePath = FileDialogHelper.GetSaveFilePath(
                "LRPS.ExportStoredReferencePath",
                FileDialogType.JsonFile,
                string.Empty,
                defaultFileName,
                owner,
                "LRPS_GenerateJsonSaveDialogTitle");

            if (string.IsNullOrWhiteSpace(filePath))
            {
                Logger.Write(
                    "LRPS reference file export was cancelled by user.",
                    LogLevel.Info);

                return UIResult.Cancelled;
            }

            // The chosen path is forced to end in .json as well.
            if (!string.Equals(Path.GetExtension(filePath), JsonFileExtension, StringComparison.OrdinalIgnoreCase))
                filePath += JsonFileExtension;

            try
            {
                // Written as UTF-8 without a byte order mark through
                // TextFileHelper.WriteFileAtomically.
                TextFileHelper.WriteFileAtomically(
                    filePath,
                    referenceDataJson,
                    new UTF8Encoding(false),
                    true);
            }
            catch (Exception ex)
            {
                Logger.Write(
                    $"LRPS reference file export failed while writing: {filePath}",
                    LogLevel.Error);

                Logger.Write(ex, LogLevel.Error);
                return UIResult.Failed;
            }

            savedFilePath = filePath;

            Logger.Write(
                $"LRPS reference file exported from model: {referenceFile.FileName} -> {filePath}");

            return UIResult.Succeeded;
        }

        /// <summary>
        /// Saves only the order, as a bare JSON array of file names. That form has no active flags,
        /// so ReadReferenceFileStatesFromJson reads every entry back as active.
        /// </summary>
        internal static UIResult SaveReferenceFileOrder(
            Document doc,
            IReadOnlyList<string> referenceFileNames)
        {
            if (doc == null)
            {
                Logger.Write(
                    "LRPS reference file order save failed because the document is null.",
                    LogLevel.Error);

                return UIResult.Failed;
            }

            using var transaction = new Transaction(
                doc,
                i18n.GetString("LRPS_SaveReferenceFileOrderTransactionName"));

            try
            {
                if (transaction.Start() != TransactionStatus.Started)
                    throw new InvalidOperationException("LRPS reference file transaction could not be started.");

                SaveReferenceFileOrderInOpenTransaction(doc, referenceFileNames);

                if (transaction.Commit() != TransactionStatus.Committed)
                    throw new InvalidOperationException("LRPS reference file transaction was not committed.");

                Logger.Write("LRPS reference file order saved.");

                return UIResult.Succeeded;
            }
            catch (Exception ex)
            {
                if (transaction.GetStatus() == TransactionStatus.Started)
                    transaction.RollBack();

                Logger.Write(ex, LogLevel.Error);
                return UIResult.Failed;
            }
        }

        /// <summary>
        /// Reads and parses every stored reference file in collector order. A storage without name
        /// or content, bad base64 or invalid reference data throws, so one damaged entry stops the
        /// whole read. No schema means nothing was ever stored and gives an empty list.
        /// </summary>
        private static List<LrpsStoredReferenceFile> ReadStoredReferenceFiles(Document doc)
        {
            var schema = Schema.Lookup(ReferenceFileSchemaGuid);

            if (schema == null)
                return new List<LrpsStoredReferenceFile>();

            var storedReferenceFiles = new List<LrpsStoredReferenceFile>();

            foreach (var dataStorage in GetReferenceFileDataStorages(doc, schema))
            {
                var entity = dataStorage.GetEntity(schema);
                var fileName = GetStringValue(entity, schema, FileNameFieldName);
                var base64Content = GetStringValue(entity, schema, FileContentBase64FieldName);

                if (string.IsNullOrWhiteSpace(fileName) || string.IsNullOrWhiteSpace(base64Content))
                    throw new InvalidDataException("A stored LRPS reference file has no identity or content.");

                var fileBytes = Convert.FromBase64String(base64Content);
                var referenceData = ReadReferenceData(fileBytes);

                storedReferenceFiles.Add(new LrpsStoredReferenceFile
                {
                    FileName = fileName,
                    FileBytes = fileBytes,
                    ReferenceData = referenceData
                });
            }

            return storedReferenceFiles;
        }

        /// <summary>
        /// Sorts files by their position in referenceFileOrder, matched by file name without case.
        /// Files not in the list go last, sorted by name without extension, and any remaining ties
        /// keep their input order. With no usable order, everything is sorted by name. Example:
        /// order b.json, a.json with stored a, c, b gives b, a, c.
        /// </summary>
        private static List<LrpsStoredReferenceFile> OrderStoredReferenceFiles(
            List<LrpsStoredReferenceFile> storedReferenceFiles,
            IReadOnlyList<string> referenceFileOrder)
        {
            if (storedReferenceFiles == null || storedReferenceFiles.Count == 0)
                return new List<LrpsStoredReferenceFile>();

            var orderByFileName = CreateReferenceFileOrderLookup(referenceFileOrder);

            if (orderByFileName.Count == 0)
            {
                return storedReferenceFiles
                    .OrderBy(referenceFile => Path.GetFileNameWithoutExtension(referenceFile.FileName))
                    .ToList();
            }

            // Listed files all get an empty string in the second key, so only unlisted files are
            // sorted by name.
            return storedReferenceFiles
                .Select((referenceFile, originalIndex) => new
                {
                    ReferenceFile = referenceFile,
                    OriginalIndex = originalIndex,
                    OrderIndex = orderByFileName.TryGetValue(referenceFile.FileName ?? string.Empty, out var orderIndex)
                        ? orderIndex
                        : int.MaxValue,
                    DisplayName = Path.GetFileNameWithoutExtension(referenceFile.FileName)
                })
                .OrderBy(item => item.OrderIndex)
                .ThenBy(item => item.OrderIndex == int.MaxValue ? item.DisplayName : string.Empty)
                .ThenBy(item => item.OriginalIndex)
                .Select(item => item.ReferenceFile)
                .ToList();
        }

        /// <summary>
        /// Maps each normalized name to its position. NormalizeReferenceFileOrder already drops
        /// repeats, so the first position of a name counts.
        /// </summary>
        private static Dictionary<string, int> CreateReferenceFileOrderLookup(IReadOnlyList<string> referenceFileOrder)
        {
            var normalizedReferenceFileOrder = NormalizeReferenceFileOrder(referenceFileOrder);
            var orderByFileName = new Dictionary<string, int>(
                StringComparer.OrdinalIgnoreCase);

            for (var index = 0; index < normalizedReferenceFileOrder.Count; index++)
                orderByFileName[normalizedReferenceFileOrder[index]] = index;

            return orderByFileName;
        }

        /// <summary>
        /// Replaces the order entity with a bare array of normalized file names. It creates the
        /// schema and the single storage element when missing, and must run inside an open
        /// transaction.
        /// </summary>
        private static void SaveReferenceFileOrderInOpenTransaction(
            Document doc,
            IReadOnlyList<string> referenceFileNames)
        {
            var schema = GetOrCreateReferenceFileOrderSchema();
            var dataStorage = GetReferenceFileOrderDataStorage(doc, schema) ?? DataStorage.Create(doc);
            var entity = new Entity(schema);
            entity.Set(
                schema.GetField(ReferenceFileOrderJsonFieldName),
                JsonConvert.SerializeObject(NormalizeReferenceFileOrder(referenceFileNames)));
            dataStorage.SetEntity(entity);
        }

        /// <summary>
        /// Appends a file to the stored states. When no states exist yet, the list is first seeded
        /// from the stored files, all active and sorted by name, leaving out the new file, which is
        /// already stored at this point. Example: stored b and a plus new c give a, b, c. A name
        /// already present keeps its place and flag.
        /// </summary>
        private static void AddReferenceFileOrderEntryInOpenTransaction(Document doc, string fileName)
        {
            var normalizedReferenceFileStates = ReadReferenceFileStates(doc);

            if (normalizedReferenceFileStates.Count == 0)
            {
                normalizedReferenceFileStates = ReadStoredReferenceFiles(doc)
                    .Select(referenceFile => new LrpsReferenceFileState
                    {
                        FileName = referenceFile.FileName,
                        IsActive = true
                    })
                    .Where(referenceFileState =>
                        !string.Equals(
                            referenceFileState.FileName,
                            fileName,
                            StringComparison.OrdinalIgnoreCase))
                    .OrderBy(referenceFileState => Path.GetFileNameWithoutExtension(referenceFileState.FileName))
                    .ToList();
            }

            if (!normalizedReferenceFileStates.Any(referenceFileState =>
                string.Equals(referenceFileState.FileName, fileName, StringComparison.OrdinalIgnoreCase)))
            {
                normalizedReferenceFileStates.Add(new LrpsReferenceFileState
                {
                    FileName = fileName,
                    IsActive = true
                });
            }

            SaveReferenceFileStatesInOpenTransaction(doc, normalizedReferenceFileStates);
        }

        /// <summary>
        /// Removes the name from the states and saves them. With no stored states nothing is
        /// written.
        /// </summary>
        private static void RemoveReferenceFileOrderEntryInOpenTransaction(Document doc, string fileName)
        {
            var normalizedReferenceFileStates = ReadReferenceFileStates(doc);

            if (normalizedReferenceFileStates.Count == 0)
                return;

            normalizedReferenceFileStates.RemoveAll(referenceFileState =>
                string.Equals(referenceFileState.FileName, fileName, StringComparison.OrdinalIgnoreCase));

            SaveReferenceFileStatesInOpenTransaction(doc, normalizedReferenceFileStates);
        }

        /// <summary>
        /// The order as file names only; active flags are dropped.
        /// </summary>
        private static List<string> ReadReferenceFileOrder(Document doc)
        {
            return ReadReferenceFileStates(doc)
                .Select(referenceFileState => referenceFileState.FileName)
                .Where(fileName => !string.IsNullOrWhiteSpace(fileName))
                .ToList();
        }

        /// <summary>
        /// Wraps every failure in ReferenceFileStatesLoadException. Write paths call this first, so
        /// unreadable order data stops them instead of being overwritten.
        /// </summary>
        private static List<LrpsReferenceFileState> ReadReferenceFileStates(Document doc)
        {
            try
            {
                return ReadReferenceFileStatesCore(doc);
            }
            catch (Exception ex)
            {
                throw new ReferenceFileStatesLoadException(ex);
            }
        }

        /// <summary>
        /// No schema or no storage element means nothing was saved yet and gives an empty list. A
        /// storage element with an empty field is treated as damaged and throws, and so does a
        /// model with more than one storage element.
        /// </summary>
        private static List<LrpsReferenceFileState> ReadReferenceFileStatesCore(Document doc)
        {
            var schema = Schema.Lookup(ReferenceFileOrderSchemaGuid);

            if (schema == null)
                return new List<LrpsReferenceFileState>();

            var dataStorage = GetReferenceFileOrderDataStorage(doc, schema);

            if (dataStorage == null)
                return new List<LrpsReferenceFileState>();

            var entity = dataStorage.GetEntity(schema);
            var referenceFileStateJson = GetStringValue(
                entity,
                schema,
                ReferenceFileOrderJsonFieldName);

            if (string.IsNullOrWhiteSpace(referenceFileStateJson))
                throw new InvalidDataException("The stored LRPS reference file states are empty.");

            return ReadReferenceFileStatesFromJson(referenceFileStateJson);
        }

        /// <summary>
        /// Accepts either an object with a ReferenceFiles array or a bare array. A string entry is
        /// an active file. An object entry needs FileName and may carry a boolean IsActive, where a
        /// missing value means active. Example: a string a.json and an object with FileName b.json
        /// and IsActive false give a active and b inactive. Any other shape, a blank name or two
        /// entries with the same file name, case ignored, throws InvalidDataException.
        /// </summary>
        private static List<LrpsReferenceFileState> ReadReferenceFileStatesFromJson(
            string referenceFileStateJson)
        {
            var root = JToken.Parse(referenceFileStateJson);
            var referenceFileStateToken = root.Type == JTokenType.Object
                ? root["ReferenceFiles"]
                : root;

            if (!(referenceFileStateToken is JArray storedReferenceFileStates))
                throw new InvalidDataException("The stored LRPS reference file state list is invalid.");

            var referenceFileStates = new List<LrpsReferenceFileState>();

            foreach (var storedReferenceFileState in storedReferenceFileStates)
            {
                if (storedReferenceFileState.Type == JTokenType.String)
                {
                    referenceFileStates.Add(new LrpsReferenceFileState
                    {
                        FileName = storedReferenceFileState.Value<string>(),
                        IsActive = true
                    });
                    continue;
                }

                if (storedReferenceFileState.Type != JTokenType.Object)
                    throw new InvalidDataException("The stored LRPS reference file state entry is invalid.");

                var fileName = storedReferenceFileState.Value<string>(FileNameFieldName);
                var isActiveToken = storedReferenceFileState["IsActive"];

                if (isActiveToken != null && isActiveToken.Type != JTokenType.Boolean)
                {
                    throw new InvalidDataException(
                        "The stored LRPS reference file activation state is invalid.");
                }

                // A missing IsActive token gives true; a present one was checked above to be
                // boolean and gives its own value.
                referenceFileStates.Add(new LrpsReferenceFileState
                {
                    FileName = fileName,
                    IsActive = isActiveToken?.Type != JTokenType.Boolean ||
                        isActiveToken.Value<bool>()
                });
            }

            if (referenceFileStates.Any(state => string.IsNullOrWhiteSpace(state.FileName)) ||
                referenceFileStates
                    .GroupBy(state => Path.GetFileName(state.FileName), StringComparer.OrdinalIgnoreCase)
                    .Any(group => group.Count() > 1))
            {
                throw new InvalidDataException(
                    "The stored LRPS reference file identities are invalid or duplicated.");
            }

            return NormalizeReferenceFileStates(referenceFileStates);
        }

        /// <summary>
        /// Writes the normalized states as an object with a ReferenceFiles array into the single
        /// storage element, creating the schema and the element when missing. The states already
        /// stored are read first, so unreadable data throws instead of being silently replaced.
        /// </summary>
        private static void SaveReferenceFileStatesInOpenTransaction(
            Document doc,
            IReadOnlyList<LrpsReferenceFileState> referenceFileStates)
        {
            if (referenceFileStates == null)
                throw new ArgumentNullException(nameof(referenceFileStates));

            ReadReferenceFileStates(doc);
            var schema = GetOrCreateReferenceFileOrderSchema();
            var dataStorage = GetReferenceFileOrderDataStorage(doc, schema) ?? DataStorage.Create(doc);
            var entity = new Entity(schema);
            entity.Set(
                schema.GetField(ReferenceFileOrderJsonFieldName),
                JsonConvert.SerializeObject(new
                {
                    ReferenceFiles = NormalizeReferenceFileStates(referenceFileStates)
                }));
            dataStorage.SetEntity(entity);
        }

        /// <summary>
        /// Reduces each name to its file name part and keeps the first entry per name, case
        /// ignored. Blank names and null entries are dropped. Example: zones\a.json followed by
        /// A.JSON leaves one entry a.json with the first entry's flag.
        /// </summary>
        private static List<LrpsReferenceFileState> NormalizeReferenceFileStates(
            IReadOnlyList<LrpsReferenceFileState> referenceFileStates)
        {
            var normalizedReferenceFileStates = new List<LrpsReferenceFileState>();
            var seenFileNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            if (referenceFileStates == null)
                return normalizedReferenceFileStates;

            foreach (var referenceFileState in referenceFileStates)
            {
                var fileName = Path.GetFileName(referenceFileState?.FileName);

                if (string.IsNullOrWhiteSpace(fileName) || !seenFileNames.Add(fileName))
                    continue;

                normalizedReferenceFileStates.Add(new LrpsReferenceFileState
                {
                    FileName = fileName,
                    IsActive = referenceFileState.IsActive
                });
            }

            return normalizedReferenceFileStates;
        }

        /// <summary>
        /// Case-insensitive lookup from name to active flag. Normalizing first keeps ToDictionary
        /// from meeting duplicate keys.
        /// </summary>
        private static Dictionary<string, bool> CreateReferenceFileActiveStateLookup(
            IReadOnlyList<LrpsReferenceFileState> referenceFileStates)
        {
            return NormalizeReferenceFileStates(referenceFileStates)
                .ToDictionary(
                    referenceFileState => referenceFileState.FileName,
                    referenceFileState => referenceFileState.IsActive,
                    StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Same rule as NormalizeReferenceFileStates applied to plain names: file name part only,
        /// first occurrence kept, blanks dropped.
        /// </summary>
        private static List<string> NormalizeReferenceFileOrder(IReadOnlyList<string> referenceFileNames)
        {
            var normalizedReferenceFileOrder = new List<string>();
            var seenFileNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            if (referenceFileNames == null)
                return normalizedReferenceFileOrder;

            foreach (var referenceFileName in referenceFileNames)
            {
                var fileName = Path.GetFileName(referenceFileName);

                if (string.IsNullOrWhiteSpace(fileName) || !seenFileNames.Add(fileName))
                    continue;

                normalizedReferenceFileOrder.Add(fileName);
            }

            return normalizedReferenceFileOrder;
        }

        /// <summary>
        /// Schema with one string field for the order JSON. Vendor-level access limits reading and
        /// writing to the add-in registered under Globals.AddinVendorId.
        /// </summary>
        private static Schema GetOrCreateReferenceFileOrderSchema()
        {
            var schema = Schema.Lookup(ReferenceFileOrderSchemaGuid);

            if (schema != null)
                return schema;

            var builder = new SchemaBuilder(ReferenceFileOrderSchemaGuid);
            builder.SetSchemaName("LrpsReferenceFileOrderStorage");
            builder.SetDocumentation("Stores the LRPS reference file order in the Revit model.");
            builder.SetReadAccessLevel(AccessLevel.Vendor);
            builder.SetWriteAccessLevel(AccessLevel.Vendor);
            builder.SetVendorId(Globals.AddinVendorId);
            builder.AddSimpleField(ReferenceFileOrderJsonFieldName, typeof(string));

            return builder.Finish();
        }

        /// <summary>
        /// Take(2) is enough to detect a second storage element without scanning further. Two or
        /// more throw, and none returns null.
        /// </summary>
        private static DataStorage GetReferenceFileOrderDataStorage(Document doc, Schema schema)
        {
            var dataStorages = new FilteredElementCollector(doc)
                .OfClass(typeof(DataStorage))
                .Cast<DataStorage>()
                .Where(dataStorage => dataStorage.GetEntity(schema).IsValid())
                .Take(2)
                .ToList();

            if (dataStorages.Count > 1)
                throw new InvalidDataException("The model contains duplicate LRPS reference file state storage.");

            return dataStorages.SingleOrDefault();
        }

        /// <summary>
        /// Schema for one stored file per DataStorage element: name, base64 content, import time,
        /// export time and user name, all as strings.
        /// </summary>
        private static Schema GetOrCreateReferenceFileSchema()
        {
            var schema = Schema.Lookup(ReferenceFileSchemaGuid);

            if (schema != null)
                return schema;

            var builder = new SchemaBuilder(ReferenceFileSchemaGuid);
            builder.SetSchemaName("LrpsReferenceFileStorage");
            builder.SetDocumentation("Stores LRPS reference files in the Revit model.");
            builder.SetReadAccessLevel(AccessLevel.Vendor);
            builder.SetWriteAccessLevel(AccessLevel.Vendor);
            builder.SetVendorId(Globals.AddinVendorId);

            builder.AddSimpleField(FileNameFieldName, typeof(string));
            builder.AddSimpleField(FileContentBase64FieldName, typeof(string));
            builder.AddSimpleField(ImportedAtUtcFieldName, typeof(string));
            builder.AddSimpleField(ExportedAtUtcFieldName, typeof(string));
            builder.AddSimpleField(UserNameFieldName, typeof(string));

            return builder.Finish();
        }

        /// <summary>
        /// Lazy query, so each enumeration scans the document again and sees deletions made earlier
        /// in the same transaction.
        /// </summary>
        private static IEnumerable<DataStorage> GetReferenceFileDataStorages(Document doc, Schema schema)
        {
            return new FilteredElementCollector(doc)
                .OfClass(typeof(DataStorage))
                .Cast<DataStorage>()
                .Where(dataStorage => dataStorage.GetEntity(schema).IsValid());
        }

        /// <summary>
        /// File names are compared without case, matching the comparer of the order list.
        /// </summary>
        private static bool HasFileName(DataStorage dataStorage, Schema schema, string fileName)
        {
            var entity = dataStorage.GetEntity(schema);

            return entity.IsValid() &&
                string.Equals(GetStringValue(entity, schema, FileNameFieldName), fileName, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// A missing field and a null value both give an empty string, so callers only test for
        /// blanks.
        /// </summary>
        private static string GetStringValue(
            Entity entity,
            Schema schema,
            string fieldName)
        {
            var field = schema.GetField(fieldName);

            if (field == null)
                return string.Empty;

            return entity.Get<string>(field) ?? string.Empty;
        }

        /// <summary>
        /// Parse-or-false form used by the import, with the exception logged.
        /// </summary>
        private static bool TryReadReferenceData(byte[] fileBytes, out ReferenceData referenceData)
        {
            referenceData = null;

            try
            {
                referenceData = ReadReferenceData(fileBytes);
                return true;
            }
            catch (Exception ex)
            {
                Logger.Write(ex, LogLevel.Error);
                return false;
            }
        }

        /// <summary>
        /// Parses reference JSON, plain or gzip. Only versions 2.0 and 2.1 are accepted, by exact
        /// string match, and the parameter, category and volume lists must all be present; anything
        /// else throws InvalidDataException. Version 2.0 data has its volume bounds migrated before
        /// it is returned.
        /// </summary>
        private static ReferenceData ReadReferenceData(byte[] fileBytes)
        {
            var referenceData = JsonConvert.DeserializeObject<ReferenceData>(
                ReadReferenceDataJson(fileBytes));
            var usesLegacyBoundsFormat = string.Equals(
                referenceData?.ExportSchemaVersion,
                LegacyBoundsExportSchemaVersion,
                StringComparison.Ordinal);

            if (referenceData == null ||
                (!usesLegacyBoundsFormat &&
                 !string.Equals(referenceData.ExportSchemaVersion, ExportSchemaVersion, StringComparison.Ordinal)) ||
                referenceData.ParameterDefinitions == null ||
                referenceData.ModelCategoryDefinitions == null ||
                referenceData.VolumeElementInfo == null)
            {
                throw new InvalidDataException("The LRPS reference data is invalid or uses an unsupported schema version.");
            }

            if (usesLegacyBoundsFormat)
                MigrateLegacyVolumeBounds(referenceData);

            return referenceData;
        }

        /// <summary>
        /// Recomputes each volume's bounds with UpdateBoundsFromFaces, counting the volumes where
        /// that returns true, and discards the stored Octree.
        /// </summary>
        private static void MigrateLegacyVolumeBounds(ReferenceData data)
        {
            var updatedCount = data.VolumeElementInfo.Count(volume => volume?.UpdateBoundsFromFaces() == true);
            data.Octree = null;

            Logger.Write(
                $"LRPS reference data from '{data.ModelName}' uses schema " +
                $"{LegacyBoundsExportSchemaVersion}; volume bounds recalculated from geometry: " +
                $"{updatedCount}/{data.VolumeElementInfo.Count}.");
        }

        /// <summary>
        /// Gzip-compresses the text as UTF-8. The inner using block must end before ToArray so the
        /// compressor flushes its last block, and leaveOpen keeps the MemoryStream usable for that.
        /// A StreamWriter with Encoding.UTF8 writes a byte order mark, which ReadReferenceDataJson
        /// strips again.
        /// </summary>
        private static byte[] CompressReferenceDataJson(string json)
        {
            using var output = new MemoryStream();

            using (var gzipStream = new GZipStream(output, CompressionLevel.Optimal, leaveOpen: true))
            using (var writer = new StreamWriter(gzipStream, Encoding.UTF8))
            {
                writer.Write(json ?? string.Empty);
            }

            return output.ToArray();
        }

        /// <summary>
        /// Decompresses when the first two bytes form the gzip signature and reads plain text
        /// otherwise. Both raw JSON files and stored compressed content therefore go through here.
        /// </summary>
        private static string ReadReferenceDataJson(byte[] fileBytes)
        {
            using var input = new MemoryStream(fileBytes);

            if (fileBytes.Length >= 2 &&
                fileBytes[0] == 0x1F &&
                fileBytes[1] == 0x8B)
            {
                using var gzipStream = new GZipStream(input, CompressionMode.Decompress);
                return RemoveUtf8Bom(TextFileHelper.ReadTextStrictly(gzipStream));
            }

            return RemoveUtf8Bom(TextFileHelper.ReadTextStrictly(input));
        }

        /// <summary>
        /// Removes one leading U+FEFF left by a UTF-8 byte order mark. Null and empty strings pass
        /// through.
        /// </summary>
        private static string RemoveUtf8Bom(string text)
        {
            if (string.IsNullOrEmpty(text))
                return text;

            return text[0] == '\uFEFF' ? text.Substring(1) : text;
        }

        /// <summary>
        /// One stored file: its name, the decoded bytes and the parsed data.
        /// </summary>
        private sealed class LrpsStoredReferenceFile
        {
            internal string FileName { get; set; }
            internal byte[] FileBytes { get; set; }
            internal ReferenceData ReferenceData { get; set; }
        }

        /// <summary>
        /// An element id together with its point in each reference file's coordinate system, in
        /// the order of the reference list.
        /// </summary>
        private sealed class LrpsElementLocation
        {
            internal ElementId ElementId { get; set; }
            internal XYZ[] Points { get; set; }
        }

        /// <summary>
        /// One value to write, with the definition used to find the target parameter.
        /// </summary>
        private sealed class LrpsParameterAssignment
        {
            internal telretia.Modules.LRPS.ParameterDefinition Definition { get; set; }
            internal object Value { get; set; }
        }

        /// <summary>
        /// Counters for one apply attempt. DuplicateAssignmentCount grows by at most one per
        /// CreateAssignments call.
        /// </summary>
        private sealed class LrpsApplyStats
        {
            internal int WrittenElementCount { get; set; }
            internal int WrittenParameterCount { get; set; }
            internal int UnmatchedElementCount { get; set; }
            internal int DuplicateAssignmentCount { get; set; }
        }

        /// <summary>
        /// Sends localized status text to the UI callback and an English version of the same
        /// message to the log. Keys missing from the English table are logged by key name. The
        /// finished-details message is shown but not logged, since Apply writes its own summary
        /// line. Both callbacks may be null.
        /// </summary>
        private sealed class LrpsApplyReporter
        {
            private readonly Action<string, LrpsStatusMessageKind> _appendStatus;
            private readonly Action<double> _setProgress;

            internal LrpsApplyReporter(Action<string, LrpsStatusMessageKind> appendStatus, Action<double> setProgress)
            {
                _appendStatus = appendStatus;
                _setProgress = setProgress;
            }

            internal void Report(LrpsStatusMessageKind messageKind, string key, params object[] args)
            {
                var message = i18n.GetString(key, args);
                _appendStatus?.Invoke(message, messageKind);

                if (key == "LRPS_ApplyStatusFinishedDetails")
                    return;

                var englishMessage = key switch
                {
                    "LRPS_ApplyStatusLoadingReferenceFiles" => "Loading stored LRPS reference files.",
                    "LRPS_ApplyStatusReferenceFilesLoaded" => "LRPS reference files loaded: {0}.",
                    "LRPS_ApplyStatusNoStoredReferenceFiles" => "LRPS apply skipped: no stored reference files were found in the model.",
                    "LRPS_ApplyStatusNoValidReferenceFiles" => "LRPS apply skipped: no valid reference data was found.",
                    "LRPS_ApplyStatusSharedParameters" => "Checking LRPS shared parameters.",
                    "LRPS_ApplyStatusSharedParametersDone" => "LRPS shared parameter changes staged: {0}.",
                    "LRPS_ApplyStatusDissolveGroups" => "Dissolving LRPS groups: {0}.",
                    "LRPS_ApplyStatusGroupsSkipped" => "LRPS groups will be skipped because group processing is disabled.",
                    "LRPS_ApplyStatusCollectElements" => "Collecting LRPS model elements. Categories: {0}.",
                    "LRPS_ApplyStatusElementsCollected" => "LRPS model elements collected: {0}.",
                    "LRPS_ApplyStatusGetElementLocations" => "Reading LRPS element locations.",
                    "LRPS_ApplyStatusElementLocationsCollected" => "LRPS element locations collected: {0}.",
                    "LRPS_ApplyStatusAssignParameterValues" => "Assigning LRPS parameters by location.",
                    "LRPS_ApplyStatusAssignmentsCreated" => "LRPS elements with assigned parameters: {0}.",
                    "LRPS_ApplyStatusDuplicateAssignments" => "Duplicate LRPS parameter assignments were ignored; the first assignment was retained.",
                    "LRPS_ApplyStatusWriteParameters" => "Staging LRPS parameter changes.",
                    "LRPS_ApplyStatusNoModelElements" => "LRPS apply skipped element updates: no matching model elements were found.",
                    "LRPS_ApplyStatusRecreateGroups" => "Recreating LRPS groups.",
                    "LRPS_ApplyStatusGroupsRecreated" => "LRPS groups recreated in the open transaction: {0}.",
                    "LRPS_ApplyStatusWriteGroupParameters" => "Staging LRPS group parameter changes.",
                    "LRPS_ApplyStatusParameterUnavailable" =>
                        "LRPS parameter unavailable. Parameter: '{0}'; category: '{1}'. Matching assignments will be skipped.",
                    "LRPS_ApplyStatusNoDocument" => "LRPS apply failed: no active document is available.",
                    "LRPS_ApplyStatusInvalidView" => "LRPS apply stopped: the active view does not support element collection.",
                    "LRPS_ApplyStatusFailed" => "LRPS apply failed; model changes were not committed.",
                    "LRPS_ApplyStatusCancelled" => "LRPS apply cancelled; no staged model changes were committed.",
                    "LRPS_ApplyStatusLockedElementsSkipped" =>
                        "LRPS elements locked by another user were skipped: {0}.",
                    "LRPS_ApplyStatusOwnershipRetry" =>
                        "LRPS ownership conflicts excluded after rollback. Elements/groups: {0}; element ID sample: {1}. Retrying the remaining changes.",
                    "LRPS_ApplyStatusOwnershipStopped" =>
                        "LRPS apply stopped after unresolved ownership conflicts; no staged model changes were committed.",
                    "LRPS_ReferenceStatesLoadBlocked" =>
                        "LRPS reference order and activation settings could not be read. The action was stopped and existing data was retained.",
                    _ => null
                };

                // Arguments are formatted with the invariant culture for the log line. Error and
                // Warning kinds map to the matching log levels, and all other kinds to Info.
                Logger.Write(
                    englishMessage == null
                        ? "LRPS apply status: " + key + "."
                        : string.Format(CultureInfo.InvariantCulture, englishMessage, args),
                    messageKind == LrpsStatusMessageKind.Error
                        ? LogLevel.Error
                        : messageKind == LrpsStatusMessageKind.Warning
                            ? LogLevel.Warning
                            : LogLevel.Info);
            }

            internal void SetProgress(double value)
            {
                // Clamps to the 0 to 100 range so the UI never sees out-of-range values.
                _setProgress?.Invoke(Math.Max(0.0, Math.Min(100.0, value)));
            }
        }

        /// <summary>
        /// Failure preprocessor that turns a commit failing only on ownership into a rollback and
        /// records which elements failed. RegisterReplacement maps the ids of rebuilt groups and
        /// their types to the originals, because only the originals exist again after the rollback.
        /// </summary>
        private sealed class LrpsOwnershipFailures : IFailuresPreprocessor
        {
            private readonly Dictionary<ElementId, ElementId> _originalIds = new Dictionary<ElementId, ElementId>();
            internal HashSet<ElementId> FailingElementIds { get; } = new HashSet<ElementId>();
            internal bool HasOwnershipConflicts { get; private set; }

            internal void RegisterReplacement(ElementId replacementId, ElementId originalId)
            {
                _originalIds[replacementId] = originalId;
            }

            /// <summary>
            /// Considers only errors and document-corruption failures. If there are none, or any of
            /// them is not an ownership failure, Revit's normal handling continues. Otherwise the
            /// failing ids are collected, mapped to originals where registered, and the transaction
            /// is rolled back.
            /// </summary>
            public FailureProcessingResult PreprocessFailures(FailuresAccessor accessor)
            {
                var failures = accessor.GetFailureMessages()
                    .Where(message => message.GetSeverity() == FailureSeverity.Error ||
                        message.GetSeverity() == FailureSeverity.DocumentCorruption)
                    .ToList();

                if (failures.Count == 0 ||
                    failures.Any(message =>
                        !message.GetFailureDefinitionId().Equals(BuiltInFailures.EditingFailures.OwnedByOther) &&
                        !message.GetFailureDefinitionId().Equals(BuiltInFailures.EditingFailures.CannotEditElements)))
                {
                    return FailureProcessingResult.Continue;
                }

                HasOwnershipConflicts = true;

                foreach (var failure in failures)
                {
                    foreach (var elementId in failure.GetFailingElementIds())
                    {
                        FailingElementIds.Add(
                            _originalIds.TryGetValue(elementId, out var originalId) ? originalId : elementId);
                    }
                }

                return FailureProcessingResult.ProceedWithRollBack;
            }
        }

        /// <summary>
        /// Takes a group apart so its members can be edited, then rebuilds it under the old type
        /// name, pin state and group parameter values. The constructor must run before
        /// StartEditing, since it reads values from the live group. FinishEditing must follow
        /// StartEditing in the same transaction.
        /// </summary>
        private sealed class LrpsGroupEditSession
        {
            private readonly Document _doc;
            private readonly string _groupName;
            private readonly bool _pinned;
            private readonly ElementId _groupTypeId;
            private readonly List<LrpsParameterAssignment> _preservedParameterValues = new List<LrpsParameterAssignment>();
            private Group _group;
            private List<ElementId> _memberIds;

            internal ElementId OriginalGroupId { get; }
            internal ElementId OriginalGroupTypeId => _groupTypeId;

            internal LrpsGroupEditSession(
                Group group,
                IEnumerable<telretia.Modules.LRPS.ParameterDefinition> preservedParameters)
            {
                _group = group ?? throw new ArgumentNullException(nameof(group));
                OriginalGroupId = group.Id;
                _doc = group.Document;
                _groupName = group.GroupType.Name;
                _pinned = group.Pinned;
                _groupTypeId = group.GroupType.Id;

                // Only filled, writable values are kept; empty ones are left for the group pass to
                // fill.
                foreach (var definition in preservedParameters ?? Enumerable.Empty<telretia.Modules.LRPS.ParameterDefinition>())
                {
                    var parameter = GetTargetParameter(group, definition);

                    if (parameter == null || parameter.IsReadOnly || !HasExistingParameterValue(parameter))
                        continue;

                    var value = GetParameterValue(parameter);

                    if (value != null)
                    {
                        _preservedParameterValues.Add(new LrpsParameterAssignment
                        {
                            Definition = definition,
                            Value = value
                        });
                    }
                }
            }

            // Dissolves the group, stores its member IDs and deletes the group type once it is unused.
            internal void StartEditing()
            {
                // _group is cleared below, so a second call throws.
                if (_group == null)
                    throw new InvalidOperationException("Group is already being edited.");

                // The member ids are kept for the rebuild; Distinct guards against repeats in the
                // returned collection.
                _memberIds = _group.UngroupMembers().Distinct().ToList();

                // The type is deleted only when no other instance uses it. Otherwise the rebuilt
                // group later gets a suffixed type name.
                if (_doc.GetElement(_groupTypeId) is GroupType groupType && groupType.Groups.Size == 0)
                    _doc.Delete(groupType.Id);

                _group = null;
            }

            // Recreates from member IDs, deletes any unused old group type, then names the live
            // recreated type.
            internal Group FinishEditing(IReadOnlyDictionary<ElementId, ElementId> recreatedGroupIds = null)
            {
                // Member ids of inner groups that were rebuilt are replaced with their new ids,
                // and members that no longer exist are dropped.
                var members = _memberIds.Select(elementId =>
                        recreatedGroupIds != null && recreatedGroupIds.TryGetValue(elementId, out var mappedId)
                            ? mappedId
                            : elementId)
                    .Distinct()
                    .Where(elementId => _doc.GetElement(elementId) != null)
                    .ToList();

                if (!members.Any())
                    throw new InvalidOperationException("Cannot recreate group because no valid group members are available.");

                // NewGroup creates a new group type, which is renamed below.
                var newGroup = _doc.Create.NewGroup(members);

                // Unused types with the old name are removed so that name can be reused for the
                // new type.
                DeleteUnusedGroupTypesByName(_doc, _groupName, newGroup.GroupType.Id);
                var existingTypeNames = new HashSet<string>(
                    new FilteredElementCollector(_doc)
                        .OfClass(typeof(GroupType))
                        .Cast<GroupType>()
                        .Where(type => type.Id != newGroup.GroupType.Id)
                        .Select(type => type.Name),
                    StringComparer.OrdinalIgnoreCase);

                // Picks the first free name. If Office is still used by other instances, the new
                // type becomes Office (2), then Office (3) and so on, compared without case.
                var uniqueGroupName = _groupName;
                var suffix = 2;

                while (existingTypeNames.Contains(uniqueGroupName))
                {
                    uniqueGroupName = string.Format(
                        "{0} ({1})",
                        _groupName,
                        suffix);
                    suffix++;
                }

                newGroup.GroupType.Name = uniqueGroupName;
                newGroup.Pinned = _pinned;

                // Restores the captured values, skipping any that already match, since
                // TrySetParameterValue also returns false for unchanged values. A failed restore
                // throws, and ExecuteWithOwnershipRetry rolls the transaction back.
                foreach (var preservedValue in _preservedParameterValues)
                {
                    var parameter = GetTargetParameter(newGroup, preservedValue.Definition);

                    if (!Equals(GetParameterValue(parameter), preservedValue.Value) &&
                        !TrySetParameterValue(parameter, preservedValue.Value))
                    {
                        throw new InvalidOperationException(
                            "Cannot restore a preserved LRPS group parameter after recreating the group.");
                    }
                }

                return newGroup;
            }

            /// <summary>
            /// Deletes group types with exactly this name, compared with case, that have no
            /// instances, except the one to keep.
            /// </summary>
            private static void DeleteUnusedGroupTypesByName(Document doc, string groupName, ElementId keepGroupTypeId)
            {
                var unusedGroupTypes = new FilteredElementCollector(doc)
                    .OfClass(typeof(GroupType))
                    .Cast<GroupType>()
                    .Where(groupType => groupType.Id != keepGroupTypeId)
                    .Where(groupType => string.Equals(groupType.Name, groupName, StringComparison.Ordinal))
                    .Where(groupType => groupType.Groups.Size == 0)
                    .ToList();

                foreach (var groupType in unusedGroupTypes)
                    doc.Delete(groupType.Id);
            }
        }

        #endregion
    }
}
