/*
 * Builds per-element snapshots of workshared cloud models. Each snapshot holds the element's
 * version, its type and assembly versions, its category, its worksharing creator and last editor,
 * its location and bounding box, and whether it has pending local edits. Both public capture paths
 * first check IsEnabled and CanCaptureElement. They then open a thread-local diagnostics scope and
 * build each snapshot through CaptureElement. While that scope is open, helper reads that throw
 * report to RecordMetadataReadFailure, which folds the failures into the scope so that one warning
 * is logged when it is disposed. UpdateLicenseState compares IsEnabled with the last remembered
 * value and raises LicenseUnavailable only when the feature turns off.
 */
using Autodesk.Revit.DB;
using telretia.Core;
using telretia.Core.Helper.Revit;
using telretia.Core.Settings;
using Settings = telretia.Core.Settings.Settings;
using telretia.Security;
using System;
using System.Collections.Generic;
using System.Linq;
using WorksharingUtils = Autodesk.Revit.DB.WorksharingUtils;

namespace telretia.Modules.DocumentEditHistory
{
    internal static partial class DocumentEditHistoryService
    {
        /// <summary>
        /// Collects metadata read failures for one capture scope and counts them by step name. On
        /// dispose it frees the thread's scope slot and writes one summary warning with the
        /// per-step counts, for example "point rotation=2, element version=1", followed by the
        /// first exception.
        /// </summary>
        private sealed class MetadataReadDiagnostics : IDisposable
        {
            private readonly string _documentTitle;
            private readonly string _operation;
            private Exception _firstFailure;
            private string _firstStep;
            private readonly Dictionary<string, int> _failures = new Dictionary<string, int>();

            internal MetadataReadDiagnostics(string documentTitle, string operation)
            {
                _documentTitle = documentTitle;
                _operation = operation;
            }

            internal void Record(string step, Exception exception)
            {
                // The first failure at a step stores 1, and each later failure at that step adds
                // one.
                _failures[step] = _failures.TryGetValue(step, out int count) ? count + 1 : 1;

                // Only the first exception is kept for its stack trace; later failures only raise
                // the counts.
                if (_firstFailure == null)
                {
                    _firstFailure = exception;
                    _firstStep = step;
                }
            }

            public void Dispose()
            {
                // The slot is cleared before logging, so any failure reported after this point is
                // logged on its own, and the next BeginMetadataReadDiagnostics call can open a new
                // scope.
                _metadataReadDiagnostics = null;

                // A scope in which no read failed logs nothing.
                if (_firstFailure == null)
                    return;

                Logger.Write(
                    message: "Document history metadata capture was incomplete. Document: '" + _documentTitle + "'; operation: '" + _operation + "'; first failed step: '" + _firstStep + "'; failed reads: " + string.Join(", ", _failures.Select(item => item.Key + "=" + item.Value)) + ". Existing fallbacks were used for the affected metadata.",
                    level: LogLevel.Warning);
                Logger.Write(
                    message: _firstFailure,
                    level: LogLevel.Warning);
            }
        }

        internal
            const string RequiredFeatureKey = "rx";

        /// <summary>
        /// The license result from the last UpdateLicenseState call. It starts as false, so an
        /// early call that finds the feature disabled changes nothing and raises no event.
        /// </summary>
        private static bool LicenseWasEnabled;

        /// <summary>
        /// Built once, when the type is initialised, and used by GetBuiltInCategoryName.
        /// </summary>
        private static readonly Dictionary<long, BuiltInCategory> BuiltInCategoriesById = CreateBuiltInCategoryMap();

        /// <summary>
        /// Both the module setting and the licensed feature must be on. Both are read again on
        /// every access, so the result can change between calls.
        /// </summary>
        internal static bool IsEnabled => Settings.ModuleDocumentEditHistoryActive.Value &&
                                          LicenseService.IsFeatureAvailable(RequiredFeatureKey);

        internal static event Action LicenseUnavailable;

        /// <summary>
        /// ThreadStatic gives each thread its own scope, so a capture on one thread never collects
        /// the failures of another thread.
        /// </summary>
        [ThreadStatic]
        private static MetadataReadDiagnostics _metadataReadDiagnostics;

        /// <summary>
        /// If a scope is already open on this thread, null is returned. The caller's `using` then
        /// disposes nothing, its failures go into the outer scope, and only the outermost scope
        /// logs.
        /// </summary>
        internal static IDisposable BeginMetadataReadDiagnostics(string documentTitle,
                                                                 string operation)
        {
            if (_metadataReadDiagnostics != null)
                return null;

            return _metadataReadDiagnostics = new MetadataReadDiagnostics(documentTitle,
                 operation);
        }

        /// <summary>
        /// With no open scope, every failure is logged at once as two warnings, the message and
        /// then the exception.
        /// </summary>
        internal static void RecordMetadataReadFailure(string step,
                                                       Exception exception)
        {
            if (_metadataReadDiagnostics != null)
                _metadataReadDiagnostics.Record(step, exception);
            else
            {
                Logger.Write(
                    message: "Document history metadata read failed. Step: '" + step + "'. The affected metadata is unavailable; capture will continue with its existing fallback.",
                    level: LogLevel.Warning);
                Logger.Write(
                    message: exception,
                    level: LogLevel.Warning);
            }
        }

        /// <summary>
        /// Only project documents that are both workshared and stored in the cloud qualify. The
        /// property pattern also returns false for null.
        /// </summary>
        internal static bool IsSupported(Document document) =>
            document is {
                IsFamilyDocument: false,
                IsWorkshared: true,
                IsModelInCloud: true
            };

        /// <summary>
        /// Returns the current IsEnabled value and acts only when that value differs from the
        /// remembered one. Going from true to false calls ClearAll and raises LicenseUnavailable.
        /// Going from false to true only stores the new value.
        /// </summary>
        internal static bool UpdateLicenseState()
        {
            var flag = IsEnabled;

            if (flag == LicenseWasEnabled)
                return flag;

            LicenseWasEnabled = flag;

            if (!flag)
            {
                ClearAll();
                LicenseUnavailable?.Invoke();
            }

            return flag;
        }

        internal static void ClearAll()
        {
            LicenseWasEnabled = false;
        }

        /// <summary>
        /// Returns "typeToken|assemblyToken", where each token is the dependency's UniqueId, "=",
        /// and its VersionGuid. For an element with a type but no assembly this gives
        /// "typeUid=guid|". When a versions cache is passed, each id is read from the document only
        /// once for all the elements that share it.
        /// </summary>
        private static string GetGeometryDependencyVersion(Document           document,
                                                           Element            element,
                                                           Dictionary<long, string> versions = null)
        {
            string Read(ElementId id)
            {
                var value = id.ToLongValue();

                // An invalid id, such as that of an element in no assembly, gives an empty token.
                if (value.IsInvalidElementIdValue())
                    return string.Empty;

                if (versions?.TryGetValue(value,
                        out var version) == true)
                    return version;

                var dependency = document.GetElement(id);
                var result = dependency == null
                    ? string.Empty
                    : dependency.UniqueId + "=" + dependency.VersionGuid.ToString("D");

                // Empty results for missing elements are cached too, so a missing dependency is
                // not looked up again.
                if (versions != null)
                    versions[value] = result;

                return result;
            }

            return Read(element.GetTypeId()) + "|" + Read(element.AssemblyInstanceId);
        }

        /// <summary>
        /// When geometryDependencyVersion is null, it is computed without a cache. The worksharing
        /// info is disposed when the method returns, after the snapshot has copied the values it
        /// needs.
        /// </summary>
        private static DocumentEditHistoryElementSnapshot CaptureElement(
            Document document,
            Element element,
            string versionGuid,
            string geometryDependencyVersion = null)
        {
            var category = element.Category;
            using var worksharingInfo = GetWorksharingTooltipInfo(document,
                 element);

            // When no worksharing info is available, LastChangedBy falls back to an empty string,
            // while CreatedBy stays null.
            return new DocumentEditHistoryElementSnapshot
            {
                ElementId = element.Id.ToLongValue(),
                UniqueId = element.UniqueId ?? string.Empty,
                VersionGuid = versionGuid ?? string.Empty,
                GeometryDependencyVersion = geometryDependencyVersion
                 ?? GetGeometryDependencyVersion(document,
                        element),
                CategoryId = GetCategoryId(category),
                CategoryName = category?.Name ?? string.Empty,
                BuiltInCategory = GetBuiltInCategoryName(category),
                LastChangedBy = worksharingInfo?.LastChangedBy ?? string.Empty,
                CreatedBy = worksharingInfo?.Creator,
                Location = CaptureLocation(element)
            };
        }

        /// <summary>
        /// A null category gives the invalid id value. A read that throws is recorded as "category
        /// identity" and also gives the invalid id value.
        /// </summary>
        private static long GetCategoryId(Category category)
        {
            try
            {
                return category?.Id.ToLongValue() ?? ElementIdExtensions.GetInvalidElementIdValue();
            }
            catch (Exception ex)
            {
                RecordMetadataReadFailure(step: "category identity",
                    exception: ex);
                return ElementIdExtensions.GetInvalidElementIdValue();
            }
        }

        /// <summary>
        /// Rejects elements with a missing or invalid id, element types and view-specific elements.
        /// It accepts assembly instances whatever their category, and otherwise accepts only
        /// elements whose category is a model category.
        /// </summary>
        internal static bool CanCaptureElement(Element element)
        {
            if (element == null || element.Id == null || element.Id.ToLongValue().IsInvalidElementIdValue())
                return false;

            if (element is ElementType)
                return false;

            if (element.ViewSpecific)
                return false;

            // This check comes before the category checks, so assembly instances are accepted even
            // when their category is missing or is not a model category.
            if (element is AssemblyInstance)
                return true;

            var category = element.Category;
            if (category == null || category.Id == null)
                return false;

            if (category.CategoryType != CategoryType.Model)
                return false;

            return true;
        }

        private static DocumentEditHistoryLocationSnapshot CaptureLocation(Element element)
        {
            // Kind starts as "None" and the bounding box is always captured, so elements with no
            // usable location still record their extent.
            var snapshot = new DocumentEditHistoryLocationSnapshot
            {
                Kind = "None",
                BoundingBox = CaptureBoundingBox(element)
            };

            switch (element.Location)
            {
                // This case must stay above the plain LocationPoint case. For family instances,
                // the transform origin is recorded and the rotation is derived from the full
                // transform, not from the location point.
                case LocationPoint when element is FamilyInstance
                                        familyInstance:
                    var transform = familyInstance.GetTransform();
                    var axes = new[] {transform.BasisX, transform.BasisY, transform.BasisZ};
                    var matrix = new double[3, 3];
                    // Column j holds basis vector j, and rows 0 to 2 hold its X, Y and Z
                    // components. An unrotated instance therefore gives the identity matrix.
                    for (var axis = 0; axis < 3; axis++)
                    {
                        matrix[0, axis] = axes[axis].X;
                        matrix[1, axis] = axes[axis].Y;
                        matrix[2, axis] = axes[axis].Z;
                    }

                    snapshot.Kind = "Point";
                    snapshot.Point = CaptureXyz(transform.Origin);
                    snapshot.Rotation =
                        DocumentEditHistoryLocationSnapshot.InstanceRotation(matrix);
                    return snapshot;

                // For other point-based elements, Rotation is null when reading the rotation
                // throws.
                case LocationPoint locationPoint:
                    snapshot.Kind = "Point";
                    snapshot.Point = CaptureXyz(locationPoint.Point);
                    snapshot.Rotation = GetLocationPointRotation(locationPoint);
                    return snapshot;

                // A location curve whose Curve is null falls through to the default case and keeps
                // Kind "None".
                case LocationCurve {Curve: not null} locationCurve:
                    var curve = locationCurve.Curve;
                    snapshot.Kind = curve.IsBound ? "Curve" : "UnboundCurve";
                    snapshot.IsCurveBound = curve.IsBound;

                    // Endpoints and length are read only from bound curves. Unbound curves record
                    // only their kind.
                    if (!curve.IsBound)
                        return snapshot;

                    snapshot.CurveStart = CaptureXyz(curve.GetEndPoint(0));
                    snapshot.CurveEnd = CaptureXyz(curve.GetEndPoint(1));
                    snapshot.CurveLength = curve.Length;
                    return snapshot;

                default:
                    return snapshot;
            }
        }

        private static double? GetLocationPointRotation(LocationPoint locationPoint)
        {
            if (locationPoint == null)
                return null;

            try
            {
                return locationPoint.Rotation;
            }
            catch (Exception ex)
            {
                RecordMetadataReadFailure(step: "point rotation",
                    exception: ex);
                return null;
            }
        }

        /// <summary>
        /// Passing null asks for the model extent rather than a view-specific one. An element with
        /// no box gives a null BoundingBox.
        /// </summary>
        private static DocumentEditHistoryBoundingBoxSnapshot CaptureBoundingBox(Element element)
        {
            var box = element.get_BoundingBox(null);
            if (box == null)
                return null;

            return new DocumentEditHistoryBoundingBoxSnapshot
            {
                Min = CaptureXyz(box.Min),
                Max = CaptureXyz(box.Max)
            };
        }

        /// <summary>
        /// Logs only when at least one element failed, giving the failure count, the first failing
        /// id and that element's exception. Failed elements are left out of the returned result.
        /// </summary>
        private static void LogCaptureFailures(
            string documentTitle,
            int failedCount,
            long firstElementId,
            Exception firstFailure)
        {
            if (firstFailure == null)
                return;

            Logger.Write(
                message: "Document edit history element capture was incomplete. Document: '" + documentTitle + $"'; Failed: {failedCount}; First failed element: {firstElementId}. Failed captures were not applied to the inventory.",
                level: LogLevel.Warning);
            Logger.Write(
                message: firstFailure,
                level: LogLevel.Warning);
        }

        private static DocumentEditHistoryXyzSnapshot CaptureXyz(XYZ value)
        {
            if (value == null)
                return null;

            return new DocumentEditHistoryXyzSnapshot(value.X,
                value.Y,
                value.Z);
        }

        /// <summary>
        /// Custom categories, whose ids match no BuiltInCategory value, give an empty name.
        /// </summary>
        private static string GetBuiltInCategoryName(Category category)
        {
            if (category == null)
                return string.Empty;

            var categoryId = category.Id.ToLongValue();
            return !BuiltInCategoriesById.TryGetValue(categoryId,
                       out var builtInCategory)
                ? string.Empty
                : builtInCategory.ToString();
        }

        /// <summary>
        /// Returns null for documents that are not workshared, and also when the read throws. The
        /// caller disposes any result it receives.
        /// </summary>
        internal static WorksharingTooltipInfo
            GetWorksharingTooltipInfo(Document document,
                                      Element element)
        {
            if (document == null || element == null || !document.IsWorkshared)
                return null;

            try
            {
                return WorksharingUtils.GetWorksharingTooltipInfo(document,
                    element.Id);
            }
            catch (Exception ex)
            {
                RecordMetadataReadFailure(step: "worksharing ownership",
                    exception: ex);
                return null;
            }
        }

        /// <summary>
        /// Returns snapshots keyed by element id. The out list receives the ids of the elements
        /// captured successfully, in the order they were captured. If the module is disabled or the
        /// document or view is invalid, both are empty.
        /// </summary>
        internal static Dictionary<long, DocumentEditHistoryElementSnapshot>
            CaptureVisibleElementSnapshots(Document document,
                                           View view,
                                           out List<ElementId> visibleElementIds)
        {
            var snapshots = new Dictionary<long, DocumentEditHistoryElementSnapshot>();
            visibleElementIds = [];

            if (!IsEnabled || document is not {IsValidObject: true, IsWorkshared: true} ||
                view is not {IsValidObject: true})
                return snapshots;

            // The scope gathers metadata read failures from every element into one warning.
            // Exceptions that abort a whole element are counted separately below.
            using var _ = BeginMetadataReadDiagnostics(document.Title,
                 "visible element capture");
            // Computed once for the whole view rather than for each element.
            var locallyChangedIds = GetLocallyChangedElementIds(document);
            // Shared by all elements, so a type used by many elements is looked up once.
            var geometryVersions = new Dictionary<long, string>();
            var failedCount = 0;
            var firstFailedElementId =
                ElementIdExtensions.GetInvalidElementIdValue();
            Exception firstFailure = null;

            foreach (var element in new FilteredElementCollector(document, view.Id)
                       .WhereElementIsNotElementType())
            {
                if (!CanCaptureElement(element))
                    continue;

                // Set before the try block so that a failure before the id is read is reported
                // with the invalid id value.
                var elementId = ElementIdExtensions.GetInvalidElementIdValue();

                try
                {
                    elementId = element.Id.ToLongValue();
                    // The `continue` skips an id that is already captured, so each element is
                    // counted once.
                    if (snapshots.ContainsKey(elementId))
                        continue;

                    var snapshot = CaptureElement(document,
                        element,
                        GetElementVersionGuid(element),
                        GetGeometryDependencyVersion(document,
                            element,
                            geometryVersions));
                    snapshot.HasLocalChanges = HasLocalChanges(element,
                        locallyChangedIds);
                    // Added only after the capture succeeds, so a failed element appears in
                    // neither the dictionary nor the id list.
                    snapshots[elementId] = snapshot;
                    visibleElementIds.Add(element.Id);
                }
                catch (Exception ex)
                {
                    failedCount++;
                    if (firstFailure == null)
                    {
                        firstFailure = ex;
                        firstFailedElementId = elementId;
                    }
                }
            }

            LogCaptureFailures(document.Title,
                failedCount,
                firstFailedElementId,
                firstFailure);
            return snapshots;
        }

        /// <summary>
        /// Returns null when the module is disabled, the document is invalid or the element is
        /// rejected. When includeLocalChanges is false, the change tracker is not queried and
        /// HasLocalChanges keeps its default value.
        /// </summary>
        internal static DocumentEditHistoryElementSnapshot CaptureElementSnapshot(Document document,
            Element element, bool includeLocalChanges = true)
        {
            if (!IsEnabled)
                return null;

            if (document is not {IsValidObject: true, IsWorkshared: true} || !CanCaptureElement(element))
                return null;

            using var _ = BeginMetadataReadDiagnostics(document.Title,
                 "element capture");
            var snapshot = CaptureElement(document, element, GetElementVersionGuid(element));
            if (includeLocalChanges)
                snapshot.HasLocalChanges = HasLocalChanges(element,
                    GetLocallyChangedElementIds(document));

            return snapshot;
        }

        /// <summary>
        /// Joins the tracker's added and modified ids into one set.
        /// </summary>
        private static HashSet<long> GetLocallyChangedElementIds(Document document)
        {
            var changes = DocumentChangeTracker.GetSnapshot(document);
            return [..changes.AddedElementIds.Concat(changes.ModifiedElementIds).Select(x => x.ToLongValue())];
        }

        /// <summary>
        /// An element also counts as locally changed when its type or its assembly has been added
        /// or modified.
        /// </summary>
        private static bool HasLocalChanges(Element element, HashSet<long> changedIds)
        {
            return changedIds.Contains(element.Id.ToLongValue()) ||
                   changedIds.Contains(element.GetTypeId().ToLongValue()) ||
                   changedIds.Contains(element.AssemblyInstanceId.ToLongValue());
        }

        /// <summary>
        /// Returns the version in hyphenated "D" format. A read that throws is recorded as "element
        /// version" and gives an empty string.
        /// </summary>
        private static string GetElementVersionGuid(Element element)
        {
            try
            {
                Guid versionGuid = element.VersionGuid;
                return versionGuid.ToString("D");
            }
            catch (Exception ex)
            {
                RecordMetadataReadFailure(step: "element version",
                    exception: ex);
                return string.Empty;
            }
        }

        /// <summary>
        /// Enum values that share a number keep only the first name met for that number.
        /// </summary>
        private static Dictionary<long, BuiltInCategory> CreateBuiltInCategoryMap()
        {
            var categories = new Dictionary<long, BuiltInCategory>();

            foreach (BuiltInCategory category in Enum.GetValues(typeof(BuiltInCategory)))
            {
                // Converted to long so the keys match the ToLongValue ids used for lookup.
                var categoryId = Convert.ToInt64(category);

                if (!categories.ContainsKey(categoryId))
                    categories.Add(categoryId,
                        category);
            }

            return categories;
        }
    }
}
