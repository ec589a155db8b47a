/*
 * For every selected assembly, builds one shop drawing sheet. All settings are checked up front.
 * Then each assembly runs an ordered chain of transactions inside its own transaction group: copy
 * the template sheet and create views; write schedule row numbers into element marks; tag the
 * numbered parts in the 3D view; dimension the sections; place viewports and the schedule at
 * marker positions; and finally repeat scaling and centring until every viewport fits its marker
 * frame. If one assembly fails, its group is rolled back and its failure is recorded while the
 * others continue. The outer group commits only when at least one sheet was created. The dimension
 * helpers map element geometry into view coordinates and verify each created dimension against the
 * face distances it is meant to show.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.Exceptions;
using telretia.Core;
using telretia.Core.Helper.Revit;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using telretia.Modules.AssemblyEdit;
using ArgumentOutOfRangeException = System.ArgumentOutOfRangeException;
using InvalidOperationException = System.InvalidOperationException;

namespace telretia.Modules.AssemblyDrawingGenerator
{
    internal static partial class AssemblyDrawingService
    {
        /// <summary>
        /// Marker instances are matched by this family name, ignoring case. Their Mark Description
        /// picks a layout role. For view centre roles, their Width and Height also give the frame a
        /// viewport must fit into.
        /// </summary>
        private const string MarkerFamilyName = "ʀx Marker";
        /// <summary>
        /// Every instance of this family on a sheet must expose a writable integer Count parameter.
        /// It receives the number of assembly instances that share the drawn assembly's type.
        /// </summary>
        private const string CounterFamilyName = "ʀx Counter Symbol";
        /// <summary>
        /// Family and type names for the position tag, exposed to the rest of the class. The tag
        /// type used for drawing is resolved from the settings key in ResolvePositionTagType.
        /// </summary>
        internal const string PositionTagFamilyName = "ʀx Tags Steel";
        internal const string PositionTagTypeName = "Item Number (Mark) 5.0mm";

        /// <summary>
        /// Returns the created items and one localized failure message per failed assembly. The
        /// progress callback is called with (completed, total, text) before and after each
        /// assembly. Every check that would fail for the whole run is made before any transaction
        /// starts, so a bad setting throws without changing the model.
        /// </summary>
        internal static AssemblyDrawingResult Create(Document document, IReadOnlyList<AssemblyDrawingItem> selected,
            AssemblyDrawingSessionSettings settings, Action<int, int, string> progress)
        {
            // Nothing can be written into a read-only document, so the run stops before any
            // validation work.
            if (document.IsReadOnly)
                throw new AssemblyDrawingException("AssemblyDrawingGenerator_DocumentReadOnly");
            // The settings text must parse to a positive integer. It is the lower bound for every
            // view scale denominator: with "20", CalculateScale never returns less than 20, so no
            // view is drawn larger than 1:20.
            if (selected.Count == 0 || !int.TryParse(settings.MaximumScaleText, out var minimumScale) ||
                minimumScale <= 0)
                throw new AssemblyDrawingException("AssemblyDrawingGenerator_SelectionRequired");

            // Surrounding whitespace is removed before the pattern is validated and used to
            // produce sheet numbers.
            var numberPattern = settings.SheetNumberPattern.Trim();
            if (!SheetNumbering.IsValidPattern(numberPattern))
                throw new AssemblyDrawingException("AssemblyDrawingGenerator_InvalidNumberPattern");
            // Asks for one free number per selected assembly, passing in every existing sheet
            // number so that used numbers are avoided. Numbers are consumed in order, indexed by
            // the count of sheets already created, so a failed assembly leaves no gap in the
            // sequence.
            var availableNumbers = SheetNumbering.GetAvailableNumbers(
                numberPattern,
                new FilteredElementCollector(document)
                    .OfClass(typeof(ViewSheet))
                    .Cast<ViewSheet>()
                    .Select(sheet => sheet.SheetNumber),
                selected.Count).ToList();
            // Fewer free numbers than selected assemblies aborts the whole run, rather than
            // leaving some assemblies without a number part way through.
            if (availableNumbers.Count != selected.Count)
                throw new AssemblyDrawingException("AssemblyDrawingGenerator_NoFreeSheetNumber");

            // Rows without a chosen parameter are ignored here. Two rows that name the same
            // parameter would overwrite each other on the sheet, so any key that occurs twice is
            // rejected.
            var duplicateParameter = settings.SheetParameters
                .Where(input => input.ParameterKey != null)
                .GroupBy(input => input.ParameterKey)
                .Any(group => group.Count() > 1);
            if (duplicateParameter)
                throw new AssemblyDrawingException("AssemblyDrawingGenerator_DuplicateSheetParameter");
            // A row that has a value but no parameter is treated as an incomplete selection. An
            // entirely empty row is accepted and skipped later.
            if (settings.SheetParameters.Any(input => input.ParameterKey == null &&
                                                      !string.IsNullOrWhiteSpace(input.Value)))
                throw new AssemblyDrawingException("AssemblyDrawingGenerator_SelectionRequired");

            // The viewport type must resolve and must carry the show-label parameter; a type
            // without that parameter is rejected before any viewport is created.
            var viewportType = ResolveElement<ElementType>(document, settings.ViewportTypeKey);
            if (viewportType == null ||
                viewportType.get_Parameter(BuiltInParameter.VIEWPORT_ATTR_SHOW_LABEL) == null)
                throw new AssemblyDrawingException("AssemblyDrawingGenerator_SelectionRequired");
            // View templates are optional. An empty key yields null and no template is applied,
            // but a key that resolves to a non-template or to the wrong view kind throws.
            var threeDTemplate = ResolveTemplate(document, settings.ThreeDViewTemplateKey,
                ViewType.ThreeD);
            var sectionTemplate = ResolveTemplate(document, settings.SectionViewTemplateKey,
                ViewType.Section);
            var scheduleTemplate = ResolveTemplate(document, settings.ScheduleViewTemplateKey,
                ViewType.Schedule) as ViewSchedule;
            // A schedule template that has a category of its own is rejected. Only one whose
            // definition has no single category id is accepted, matching the multi-category
            // requirement named in the message.
            if (scheduleTemplate != null && !scheduleTemplate.Definition.CategoryId.Equals(ElementId.InvalidElementId))
                throw new AssemblyDrawingException("AssemblyDrawingGenerator_MultiCategoryScheduleRequired");
            // Throws when the key is empty, missing, or not a multi-category tag type, so tagging
            // can never run without a usable tag type.
            var positionTagType = ResolvePositionTagType(document, settings.PositionTagTypeKey);
            // The dimension type must be a plain linear or fixed linear style. Any other style, or
            // a missing type, stops the run.
            var dimensionType = ResolveElement<DimensionType>(document, settings.LinearDimensionTypeKey);
            if (dimensionType == null ||
                dimensionType.StyleType != DimensionStyleType.Linear &&
                dimensionType.StyleType != DimensionStyleType.LinearFixed)
                throw new AssemblyDrawingException("AssemblyDrawingGenerator_LinearDimensionTypeMissing");

            // The revision is optional. A non-empty key that resolves to nothing counts as an
            // invalid selection, not as "no revision".
            var revision = ResolveElement<Revision>(document, settings.RevisionKey);
            if (!string.IsNullOrEmpty(settings.RevisionKey) && revision == null)
                throw new AssemblyDrawingException("AssemblyDrawingGenerator_SelectionRequired");
            // Items whose 2D or 3D state is already known have their template sheet checked now.
            // ReadMarkers throws for a missing or duplicated role marker, and ValidateCounter
            // throws for a missing or unusable counter. Items without a known state are checked
            // only inside CreateSheet, once their geometry has been read.
            foreach (var item in selected.Where(item => item.IsThreeDimensional.HasValue))
            {
                var templateSheet = ResolveElement<ViewSheet>(document, item.IsThreeDimensional.Value
                    ? settings.ThreeDSheetKey
                    : settings.TwoDSheetKey);
                if (templateSheet == null || templateSheet.IsPlaceholder)
                    throw new AssemblyDrawingException("AssemblyDrawingGenerator_SelectionRequired");
                ReadMarkers(document, templateSheet, item.IsThreeDimensional.Value);
                ValidateCounter(document, templateSheet);
            }

            // Result collects successes and messages. The skipped-element set is shared by every
            // assembly and is only counted in the final log line.
            var result = new AssemblyDrawingResult();
            var skippedElements = new HashSet<string>(StringComparer.Ordinal);
            // Runs the full pipeline for one assembly. The order matters because each step reads
            // what the previous one committed. Tags need the marks written by numbering, viewport
            // placement needs the section dimension layouts, and the scale loop needs placed
            // viewports. Any exception leaves this function, and the caller rolls back the
            // assembly's transaction group.
            void CreateSheet(AssemblyDrawingItem item, string sheetNumber)
            {
                // The prepared assembly may differ from the selected item. Elements reported by
                // the preparation step go into the shared skipped set.
                var assembly = AssemblyDrawingPreparation.CompleteNestedMembers(document, item, skippedElements);
                var geometry = AssemblyDrawingGeometry.Read(document, assembly);
                // The template sheet is chosen again from the measured geometry, because the
                // geometry decides 2D or 3D. It is re-checked here because items without a preset
                // state were not validated up front.
                var templateSheet = ResolveElement<ViewSheet>(document, geometry.IsThreeDimensional
                    ? settings.ThreeDSheetKey
                    : settings.TwoDSheetKey);
                if (templateSheet == null || templateSheet.IsPlaceholder)
                    throw new AssemblyDrawingException("AssemblyDrawingGenerator_SelectionRequired");
                // Called only for its checks; the returned markers are discarded. They are read
                // again from the copied sheet once views exist.
                ReadMarkers(document, templateSheet, geometry.IsThreeDimensional);
                // Counts every assembly instance in the document with the same type id. SetCounter
                // later writes this number into the sheet's counter symbols. For example, three
                // placed copies of one assembly type give 3.
                var instances = new FilteredElementCollector(document).OfClass(typeof(AssemblyInstance))
                    .Cast<AssemblyInstance>().Count(instance => instance.GetTypeId().Equals(assembly.GetTypeId()));

                ViewSheet sheet;
                AssemblyViews views;
                HashSet<ElementId> scheduleTags;
                List<(IndependentTag Tag, XYZ Position)> positionTags;
                // Filled only for sections whose dimensions succeeded, keyed by view id, so a
                // failed section still gets a viewport, just without dimensions.
                var sectionDimensions = new Dictionary<ElementId, SectionDimensionLayout>();
                // Keyed by viewport id. Each entry keeps the frame marker for scaling and
                // centring, and the title marker for the label position.
                var viewportMarkers = new Dictionary<ElementId, (DrawingMarker Frame, DrawingMarker Title)>();
                // The first transaction creates the sheet and the views. A throw inside it leaves
                // the transaction uncommitted, and the surrounding group is rolled back by the
                // caller.
                using (var transaction = new Transaction(document, i18n.GetString("AssemblyDrawingGenerator_Create")))
                {
                    transaction.Start();
                    AssemblyDrawingPreparation.ConfigureFailures(transaction);
                    // Checked inside the transaction so that no sheet is created for an assembly
                    // that cannot have views.
                    if (!assembly.AllowsAssemblyViewCreation())
                        throw new AssemblyDrawingException("AssemblyDrawingGenerator_ViewsUnavailable",
                            assembly.AssemblyTypeName);
                    // Number and parameters are applied after the copy, so they override whatever
                    // DuplicateSheet copied from the template.
                    sheet = DuplicateSheet(document, templateSheet);
                    sheet.Name = assembly.AssemblyTypeName;
                    sheet.SheetNumber = sheetNumber;
                    ApplySheetParameters(sheet, settings.SheetParameters);
                    if (revision != null)
                    {
                        // Adds the chosen revision to those copied from the template. The set
                        // makes re-adding an already present revision a no-op.
                        var revisionIds = new HashSet<ElementId>(sheet.GetAdditionalRevisionIds()) { revision.Id };
                        sheet.SetAdditionalRevisionIds(revisionIds);
                    }
                    // SectionB may be null; every later step checks it before use, and only 3D
                    // assemblies ask for its markers.
                    views = CreateViews(document, assembly, geometry, threeDTemplate, sectionTemplate,
                        scheduleTemplate);
                    if (transaction.Commit() != TransactionStatus.Committed)
                        throw new AssemblyDrawingException("AssemblyDrawingGenerator_CreateFailed");
                }

                // Numbering runs in its own transaction. The set of elements whose marks changed
                // is passed to the failure configuration for this commit.
                using (var transaction = new Transaction(document, i18n.GetString("AssemblyDrawingGenerator_NumberPositions")))
                {
                    transaction.Start();
                    var changedElements = NumberScheduleRows(document, views.Schedule, assembly, out scheduleTags);
                    AssemblyDrawingPreparation.ConfigureFailures(transaction, changedElements);
                    if (transaction.Commit() != TransactionStatus.Committed)
                        throw new AssemblyDrawingException("AssemblyDrawingGenerator_CreateFailed");
                }

                // Tags are created only after the numbering commit, so the mark check in
                // TagPositions sees the new values. Only elements the schedule numbered are
                // tagged.
                using (var transaction = new Transaction(document, i18n.GetString("AssemblyDrawingGenerator_Create")))
                {
                    transaction.Start();
                    AssemblyDrawingPreparation.ConfigureFailures(transaction);
                    positionTags = TagPositions(document, views.ThreeD, geometry, positionTagType, scheduleTags);
                    if (transaction.Commit() != TransactionStatus.Committed)
                        throw new AssemblyDrawingException("AssemblyDrawingGenerator_CreateFailed");
                }

                // Each section gets its own dimension transaction inside CreateSectionDimensions.
                // A null layout means dimensioning was rolled back and skipped for that view.
                foreach (var view in new[] { views.SectionA, views.SectionB }.Where(section => section != null))
                {
                    var layout = CreateSectionDimensions(document, view, assembly, dimensionType);
                    if (layout != null)
                        sectionDimensions.Add(view.Id, layout);
                }

                using (var transaction = new Transaction(document, i18n.GetString("AssemblyDrawingGenerator_Create")))
                {
                    transaction.Start();
                    AssemblyDrawingPreparation.ConfigureFailures(transaction);
                    // Markers are read from the new sheet rather than the template. DuplicateSheet
                    // copies them with an identity transform, so their positions match the
                    // template.
                    var markers = ReadMarkers(document, sheet, geometry.IsThreeDimensional);
                    // TryGetValue leaves the layout null when that section has no dimensions, and
                    // PlaceViewport then skips the dimension re-layout.
                    sectionDimensions.TryGetValue(views.SectionA.Id, out var sectionDimensionsA);
                    // Section A is always placed, with detail number "A". Its scale is estimated
                    // from model extents, and FinalizeViewports corrects it later.
                    var aViewport = PlaceViewport(document, sheet, views.SectionA, geometry, viewportType,
                        markers["View Center Section A"], minimumScale, "A", sectionDimensions: sectionDimensionsA);
                    viewportMarkers.Add(aViewport.Id,
                        (markers["View Center Section A"], markers["Viewport Title Section A"]));
                    // Only 3D assemblies have a second section, and only for them does ReadMarkers
                    // require the Section B markers.
                    if (views.SectionB != null)
                    {
                        sectionDimensions.TryGetValue(views.SectionB.Id, out var sectionDimensionsB);
                        var bViewport = PlaceViewport(document, sheet, views.SectionB, geometry, viewportType,
                            markers["View Center Section B"], minimumScale, "B",
                            sectionDimensions: sectionDimensionsB);
                        viewportMarkers.Add(bViewport.Id,
                            (markers["View Center Section B"], markers["Viewport Title Section B"]));
                    }
                    // The 3D viewport receives the tag list so tag heads and crop are arranged for
                    // its scale.
                    var threeDViewport = PlaceViewport(document, sheet, views.ThreeD, geometry, viewportType,
                        markers["View Center 3D"], minimumScale, "3D", positionTags);
                    viewportMarkers.Add(threeDViewport.Id,
                        (markers["View Center 3D"], markers["Viewport Title 3D"]));
                    // The schedule is anchored at its bottom-right corner, so it grows up and to
                    // the left from the marker as rows are added.
                    PlaceSchedule(document, sheet, views.Schedule, markers["Schedule Bottom Right"].Position);
                    SetCounter(document, sheet, instances);
                    // Marker instances are deleted only after every position has been read from
                    // them. They must not appear on the finished sheet.
                    var markerIds = GetSheetFamilies(document, sheet, MarkerFamilyName)
                        .Select(marker => marker.Id).ToList();
                    document.Delete(markerIds);
                    if (transaction.Commit() != TransactionStatus.Committed)
                        throw new AssemblyDrawingException("AssemblyDrawingGenerator_CreateFailed");
                }

                // Runs its own transactions after the placement commit, because it must read
                // regenerated viewport outlines between scale changes.
                FinalizeViewports(document, geometry, viewportMarkers, minimumScale, positionTags, sectionDimensions);
            }

            Logger.Write($"Assembly drawing creation started. Document: '{document.Title}'; assemblies: {selected.Count}.",
                LogLevel.Info);
            // Begin and End bracket the whole run. End is in a finally block, and its own errors
            // are only logged, so an exception from the creation block is not replaced by one from
            // End.
            AssemblyEditService.BeginCentralUpdate(document);
            try
            {
                // The outer group lets the whole run be undone as one step. Each assembly's inner
                // group is merged into it.
                using (var group = new TransactionGroup(document, i18n.GetString("AssemblyDrawingGenerator_Create")))
                {
                    group.Start();
                    try
                    {
                        for (var index = 0; index < selected.Count; index++)
                        {
                            var item = selected[index];
                            progress(index, selected.Count,
                                i18n.GetString("AssemblyDrawingGenerator_Progress", item.Name, index + 1, selected.Count));
                            // The per-assembly group isolates failures. Rolling it back removes
                            // only that assembly's sheet, views, marks, tags and dimensions.
                            using (var assemblyGroup = new TransactionGroup(document,
                                       i18n.GetString("AssemblyDrawingGenerator_Create")))
                            {
                                assemblyGroup.Start();
                                try
                                {
                                    // Indexing by created count gives the next unused number. For
                                    // example, if the first of three items fails, the second item
                                    // still receives the first number.
                                    CreateSheet(item, availableNumbers[result.Created.Count]);
                                    // Assimilate merges the assembly's several transactions into
                                    // one. Anything other than Committed is treated as a failure
                                    // of this assembly.
                                    if (assemblyGroup.Assimilate() != TransactionStatus.Committed)
                                        throw new AssemblyDrawingException("AssemblyDrawingGenerator_CreateFailed");
                                    result.Created.Add(item);
                                }
                                catch (Exception exception)
                                {
                                    // The group may already be closed if Assimilate itself failed,
                                    // so it is rolled back only while still started.
                                    if (assemblyGroup.GetStatus() == TransactionStatus.Started)
                                        assemblyGroup.RollBack();
                                    Logger.Write($"Assembly drawing for '{item.Name}' was rolled back; continuing with the remaining assemblies.",
                                        LogLevel.Warning);
                                    Logger.Write(exception, exception is AssemblyDrawingException ? LogLevel.Warning : LogLevel.Error);
                                    // AssemblyDrawingException messages are shown as they are. Any
                                    // other exception is reported with the generic creation-failed
                                    // text, and its details go only to the log.
                                    result.Failures.Add(i18n.GetString("AssemblyDrawingGenerator_AssemblyFailed", item.Name,
                                        exception is AssemblyDrawingException message
                                            ? message.Message
                                            : i18n.GetString("AssemblyDrawingGenerator_CreateFailed")));
                                }
                            }
                            // Progress advances after every item, successful or not, so the final
                            // call always reports total of total.
                            progress(index + 1, selected.Count,
                                i18n.GetString("AssemblyDrawingGenerator_SheetCompleted", item.Name, index + 1,
                                    selected.Count));
                        }
                        // With no sheet created, the group is rolled back so the document is left
                        // unchanged. Otherwise all assemblies are merged into one undoable step.
                        if (result.Created.Count == 0)
                            group.RollBack();
                        else if (group.Assimilate() != TransactionStatus.Committed)
                            throw new AssemblyDrawingException("AssemblyDrawingGenerator_CreateFailed");
                    }
                    catch
                    {
                        // Rolls back everything done so far if the loop or the final assimilate
                        // throws, then rethrows to the caller.
                        if (group.GetStatus() == TransactionStatus.Started)
                            group.RollBack();
                        throw;
                    }
                }
            }
            finally
            {
                try
                {
                    AssemblyEditService.EndCentralUpdate(document);
                }
                catch (Exception exception)
                {
                    Logger.Write(exception, LogLevel.Error);
                }
            }
            // The finish line is logged as a warning whenever an assembly failed or any element
            // was skipped; otherwise at debug level.
            Logger.Write($"Assembly drawing creation finished. Document: '{document.Title}'; sheets: {result.Created.Count}; failed assemblies: {result.Failures.Count}; skipped elements: {skippedElements.Count}.",
                result.Failures.Count > 0 || skippedElements.Count > 0 ? LogLevel.Warning : LogLevel.Debug);
            return result;
        }

        /// <summary>
        /// Looks the element up by its unique id string. The result is null for an empty key, for
        /// an id that resolves to nothing, and for an element of another type.
        /// </summary>
        private static T ResolveElement<T>(Document document, string key) where T : Element =>
            string.IsNullOrEmpty(key) ? null : document.GetElement(key) as T;

        /// <summary>
        /// An empty key means "no template" and returns null. A key that does not resolve to a
        /// template of exactly the requested view type throws instead of being ignored.
        /// </summary>
        private static View ResolveTemplate(Document document, string key, ViewType viewType)
        {
            if (string.IsNullOrEmpty(key))
                return null;
            if (!(document.GetElement(key) is View view) || !view.IsTemplate || view.ViewType != viewType)
                throw new AssemblyDrawingException("AssemblyDrawingGenerator_SelectionRequired");
            return view;
        }

        /// <summary>
        /// Creates an empty sheet with no title block and fills it by copying from the template
        /// sheet: the sheet-owned elements, then the writable parameters, then the additional
        /// revisions. Regenerate makes the copied elements readable by collectors and parameter
        /// reads in the same transaction.
        /// </summary>
        private static ViewSheet DuplicateSheet(Document document, ViewSheet template)
        {
            var sheet = ViewSheet.Create(document, ElementId.InvalidElementId);
            // Everything owned by the template sheet is copied except placed views and schedules:
            // title block, markers, counter symbols and annotations. Each new sheet then receives
            // its own views.
            var elementIds = new FilteredElementCollector(document).OwnedByView(template.Id).WhereElementIsNotElementType()
                .Where(element => !(element is Viewport) && !(element is ScheduleSheetInstance)).Select(element => element.Id).ToList();
            if (elementIds.Count > 0)
            {
                using (var options = new CopyPasteOptions())
                    ElementTransformUtils.CopyElements(template, elementIds, sheet, Transform.Identity, options);
            }
            // Parameters are matched by id between the two sheets. Values are copied only when the
            // destination exists, is writable and has the same storage type; otherwise the
            // parameter is skipped silently.
            foreach (Parameter parameter in template.Parameters)
            {
                var parameterId = parameter.Id.ToLongValue();
                // Empty parameters, the sheet number and the two design option parameters are
                // never copied.
                if (!parameter.HasValue || parameterId == BuiltInParameter.DESIGN_OPTION_ID.ToElementIdValue() ||
                    parameterId == BuiltInParameter.DESIGN_OPTION_PARAM.ToElementIdValue() ||
                    parameterId == BuiltInParameter.SHEET_NUMBER.ToElementIdValue())
                    continue;
                var destination = sheet.Parameters.Cast<Parameter>().FirstOrDefault(candidate =>
                    candidate.Id.ToLongValue() == parameterId && !candidate.IsReadOnly &&
                    candidate.StorageType == parameter.StorageType);
                if (destination == null)
                    continue;
                switch (parameter.StorageType)
                {
                    case StorageType.String:
                        // A null string value is written as an empty string, so the destination is
                        // explicitly cleared rather than left at its default.
                        destination.Set(parameter.AsString() ?? string.Empty);
                        break;
                    case StorageType.Integer:
                        destination.Set(parameter.AsInteger());
                        break;
                    case StorageType.Double:
                        destination.Set(parameter.AsDouble());
                        break;
                    case StorageType.ElementId:
                        destination.Set(parameter.AsElementId());
                        break;
                }
            }
            // Additional revisions are copied as they are; the caller may then add the selected
            // revision on top.
            sheet.SetAdditionalRevisionIds(template.GetAdditionalRevisionIds());
            document.Regenerate();
            return sheet;
        }

        /// <summary>
        /// Each input's key is a parameter id in invariant integer text. Every keyed input must end
        /// up applied, or the method throws naming the sheet and the parameter. Inputs without a
        /// key are ignored.
        /// </summary>
        private static void ApplySheetParameters(ViewSheet sheet, IEnumerable<AssemblySheetParameterInput> inputs)
        {
            foreach (var input in inputs.Where(input => input.ParameterKey != null))
            {
                // A key that is not an integer is reported with the raw key, since no parameter
                // can be looked up for it.
                if (!long.TryParse(input.ParameterKey, NumberStyles.Integer, CultureInfo.InvariantCulture, out var parameterId))
                    throw new AssemblyDrawingException("AssemblyDrawingGenerator_ParameterInvalid",
                        sheet.Name, input.ParameterKey);
                var parameter = sheet.Parameters.Cast<Parameter>().FirstOrDefault(candidate =>
                    candidate.Id.ToLongValue() == parameterId);
                // Missing, read-only and design option parameters are all rejected. The message
                // uses the parameter's name when it exists, and the raw key otherwise.
                if (parameter == null || parameter.IsReadOnly || parameterId ==
                    BuiltInParameter.DESIGN_OPTION_ID.ToElementIdValue() ||
                    parameterId == BuiltInParameter.DESIGN_OPTION_PARAM.ToElementIdValue())
                    throw new AssemblyDrawingException("AssemblyDrawingGenerator_ParameterInvalid",
                        sheet.Name, parameter?.Definition.Name ?? input.ParameterKey);
                // A null value is treated as empty text. For a string parameter this clears it;
                // for the other storage types it fails to parse and throws.
                var value = input.Value ?? string.Empty;
                var applied = false;
                switch (parameter.StorageType)
                {
                    case StorageType.String:
                        parameter.Set(value);
                        applied = true;
                        break;
                    case StorageType.Integer:
                        // Integer values are parsed with the current culture, so group separators
                        // typed by the user in that culture are accepted.
                        if (int.TryParse(value, NumberStyles.Integer, CultureInfo.CurrentCulture, out var integer))
                        {
                            parameter.Set(integer);
                            applied = true;
                        }
                        break;
                    case StorageType.Double:
                        // Double values go through the display-string conversion in the document's
                        // units. A false return is still accepted when the displayed value already
                        // equals the input text exactly.
                        applied = parameter.SetValueString(value) ||
                                  string.Equals(parameter.AsValueString(), value, StringComparison.CurrentCulture);
                        break;
                    case StorageType.ElementId:
                        // Element id values are parsed as invariant integers and written as
                        // element ids.
                        if (long.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var elementParameterId))
                        {
                            parameter.Set(elementParameterId.ToElementIdValue());
                            applied = true;
                        }
                        break;
                }
                if (!applied)
                    throw new AssemblyDrawingException("AssemblyDrawingGenerator_ParameterInvalid",
                        sheet.Name, parameter.Definition.Name);
            }
        }

        /// <summary>
        /// Dimensions one section in its own transaction and returns the layout, or null after a
        /// rollback. All assembly geometry is mapped into view coordinates: X along the right
        /// direction, Y along up, Z along the view direction. It then adds a height chain (lane 1)
        /// and the overall height (lane 2 when the chain has inner stations), clear widths between
        /// posts (lane 1), and the overall width (lane 2 when any clear width exists).
        /// </summary>
        private static SectionDimensionLayout CreateSectionDimensions(Document document, ViewSection view,
            AssemblyInstance assembly, DimensionType dimensionType)
        {
            using (var transaction = new Transaction(document, i18n.GetString("AssemblyDrawingGenerator_Create")))
            {
                try
                {
                    transaction.Start();
                    AssemblyDrawingPreparation.ConfigureFailures(transaction);
                    // Dimensions are only visible if annotation categories and the dimension
                    // category are both shown in this section.
                    view.AreAnnotationCategoriesHidden = false;
                    var dimensionCategory = new ElementId(BuiltInCategory.OST_Dimensions);
                    if (view.CanCategoryBeHidden(dimensionCategory))
                        view.SetCategoryHidden(dimensionCategory, false);

                    var members = new HashSet<ElementId>(assembly.GetMemberIds());
                    var parts = new List<DimensionPart>();
                    // The view-to-model transform is built from the view's origin and axes and
                    // then inverted. Applying it to model geometry yields view coordinates, so
                    // later code compares plain X and Y values.
                    var inverseTransform = Transform.Identity;
                    inverseTransform.Origin = view.Origin;
                    inverseTransform.BasisX = view.RightDirection;
                    inverseTransform.BasisY = view.UpDirection;
                    inverseTransform.BasisZ = view.ViewDirection;
                    inverseTransform = inverseTransform.Inverse;
                    // Reading geometry for the view gives what the section shows.
                    // ComputeReferences is required because the faces, edges and vertices found
                    // here are used as dimension references.
                    using (var options = new Options())
                    {
                        options.View = view;
                        options.ComputeReferences = true;
                        options.IncludeNonVisibleObjects = false;
                        // The view-scoped collector limits the elements to those in this section;
                        // the membership test limits them to the assembly.
                        foreach (var element in new FilteredElementCollector(document, view.Id)
                                     .WhereElementIsNotElementType()
                                     .Where(element => members.Contains(element.Id)))
                        {
                            // Remembering the count before each element lets elements that
                            // contributed no part be logged individually.
                            var beforeElement = parts.Count;
                            using (var geometry = element.get_Geometry(options))
                            {
                                if (geometry != null)
                                    ReadDimensionParts(geometry, inverseTransform, element.Id, parts);
                            }
                            if (parts.Count == beforeElement)
                                Logger.Write($"Assembly drawing dimensions: view {view.Id}, element {element.Id.ToLongValue()} has no solid geometry with dimensionable outer faces.",
                                    LogLevel.Debug);
                        }
                    }
                    // This throw is caught below, so a section with no physical bodies is rolled
                    // back and left without dimensions instead of failing the assembly.
                    if (parts.Count == 0)
                        throw new InvalidOperationException("No physical geometry is available for section dimensions.");
                    // Solids of the same element are combined into one body, so post and profile
                    // tests see whole elements and not their pieces.
                    parts = MergeDimensionParts(parts);
                    foreach (var part in parts)
                        Logger.Write($"Assembly drawing dimension body: view {view.Id}, element {part.ElementId}, bounds {part.Minimum} to {part.Maximum}, faces {part.References.Count(reference => reference.Priority == 0)}, edges {part.References.Count(reference => reference.Priority == 1)}, vertices {part.References.Count(reference => reference.Priority == 2)}.",
                            LogLevel.Debug);

                    // Two stations closer than 0.1 mm (about 0.00033 ft internally) count as the
                    // same. The same tolerance is used when matching references and verifying
                    // measured values.
                    var tolerance = UnitUtils.ConvertToInternalUnits(0.1, UnitTypeId.Millimeters);
                    // Z is dropped: low and high span the X and Y extent of all bodies in view
                    // coordinates, which is what the outer dimensions measure.
                    var low = new XYZ(parts.Min(part => part.Minimum.X), parts.Min(part => part.Minimum.Y), 0.0);
                    var high = new XYZ(parts.Max(part => part.Maximum.X), parts.Max(part => part.Maximum.Y), 0.0);
                    // Runs before the reference searches below, all of which read the references
                    // stored on the parts.
                    ReadFamilyDimensionReferences(document, view, dimensionType, parts, tolerance);
                    // Each call throws when nothing references that extreme, so the whole section
                    // is rolled back rather than dimensioned partially.
                    var left = FindOverallDimensionReference(parts, true, low.X, tolerance);
                    var right = FindOverallDimensionReference(parts, true, high.X, tolerance);
                    var lower = FindOverallDimensionReference(parts, false, low.Y, tolerance);
                    var upper = FindOverallDimensionReference(parts, false, high.Y, tolerance);
                    // The layout's minimum is the lower-left corner of the geometry in view
                    // coordinates. Every dimension line is offset left of it or below it.
                    var layout = new SectionDimensionLayout { View = view, Minimum = low };

                    // Each horizontal profile adds the coordinate of its upper face; the assembly's lower and
                    // upper extremities are always kept.
                    var heights = new List<DimensionReference> { lower, upper };
                    // The reference length for profile detection is the larger of the view width
                    // span and the depth span along Z. For example, bodies spanning 6 ft across
                    // and 8 ft in depth use 8.
                    var overallWidth = Math.Max(high.X - low.X,
                        parts.Max(part => part.Maximum.Z) - parts.Min(part => part.Minimum.Z));
                    // A horizontal profile is a body much longer in X or Z than it is high. For
                    // each one, the reference at its upper edge (its maximum Y) becomes a station
                    // in the height chain.
                    foreach (var part in parts.Where(part => IsDimensionProfile(part.Size, true, overallWidth)))
                    {
                        var face = FindPartDimensionReference(part, horizontal: false, maximum: true, tolerance);
                        if (face == null)
                            throw new InvalidOperationException(
                                $"Horizontal profile element {part.ElementId} has no geometric reference at its upper outer edge; bounds {part.Minimum} to {part.Maximum}.");
                        heights.Add(face);
                    }
                    // Stations are sorted bottom to top and coincident ones are dropped, so the
                    // chain runs in order. For example, at 0, 2.0 and 2.0001 ft only 0 and 2.0
                    // remain.
                    heights = DistinctDimensionStations(heights.Select(face => face.Coordinate).ToArray(),
                            tolerance)
                        .Select(index => heights[index]).ToList();
                    // With only the two extremes, the chain already is the overall height. With
                    // inner stations, the overall height is added one lane further out.
                    AddSectionDimension(document, layout, dimensionType, heights, horizontal: false, 1);
                    if (heights.Count > 2)
                        AddSectionDimension(document, layout, dimensionType, new[] { lower, upper }, horizontal: false, 2);

                    // Posts are tall bodies measured against the total height. They are sorted
                    // left to right; for equal left coordinates, the body with the larger Z comes
                    // first and is kept, because the stable re-sort in DistinctDimensionStations
                    // preserves that order.
                    var posts = parts.Where(part => IsDimensionProfile(part.Size, false, high.Y - low.Y))
                        .OrderBy(part => part.Minimum.X).ThenByDescending(part => part.Maximum.Z).ToList();
                    // Posts whose left coordinates fall within tolerance of one another are
                    // treated as one post.
                    posts = DistinctDimensionStations(posts.Select(part => part.Minimum.X).ToArray(), tolerance)
                        .Select(index => posts[index]).ToList();
                    var addedClearWidth = false;
                    // For each neighbouring pair, the right face of the left post and the left
                    // face of the right post give the clear width between them.
                    for (var index = 1; index < posts.Count; index++)
                    {
                        var leftFace = FindPartDimensionReference(posts[index - 1], true, maximum: true, tolerance);
                        var rightFace = FindPartDimensionReference(posts[index], true, maximum: false, tolerance);
                        if (leftFace == null || rightFace == null)
                            throw new InvalidOperationException(
                                $"Post elements {posts[index - 1].ElementId} and {posts[index].ElementId} do not provide physical inside face references for their clear width.");
                        // Touching or overlapping neighbours have no clear width and add no
                        // dimension.
                        if (rightFace.Coordinate - leftFace.Coordinate <= tolerance)
                            continue;
                        AddSectionDimension(document, layout, dimensionType, new[] { leftFace, rightFace }, horizontal: true, 1);
                        addedClearWidth = true;
                    }
                    // The overall width moves out to lane 2 only when clear widths occupy lane 1.
                    AddSectionDimension(document, layout, dimensionType, new[] { left, right }, horizontal: true,
                        addedClearWidth ? 2 : 1);
                    var status = transaction.Commit();
                    if (status != TransactionStatus.Committed)
                        throw new InvalidOperationException($"Section dimension transaction did not commit: {status}.");
                    Logger.Write($"Assembly drawing dimensions: view {view.Id}, {parts.Count} physical bodies, {posts.Count} projected posts, {layout.Lines.Count} dimension lines using type {dimensionType.Id}; references use verified family planes or physical outer faces, edges and vertices.",
                        LogLevel.Debug);
                    return layout;
                }
                catch (RegenerationFailedException)
                {
                    throw;
                }
                catch (Exception exception)
                {
                    // Any other failure rolls back only the dimensions. If the rollback did not
                    // happen, the exception is rethrown; otherwise the view is placed without
                    // dimensions.
                    if (transaction.GetStatus() == TransactionStatus.Started)
                        transaction.RollBack();
                    if (transaction.GetStatus() != TransactionStatus.RolledBack)
                        throw;
                    Logger.Write($"Assembly drawing section dimensions skipped: view '{view.Name}' ({view.Id}), assembly {assembly.Id}. Dimension changes were rolled back; drawing creation will continue.",
                        LogLevel.Warning);
                    Logger.Write(exception, LogLevel.Warning);
                    return null;
                }
            }
        }

        /// <summary>
        /// Walks a geometry tree and collects one part per visible solid or mesh, in view
        /// coordinates. Nested instances are entered recursively, with the instance transform
        /// applied before the view transform, so family geometry lands in the same coordinates.
        /// Curves, points and other objects are ignored.
        /// </summary>
        private static void ReadDimensionParts(IEnumerable<GeometryObject> geometry, Transform transform,
            ElementId elementId, List<DimensionPart> parts)
        {
            foreach (var item in geometry)
            {
                if (item is GeometryInstance nested)
                {
                    using (var symbol = nested.GetSymbolGeometry())
                        ReadDimensionParts(symbol, transform.Multiply(nested.Transform), elementId, parts);
                    continue;
                }
                // Solids without faces and invisible solids are skipped. A solid that yields no
                // points produces no part.
                if (item is Solid solid && solid.Faces.Size > 0 && solid.Visibility != Visibility.Invisible)
                {
                    var solidPart = ReadDimensionSolid(solid, transform, elementId);
                    if (solidPart != null)
                        parts.Add(solidPart);
                    continue;
                }
                // Meshes only extend the bounds. They carry no references, so they can widen the
                // extremes without being usable as dimension stations.
                if (item is Mesh mesh && mesh.Vertices.Count > 0 && mesh.Visibility != Visibility.Invisible)
                {
                    var points = mesh.Vertices.Select(transform.OfPoint).ToList();
                    parts.Add(new DimensionPart
                    {
                        ElementId = elementId,
                        Minimum = new XYZ(points.Min(point => point.X), points.Min(point => point.Y), points.Min(point => point.Z)),
                        Maximum = new XYZ(points.Max(point => point.X), points.Max(point => point.Y), points.Max(point => point.Z))
                    });
                }
            }
        }

        /// <summary>
        /// The solid's bounds come from its triangulated faces and tessellated edges, plus the
        /// exact arc extremes. Its references are planar faces whose normal lies along view X or Y,
        /// straight edges parallel to one of those axes, and edge end points on both axes. Priority
        /// and Area decide which reference is chosen when several share a coordinate.
        /// </summary>
        private static DimensionPart ReadDimensionSolid(Solid solid, Transform transform, ElementId elementId)
        {
            var points = new List<XYZ>();
            var references = new List<DimensionReference>();
            foreach (Face face in solid.Faces)
            {
                using (var mesh = face.Triangulate())
                    points.AddRange(mesh.Vertices.Select(transform.OfPoint));
                if (face is PlanarFace planar && planar.Reference != null && face.Visibility != Visibility.Invisible)
                {
                    // A face counts only when its normal is within about 1e-8 of an axis. Its
                    // plane is then perpendicular to that axis, and the face origin's coordinate
                    // on the axis is the station.
                    var normal = transform.OfVector(planar.FaceNormal).Normalize();
                    var origin = transform.OfPoint(planar.Origin);
                    // Horizontal true marks a station along view X, used by horizontal dimensions.
                    // Face area ranks faces that share a coordinate.
                    if (Math.Abs(normal.X) > 0.99999999)
                        references.Add(new DimensionReference
                        {
                            Reference = planar.Reference,
                            Horizontal = true,
                            Coordinate = origin.X,
                            Area = face.Area
                        });
                    else if (Math.Abs(normal.Y) > 0.99999999)
                        references.Add(new DimensionReference
                        {
                            Reference = planar.Reference,
                            Horizontal = false,
                            Coordinate = origin.Y,
                            Area = face.Area
                        });
                }
            }
            // Every edge adds points to the bounds, even when it has no reference.
            foreach (Edge edge in solid.Edges)
            {
                using (var curve = edge.AsCurve())
                {
                    points.AddRange(curve.Tessellate().Select(transform.OfPoint));
                    // Tessellation may miss the outermost point of a curved edge, so arc extremes
                    // along each axis are added exactly.
                    if (curve is Arc arc)
                        AddDimensionArcExtrema(arc, transform, points);
                    // Unbound curves and edges without a reference only widen the bounds.
                    if (!curve.IsBound || edge.Reference == null)
                        continue;
                    var start = transform.OfPoint(curve.GetEndPoint(0));
                    var end = transform.OfPoint(curve.GetEndPoint(1));
                    if (curve is Line)
                    {
                        var direction = end - start;
                        // An edge with no X change runs along view Y, so its X is constant and it
                        // can serve as a horizontal station. Its length ranks it among edges.
                        if (Math.Abs(direction.X) < 0.000000001 && Math.Abs(direction.Y) > 0.000000001)
                            references.Add(new DimensionReference
                            {
                                Reference = edge.Reference,
                                Horizontal = true,
                                Coordinate = start.X,
                                Area = curve.Length,
                                Priority = 1
                            });
                        // An edge with no Y change gives a Y station in the same way.
                        if (Math.Abs(direction.Y) < 0.000000001 && Math.Abs(direction.X) > 0.000000001)
                            references.Add(new DimensionReference
                            {
                                Reference = edge.Reference,
                                Horizontal = false,
                                Coordinate = start.Y,
                                Area = curve.Length,
                                Priority = 1
                            });
                    }
                    // Each available end point reference is stored twice, once for each axis,
                    // since a point fixes both coordinates.
                    for (var endIndex = 0; endIndex < 2; endIndex++)
                    {
                        var reference = edge.GetEndPointReference(endIndex);
                        if (reference == null)
                            continue;
                        var point = endIndex == 0 ? start : end;
                        references.Add(new DimensionReference { Reference = reference, Horizontal = true, Coordinate = point.X, Priority = 2 });
                        references.Add(new DimensionReference { Reference = reference, Horizontal = false, Coordinate = point.Y, Priority = 2 });
                    }
                }
            }
            // Returns null when the solid produced no points, so the caller adds no part for it.
            if (points.Count == 0)
                return null;
            var part = new DimensionPart
            {
                ElementId = elementId,
                Minimum = new XYZ(points.Min(point => point.X), points.Min(point => point.Y), points.Min(point => point.Z)),
                Maximum = new XYZ(points.Max(point => point.X), points.Max(point => point.Y), points.Max(point => point.Z))
            };
            part.References.AddRange(references);
            return part;
        }

        /// <summary>
        /// Adds the points where an arc reaches its extremes along each view axis. A point on the
        /// arc moves along axis k as a·cos t + b·sin t, where a and b are that axis's components of
        /// the arc's X and Y directions. The extremes therefore lie at t = atan2(b, a) and at t +
        /// π. Each angle is shifted into the arc's parameter range and kept only if it falls inside
        /// it.
        /// </summary>
        private static void AddDimensionArcExtrema(Arc arc, Transform transform, List<XYZ> points)
        {
            var localX = transform.OfVector(arc.XDirection);
            var localY = transform.OfVector(arc.YDirection);
            var minimum = arc.IsBound ? arc.GetEndParameter(0) : 0;
            var maximum = arc.IsBound ? arc.GetEndParameter(1) : Math.PI * 2;
            foreach (var coefficients in new[] { (localX.X, localY.X), (localX.Y, localY.Y), (localX.Z, localY.Z) })
            {
                // When both coefficients are near zero, the arc's plane is perpendicular to that
                // axis, its coordinate is constant there, and no extreme exists.
                if (Math.Abs(coefficients.Item1) + Math.Abs(coefficients.Item2) < 0.000000000001)
                    continue;
                for (var extremum = 0; extremum < 2; extremum++)
                {
                    var angle = Math.Atan2(coefficients.Item2, coefficients.Item1) + extremum * Math.PI;
                    // Shifts the angle by whole turns to the first value not below the start
                    // parameter. For example, with start 1.0 and angle −2.0, one turn is added,
                    // giving about 4.283.
                    angle += Math.Ceiling((minimum - angle) / (Math.PI * 2)) * Math.PI * 2;
                    if (angle <= maximum + 0.000000001)
                        points.Add(transform.OfPoint(arc.Evaluate(angle, false)));
                }
            }
        }

        /// <summary>
        /// Picks the reference that sits at the given coordinate on the requested axis. Faces win
        /// over edges and edges over vertices; within a kind, the largest area or length wins. When
        /// nothing matches, the exception lists the elements whose bounds touch that coordinate, to
        /// make the log useful.
        /// </summary>
        private static DimensionReference FindOverallDimensionReference(IEnumerable<DimensionPart> parts,
            bool horizontal, double coordinate, double tolerance)
        {
            var partList = parts.ToList();
            var reference = partList.SelectMany(part => part.References)
                .Where(face => face.Horizontal == horizontal && Math.Abs(face.Coordinate - coordinate) <= tolerance)
                .OrderBy(face => face.Priority).ThenByDescending(face => face.Area).FirstOrDefault();
            return reference ?? throw new InvalidOperationException(
                $"No physical outer face, edge or vertex reference exists at {(horizontal ? "X" : "Y")} = {coordinate}; elements {string.Join(", ", partList.Where(part => Math.Abs((horizontal ? part.Minimum.X : part.Minimum.Y) - coordinate) <= tolerance || Math.Abs((horizontal ? part.Maximum.X : part.Maximum.Y) - coordinate) <= tolerance).Select(part => part.ElementId))}.");
        }

        /// <summary>
        /// Groups parts by element id in order of first appearance. Each group becomes one part
        /// with the union of the bounds and every reference of its members.
        /// </summary>
        private static List<DimensionPart> MergeDimensionParts(IEnumerable<DimensionPart> parts)
        {
            var result = new List<DimensionPart>();
            foreach (var group in parts.GroupBy(part => part.ElementId))
            {
                var merged = new DimensionPart
                {
                    ElementId = group.Key,
                    Minimum = new XYZ(group.Min(item => item.Minimum.X), group.Min(item => item.Minimum.Y),
                        group.Min(item => item.Minimum.Z)),
                    Maximum = new XYZ(group.Max(item => item.Maximum.X), group.Max(item => item.Maximum.Y),
                        group.Max(item => item.Maximum.Z))
                };
                merged.References.AddRange(group.SelectMany(item => item.References));
                result.Add(merged);
            }
            return result;
        }

        /// <summary>
        /// Finds the coordinate of a reference whose position is not known from its geometry. A
        /// temporary dimension from a known anchor is created inside a subtransaction that is
        /// always rolled back, so the document never keeps it. The measured distance and the
        /// dimension's origin give the reference's coordinate on the axis.
        /// </summary>
        private static bool TryMeasureFamilyDimensionReference(Document document, ViewSection view,
            DimensionType dimensionType, Reference reference, DimensionReference anchor, bool horizontal,
            double tolerance, out double coordinate)
        {
            coordinate = 0;
            var axis = horizontal ? view.RightDirection : view.UpDirection;
            using (var subTransaction = new SubTransaction(document))
            {
                subTransaction.Start();
                try
                {
                    // The probe line runs 1 ft either side of the anchor's station along the axis,
                    // only to give the new dimension an orientation.
                    using (var references = new ReferenceArray())
                    using (var line = Line.CreateBound(
                               view.Origin + axis * (anchor.Coordinate - 1.0),
                               view.Origin + axis * (anchor.Coordinate + 1.0)))
                    {
                        references.Append(anchor.Reference);
                        references.Append(reference);
                        var dimension = document.Create.NewDimension(view, line, references, dimensionType);
                        document.Regenerate();
                        // No value, or a distance within tolerance, means the two references
                        // coincide or cannot be measured, so the probe fails.
                        if (dimension?.Value == null || dimension.Value.Value <= tolerance)
                            return false;
                        // The dimension must run along the requested axis; a skewed result would
                        // not measure distance along it.
                        using (var curve = dimension.Curve)
                            if (!(curve is Line dimensionLine) ||
                                Math.Abs(dimensionLine.Direction.DotProduct(axis)) < 0.99999999)
                                return false;
                        // The dimension's origin, projected onto the axis, is taken as the
                        // midpoint between the two references.
                        var projectedMidpoint = (dimension.Origin - view.Origin).DotProduct(axis);
                        var candidate = ResolveDimensionReferenceCoordinate(anchor.Coordinate,
                            projectedMidpoint, dimension.Value.Value, tolerance);
                        if (candidate == null)
                            return false;
                        coordinate = candidate.Value;
                        return true;
                    }
                }
                catch (RegenerationFailedException)
                {
                    throw;
                }
                catch (Exception exception)
                {
                    Logger.Write($"Assembly drawing family reference probe rejected: element {reference.ElementId}, horizontal {horizontal}, {exception.GetType().Name}: {exception.Message}",
                        LogLevel.Debug);
                    return false;
                }
                finally
                {
                    // Rolled back on every path, including a successful measurement, so only the
                    // computed coordinate survives.
                    subTransaction.RollBack();
                }
            }
        }

        /// <summary>
        /// Reflects the anchor through the midpoint to find the other reference, then accepts it
        /// only if its distance from the anchor matches the measured value. For example, anchor
        /// 2.0, midpoint 3.5 and distance 3.0 give 5.0, and |5.0 − 2.0| = 3.0 is accepted; with a
        /// distance of 2.0 the result is null. Non-finite input and distances within tolerance also
        /// give null.
        /// </summary>
        internal static double? ResolveDimensionReferenceCoordinate(double anchor, double midpoint, double distance,
            double tolerance)
        {
            var candidate = midpoint * 2.0 - anchor;
            if (!(candidate is double.NaN) && !(candidate is double.PositiveInfinity) &&
                !(candidate is double.NegativeInfinity) && !(distance is double.NaN) &&
                !(distance is double.PositiveInfinity) && !(distance is double.NegativeInfinity) &&
                distance > tolerance && Math.Abs(Math.Abs(candidate - anchor) - distance) <= tolerance) return candidate;
            return null;
        }

        /// <summary>
        /// True when the coordinate is within tolerance of either bound. For example, with bounds 0
        /// and 4 and tolerance 0.0003, 3.9998 counts as outer and 2.0 does not.
        /// </summary>
        internal static bool IsOuterDimensionStation(double coordinate, double minimum, double maximum,
            double tolerance) =>
            Math.Abs(coordinate - minimum) <= tolerance || Math.Abs(coordinate - maximum) <= tolerance;

        /// <summary>
        /// Looks only at the part's own references at one of its bounds, picking by the same
        /// priority and area rules as the overall search. Returns null when that side has no usable
        /// reference.
        /// </summary>
        private static DimensionReference FindPartDimensionReference(DimensionPart part, bool horizontal,
            bool maximum, double tolerance)
        {
            var coordinate = horizontal
                ? maximum ? part.Maximum.X : part.Minimum.X
                : maximum ? part.Maximum.Y : part.Minimum.Y;
            return part.References
                .Where(face => face.Horizontal == horizontal &&
                               Math.Abs(face.Coordinate - coordinate) <= tolerance)
                .OrderBy(face => face.Priority).ThenByDescending(face => face.Area).FirstOrDefault();
        }

        /// <summary>
        /// A body is a profile when its length along the tested direction is at least four times
        /// its thickness and at least 20% of the overall extent. For a horizontal profile of size
        /// (10, 0.5, 1) against an extent of 20, the length is 10 and the thickness max(0.5, 1) =
        /// 1, so 10 ≥ max(4, 4) holds. For a vertical profile of size (0.5, 8, 0.5) against 10, 8 ≥
        /// max(2, 2) holds.
        /// </summary>
        internal static bool IsDimensionProfile(XYZ size, bool horizontal, double overallExtent)
        {
            var dimension = horizontal ? Math.Max(size.X, size.Z) : size.Y;
            var perpendicular = horizontal ? Math.Max(size.Y, Math.Min(size.X, size.Z)) : Math.Max(size.X, size.Z);
            return dimension > 0.000000001 &&
                   dimension >= Math.Max(perpendicular * 4.0, overallExtent * 0.2);
        }

        /// <summary>
        /// Returns the indices of the coordinates in ascending order of value, dropping any value
        /// within tolerance of the last one kept. The comparison is with the last kept value, not
        /// the previous value. With 0, 0.0002 and 0.0004 and a tolerance of 0.0003, 0 is kept,
        /// 0.0002 is dropped and 0.0004 is kept.
        /// </summary>
        internal static int[] DistinctDimensionStations(IReadOnlyList<double> coordinates, double tolerance)
        {
            var result = new List<int>();
            foreach (var index in Enumerable.Range(0, coordinates.Count)
                         .OrderBy(index => coordinates[index]))
            {
                if (result.Count == 0 ||
                    coordinates[index] - coordinates[result[result.Count - 1]] > tolerance)
                    result.Add(index);
            }
            return result.ToArray();
        }

        /// <summary>
        /// n coordinates must come with n − 1 measured values, and each value must match the gap
        /// between neighbouring coordinates within tolerance. Gaps within tolerance and non-finite
        /// numbers fail the check. For example, coordinates [0, 1, 3] match values [1, 2.00001] but
        /// not [1, 1.9].
        /// </summary>
        internal static bool DimensionValuesMatch(IReadOnlyList<double> coordinates,
            IReadOnlyList<double> values, double tolerance)
        {
            if (coordinates.Count < 2 || values.Count != coordinates.Count - 1)
                return false;
            for (var index = 0; index < values.Count; index++)
            {
                var expected = coordinates[index + 1] - coordinates[index];
                if (values[index] is double.NaN || values[index] is double.PositiveInfinity ||
                    values[index] is double.NegativeInfinity || expected is double.NaN ||
                    expected is double.PositiveInfinity || expected is double.NegativeInfinity ||
                    expected <= tolerance ||
                    Math.Abs(values[index] - expected) > tolerance)
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Creates one dimension through the given references and records it in the layout. The
        /// line is offset below the geometry for horizontal dimensions and left of it for vertical
        /// ones, by 10 mm of paper per lane. It runs from the first reference's coordinate to the
        /// last, so the references must be in order. The measured segments are then verified
        /// against the coordinates, and a mismatch throws, which rolls back the section.
        /// </summary>
        private static void AddSectionDimension(Document document, SectionDimensionLayout layout,
            DimensionType dimensionType, IReadOnlyList<DimensionReference> faces, bool horizontal, int lane)
        {
            var view = layout.View;
            var gap = UnitUtils.ConvertToInternalUnits(10.0, UnitTypeId.Millimeters);
            // Paper distance times the view scale gives the model distance. At 1:20 on lane 2 this
            // is 10 mm × 20 × 2 = 400 mm in the model, which prints as 20 mm.
            var step = gap * view.Scale * lane;
            var axis = horizontal ? view.RightDirection : view.UpDirection;
            var offset = horizontal
                ? view.UpDirection * (layout.Minimum.Y - step)
                : view.RightDirection * (layout.Minimum.X - step);
            using (var references = new ReferenceArray())
            using (var line = Line.CreateBound(view.Origin + offset + axis * faces[0].Coordinate,
                       view.Origin + offset + axis * faces[faces.Count - 1].Coordinate))
            {
                foreach (var face in faces)
                    references.Append(face.Reference);
                Logger.Write(
                    $"Assembly drawing dimension references: view {view.Id}, horizontal {horizontal}, lane {lane}, coordinates [{string.Join(", ", faces.Select(face => face.Coordinate))}], elements [{string.Join(", ", faces.Select(face => face.Reference.ElementId.ToLongValue()))}], priorities [{string.Join(", ", faces.Select(face => face.Priority))}].",
                    LogLevel.Debug);
                var dimension = document.Create.NewDimension(view, line, references, dimensionType);
                if (dimension == null)
                    throw new InvalidOperationException("Section dimension creation returned no dimension.");
                document.Regenerate();
                // A dimension with two references has no segments and reports a single value.
                // Missing values become NaN so that the comparison fails.
                var measured = dimension.Segments.Size == 0
                    ? new[] { dimension.Value ?? double.NaN }
                    : dimension.Segments.Cast<DimensionSegment>()
                        .Select(segment => segment.Value ?? double.NaN).ToArray();
                var tolerance = UnitUtils.ConvertToInternalUnits(0.1, UnitTypeId.Millimeters);
                if (!DimensionValuesMatch(faces.Select(face => face.Coordinate).ToArray(), measured,
                        tolerance))
                    throw new InvalidOperationException(
                        $"Dimension {dimension.Id} does not match the selected physical face distances; references {string.Join(", ", faces.Select(face => face.Reference.ConvertToStableRepresentation(document)))}, measured {string.Join(", ", measured)}.");
                // Direction and lane are stored so the line can be moved back to the same paper
                // offset after a later scale change.
                layout.Lines.Add(new SectionDimensionLine { Dimension = dimension, Horizontal = horizontal, Lane = lane });
            }
        }

        /// <summary>
        /// After the view scale changes, moves each recorded dimension so it again lies the lane's
        /// paper distance from the geometry. Runs in a subtransaction within the caller's
        /// transaction. If this fails, every dimension of the layout is deleted and the list is
        /// cleared, so later calls return at once and the view continues without dimensions.
        /// </summary>
        private static void LayoutSectionDimensions(Document document, SectionDimensionLayout layout)
        {
            if (layout.Lines.Count == 0)
                return;
            var view = layout.View;
            using (var transaction = new SubTransaction(document))
            {
                transaction.Start();
                try
                {
                    var gap = UnitUtils.ConvertToInternalUnits(10.0, UnitTypeId.Millimeters);
                    foreach (var entry in layout.Lines)
                    {
                        var direction = entry.Horizontal ? view.UpDirection : view.RightDirection;
                        var coordinate = (entry.Horizontal ? layout.Minimum.Y : layout.Minimum.X) -
                                         gap * view.Scale * entry.Lane;
                        using (var dimensionCurve = entry.Dimension.Curve)
                        {
                            var line = dimensionCurve as Line ?? throw new AssemblyDrawingException(
                                "AssemblyDrawingGenerator_DimensionFailed", view.Name);
                            // The difference between the target offset and the line's current
                            // offset along the perpendicular direction. For example, a line at
                            // −2.0 ft whose target is −4.0 ft is moved by −2.0 ft.
                            var delta = coordinate - (line.Origin - view.Origin).DotProduct(direction);
                            if (Math.Abs(delta) > 0.000000001)
                                ElementTransformUtils.MoveElement(document, entry.Dimension.Id, direction * delta);
                        }
                    }
                    document.Regenerate();
                    var status = transaction.Commit();
                    if (status != TransactionStatus.Committed)
                        throw new InvalidOperationException($"Section dimension layout did not commit: {status}.");
                }
                catch (RegenerationFailedException)
                {
                    // Regeneration failures propagate, so the caller's transaction fails rather
                    // than keeping a broken state.
                    throw;
                }
                catch (Exception exception)
                {
                    if (transaction.GetStatus() == TransactionStatus.Started)
                        transaction.RollBack();
                    if (transaction.GetStatus() != TransactionStatus.RolledBack)
                        throw;
                    Logger.Write($"Assembly drawing section dimensions removed: layout failed in view '{view.Name}' ({view.Id}). Drawing creation will continue without its dimensions.", LogLevel.Warning);
                    Logger.Write(exception, LogLevel.Warning);
                    // Runs after the subtransaction has rolled back, inside the caller's
                    // still-open transaction, so the deletion commits with it.
                    document.Delete(layout.Lines.Select(item => item.Dimension.Id).ToList());
                    layout.Lines.Clear();
                }
            }
        }

        /// <summary>
        /// Returns the sheet-owned instances of a family, matched by family name ignoring case.
        /// Instances without a resolvable family never match.
        /// </summary>
        private static List<FamilyInstance> GetSheetFamilies(Document document, ViewSheet sheet, string familyName)
        {
            return new FilteredElementCollector(document).OwnedByView(sheet.Id).OfClass(typeof(FamilyInstance)).Cast<FamilyInstance>()
                .Where(instance => string.Equals(instance.Symbol?.Family?.Name, familyName, StringComparison.OrdinalIgnoreCase)).ToList();
        }

        /// <summary>
        /// Maps each required role to its marker. Exactly one marker per role is required, matched
        /// by trimmed Mark Description ignoring case, and the Section B roles are required only for
        /// 3D sheets. Positions are flattened to Z = 0. View centre markers must also have a frame
        /// longer than 20 mm in each direction.
        /// </summary>
        private static Dictionary<string, DrawingMarker> ReadMarkers(Document document, ViewSheet sheet, bool threeDimensional)
        {
            var roles = new List<string>
            {
                "Schedule Bottom Right", "View Center Section A", "Viewport Title Section A",
                "View Center 3D", "Viewport Title 3D"
            };
            if (threeDimensional)
                roles.AddRange(new[] { "View Center Section B", "Viewport Title Section B" });
            var markers = GetSheetFamilies(document, sheet, MarkerFamilyName);
            var result = new Dictionary<string, DrawingMarker>(StringComparer.OrdinalIgnoreCase);
            var minimumFrame = Autodesk.Revit.DB.UnitUtils.ConvertToInternalUnits(20.0, Autodesk.Revit.DB.UnitTypeId.Millimeters);
            foreach (var role in roles)
            {
                var roleMarkers = markers.Where(marker =>
                    string.Equals(ReadParameter(marker, "Mark Description")?.AsString()?.Trim(), role,
                        StringComparison.OrdinalIgnoreCase)).ToList();
                if (roleMarkers.Count != 1)
                    throw new AssemblyDrawingException("AssemblyDrawingGenerator_MarkerInvalid", sheet.Name, role);
                var marker = roleMarkers[0];
                // Point-based markers use their location point; any other marker falls back to its
                // transform's origin.
                var position = (marker.Location as LocationPoint)?.Point ?? marker.GetTransform().Origin;
                var drawingMarker = new DrawingMarker { Position = new XYZ(position.X, position.Y, 0.0) };
                // Only view centre roles carry a frame. Title and schedule markers provide a
                // position only, and their width and height stay zero.
                if (role.StartsWith("View Center ", StringComparison.Ordinal))
                {
                    var widthParameter = ReadParameter(marker, "Width");
                    var heightParameter = ReadParameter(marker, "Height");
                    // Width or height of 20 mm or less throws. After the 10 mm gap on each side
                    // such a frame would leave no room for a view.
                    if (!TryReadMarkerLength(widthParameter, out var width) ||
                        !TryReadMarkerLength(heightParameter, out var height) ||
                        width <= minimumFrame || height <= minimumFrame)
                        throw new AssemblyDrawingException("AssemblyDrawingGenerator_MarkerFrameInvalid", sheet.Name, role);
                    drawingMarker.Width = width;
                    drawingMarker.Height = height;
                }
                result.Add(role, drawingMarker);
            }
            return result;
        }

        /// <summary>
        /// The instance parameter with the given name wins; the family type is searched only when
        /// the instance has none. Names are compared ignoring case.
        /// </summary>
        private static Parameter ReadParameter(FamilyInstance instance, string name)
        {
            return instance.Parameters.Cast<Parameter>().FirstOrDefault(parameter => string.Equals(parameter.Definition?.Name, name, StringComparison.OrdinalIgnoreCase)) ??
                instance.Symbol.Parameters.Cast<Parameter>().FirstOrDefault(parameter => string.Equals(parameter.Definition?.Name, name, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Reads a marker dimension in internal length units. A plain Number parameter is taken as
        /// millimetres, so 150 becomes 150 mm, about 0.492 ft. A Length parameter is already
        /// internal. Other data types, missing values and non-finite numbers give false.
        /// </summary>
        private static bool TryReadMarkerLength(Parameter parameter, out double length)
        {
            length = 0;
            if (parameter == null || parameter.StorageType != StorageType.Double || !parameter.HasValue)
                return false;
            var dataType = parameter.Definition.GetDataType();
            var value = parameter.AsDouble();
            if (value is double.NaN || value is double.PositiveInfinity || value is double.NegativeInfinity)
                return false;
            if (dataType.Equals(Autodesk.Revit.DB.SpecTypeId.Number))
                length = Autodesk.Revit.DB.UnitUtils.ConvertToInternalUnits(value, Autodesk.Revit.DB.UnitTypeId.Millimeters);
            else if (dataType.Equals(Autodesk.Revit.DB.SpecTypeId.Length))
                length = value;
            else
                return false;
            return true;
        }

        /// <summary>
        /// Requires at least one counter symbol, and requires every one to have a writable integer
        /// Count. A single bad instance rejects the sheet.
        /// </summary>
        private static void ValidateCounter(Document document, ViewSheet sheet)
        {
            var counters = GetSheetFamilies(document, sheet, CounterFamilyName);
            if (counters.Count == 0 || counters.Any(counter => counter.LookupParameter("Count") == null || counter.LookupParameter("Count").StorageType != StorageType.Integer || counter.LookupParameter("Count").IsReadOnly))
                throw new AssemblyDrawingException("AssemblyDrawingGenerator_ParameterInvalid", sheet.Name, "ʀx Counter Symbol: Count");
        }

        /// <summary>
        /// Validates again on the copied sheet, then writes the same count into every counter
        /// instance.
        /// </summary>
        private static void SetCounter(Document document, ViewSheet sheet, int count)
        {
            ValidateCounter(document, sheet);
            foreach (var counter in GetSheetFamilies(document, sheet, CounterFamilyName))
                counter.LookupParameter("Count").Set(count);
        }

        /// <summary>
        /// Returns the smallest multiple of 5 that is at least minimumScale and at which the
        /// content fits. The size ratio is multiplied by the current scale, and a tiny amount is
        /// subtracted so floating noise just above a multiple of 5 does not round up. From model
        /// extents at current scale 1, a 6 ft wide view in a 0.5 ft frame needs 1:12, which is
        /// raised to a minimum of 20. From an outline 1.2 times too wide at 1:50, it needs 1:60.
        /// </summary>
        internal static int CalculateScale(int minimumScale, int currentScale, double width, double height, double availableWidth, double availableHeight)
        {
            if (minimumScale <= 0 || currentScale <= 0 || width <= 0 || height <= 0 || availableWidth <= 0 || availableHeight <= 0)
                throw new ArgumentOutOfRangeException(nameof(availableWidth));
            var requiredScale = Math.Max(minimumScale, currentScale * Math.Max(width / availableWidth, height / availableHeight) - 0.000000001);
            var rounded = Math.Ceiling(requiredScale / 5.0) * 5.0;
            if (double.IsNaN(rounded) || double.IsInfinity(rounded) || rounded > int.MaxValue)
                throw new ArgumentOutOfRangeException(nameof(availableWidth));
            return (int)rounded;
        }

        /// <summary>
        /// Narrows a scale search in steps of 5 between the largest scale that failed and the
        /// smallest that fitted. Without any fitting scale, it grows to the estimate or to the
        /// current scale plus 5. Otherwise it tests halfway, rounded down to a multiple of 5. With
        /// 20 rejected and 60 accepted the next test is 40; after 40, 30 and 25 all fit it settles
        /// on 25. Overflow throws.
        /// </summary>
        internal static int RefineScale(int currentScale, int estimatedScale, bool fits,
            ref int rejectedScale, ref int acceptedScale)
        {
            if (fits)
                acceptedScale = currentScale;
            else
            {
                rejectedScale = currentScale;
                // A failure at or above the previously accepted scale means that scale no longer
                // fits, so it is discarded and the search grows again.
                if (acceptedScale <= rejectedScale)
                    acceptedScale = 0;
            }
            if (acceptedScale <= 0)
                return Math.Max(estimatedScale, checked(currentScale + 5));

            return acceptedScale - rejectedScale > 5
                ? rejectedScale + ((acceptedScale - rejectedScale) / 10) * 5
                : acceptedScale;
        }

        /// <summary>
        /// Sets a first scale from the model's projected size, creates the viewport at the frame
        /// centre, applies the type, clears any rotation and sets the detail number. It then
        /// arranges tags or dimensions for that scale. FinalizeViewports corrects the scale later
        /// using the real viewport outline, which includes annotations.
        /// </summary>
        private static Viewport PlaceViewport(Document document, ViewSheet sheet, View view, AssemblyDrawingGeometry geometry,
            ElementType viewportType, DrawingMarker center, int minimumScale, string detailNumber,
            IReadOnlyList<(IndependentTag Tag, XYZ Position)> positionTags = null,
            SectionDimensionLayout sectionDimensions = null)
        {
            var gap = UnitUtils.ConvertToInternalUnits(10.0, UnitTypeId.Millimeters);
            // A 10 mm gap is kept inside each frame side. The same gap is used when checking the
            // final layout.
            var availableWidth = center.Width - gap * 2.0;
            var availableHeight = center.Height - gap * 2.0;
            var widthExtent = geometry.ProjectedExtent(view.RightDirection);
            var heightExtent = geometry.ProjectedExtent(view.UpDirection);
            // With current scale 1, model extents divided by paper space give the required
            // denominator directly.
            view.Scale = CalculateScale(minimumScale, 1, widthExtent, heightExtent, availableWidth, availableHeight);
            document.Regenerate();
            if (!Viewport.CanAddViewToSheet(document, sheet.Id, view.Id))
                throw new AssemblyDrawingException("AssemblyDrawingGenerator_ViewsUnavailable", view.Name);
            var viewport = Viewport.Create(document, sheet.Id, view.Id, center.Position);
            // The viewport type is checked against the types valid for this viewport, and a
            // mismatch is reported as an invalid selection.
            if (!viewport.GetValidTypes().Contains(viewportType.Id))
                throw new AssemblyDrawingException("AssemblyDrawingGenerator_SelectionRequired");
            viewport.ChangeTypeId(viewportType.Id);
            viewport.Rotation = ViewportRotation.None;
            var markParameter = viewport.get_Parameter(BuiltInParameter.VIEWPORT_DETAIL_NUMBER);
            if (markParameter != null && !markParameter.IsReadOnly)
                markParameter.Set(detailNumber);
            if (view is View3D threeD && positionTags != null)
                LayoutPositionTags(threeD, geometry, positionTags);
            if (sectionDimensions != null)
                LayoutSectionDimensions(document, sectionDimensions);
            Logger.Write($"Assembly drawing viewport {viewport.Id}: view {view.Id}, initial scale 1:{view.Scale}, model size {widthExtent} x {heightExtent}, available paper size {availableWidth} x {availableHeight}.",
                LogLevel.Debug);
            return viewport;
        }

        /// <summary>
        /// Repeats for at most 32 rounds. Each round runs one transaction in which every viewport's
        /// outline is measured, its scale refined, its tags and dimensions re-laid if the scale
        /// changed, the viewport centred on its marker and its title offset set. After the commit
        /// all viewports are checked. The method returns only after a round in which no scale
        /// changed and every viewport sits centred inside its frame; otherwise it throws, naming
        /// the last failing view.
        /// </summary>
        private static void FinalizeViewports(Document document, AssemblyDrawingGeometry geometry,
            IReadOnlyDictionary<ElementId, (DrawingMarker Frame, DrawingMarker Title)> placements,
            int minimumScale, IReadOnlyList<(IndependentTag Tag, XYZ Position)> positionTags,
            IReadOnlyDictionary<ElementId, SectionDimensionLayout> sectionDimensions)
        {
            var gap = UnitUtils.ConvertToInternalUnits(10.0, UnitTypeId.Millimeters);
            var tolerance = UnitUtils.ConvertToInternalUnits(0.1, UnitTypeId.Millimeters);
            var failingView = string.Empty;
            // Each search starts with the largest multiple of 5 below minimumScale counted as
            // rejected, so the search can still come down to minimumScale itself. For example, 20
            // starts at 15 and 22 starts at 20.
            var searches = placements.Keys.ToDictionary(id => id, id => (
                rejected: (minimumScale - 1) / 5 * 5, accepted: 0));
            for (var attempt = 0; attempt < 32; attempt++)
            {
                var scalesSettled = true;
                using (var transaction = new Transaction(document, i18n.GetString("AssemblyDrawingGenerator_Create")))
                {
                    transaction.Start();
                    AssemblyDrawingPreparation.ConfigureFailures(transaction);
                    document.Regenerate();
                    foreach (var placement in placements)
                    {
                        var viewport = (Viewport)document.GetElement(placement.Key);
                        var view = (View)document.GetElement(viewport.ViewId);
                        var marker = placement.Value.Frame;
                        var availableWidth = marker.Width - gap * 2.0;
                        var availableHeight = marker.Height - gap * 2.0;
                        var initialOutline = viewport.GetBoxOutline();
                        var initialWidth = initialOutline.MaximumPoint.X - initialOutline.MinimumPoint.X;
                        var initialHeight = initialOutline.MaximumPoint.Y - initialOutline.MinimumPoint.Y;
                        // An empty outline never counts as fitting. A tolerance of 0.1 mm absorbs
                        // rounding in the outline.
                        var initialFits = initialWidth > 0 && initialHeight > 0 &&
                                          initialWidth <= availableWidth + tolerance &&
                                          initialHeight <= availableHeight + tolerance;
                        // The estimate scales the current denominator by how much the real outline
                        // overshoots the frame, so annotation size is included.
                        var estimatedScale = CalculateScale(minimumScale, view.Scale, initialWidth, initialHeight,
                            availableWidth, availableHeight);
                        var search = searches[placement.Key];
                        var requiredScale = RefineScale(view.Scale, estimatedScale, initialFits,
                            ref search.rejected, ref search.accepted);
                        // The tuple is a copy, so it is written back to keep the search state for
                        // the next round.
                        searches[placement.Key] = search;
                        if (requiredScale != view.Scale)
                        {
                            scalesSettled = false;
                            failingView = view.Name;
                            // Changing the scale changes the annotation size, so tags and
                            // dimensions are laid out again and the outline is re-read before
                            // centring.
                            view.Scale = requiredScale;
                            if (view is View3D threeDView)
                                LayoutPositionTags(threeDView, geometry, positionTags);
                            if (sectionDimensions.TryGetValue(view.Id, out var viewDimensions))
                                LayoutSectionDimensions(document, viewDimensions);
                            document.Regenerate();
                            viewport = (Viewport)document.GetElement(placement.Key);
                            initialOutline = viewport.GetBoxOutline();
                        }
                        // The viewport is moved so its outline centre lands on the frame marker;
                        // movements within tolerance are skipped.
                        var current = (initialOutline.MinimumPoint + initialOutline.MaximumPoint) * 0.5;
                        var movement = new XYZ(marker.Position.X - current.X, marker.Position.Y - current.Y, 0);
                        if (movement.GetLength() > tolerance)
                            ElementTransformUtils.MoveElement(document, viewport.Id, movement);
                        document.Regenerate();
                        viewport = (Viewport)document.GetElement(placement.Key);
                        // The title position is set relative to the outline's lower-left corner,
                        // so the title lands on the title marker.
                        viewport.LabelOffset = placement.Value.Title.Position - viewport.GetBoxOutline().MinimumPoint;
                    }
                    if (transaction.Commit() != TransactionStatus.Committed)
                        throw new AssemblyDrawingException("AssemblyDrawingGenerator_CreateFailed");
                }

                // A round that changed any scale is never final, so at least one more round
                // confirms the new outlines.
                var layoutValid = scalesSettled;
                foreach (var placement in placements)
                {
                    var viewport = (Viewport)document.GetElement(placement.Key);
                    var outline = viewport.GetBoxOutline();
                    var frame = placement.Value.Frame;
                    var validElement = IsViewportLayoutValid(outline.MinimumPoint, outline.MaximumPoint,
                        frame.Position, frame.Width - gap * 2.0, frame.Height - gap * 2.0, tolerance);
                    Logger.Write($"Assembly drawing viewport layout: viewport {viewport.Id}, attempt {attempt + 1}, scale 1:{((View)document.GetElement(viewport.ViewId)).Scale}, target {frame.Position}, bounds {outline.MinimumPoint} to {outline.MaximumPoint}, valid {validElement}, scales settled {scalesSettled}.",
                        LogLevel.Debug);
                    if (validElement)
                        continue;
                    layoutValid = false;
                    failingView = document.GetElement(viewport.ViewId).Name;
                }

                if (layoutValid)
                    return;
            }
            throw new AssemblyDrawingException("AssemblyDrawingGenerator_FrameTooSmall", failingView);
        }

        /// <summary>
        /// True when the outline is non-empty, its centre lies within tolerance of the target, and
        /// each side lies within the available half-width or half-height of the centre. For
        /// example, an outline from (0, 0) to (2, 1) around centre (1, 0.5) is valid with an
        /// available width of 2 and height of 1, and invalid with an available width of 1.9.
        /// </summary>
        internal static bool IsViewportLayoutValid(XYZ minimum, XYZ maximum, XYZ center, double availableWidth,
            double availableHeight, double tolerance)
        {
            var width = maximum.X - minimum.X;
            var height = maximum.Y - minimum.Y;
            var xOffset = (minimum.X + maximum.X) * 0.5 - center.X;
            var yOffset = (minimum.Y + maximum.Y) * 0.5 - center.Y;
            return width > 0 && height > 0 && availableWidth > 0 && availableHeight > 0 &&
                   Math.Abs(xOffset) <= tolerance && Math.Abs(yOffset) <= tolerance &&
                   minimum.X >= center.X - availableWidth * 0.5 - tolerance &&
                   maximum.X <= center.X + availableWidth * 0.5 + tolerance &&
                   minimum.Y >= center.Y - availableHeight * 0.5 - tolerance &&
                   maximum.Y <= center.Y + availableHeight * 0.5 + tolerance;
        }

        /// <summary>
        /// Places the schedule at the point, then moves it so its bounding box's bottom-right
        /// corner lands exactly there. For example, a box from (1, 1) to (3, 2) placed for (5, 0)
        /// moves by (2, −1).
        /// </summary>
        private static void PlaceSchedule(Document document, ViewSheet sheet, ViewSchedule schedule, XYZ bottomRight)
        {
            var instance = ScheduleSheetInstance.Create(document, sheet.Id, schedule.Id, bottomRight);
            document.Regenerate();
            var outline = instance.get_BoundingBox(sheet);
            if (outline == null)
                throw new AssemblyDrawingException("AssemblyDrawingGenerator_FrameTooSmall", schedule.Name);
            ElementTransformUtils.MoveElement(document, instance.Id,
                bottomRight - new XYZ(outline.Max.X, outline.Min.Y, 0));
            document.Regenerate();
        }

        /// <summary>
        /// Numbers the assembly's scheduled elements by schedule row: row 1 gets "1", row 2 gets
        /// "2", and so on, written into each element's Mark. All elements numbered are returned
        /// through the out set, and the changed ones as the result. Every mark is checked for a
        /// writable string parameter before the first value is set, and marks that already hold the
        /// right number are not rewritten.
        /// </summary>
        private static HashSet<ElementId> NumberScheduleRows(Document document, ViewSchedule schedule, AssemblyInstance assembly,
            out HashSet<ElementId> positionedElements)
        {
            positionedElements = new HashSet<ElementId>();
            var members = new HashSet<ElementId>(assembly.GetMemberIds());
            var scheduledElements = new FilteredElementCollector(document, schedule.Id).WhereElementIsNotElementType()
                .Where(element => members.Contains(element.Id)).ToList();
            var changedElements = new HashSet<ElementId>();
            // No scheduled members means nothing to number or tag; both sets are returned empty.
            if (scheduledElements.Count == 0)
                return changedElements;

            var rows = ReadScheduleRows(document, schedule, scheduledElements);
            var numbers = new Dictionary<long, string>();
            for (var index = 0; index < rows.Count; index++)
            {
                var number = (index + 1).ToString(CultureInfo.InvariantCulture);
                foreach (var elementId in rows[index])
                {
                    // An element found in two rows would need two numbers, so the schedule layout
                    // is rejected.
                    if (numbers.TryGetValue(elementId, out var existing) && existing != number)
                        throw new AssemblyDrawingException("AssemblyDrawingGenerator_ScheduleRowsInvalid", schedule.Name);
                    numbers[elementId] = number;
                }
            }
            foreach (var elementId in numbers.Keys)
            {
                var parameter = document.GetElement(elementId.ToElementIdValue())?.get_Parameter(BuiltInParameter.ALL_MODEL_MARK);
                if (parameter == null || parameter.IsReadOnly || parameter.StorageType != StorageType.String)
                    throw new AssemblyDrawingException("AssemblyDrawingGenerator_PositionParameterInvalid", elementId);
            }
            foreach (var number in numbers)
            {
                var elementId = number.Key.ToElementIdValue();
                positionedElements.Add(elementId);
                var parameter = document.GetElement(elementId).get_Parameter(BuiltInParameter.ALL_MODEL_MARK);
                if (!string.Equals(parameter.AsString(), number.Value, StringComparison.Ordinal))
                {
                    if (!parameter.Set(number.Value))
                        throw new AssemblyDrawingException("AssemblyDrawingGenerator_PositionParameterInvalid", number.Key);
                    changedElements.Add(elementId);
                }
            }
            // Regenerating and refreshing makes the schedule display the new marks before it is
            // placed on the sheet.
            document.Regenerate();
            schedule.RefreshData();
            document.Regenerate();
            Logger.Write($"Assembly drawing schedule numbering: {rows.Count} positions, {numbers.Count} elements, {changedElements.Count} changed marks.",
                LogLevel.Debug);
            return changedElements;
        }

        /// <summary>
        /// Finds which schedule row each element falls into, without changing the document. The
        /// schedule is duplicated inside a subtransaction that is always rolled back. The copy is
        /// made itemized, and a marker column is added into which a unique token per element is
        /// written. Each body row's token identifies its element, and the sort and group field
        /// texts form that row's key. The records are then grouped the way the original schedule
        /// groups them.
        /// </summary>
        private static List<List<long>> ReadScheduleRows(Document document, ViewSchedule schedule, List<Element> elements)
        {
            var definition = schedule.Definition;
            var itemized = definition.IsItemized;
            var existingParameters = new HashSet<long>();
            // Collects every parameter the schedule already uses, including hidden fields and the
            // parts of combined fields. The marker parameter must be none of these, so the tokens
            // cannot change what the schedule sorts, groups or displays.
            foreach (var fieldId in definition.GetFieldOrder())
            {
                var field = definition.GetField(fieldId);
                existingParameters.Add(field.ParameterId.ToLongValue());
                if (!field.IsCombinedParameterField)
                    continue;
                foreach (var combinedParameter in field.GetCombinedParameters())
                    existingParameters.Add(combinedParameter.ParamId.ToLongValue());
            }
            // Without a free, writable marker parameter the rows cannot be identified, so the
            // schedule is rejected.
            var marker = FindScheduleMarker(definition, elements, existingParameters);
            if (marker == null)
                throw new AssemblyDrawingException("AssemblyDrawingGenerator_ScheduleMarkerUnavailable", schedule.Name);

            // Rows and sort keys are read from a temporary itemized copy of the schedule, which is rolled back
            // afterwards.
            var records = new List<(long Id, string[] SortKey)>();
            using (var analysis = new SubTransaction(document))
            {
                analysis.Start();
                try
                {
                    var temporary = document.GetElement(schedule.Duplicate(ViewDuplicateOption.Duplicate)) as ViewSchedule
                        ?? throw new AssemblyDrawingException("AssemblyDrawingGenerator_ScheduleRowsInvalid", schedule.Name);
                    // The template is detached so that the changes below are allowed on the copy.
                    temporary.ViewTemplateId = ElementId.InvalidElementId;
                    var temporaryDefinition = temporary.Definition;
                    // Itemizing gives every element its own row, so each row holds exactly one
                    // token.
                    temporaryDefinition.IsItemized = true;
                    var sourceMarker = temporaryDefinition.GetSchedulableFields().FirstOrDefault(field =>
                        field.FieldType == ScheduleFieldType.Instance && field.ParameterId.Equals(marker.ParameterId))
                        ?? throw new AssemblyDrawingException("AssemblyDrawingGenerator_ScheduleMarkerUnavailable", schedule.Name);
                    var markerField = temporaryDefinition.AddField(sourceMarker);
                    markerField.IsHidden = false;
                    markerField.ColumnHeading = "__TELRETIA_ELEMENT_TOKEN__";
                    var sortFields = new List<int>();
                    // Sort and group fields are made visible because only visible fields get body
                    // columns.
                    foreach (var sortField in temporaryDefinition.GetSortGroupFields())
                    {
                        var field = temporaryDefinition.GetField(sortField.FieldId);
                        field.IsHidden = false;
                        sortFields.Add(field.FieldId.IntegerValue);
                    }
                    // The marker's parameter id comes from a built-in parameter, so its integer
                    // value converts back to the enum used to write each element's token.
                    var builtInParameter = (BuiltInParameter)(int)marker.ParameterId.ToLongValue();
                    // A fresh GUID prefix makes tokens unique to this analysis, so ordinary cell
                    // text cannot be mistaken for a token.
                    var tokenPrefix = "__TELRETIA_" + Guid.NewGuid().ToString("N") + "_";
                    var tokens = new Dictionary<string, long>(StringComparer.Ordinal);
                    foreach (var element in elements)
                    {
                        var longId = element.Id.ToLongValue();
                        var token = tokenPrefix + longId.ToString(CultureInfo.InvariantCulture);
                        if (!element.get_Parameter(builtInParameter).Set(token))
                            throw new AssemblyDrawingException("AssemblyDrawingGenerator_ScheduleMarkerUnavailable", schedule.Name);
                        tokens.Add(token, longId);
                    }
                    document.Regenerate();
                    temporary.RefreshData();
                    document.Regenerate();
                    using (var data = temporary.GetTableData())
                    using (var body = data.GetSectionData(SectionType.Body))
                    {
                        var visibleFields = temporaryDefinition.GetFieldOrder()
                            .Where(id => !temporaryDefinition.GetField(id).IsHidden).ToList();
                        // The n-th visible field maps to the body's first column plus n, which is
                        // how the cell reads below find the token and sort columns.
                        var columns = visibleFields.Select((id, index) =>
                                new { Id = id.IntegerValue, Column = body.FirstColumnNumber + index })
                            .ToDictionary(field => field.Id, field => field.Column);
                        var tokenColumn = columns[markerField.FieldId.IntegerValue];
                        for (var row = body.FirstRowNumber; row < body.FirstRowNumber + body.NumberOfRows; row++)
                        {
                            // Rows without a known token, such as headers, group headers, footers
                            // or blank rows, are skipped.
                            var token = temporary.GetCellText(SectionType.Body, row, tokenColumn)?.Trim();
                            if (token == null || !tokens.TryGetValue(token, out var elementId))
                                continue;
                            // The key holds the sort and group cell texts in the schedule's sort
                            // order; missing text becomes empty.
                            var key = sortFields.Select(field => temporary.GetCellText(SectionType.Body, row, columns[field]) ?? string.Empty).ToArray();
                            records.Add((elementId, key));
                        }
                    }
                    if (records.Count == 0)
                        throw new AssemblyDrawingException("AssemblyDrawingGenerator_ScheduleRowsInvalid", schedule.Name);
                }
                finally
                {
                    // The rollback removes the copy and the tokens. The records are held in memory
                    // and survive it. A failed rollback throws, since the tokens would otherwise
                    // remain in the model.
                    if (analysis.GetStatus() == TransactionStatus.Started && analysis.RollBack() != TransactionStatus.RolledBack)
                        throw new InvalidOperationException("Temporary schedule row analysis was not rolled back.");
                }
            }

            return GroupScheduleRows(records, itemized);
        }

        /// <summary>
        /// Tries the instance comments first, then the mark. A candidate is taken only if the
        /// schedule does not already use it, it is an instance field the schedule can show, and
        /// every element has it as a writable string.
        /// </summary>
        private static SchedulableField FindScheduleMarker(ScheduleDefinition definition, List<Element> elements, HashSet<long> existingParameters)
        {
            BuiltInParameter[] builtInCandidates =
            {
                BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS,
                BuiltInParameter.ALL_MODEL_MARK
            };
            foreach (var candidate in builtInCandidates)
            {
                var parameterId = new ElementId(candidate);
                if (existingParameters.Contains(parameterId.ToLongValue()))
                    continue;
                var field = definition.GetSchedulableFields().FirstOrDefault(item =>
                    item.FieldType == ScheduleFieldType.Instance && item.ParameterId.Equals(parameterId));
                if (field != null && elements.All(element =>
                {
                    var parameter = element.get_Parameter(candidate);
                    return parameter != null && !parameter.IsReadOnly && parameter.StorageType == StorageType.String;
                }))
                    return field;
            }
            return null;
        }

        /// <summary>
        /// In an itemized schedule every record is its own row. Otherwise consecutive records with
        /// equal keys share a row, and a repeated id within one row is counted once. For example,
        /// records (1,[A]), (2,[A]), (3,[B]), (2,[A]) give rows [1,2], [3], [2]. Element 2 then
        /// appears in two rows, which NumberScheduleRows rejects.
        /// </summary>
        internal static List<List<long>> GroupScheduleRows(IReadOnlyList<(long Id, string[] SortKey)> records, bool itemized)
        {
            var rows = new List<List<long>>();
            var row = new HashSet<long>();
            string[] current = null;
            foreach (var record in records)
            {
                if (itemized || rows.Count == 0 || !record.SortKey.SequenceEqual(current, StringComparer.Ordinal))
                {
                    rows.Add(new List<long>());
                    row.Clear();
                    current = record.SortKey;
                }
                if (row.Add(record.Id))
                    rows[rows.Count - 1].Add(record.Id);
            }
            return rows;
        }

        private static FamilySymbol ResolvePositionTagType(Document document, string key)
        {
            // Only a family symbol in the multi-category tag category is accepted. An empty or
            // unresolved key throws as well.
            if (ResolveElement<FamilySymbol>(document, key) is FamilySymbol symbol &&
                symbol.Category?.Id.ToLongValue() == (long)BuiltInCategory.OST_MultiCategoryTags)
                return symbol;
            throw new AssemblyDrawingException("AssemblyDrawingGenerator_PositionTagTypeMissing");
        }

        /// <summary>
        /// Tags the numbered elements in the 3D view. The view's orientation is locked, which
        /// tagging in a 3D view needs, and tag visibility is switched on. Then, in element id
        /// order, each visible element that is not excluded gets a tag whose leader ends on a point
        /// of its surface that the viewer can see. Elements with no such point are skipped and
        /// logged; any other failure throws, naming the element.
        /// </summary>
        private static List<(IndependentTag Tag, XYZ Position)> TagPositions(Document document, View3D view,
            AssemblyDrawingGeometry geometry, FamilySymbol tagType, ISet<ElementId> positionedElements)
        {
            if (!view.CanSaveOrientation())
                throw new AssemblyDrawingException("AssemblyDrawingGenerator_PositionTagLockFailed", view.Name);
            view.SaveOrientationAndLock();
            view.AreAnnotationCategoriesHidden = false;
            var tagCategory = new ElementId(BuiltInCategory.OST_MultiCategoryTags);
            if (view.CanCategoryBeHidden(tagCategory))
                view.SetCategoryHidden(tagCategory, false);
            // An inactive symbol is activated before it is used to create tags.
            if (!tagType.IsActive)
                tagType.Activate();
            document.Regenerate();

            // The view-scoped collector gives the set of elements this view shows; numbered
            // elements outside it are skipped.
            var visibleElements = new HashSet<ElementId>(
                new FilteredElementCollector(document, view.Id).WhereElementIsNotElementType().ToElementIds());
            var tags = new List<(IndependentTag Tag, XYZ Position)>();
            // Twice the assembly's diagonal, and at least 1 ft, places each ray's start outside
            // the assembly on the viewer's side.
            var rayDistance = Math.Max(geometry.Size.GetLength() * 2.0, 1.0);
            using (var intersector = new ReferenceIntersector(view)
            {
                TargetType = FindReferenceTarget.All
            })
            foreach (var elementId in positionedElements.OrderBy(id => id.ToLongValue()))
            {
                try
                {
                    var element = document.GetElement(elementId);
                    if (element == null)
                        continue;
                    if (!visibleElements.Contains(elementId) || IsExcludedPositionTag(element))
                    {
                        Logger.Write($"Assembly drawing tag skipped: element {elementId}, family '{(document.GetElement(element.GetTypeId()) as ElementType)?.FamilyName}', type '{element.Name}', reason {(visibleElements.Contains(elementId) ? "excluded part type" : "not in the view element collector")}.",
                            LogLevel.Debug);
                        continue;
                    }
                    var samples = AssemblyDrawingGeometry.ReadTagPoints(element, view);
                    var point = FindVisibleTagPoint(intersector, view, elementId, samples, rayDistance, out var reason);
                    if (point == null)
                    {
                        Logger.Write($"Assembly drawing tag skipped: element {elementId}, family '{(document.GetElement(element.GetTypeId()) as ElementType)?.FamilyName}', type '{element.Name}', samples {samples.Count}, reason {reason}.",
                            LogLevel.Debug);
                        continue;
                    }
                    // The tag shows the position number, so an element reaching this point without
                    // a mark is an error, not a skip.
                    if (string.IsNullOrWhiteSpace(element.get_Parameter(BuiltInParameter.ALL_MODEL_MARK)?.AsString()))
                        throw new InvalidOperationException("A scheduled element has no position number.");
                    var reference = new Reference(element);
                    var tag = IndependentTag.Create(document, tagType.Id, view.Id, reference, true, TagOrientation.Horizontal, point);
                    if (tag == null)
                        throw new InvalidOperationException("Position tag creation returned no tag.");
                    // The leader end is fixed on the visible surface point; LayoutPositionTags
                    // later moves only the tag head.
                    tag.LeaderEndCondition = LeaderEndCondition.Free;
                    // The leader end stays on the element; the tag head is arranged later by the layout.
                    tag.SetLeaderEnd(reference, point);
                    tags.Add((tag, point));
                }
                catch (RegenerationFailedException)
                {
                    throw;
                }
                catch (Exception exception)
                {
                    // Every other failure is wrapped with the element id and view name, which
                    // fails the assembly.
                    throw new AssemblyDrawingException(exception, "AssemblyDrawingGenerator_PositionTagFailed",
                        elementId.ToLongValue(), view.Name);
                }
            }
            document.Regenerate();
            Logger.Write($"Assembly drawing position tags: view {view.Id}, {tags.Count} tags for {positionedElements.Count} scheduled elements; excluded parts and elements without visible surface hits are skipped.",
                LogLevel.Debug);
            return tags;
        }

        /// <summary>
        /// Excludes elements whose part type equals one fixed value, compared trimmed and ignoring
        /// case. The instance value is used when present; otherwise the type's value is used.
        /// </summary>
        private static bool IsExcludedPositionTag(Element element)
        {
            // Prefer the instance value as families may expose a type and override it independently.
            var type = element.LookupParameter("RX_T_Teiletyp")?.AsString();
            if (string.IsNullOrWhiteSpace(type))
                type = element.Document.GetElement(element.GetTypeId())?.LookupParameter("RX_T_Teiletyp")?.AsString();
            return string.Equals(type?.Trim(), "Schienenendkappe", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Tries sample points in order of their distance from the samples' centroid in the view
        /// plane, so the most central visible point wins. Each ray starts in front of the point on
        /// the viewer's side and travels into the view, and only surface and mesh hits count. The
        /// first point where this element is the nearest hit is returned as a model point. The
        /// reason text describes the last failure.
        /// </summary>
        private static XYZ FindVisibleTagPoint(ReferenceIntersector intersector, View3D view, ElementId elementId,
            IReadOnlyList<XYZ> points, double rayDistance, out string reason)
        {
            reason = "no visible solid or mesh geometry";
            if (points.Count == 0)
                return null;
            reason = "no surface or mesh intersections for this element";
            var tolerance = UnitUtils.ConvertToInternalUnits(0.1, UnitTypeId.Millimeters);
            var direction = view.ViewDirection.Negate();
            var center = points.Aggregate(XYZ.Zero, (sum, point) => sum + point) / points.Count;
            foreach (var point in points.OrderBy(point =>
                         Math.Pow((point - center).DotProduct(view.RightDirection), 2) +
                         Math.Pow((point - center).DotProduct(view.UpDirection), 2)))
            {
                // The view direction points towards the viewer, so stepping back along the ray
                // direction puts the origin in front of the sample.
                var origin = point - direction * rayDistance;
                var hits = intersector.Find(origin, direction);
                try
                {
                    var candidates = new List<(long Id, double Depth)>();
                    foreach (var hit in hits)
                    {
                        var reference = hit.GetReference();
                        if (reference.ElementReferenceType == ElementReferenceType.REFERENCE_TYPE_SURFACE ||
                            reference.ElementReferenceType == ElementReferenceType.REFERENCE_TYPE_MESH)
                            candidates.Add((reference.ElementId.ToLongValue(), hit.Proximity));
                    }
                    // The visible point is where the ray meets this element's nearest surface.
                    if (FindVisibleTagDepth(candidates, elementId.ToLongValue(), tolerance) is double depth)
                        return origin + direction * depth;
                    // The element was hit but something was in front of it; the nearest blocker is
                    // recorded for the log.
                    if (candidates.Any(candidate => candidate.Id == elementId.ToLongValue()))
                    {
                        var blocker = candidates.OrderBy(candidate => candidate.Depth).First().Id;
                        reason = $"surface samples occluded; nearest blocking element {blocker}";
                    }
                }
                finally
                {
                    // Every hit is disposed after use, whether or not a point was found.
                    foreach (var hit in hits)
                        hit.Dispose();
                }
            }
            return null;
        }

        /// <summary>
        /// Returns the depth of the element's nearest hit, but only if no other hit is in front of
        /// it by more than the tolerance. Negative and non-finite depths are ignored. For example,
        /// with hits (5, 2.0) and (7, 1.99995), element 5 and tolerance 0.0003, the result is 2.0;
        /// with (7, 1.5) instead, it is null.
        /// </summary>
        internal static double? FindVisibleTagDepth(IEnumerable<(long Id, double Depth)> hits, long elementId,
            double tolerance)
        {
            var nearest = double.PositiveInfinity;
            var elementNearest = double.PositiveInfinity;
            foreach (var hit in hits)
            {
                if (hit.Depth is double.NaN || hit.Depth is double.PositiveInfinity ||
                    hit.Depth is double.NegativeInfinity || hit.Depth < 0)
                    continue;
                nearest = Math.Min(nearest, hit.Depth);
                if (hit.Id == elementId)
                    elementNearest = Math.Min(elementNearest, hit.Depth);
            }
            return double.IsInfinity(elementNearest) || elementNearest > nearest + tolerance
                ? null
                : (double?)elementNearest;
        }

        /// <summary>
        /// Moves the tag heads into two columns, one on each side of the assembly. Each column
        /// stands 10 mm of paper beyond the model's half width, and rows are spaced by the measured
        /// tag height. The crop is then fitted to the model and the new tag head rectangles. This
        /// is repeated whenever the 3D view's scale changes, since all these sizes scale with it.
        /// </summary>
        private static void LayoutPositionTags(View3D view, AssemblyDrawingGeometry geometry,
            IReadOnlyList<(IndependentTag Tag, XYZ Position)> tags)
        {
            var sideOffset = UnitUtils.ConvertToInternalUnits(10.0, UnitTypeId.Millimeters) * view.Scale;
            var rowHeight = MeasurePositionTagSpacing(view, tags, out var headBounds);
            // The geometry's centre is transformed into model coordinates, matching the tag
            // positions it is compared with.
            var center = geometry.Transform.OfPoint(geometry.Center);
            var modelSide = geometry.ProjectedExtent(view.RightDirection) * 0.5;

            // Tags are arranged in a column on each side of the assembly. Each side is ordered independently
            // by leader height and element ID.
            foreach (var side in new[] { -1, 1 })
            {
                // A tag goes to the side its leader point lies on; a point exactly on the centre
                // line goes right. Each side is ordered from bottom to top, with ties broken by
                // tag id.
                var sideTags = tags.Where(item => ((item.Position - center).DotProduct(view.RightDirection) < 0 ? -1 : 1) == side)
                    .OrderBy(item => (item.Position - center).DotProduct(view.UpDirection))
                    .ThenBy(item => item.Tag.Id.ToLongValue()).ToList();
                var heights = ArrangeTagRows(sideTags.Select(item =>
                        (item.Position - center).DotProduct(view.UpDirection)).ToArray(), rowHeight);
                for (var index = 0; index < sideTags.Count; index++)
                    sideTags[index].Tag.TagHeadPosition = center +
                                                          view.RightDirection * (side * (modelSide + sideOffset)) +
                                                          view.UpDirection * heights[index];
            }

            // Fit the crop around the model and the moved tag heads.
            var annotationCorners = new List<XYZ>();
            // The head rectangles use the sizes and centre offsets measured in
            // MeasurePositionTagSpacing, placed at the new head positions.
            foreach (var item in tags)
            {
                var bounds = headBounds[item.Tag.Id];
                var headPosition = item.Tag.TagHeadPosition + bounds.Offset;
                var right = view.RightDirection * (bounds.Size.X * 0.5);
                var up = view.UpDirection * (bounds.Size.Y * 0.5);
                annotationCorners.Add(headPosition - right - up);
                annotationCorners.Add(headPosition - right + up);
                annotationCorners.Add(headPosition + right - up);
                annotationCorners.Add(headPosition + right + up);
            }
            FitViewCrop(view, geometry, annotationCorners);
        }

        /// <summary>
        /// Measures each tag head with the leader removed and the head placed on its leader point.
        /// The head's size, and the offset of its box centre from that point, are recorded. The row
        /// height is the larger of 12 mm and the tallest head plus 2 mm, in paper size times the
        /// view scale. Everything happens in a subtransaction that is rolled back, so the tags
        /// return to their previous state.
        /// </summary>
        private static double MeasurePositionTagSpacing(View3D view,
            IReadOnlyList<(IndependentTag Tag, XYZ Position)> tags,
            out Dictionary<ElementId, (XYZ Offset, XYZ Size)> headBounds)
        {
            headBounds = new Dictionary<ElementId, (XYZ Offset, XYZ Size)>();
            var rowHeight = UnitUtils.ConvertToInternalUnits(12.0, UnitTypeId.Millimeters) * view.Scale;
            var padded = UnitUtils.ConvertToInternalUnits(2.0, UnitTypeId.Millimeters) * view.Scale;
            // Without tags there is nothing to measure, and the default row height is returned.
            if (tags.Count == 0)
                return rowHeight;

            var document = view.Document;
            using (var measurement = new SubTransaction(document))
            {
                measurement.Start();
                try
                {
                    foreach (var item in tags)
                    {
                        item.Tag.HasLeader = false;
                        item.Tag.TagHeadPosition = item.Position;
                    }
                    document.Regenerate();
                    foreach (var item in tags)
                    {
                        using (var bounds = item.Tag.get_BoundingBox(view))
                        {
                            if (bounds == null)
                                throw new AssemblyDrawingException("AssemblyDrawingGenerator_PositionTagFailed",
                                    item.Tag.Id.ToLongValue(), view.Name);
                            var size = bounds.Max - bounds.Min;
                            var height = ProjectedTagHeadHeight(size, view.RightDirection, view.UpDirection);

                            // The width is the bounding box projected onto the view's right direction.
                            var width = Math.Abs(view.RightDirection.X) * size.X +
                                        Math.Abs(view.RightDirection.Y) * size.Y +
                                        Math.Abs(view.RightDirection.Z) * size.Z;
                            // The offset is taken from the leader point because the head was
                            // placed there for the measurement.
                            headBounds.Add(item.Tag.Id, ((bounds.Min + bounds.Max) * 0.5 - item.Position,
                                new XYZ(width, height, 0.0)));
                            rowHeight = Math.Max(rowHeight, height + padded);
                        }
                    }
                }
                finally
                {
                    // Regenerating after the rollback brings the tags back to their committed
                    // state before the caller reads them.
                    measurement.RollBack();
                    document.Regenerate();
                }
            }
            return rowHeight;
        }

        /// <summary>
        /// Returns a tag's height on paper. When the right direction is horizontal and up has a
        /// vertical component, the model Z extent divided by up's Z is used. For example, a Z size
        /// of 0.4 with up.Z 0.8 gives 0.5. Otherwise the box is projected onto up.
        /// </summary>
        internal static double ProjectedTagHeadHeight(XYZ size, XYZ right, XYZ up)
        {
            // With a horizontal right direction the height is taken from the model Z extent.
            if (Math.Abs(right.Z) < 0.000000001 && Math.Abs(up.Z) > 0.000000001 && size.Z > 0.000000001)
                return size.Z / Math.Abs(up.Z);
            return Math.Abs(up.X) * size.X + Math.Abs(up.Y) * size.Y + Math.Abs(up.Z) * size.Z;
        }

        /// <summary>
        /// Pushes each row up to at least one spacing above the previous row, then shifts all rows
        /// down by half of the last row's displacement. The caller passes heights in ascending
        /// order. For example, [0, 0.1, 0.5] with spacing 0.3 becomes [0, 0.3, 0.6], and with a
        /// correction of 0.05 gives [−0.05, 0.25, 0.55].
        /// </summary>
        internal static double[] ArrangeTagRows(IReadOnlyList<double> heights, double spacing)
        {
            if (spacing <= 0)
                throw new ArgumentOutOfRangeException(nameof(spacing));
            var result = heights.ToArray();
            for (var index = 1; index < result.Length; index++)
                result[index] = Math.Max(result[index], result[index - 1] + spacing);

            // Keep the order and shift all rows back by half of the last row's displacement.
            if (result.Length != 0)
            {
                var correction = (result[result.Length - 1] - heights[heights.Count - 1]) * 0.5;
                for (var index = 0; index < result.Length; index++)
                    result[index] -= correction;
            }
            return result;
        }

        /// <summary>
        /// Fits the crop in crop-box coordinates around the projected model and any extra corners,
        /// with a 1 mm model-space margin, keeping the crop's depth. The crop is then activated and
        /// its boundary hidden.
        /// </summary>
        private static void FitViewCrop(View view, AssemblyDrawingGeometry geometry,
            IEnumerable<XYZ> annotationCorners = null)
        {
            using (var cropBox = view.CropBox)
            {
                var (minimum, maximum) = geometry.ProjectedBounds(cropBox.Transform, annotationCorners);
                var margin = UnitUtils.ConvertToInternalUnits(1.0, UnitTypeId.Millimeters);
                cropBox.Min = new XYZ(minimum.X - margin, minimum.Y - margin, cropBox.Min.Z);
                cropBox.Max = new XYZ(maximum.X + margin, maximum.Y + margin, cropBox.Max.Z);
                view.CropBox = cropBox;
            }
            view.CropBoxActive = true;
            view.CropBoxVisible = false;
        }

        /// <summary>
        /// A null template changes nothing. With dynamic scale, the template's parameters are
        /// copied once and the view keeps control of its own scale. Otherwise the view stays
        /// governed by the template.
        /// </summary>
        private static void ApplyViewTemplate(View view, View template, bool dynamicScale)
        {
            if (template == null)
                return;
            if (!view.IsValidViewTemplate(template.Id))
                throw new AssemblyDrawingException("AssemblyDrawingGenerator_SelectionRequired");
            if (dynamicScale)
                view.ApplyViewTemplateParameters(template);
            else
                view.ViewTemplateId = template.Id;
        }

        /// <summary>
        /// Names the view "assembly - suffix". If another view already uses that name, ignoring
        /// case, numbered variants are tried from 2 upwards until one is free. The view description
        /// is set to the suffix.
        /// </summary>
        private static void SetViewName(Document document, View view, string assemblyName, string suffixKey)
        {
            var suffix = i18n.GetString(suffixKey);
            var name = assemblyName + " - " + suffix;
            var used = new HashSet<string>(new FilteredElementCollector(document).OfClass(typeof(View))
                .Cast<View>().Where(candidate => !candidate.Id.Equals(view.Id)).Select(candidate => candidate.Name),
                StringComparer.OrdinalIgnoreCase);
            var finalName = name;
            var number = 2;
            while (used.Contains(finalName))
                finalName = i18n.GetString("SelectionViewGenerator_NumberedViewName", name, number++);
            view.Name = finalName;
            var titleParameter = view.get_Parameter(BuiltInParameter.VIEW_DESCRIPTION);
            if (titleParameter != null && !titleParameter.IsReadOnly)
                titleParameter.Set(suffix);
        }

        /// <summary>
        /// True when the view looks horizontally and its up direction is vertical, both within
        /// 1e-6.
        /// </summary>
        internal static bool IsUprightSection(ViewSection view) =>
            Math.Abs(view.ViewDirection.DotProduct(XYZ.BasisZ)) < 0.000001 &&
            Math.Abs(view.UpDirection.DotProduct(XYZ.BasisZ)) > 0.999999;

        /// <summary>
        /// One candidate dimension station. Horizontal true means the coordinate lies along view X
        /// and is used by horizontal dimensions. Area holds the face area or edge length and is
        /// zero for points.
        /// </summary>
        private sealed class DimensionReference
        {
            internal Reference Reference { get; set; }
            internal bool Horizontal { get; set; }
            internal double Coordinate { get; set; }
            internal double Area { get; set; }
            // -1 for verified family planes, 0 for faces, 1 for edges and 2 for edge end points;
            // lower values are preferred.
            internal int Priority { get; set; }
        }

        /// <summary>
        /// One physical body in view coordinates: X right, Y up, Z along the view direction.
        /// </summary>
        private sealed class DimensionPart
        {
            internal ElementId ElementId { get; set; }
            internal XYZ Minimum { get; set; }
            internal XYZ Maximum { get; set; }
            internal XYZ Size => Maximum - Minimum;
            internal List<DimensionReference> References { get; } = new List<DimensionReference>();
        }

        /// <summary>
        /// One created dimension with its side and lane, so it can be moved back into place when
        /// the scale changes. Lane 1 is nearest the geometry.
        /// </summary>
        private sealed class SectionDimensionLine
        {
            internal Dimension Dimension { get; set; }
            internal bool Horizontal { get; set; }
            internal int Lane { get; set; }
        }

        /// <summary>
        /// Minimum is the lower-left corner of all bodies in view coordinates, with Z set to zero;
        /// every dimension line is offset from it.
        /// </summary>
        private sealed class SectionDimensionLayout
        {
            internal ViewSection View { get; set; }
            internal XYZ Minimum { get; set; }
            internal List<SectionDimensionLine> Lines { get; } = new List<SectionDimensionLine>();
        }

        /// <summary>
        /// Position is in sheet coordinates. Width and Height are set only for view centre markers
        /// and stay zero for the rest.
        /// </summary>
        private sealed class DrawingMarker
        {
            internal XYZ Position { get; set; }
            internal double Width { get; set; }
            internal double Height { get; set; }
        }

        /// <summary>
        /// SectionB is null for 2D assemblies.
        /// </summary>
        private sealed class AssemblyViews
        {
            internal ViewSection SectionA { get; set; }
            internal ViewSection SectionB { get; set; }
            internal View3D ThreeD { get; set; }
            internal ViewSchedule Schedule { get; set; }
        }
    }
}
