/*
 * Collects the parameters the given elements expose, lets the user pick parameters and categories
 * in a dialog, and then turns each element's single solid into triangulated planar faces. Export
 * drives the whole flow. The geometry helpers produce faces, ConvertPoint and ConvertVector move
 * points and normals into the chosen coordinate system, and parameter values are read per element.
 * Everything is serialized into one indented JSON document, which is written to a path chosen in a
 * save dialog. A single warning dictionary, keyed by message key, is shared by all helpers during
 * one Export call and is flushed to the log and a toast at the end.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

using telretia.Core;
using telretia.Core.Helper;
using telretia.Core.Helper.Revit;
using telretia.Core.Notifications;
using telretia.Modules.LRPS.Windows;

using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace telretia.Modules.LRPS
{
    static partial class LrpsJsonExportService
    {
        /// <summary>
        /// Written unchanged into the header of every export as ExportSchemaVersion.
        /// </summary>
        private const string ExportSchemaVersion = "2.1";

        /// <summary>
        /// Built once when the type initializes. It maps an element-id value to its
        /// BuiltInParameter so that GetBuiltInParametersForCategories can tell built-in parameters
        /// apart by Parameter.Id.
        /// </summary>
        private static readonly Dictionary<long, BuiltInParameter> BuiltInParameterMap = CreateBuiltInParameterMap();

        /// <summary>
        /// Collects one kind of warning. Add raises Count, RecordElement keeps sample ids, and
        /// RecordFailure tracks geometry exceptions separately from Count.
        /// </summary>
        private sealed class LrpsExportWarningSummary
        {
            public LrpsExportWarningSummary(string messageKey, string logMessage)
            {
                MessageKey = messageKey;
                LogMessage = logMessage;
            }

            public string MessageKey { get; }
            public string LogMessage { get; }
            public int Count { get; private set; }
            public int GeometryFailureCount { get; private set; }
            public List<long> ElementIds { get; } = new List<long>();
            public Exception FirstFailure { get; private set; }

            /// <summary>
            /// Keeps at most eight distinct ids, so the log lists only a sample even when Count is
            /// far larger. Ids already present are ignored.
            /// </summary>
            public void RecordElement(long id)
            {
                if (ElementIds.Count < 8 && !ElementIds.Contains(id))
                    ElementIds.Add(id);
            }

            /// <summary>
            /// Raises GeometryFailureCount but not Count. The element is counted once when Export
            /// later calls AddNoFacesWarning for the null solid. Only the first exception is kept
            /// for logging.
            /// </summary>
            public void RecordFailure(Exception exception, long id)
            {
                GeometryFailureCount++;
                if (FirstFailure == null)
                    FirstFailure = exception;
                RecordElement(id);
            }

            public void Add()
            {
                Count++;
            }

            /// <summary>
            /// Count is passed as the format argument of the localized resource string.
            /// </summary>
            public string GetLocalizedMessage()
            {
                return i18n.GetString(MessageKey, Count);
            }
        }

        private const string JsonFileExtension = ".json";
        /// <summary>
        /// Returns Failed when the inputs, available parameters or model categories are empty, or
        /// when serialization or saving throws. Returns Cancelled when the user dismisses either
        /// dialog, or when every element was skipped with warnings. Returns Succeeded otherwise.
        /// elements must not be null, because Any() is called on it directly.
        /// </summary>
        internal static Result Export(List<Element> elements, HashSet<Category> categories, Document doc, string username = "", string exportScope = "", CoordinateSystemOption coordinateSystem = CoordinateSystemOption.Internal)
        {
            if (!elements.Any())
            {
                Logger.Write("No elements found for LRPS export.", LogLevel.Warning);
                return Result.Failed;
            }

            if (categories == null || categories.Count == 0)
            {
                Logger.Write("No categories found for LRPS export.", LogLevel.Warning);
                return Result.Failed;
            }

            var exportWarnings = new Dictionary<string, LrpsExportWarningSummary>();

            // Shared parameters come first, then built-in ones. The combined list is sorted
            // case-insensitively in the current culture, and a null name sorts as an empty string.
            List<ParameterViewModel> availableParameters = new List<ParameterViewModel>();
            availableParameters.AddRange(GetSharedParametersForCategories(elements, categories, doc));
            availableParameters.AddRange(GetBuiltInParametersForCategories(elements, categories));
            availableParameters = availableParameters
                .OrderBy(parameter => parameter.ParameterName ?? string.Empty, StringComparer.CurrentCultureIgnoreCase)
                .ToList();

            if (availableParameters.Count == 0)
            {
                Logger.Write("No available parameters found for selected elements.", LogLevel.Warning);
                return Result.Failed;
            }

            List<CategoryViewModel> modelCategories = GetModelCategories(doc);
            if (modelCategories.Count == 0)
            {
                Logger.Write("No model categories found for LRPS LRPS export.", LogLevel.Warning);
                return Result.Failed;
            }

            // The dialog works on the same ParameterViewModel instances. That is why the selection
            // is read back afterwards from IsChecked on availableParameters.
            ParamSelectionWindow paramSelectionWindow = new ParamSelectionWindow(availableParameters, modelCategories);
            var dialogResult = paramSelectionWindow.ShowDialog();
            // ShowDialog returns bool?, so both null and false are treated as a cancel.
            if (dialogResult != true)
            {
                Logger.Write("Parameter selection was cancelled by user.", LogLevel.Info);
                return Result.Cancelled;
            }

            bool includeEmptyParameters = paramSelectionWindow.IncludeEmptyParameters;
            Logger.Write($"LRPS JSON export empty parameters enabled: {includeEmptyParameters}", LogLevel.Debug);

            List<ParameterViewModel> selectedParameters = availableParameters.Where(p => p.IsChecked).ToList();
            List<CategoryViewModel> selectedCategories = paramSelectionWindow.SelectedCategories.ToList();

            // Definitions are built only from the selected parameters. They use the same reference
            // strings as the per-element values, so the two can be joined in the output.
            List<ParameterDefinition> parameterDefinitions = selectedParameters
                .Select(CreateParameterDefinition)
                .ToList();

            // The chosen categories are only written out as definitions. They do not filter the
            // elements exported below.
            List<ModelCategoryDefinition> modelCategoryDefinitions = selectedCategories
                .Select(category => CreateModelCategoryDefinition(category.Category))
                .ToList();

            List<VolumeElementInfo> volumeElementInfos = new List<VolumeElementInfo>();
            int skippedElementsCount = 0;

            Logger.Write($"JSON generation started with coordinate system: {coordinateSystem}", LogLevel.Info);

            foreach (Element el in elements)
            {
                if (el == null) continue;

                // An element with no model bounding box is dropped without a warning and without
                // raising the skipped count.
                var boundbox = el.get_BoundingBox(null);
                if (boundbox == null) continue;

                Options options = new Options
                {
                    DetailLevel = ViewDetailLevel.Fine,
                    IncludeNonVisibleObjects = false
                };

                List<FaceWrapper> faceWrappers = new List<FaceWrapper>();

                // GetOriginalGeometry gives the family geometry without the instance placement.
                // The instance transform is therefore applied to it, and an instance without a
                // point location is skipped.
                if (el is FamilyInstance fi)
                {
                    if (!(fi.Location is LocationPoint lp))
                    {
                        AddNoFacesWarning(el, exportWarnings);
                        skippedElementsCount++;
                        continue;
                    }

                    GeometryElement geomElement = fi.GetOriginalGeometry(options)?.GetTransformed(fi.GetTransform());
                    if (geomElement == null)
                    {
                        AddNoFacesWarning(el, exportWarnings);
                        skippedElementsCount++;
                        continue;
                    }

                    // Zero positive-volume solids produce a no-faces warning. Several solids only
                    // raise the skipped count, with no warning recorded.
                    if (!TryGetSingleSolid(geomElement, out Solid solid, out int solidCount))
                    {
                        if (solidCount == 0)
                            AddNoFacesWarning(el, exportWarnings);
                        skippedElementsCount++;
                        continue;
                    }

                    if (!TryAddPlanarFaces(doc, el, solid, XYZ.Zero, coordinateSystem, faceWrappers, exportWarnings))
                    {
                        skippedElementsCount++;
                        continue;
                    }
                }

                // These type checks are separate ifs. An element that matches none of them keeps
                // an empty faceWrappers list and is reported as having no faces below.
                if (el is DirectShape ds)
                {
                    GeometryElement geomElement = ds.get_Geometry(options);
                    if (geomElement == null)
                    {
                        AddNoFacesWarning(el, exportWarnings);
                        skippedElementsCount++;
                        continue;
                    }

                    if (!TryGetSingleSolid(geomElement, out Solid solid, out int solidCount))
                    {
                        if (solidCount == 0)
                            AddNoFacesWarning(el, exportWarnings);
                        skippedElementsCount++;
                        continue;
                    }

                    // DirectShape geometry is already in model coordinates, so no offset is
                    // applied.
                    if (!TryAddPlanarFaces(doc, el, solid, XYZ.Zero, coordinateSystem, faceWrappers, exportWarnings))
                    {
                        skippedElementsCount++;
                        continue;
                    }
                }

                if (el is SpatialElement spatialElement)
                {
                    // Exceptions from the spatial calculator are turned into warnings inside the
                    // helper, which then returns null.
                    Solid solid = TryGetSpatialElementSolid(spatialElement, exportWarnings);

                    if (solid == null || solid.Volume <= 0.0)
                    {
                        AddNoFacesWarning(el, exportWarnings);
                        skippedElementsCount++;
                        continue;
                    }

                    if (!TryAddPlanarFaces(doc, el, solid, XYZ.Zero, coordinateSystem, faceWrappers, exportWarnings))
                    {
                        skippedElementsCount++;
                        continue;
                    }
                }

                // Reached by elements of unhandled types, and by any branch that left no faces.
                if (faceWrappers.Count == 0)
                {
                    AddNoFacesWarning(el, exportWarnings);
                    skippedElementsCount++;
                    continue;
                }

                List<ParameterValueReference> paramsReferences = new List<ParameterValueReference>();

                // A shared parameter is looked up by GUID and anything else by BuiltInParameter. A
                // view model with neither finds no parameter on any element, so it never yields a
                // value.
                foreach (ParameterViewModel pvm in selectedParameters)
                {
                    Parameter param = null;

                    if (pvm.IsShared && pvm.Guid != Guid.Empty)
                    {
                        param = el.get_Parameter(pvm.Guid);
                    }
                    else if (pvm.BuiltInParameter.HasValue)
                    {
                        param = el.get_Parameter(pvm.BuiltInParameter.Value);
                    }

                    // A parameter the element lacks is left out entirely. A parameter without a
                    // value is written with a null Value, and only when the empty-parameters
                    // option is on.
                    if (param != null && (param.HasValue || includeEmptyParameters))
                    {
                        ParameterValueReference pr = new ParameterValueReference
                        {
                            ParameterReference = GetParameterReference(pvm),
                            Value = param.HasValue ? GetParameterValue(param) : null
                        };

                        paramsReferences.Add(pr);
                    }
                }

                long id = el.Id.ToLongValue();

                VolumeElementInfo volumeElementInfo = new VolumeElementInfo
                {
                    ElementId = id,
                    FacesCount = faceWrappers.Count,
                    ParameterCount = paramsReferences.Count,
                    ParameterValues = paramsReferences,
                    Faces = faceWrappers
                };

                volumeElementInfo.UpdateBoundsFromFaces();
                volumeElementInfos.Add(volumeElementInfo);
            }

            // If no element produced a volume, the collected warnings are still shown. Having
            // warnings downgrades the result from Failed to Cancelled.
            if (volumeElementInfos.Count == 0)
            {
                ShowExportWarnings(exportWarnings);
                Logger.Write("No valid volume element infos created.", LogLevel.Warning);
                return exportWarnings.Count > 0 ? Result.Cancelled : Result.Failed;
            }

            int totalElementInfos = volumeElementInfos.Count;
            int totalFacesCount = volumeElementInfos.Sum(x => x.Faces.Count);
            int totalParamsCount = volumeElementInfos.Sum(x => x.ParameterCount);

            // The model name comes from the document path, so an unsaved document gives an empty
            // name. The totals are summed over the exported volumes only.
            ReferenceData refData = new ReferenceData
            {
                DateTime = DateTime.Now,
                UserName = username,
                ModelName = Path.GetFileNameWithoutExtension(doc.PathName),
                RevitVersion = doc.Application.VersionNumber,
                AddInVersion = Globals.AddinVersionNumber,
                ExportScope = exportScope,
                ExportSchemaVersion = ExportSchemaVersion,
                IncludeEmptyParameters = includeEmptyParameters,
                CoordinateSystemOption = coordinateSystem,
                TotalVolumeElementsCount = totalElementInfos,
                TotalFacesCount = totalFacesCount,
                TotalParameterValuesCount = totalParamsCount,
                SkippedElements = skippedElementsCount,
                ParameterDefinitions = parameterDefinitions,
                ModelCategoryDefinitions = modelCategoryDefinitions,
                VolumeElementInfo = volumeElementInfos
            };

            try
            {
                // Nulls and default values are kept so every field always appears.
                // StringEnumConverter writes enums by name, for example CoordinateSystemOption as
                // its member name rather than a number.
                JsonSerializerSettings serializerSettings = new JsonSerializerSettings
                {
                    NullValueHandling = NullValueHandling.Include,
                    DefaultValueHandling = DefaultValueHandling.Include
                };
                serializerSettings.Converters.Add(new StringEnumConverter());

                // Serialization runs before the save dialog opens, so an error there reaches the
                // catch without the user being asked for a path.
                string output = JsonConvert.SerializeObject(refData, Newtonsoft.Json.Formatting.Indented, serializerSettings);
                string defaultFileBaseName = Path.GetFileNameWithoutExtension(doc.PathName);
                string defaultFileName = $"{defaultFileBaseName}{JsonFileExtension}";

                // A null or whitespace result means the user cancelled the dialog.
                string filePath = FileDialogHelper.GetSaveFilePath(
                    "LRPS.ExportLrpsPath",
                    FileDialogType.JsonFile,
                    string.Empty,
                    defaultFileName,
                    Globals.MainWindowHandle,
                    "LRPS_GenerateJsonSaveDialogTitle"
                );

                if (!string.IsNullOrWhiteSpace(filePath))
                {
                    filePath = EnsureJsonFileExtension(filePath);
                    WriteJsonOutputFile(filePath, output);
                }

                if (string.IsNullOrWhiteSpace(filePath))
                {
                    Logger.Write("LRPS export was cancelled by user.", LogLevel.Info);
                    return Result.Cancelled;
                }

                Logger.Write($"LRPS JSON file saved: {filePath}", LogLevel.Info);

                // Warnings are shown only after the file has been written. Cancelling at the save
                // dialog returns before this point.
                ShowExportWarnings(exportWarnings);
            }
            catch (Exception ex)
            {
                // Any exception from serialization, the dialog, directory creation or writing ends
                // the export as Failed after it is logged.
                Logger.Write("LRPS JSON export failed while serializing or saving the export file.", LogLevel.Error);
                Logger.Write(ex, LogLevel.Error);
                return Result.Failed;
            }

            return Result.Succeeded;
        }

        /// <summary>
        /// Only top-level solids with positive volume are counted, and GeometryInstance entries are
        /// not expanded. The method returns true only when exactly one such solid exists. When
        /// there are several, solid holds the last one found but the method still returns false.
        /// </summary>
        private static bool TryGetSingleSolid(GeometryElement geometryElement, out Solid solid, out int solidCount)
        {
            solid = null;
            solidCount = 0;

            if (geometryElement == null)
                return false;

            foreach (GeometryObject geomObj in geometryElement)
            {
                if (geomObj is Solid candidate && candidate.Volume > 0.0)
                {
                    solid = candidate;
                    solidCount++;
                }
            }

            return solidCount == 1;
        }

        /// <summary>
        /// The calculator builds the boundary solid of the room or space. Any exception is logged
        /// into the shared no-faces summary and null is returned, so the caller skips the element.
        /// </summary>
        private static Solid TryGetSpatialElementSolid(SpatialElement spatialElement, Dictionary<string, LrpsExportWarningSummary> warnings)
        {
            if (spatialElement == null)
                return null;

            long id = spatialElement.Id.ToLongValue();

            try
            {
                SpatialElementGeometryCalculator spatialCalculator = new SpatialElementGeometryCalculator(spatialElement.Document);
                SpatialElementGeometryResults spatialResults = spatialCalculator.CalculateSpatialElementGeometry(spatialElement);

                return spatialResults?.GetGeometry();
            }
            catch (Exception ex)
            {
                // Creates the summary without calling Add, so Count is not raised here.
                if (!warnings.TryGetValue("LRPS_ExportWarningNoFaces", out var warning))
                    warnings["LRPS_ExportWarningNoFaces"] = warning = new LrpsExportWarningSummary(
                        "LRPS_ExportWarningNoFaces",
                        "Element(s) were skipped because no exportable planar faces were found.");

                warning.RecordFailure(ex, id);
                return null;
            }
        }

        /// <summary>
        /// Raises the no-faces Count by one and records the element's id as a sample. A null
        /// element is recorded as -1.
        /// </summary>
        private static void AddNoFacesWarning(Element element, Dictionary<string, LrpsExportWarningSummary> warnings)
        {
            long id = element != null ? element.Id.ToLongValue() : -1;
            AddExportWarning(
                warnings,
                "LRPS_ExportWarningNoFaces",
                "Element(s) were skipped because no exportable planar faces were found.");
            warnings["LRPS_ExportWarningNoFaces"].RecordElement(id);
        }

        /// <summary>
        /// "plan.txt" becomes "plan.json", "plan" becomes "plan.json", and "plan.JSON" is left
        /// unchanged because the comparison ignores case.
        /// </summary>
        private static string EnsureJsonFileExtension(string filePath)
        {
            if (string.IsNullOrWhiteSpace(filePath))
                return filePath;

            if (!string.Equals(Path.GetExtension(filePath), JsonFileExtension, StringComparison.OrdinalIgnoreCase))
                return Path.ChangeExtension(filePath, JsonFileExtension);

            return filePath;
        }

        /// <summary>
        /// The parent folder is created first so the write cannot fail for a missing directory. The
        /// text is written as UTF-8 without a byte-order mark, and a null text is written as an
        /// empty file.
        /// </summary>
        private static void WriteJsonOutputFile(string filePath, string jsonOutput)
        {
            EnsureParentDirectoryExists(filePath);
            TextFileHelper.WriteFileAtomically(filePath, jsonOutput ?? string.Empty, new System.Text.UTF8Encoding(false), true);
        }

        /// <summary>
        /// Does nothing when the path has no directory part or the directory already exists.
        /// </summary>
        private static void EnsureParentDirectoryExists(string filePath)
        {
            string directoryPath = Path.GetDirectoryName(filePath);
            if (string.IsNullOrWhiteSpace(directoryPath) || Directory.Exists(directoryPath))
                return;

            Directory.CreateDirectory(directoryPath);
            Logger.Write($"Directory created for LRPS export: {directoryPath}", LogLevel.Debug);
        }

        /// <summary>
        /// Creates the summary on first use of a key and raises its Count on every call. The caller
        /// records element ids separately.
        /// </summary>
        private static void AddExportWarning(
            Dictionary<string, LrpsExportWarningSummary> warnings,
            string messageKey,
            string logMessage)
        {
            if (!warnings.TryGetValue(messageKey, out var warning))
            {
                warning = new LrpsExportWarningSummary(messageKey, logMessage);
                warnings.Add(messageKey, warning);
            }

            warning.Add();
        }

        /// <summary>
        /// Does nothing when no summary has a positive Count. Otherwise each summary is logged with
        /// its failure count, sample ids and first exception, and then one toast lists every
        /// localized line. For example, 3 no-faces and 2 non-planar warnings give a title built
        /// from 5.
        /// </summary>
        private static void ShowExportWarnings(Dictionary<string, LrpsExportWarningSummary> warnings)
        {
            if (warnings == null || warnings.Count == 0)
                return;

            int totalWarnings = warnings.Values.Sum(warning => warning.Count);
            if (totalWarnings == 0)
                return;

            Logger.Write($"LRPS JSON export completed with {totalWarnings} warning(s).", LogLevel.Warning);
            foreach (var warning in warnings.Values)
            {
                Logger.Write(
                    $"{warning.Count} warning(s): {warning.LogMessage} " +
                    $"Geometry read failures: {warning.GeometryFailureCount}; " +
                    $"first affected element IDs: {string.Join(", ", warning.ElementIds)}.",
                    LogLevel.Warning);

                if (warning.FirstFailure != null)
                {
                    Logger.Write(warning.FirstFailure, LogLevel.Warning);
                }
            }

            string message = i18n.GetString("LRPS_ExportWarningsDialogMainInstruction") + Environment.NewLine +
                string.Join(
                    Environment.NewLine,
                    warnings.Values.Select(warning => warning.GetLocalizedMessage()));

            ToastService.Show(
                i18n.GetString("LRPS_ExportWarningsDialogTitle", totalWarnings), message, 
                6, ToastKind.Warning); 
        }

        /// <summary>
        /// The first pass rejects the whole element if any face is non-planar, before anything is
        /// added. The second pass returns false when a face yields no usable triangles, and records
        /// no warning in that case. On false the caller drops the element and its per-element face
        /// list.
        /// </summary>
        private static bool TryAddPlanarFaces(Document doc, Element element, Solid solid, XYZ originOffset, CoordinateSystemOption coordinateSystem, List<FaceWrapper> faces, Dictionary<string, LrpsExportWarningSummary> warnings)
        {
            foreach (Face face in solid.Faces)
            {
                if (!(face is PlanarFace))
                {
                    long id = element.Id.ToLongValue();
                    AddExportWarning(
                        warnings,
                        "LRPS_ExportWarningNonPlanarFaces",
                        "Element(s) were skipped because their geometry contains non-planar faces.");
                    warnings["LRPS_ExportWarningNonPlanarFaces"].RecordElement(id);
                    return false;
                }
            }

            foreach (Face face in solid.Faces)
            {
                PlanarFace planarFace = face as PlanarFace;

                // The family offset is added in model space before the coordinate conversion,
                // which keeps the order the same as for triangle vertices.
                XYZ originWorld = planarFace.Origin + originOffset;
                XYZ normalWorld = GetOutwardFaceNormal(planarFace);

                XYZ origin = ConvertPoint(doc, originWorld, coordinateSystem);
                XYZ normal = ConvertVector(doc, normalWorld, coordinateSystem);

                List<TriangleWrapper> triangles = GetFaceTriangles(doc, planarFace, originOffset, coordinateSystem);
                if (triangles.Count == 0)
                    return false;

                faces.Add(new FaceWrapper(new XYZWrapper(origin), new XYZWrapper(normal), triangles));
            }

            return true;
        }

        /// <summary>
        /// Project and SurveyPoint subtract the base point's position as a pure translation. For
        /// example, point (10,5,0) with a project base point at (2,1,0) becomes (8,4,0). Shared
        /// goes through the active project location. An unknown option leaves the point unchanged.
        /// </summary>
        private static XYZ ConvertPoint(Document doc, XYZ point, CoordinateSystemOption coordinateSystem)
        {
            if (point == null)
                return XYZ.Zero;

            return coordinateSystem switch
            {
                CoordinateSystemOption.Internal => point,
                CoordinateSystemOption.Project => point - GetProjectBasePointPosition(doc),
                CoordinateSystemOption.Shared => ConvertToSharedCoordinates(doc, point),
                CoordinateSystemOption.SurveyPoint => point - GetSurveyPointPosition(doc),
                _ => point
            };
        }

        /// <summary>
        /// Translation-only systems leave directions unchanged. For Shared, the direction is mapped
        /// as the difference between the converted vector tip and the converted origin, then
        /// normalized, so any rotation of the location is applied. A zero-length difference falls
        /// back to the input vector.
        /// </summary>
        private static XYZ ConvertVector(Document doc, XYZ vector, CoordinateSystemOption coordinateSystem)
        {
            if (vector == null)
                return XYZ.Zero;

            if (coordinateSystem == CoordinateSystemOption.Internal ||
                coordinateSystem == CoordinateSystemOption.Project ||
                coordinateSystem == CoordinateSystemOption.SurveyPoint)
            {
                return vector;
            }

            XYZ p1 = ConvertPoint(doc, XYZ.Zero, coordinateSystem);
            XYZ p2 = ConvertPoint(doc, vector, coordinateSystem);

            var transformed = p2 - p1;
            if (transformed.GetLength() == 0)
                return vector;

            return transformed.Normalize();
        }

        /// <summary>
        /// Samples the normal at the UV midpoint of the face's parameter bounding box. It falls
        /// back to FaceNormal when there is no bounding box or the sampled normal is shorter than
        /// 1e-9.
        /// </summary>
        private static XYZ GetOutwardFaceNormal(PlanarFace planarFace)
        {
            if (planarFace == null)
                return XYZ.Zero;

            var boundingBox = planarFace.GetBoundingBox();
            if (boundingBox == null)
                return planarFace.FaceNormal;

            UV mid = new UV(
                (boundingBox.Min.U + boundingBox.Max.U) / 2.0,
                (boundingBox.Min.V + boundingBox.Max.V) / 2.0);

            XYZ normalAtMidpoint = planarFace.ComputeNormal(mid);
            if (normalAtMidpoint == null || normalAtMidpoint.GetLength() <= 1e-9)
                return planarFace.FaceNormal;

            return normalAtMidpoint.Normalize();
        }

        /// <summary>
        /// Each vertex of Revit's face triangulation is offset and converted in the same way as the
        /// face origin. Null and degenerate triangles are dropped, and a null face or mesh gives an
        /// empty list.
        /// </summary>
        private static List<TriangleWrapper> GetFaceTriangles(Document doc, Face face, XYZ originOffset, CoordinateSystemOption coordinateSystem)
        {
            List<TriangleWrapper> result = new List<TriangleWrapper>();
            if (face == null)
                return result;

            Mesh faceMesh = face.Triangulate();
            if (faceMesh == null)
                return result;

            int numTriangles = faceMesh.NumTriangles;

            for (int i = 0; i < numTriangles; i++)
            {
                MeshTriangle triangle = faceMesh.get_Triangle(i);

                if (triangle == null)
                    continue;

                XYZ p = ConvertPoint(doc, triangle.get_Vertex(0) + originOffset, coordinateSystem);
                XYZ q = ConvertPoint(doc, triangle.get_Vertex(1) + originOffset, coordinateSystem);
                XYZ r = ConvertPoint(doc, triangle.get_Vertex(2) + originOffset, coordinateSystem);

                if (IsDegenerateTriangle(p, q, r))
                    continue;

                TriangleWrapper triWrapper = new TriangleWrapper(new XYZWrapper(p), new XYZWrapper(q), new XYZWrapper(r));
                result.Add(triWrapper);
            }

            return result;
        }

        /// <summary>
        /// The cross product's length is twice the triangle's area. For example, (0,0,0), (1,0,0)
        /// and (2,0,0) give a zero cross product, so the triangle counts as degenerate. Any null
        /// vertex also counts as degenerate.
        /// </summary>
        private static bool IsDegenerateTriangle(XYZ a, XYZ b, XYZ c)
        {
            if (a == null || b == null || c == null)
                return true;

            var cross = (b - a).CrossProduct(c - a);
            return cross.GetLength() <= 1e-9;
        }

        /// <summary>
        /// Returns the active project location's east-west, north-south and elevation values for
        /// the point as X, Y and Z.
        /// </summary>
        private static XYZ ConvertToSharedCoordinates(Document doc, XYZ point)
        {
            ProjectLocation projectLocation = doc.ActiveProjectLocation;
            ProjectPosition projPos = projectLocation.GetProjectPosition(point);

            double sharedX = projPos.EastWest;
            double sharedY = projPos.NorthSouth;
            double sharedZ = projPos.Elevation;

            return new XYZ(sharedX, sharedY, sharedZ);
        }

        /// <summary>
        /// Returns the position of the first project base point element, or null if the collector
        /// finds none.
        /// </summary>
        public static XYZ GetProjectBasePointPosition(Document doc)
        {
            FilteredElementCollector collector = new FilteredElementCollector(doc)
                .OfCategory(BuiltInCategory.OST_ProjectBasePoint)
                .WhereElementIsNotElementType();

            var projectBasePoint = collector.FirstElement() as BasePoint;
            if (projectBasePoint != null)
            {
                return projectBasePoint.Position;
            }

            return null;
        }

        /// <summary>
        /// Takes the first BasePoint whose IsShared is true, and falls back to the origin when
        /// there is none.
        /// </summary>
        private static XYZ GetSurveyPointPosition(Document doc)
        {
            FilteredElementCollector collector = new FilteredElementCollector(doc);
            collector.OfClass(typeof(BasePoint));
            var surveyPoints = collector.Cast<BasePoint>().Where(x => x.IsShared);

            BasePoint surveyPoint = surveyPoints.FirstOrDefault();
            if (surveyPoint != null)
            {
                return surveyPoint.Position;
            }

            return XYZ.Zero;
        }
    }
}
