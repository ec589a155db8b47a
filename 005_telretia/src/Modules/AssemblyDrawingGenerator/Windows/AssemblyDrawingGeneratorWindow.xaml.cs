/*
 * Runs the assembly drawing dialog: the constructor reads the Revit document once to build one
 * selectable item per assembly type, plus option lists for templates, tag, dimension and viewport
 * types, sheets, revisions and editable sheet parameters, then restores the saved choices into
 * them. Checking items, searching and editing the pattern only update window state and previews.
 * Create drawings saves the inputs and raises an external event; Revit later calls the nested
 * handler, which runs CreateDrawings in the API context, passes the checked items and settings to
 * AssemblyDrawingService, then refreshes the items and sheet numbers. _isGenerating locks the
 * inputs from the click until the run ends, _isExecuting blocks closing while the model changes,
 * and closing writes the choices back to the settings file.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using telretia.Core;
using telretia.Core.Helper.Revit;
using telretia.Core.Notifications;
using telretia.UI;
using Visibility = System.Windows.Visibility;

namespace telretia.Modules.AssemblyDrawingGenerator.Windows
{
    public partial class AssemblyDrawingGeneratorWindow : Window
    {
        /// <summary>
        /// One entry per assembly type, built once in the constructor; its order and membership
        /// never change, only the items' properties do.
        /// </summary>
        private readonly List<AssemblyDrawingItem>              _assemblies;
        /// <summary>
        /// Default view over _assemblies with FilterAssembly attached; Refresh re-runs the search
        /// filter.
        /// </summary>
        private readonly ICollectionView                        _assemblyView;
        /// <summary>
        /// Shared settings object: read by RestoreInputs, overwritten by SaveInputs and handed as
        /// it stands to AssemblyDrawingService.
        /// </summary>
        private readonly AssemblyDrawingSessionSettings         _settings;
        /// <summary>
        /// Sheet numbers already in the model, placeholders included, compared ignoring case so the
        /// preview never offers a number that differs from an existing one only in case; rebuilt
        /// after each run.
        /// </summary>
        private readonly HashSet<string>                        _existingSheetNumbers;
        private readonly Document                               _document;
        private readonly string                                 _settingsFilePath;
        /// <summary>
        /// Created at the end of the constructor and disposed once the window has closed; each
        /// accepted Raise leads to one call of DrawingExternalEventHandler.Execute.
        /// </summary>
        private readonly ExternalEvent                          _externalEvent;
        /// <summary>
        /// True from the Create click until the run ends or the request is rejected; it disables
        /// the inputs and Escape.
        /// </summary>
        private          bool                                   _isGenerating;
        /// <summary>
        /// True only while CreateDrawings runs inside the Revit call; Window_Closing cancels any
        /// close during that time.
        /// </summary>
        private          bool                                   _isExecuting;

        public IReadOnlyList<AssemblyDrawingOption>             SheetParameters { get; }
        public ObservableCollection<AssemblySheetParameterAssignment> SheetParameterAssignments { get; } = new ObservableCollection<AssemblySheetParameterAssignment>();
        /// <summary>
        /// Last valid value typed in the scale box; invalid text leaves the previous value in
        /// place, which is 10 until a valid value is parsed.
        /// </summary>
        public int MaximumScaleDenominator                      { get; private set; } = 10;

        internal AssemblyDrawingGeneratorWindow(Document document, AssemblyDrawingSettingsStorage.LoadedSettings loadedSettings)
        {
            if (loadedSettings == null)
                throw new ArgumentNullException(nameof(loadedSettings));
            _settings         = loadedSettings.Settings;
            _document         = document;
            _settingsFilePath = loadedSettings.FilePath;

            // All views, templates and sheets are read once and reused for the assembly, template,
            // sheet-number and sheet lists below.
            var views              = new FilteredElementCollector(document).OfClass(typeof(View)).Cast<View>().ToList();
            // Ids of assembly instances that already own at least one non-template view; an
            // invalid associated id, from a view tied to no assembly, is dropped.
            var assembliesWithViews = new HashSet<long>(
                views.Where(view => !view.IsTemplate)
                     .Select(view => view.AssociatedAssemblyInstanceId.ToLongValue())
                     .Where(id => !id.IsInvalidElementIdValue()));
            // Instances are grouped by assembly type, so the list shows one item per type:
            // InstanceCount is the group size, and HasViews is true when any instance in the group
            // has views.
            _assemblies = new FilteredElementCollector(document)
                .OfClass(typeof(AssemblyInstance)).Cast<AssemblyInstance>()
                .GroupBy(assembly => assembly.GetTypeId().ToLongValue())
                .Select(group =>
                {
                    // The representative prefers an instance that already has views, then the
                    // lowest id: for instances 12 (no views) and 40 (with a view) it picks 40, and
                    // if neither has views it picks 12.
                    var representative = group
                        .OrderByDescending(assembly => assembliesWithViews.Contains(assembly.Id.ToLongValue()))
                        .ThenBy(assembly => assembly.Id.ToLongValue()).First();
                    return new AssemblyDrawingItem
                    {
                        TypeUniqueId       = document.GetElement(representative.GetTypeId())!.UniqueId,
                        InstanceUniqueId   = representative.UniqueId,
                        Name               = representative.AssemblyTypeName,
                        InstanceCount      = group.Count(),
                        HasViews           = group.Any(assembly => assembliesWithViews.Contains(assembly.Id.ToLongValue())),
                        IsThreeDimensional = IsThreeDimensional(document, representative)
                    };
                })
                .OrderBy(assembly => assembly.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
            // Placeholder sheets count here so their numbers are never offered again, even though
            // they are left out of the sheet lists.
            _existingSheetNumbers = new HashSet<string>(
                views.OfType<ViewSheet>().Select(sheet => sheet.SheetNumber), StringComparer.OrdinalIgnoreCase);
            var sheets = views.OfType<ViewSheet>().Where(sheet => !sheet.IsPlaceholder)
                .OrderBy(sheet => sheet.SheetNumber, StringComparer.CurrentCultureIgnoreCase).ToList();
            // Editable parameter choices come only from non-placeholder sheets.
            SheetParameters   = GetSheetParameters(sheets);
            // The filter is attached before InitializeComponent, so FilterAssembly must cope with
            // SearchTextBox still being null.
            _assemblyView     = CollectionViewSource.GetDefaultView(_assemblies);
            _assemblyView.Filter = FilterAssembly;
            InitializeComponent();
            // The shared styles hold the colours that the markup and UpdateSheetNumberPreview
            // look up by key. The pack URI is built from this assembly's own name.
            Resources.MergedDictionaries.Add(new ResourceDictionary
            {
                Source = new Uri("/" + typeof(AssemblyDrawingGeneratorWindow).Assembly.GetName().Name +
                                 ";component/UI/Styles/DefaultStyles.xaml", UriKind.Relative)
            });
            StaticWindowHelpers.SetRevitAsOwner(this);
            StaticWindowHelpers.SetMaxHeightToRevitWindow(this);
            // The window is its own DataContext, so the parameter rows can bind
            // SheetParameterAssignments and, through the Window ancestor, SheetParameters.
            DataContext           = this;
            AssemblyListBox.ItemsSource = _assemblyView;
            // Every item reports IsChecked changes, so the selection count stays current however
            // an item is toggled.
            foreach (var assembly in _assemblies)
                assembly.PropertyChanged += Assembly_PropertyChanged;
            // Each template list starts with a null-key "no template" entry, which
            // RestoreSelection picks when the saved key is null.
            ThreeDViewTemplateComboBox.ItemsSource    = GetViewTemplates(views, ViewType.ThreeD);
            SectionViewTemplateComboBox.ItemsSource   = GetViewTemplates(views, ViewType.Section);
            ScheduleViewTemplateComboBox.ItemsSource  = GetViewTemplates(views, ViewType.Schedule);
            // Tag types are sorted by family name, then by type name, and shown as "family :
            // type".
            var posTagTypes = new FilteredElementCollector(document).OfCategory(BuiltInCategory.OST_MultiCategoryTags)
                .OfClass(typeof(FamilySymbol)).Cast<FamilySymbol>()
                .OrderBy(type => type.Family.Name, StringComparer.CurrentCultureIgnoreCase)
                .ThenBy(type => type.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
            PositionTagTypeComboBox.ItemsSource = posTagTypes.Select(type => new AssemblyDrawingOption(type.UniqueId, $"{type.Family.Name} : {type.Name}")).ToList();
            // A tag type is chosen by its family and type name, compared ignoring case, only when
            // no key was saved. If none matches, the key stays null and RestoreSelection falls
            // back to the first tag type. This must run before RestoreInputs.
            _settings.PositionTagTypeKey ??= posTagTypes
                .FirstOrDefault(type => string.Equals(type.Family.Name, "ʀx Tags Steel", StringComparison.OrdinalIgnoreCase)
                                     && string.Equals(type.Name, "Item Number (Mark) 5.0mm", StringComparison.OrdinalIgnoreCase))
                ?.UniqueId;
            // Only linear and fixed-linear dimension styles are offered.
            LinearDimensionTypeComboBox.ItemsSource = new FilteredElementCollector(document).OfClass(typeof(DimensionType)).Cast<DimensionType>()
                .Where(type => type.StyleType == DimensionStyleType.Linear || type.StyleType == DimensionStyleType.LinearFixed)
                .OrderBy(type => type.Name, StringComparer.CurrentCultureIgnoreCase).Select(type => new AssemblyDrawingOption(type.UniqueId, type.Name)).ToList();
            // The null-key "no sheet" entry comes first; the same list backs both the 2D and the
            // 3D sheet box.
            var sheetOptions = new List<AssemblyDrawingOption> { new AssemblyDrawingOption(null, i18n.GetString("AssemblyDrawingGenerator_NoSheet")) };
            sheetOptions.AddRange(sheets.Select(sheet => new AssemblyDrawingOption(sheet.UniqueId, $"{sheet.SheetNumber} - {sheet.Name}")));
            TwoDSheetComboBox.ItemsSource   = sheetOptions;
            ThreeDSheetComboBox.ItemsSource = sheetOptions;
            // Viewport type choices are the element types that carry the viewport title-visibility
            // parameter, listed by name.
            ViewportTypeComboBox.ItemsSource = new FilteredElementCollector(document).WhereElementIsElementType().Cast<ElementType>()
                .Where(type => type.get_Parameter(BuiltInParameter.VIEWPORT_ATTR_SHOW_LABEL) != null)
                .OrderBy(type => type.Name, StringComparer.CurrentCultureIgnoreCase).Select(type => new AssemblyDrawingOption(type.UniqueId, type.Name)).ToList();
            // Revisions keep the order GetAllRevisionIds returns and show as sequence number and
            // description, after a null-key "no revision" entry.
            var revisions = Revision.GetAllRevisionIds(document).Select(id => document.GetElement(id)).OfType<Revision>().ToList();
            var revisionOptions = new List<AssemblyDrawingOption> { new AssemblyDrawingOption(null, i18n.GetString("AssemblyDrawingGenerator_NoRevision")) };
            revisionOptions.AddRange(revisions.Select(revision => new AssemblyDrawingOption(
                revision.UniqueId, $"{revision.SequenceNumber} - {revision.Description}")));
            RevisionComboBox.ItemsSource = revisionOptions;
            // Restoring must follow filling the lists, because RestoreSelection looks up keys
            // among the combo items; setting SearchTextBox.Text here also refreshes the filter and
            // the count.
            RestoreInputs();
            // With no editable sheet parameter, rows cannot be added and the hint is shown
            // instead.
            AddParameterButton.IsEnabled = SheetParameters.Count > 0;
            NoSheetParametersTextBlock.Visibility = SheetParameters.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            UpdateSelectionStatus();
            UpdateSheetNumberPreview();
            // The handler holds this window and calls back into it from Revit's API context.
            _externalEvent = ExternalEvent.Create(new DrawingExternalEventHandler(this));
            Closed        += (_, _) => _externalEvent.Dispose();
        }

        /// <summary>A failure to read geometry is logged and left unknown (null).</summary>
        private static bool? IsThreeDimensional(Document document, AssemblyInstance assembly)
        {
            try
            {
                // A null from TryRead is logged as a warning and falls through to return null.
                // Exceptions are caught, so the window still opens for an assembly whose geometry
                // cannot be read.
                var model = AssemblyDrawingGeometry.TryRead(document, assembly);
                if (model != null)
                    return model.IsThreeDimensional;
                Logger.Write($"Assembly drawing classification unavailable: instance {assembly.Id.ToLongValue()} "
                             + "has no usable physical member geometry, including nested components.",
                    LogLevel.Warning, nameof(IsThreeDimensional));
            }
            catch (Exception ex)
            {
                Logger.Write($"Assembly drawing classification failed for instance {assembly.Id.ToLongValue()}.",
                    LogLevel.Warning, nameof(IsThreeDimensional));
                Logger.Write(ex, LogLevel.Warning, nameof(IsThreeDimensional));
            }
            return null;
        }

        private static List<AssemblyDrawingOption> GetViewTemplates(IEnumerable<View> views, ViewType viewType)
        {
            // The null-key "no template" entry comes first, followed by the templates of the
            // requested view type sorted by name.
            var options = new List<AssemblyDrawingOption>
            {
                new AssemblyDrawingOption(null, i18n.GetString("SelectionViewGenerator_NoTemplate"))
            };
            options.AddRange(views.Where(view => view.IsTemplate && view.ViewType == viewType)
                .OrderBy(view => view.Name, StringComparer.CurrentCultureIgnoreCase)
                .Select(view => new AssemblyDrawingOption(view.UniqueId, view.Name)));
            return options;
        }

        private static IReadOnlyList<AssemblyDrawingOption> GetSheetParameters(IEnumerable<ViewSheet> sheets)
        {
            // Keyed by parameter id, so a parameter found on several sheets appears once; if
            // sheets report different names for it, the last one read wins.
            var parameters = new Dictionary<long, string>();
            // Only writable parameters that store a value are kept; sheet number and sheet name
            // are left out.
            foreach (ViewSheet sheet in sheets)
                foreach (Parameter parameter in sheet.Parameters)
                    if (parameter.Definition != null
                        && !parameter.IsReadOnly
                        && parameter.StorageType != StorageType.None
                        && parameter.Id.ToLongValue() != BuiltInParameter.SHEET_NUMBER.ToElementIdValue()
                        && parameter.Id.ToLongValue() != BuiltInParameter.SHEET_NAME.ToElementIdValue())
                        parameters[parameter.Id.ToLongValue()] = parameter.Definition.Name;
            // Names shared by different parameters, compared ignoring case, get the id appended so
            // the rows can be told apart. Two parameters named Checker with ids -1005 and 101 show
            // as "Checker [-1005]" and "Checker [101]", in that order, because ties sort by id.
            var duplicateNames = new HashSet<string>(parameters.Values
                .GroupBy(name => name, StringComparer.CurrentCultureIgnoreCase)
                .Where(group => group.Count() > 1).Select(group => group.Key), StringComparer.CurrentCultureIgnoreCase);
            // The option key is the id written in invariant digits, and saved assignments are
            // matched against it in RestoreInputs.
            return parameters
                .OrderBy(entry => entry.Value, StringComparer.CurrentCultureIgnoreCase).ThenBy(entry => entry.Key)
                .Select(entry => new AssemblyDrawingOption(
                    entry.Key.ToString(CultureInfo.InvariantCulture),
                    duplicateNames.Contains(entry.Value) ? $"{entry.Value} [{entry.Key}]" : entry.Value))
                .ToList();
        }

        private bool FilterAssembly(object item)
        {
            // SearchTextBox can still be null when the view first filters; empty or blank search
            // text keeps every item.
            string searchText = SearchTextBox?.Text?.Trim();
            return item is AssemblyDrawingItem assembly
                   && (string.IsNullOrEmpty(searchText)
                       || assembly.Name.IndexOf(searchText, StringComparison.CurrentCultureIgnoreCase) >= 0);
        }

        private void SearchTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            // The count line is updated too, because the empty-list hint depends on the filtered
            // view.
            _assemblyView?.Refresh();
            // Skipped while SelectionTextBlock is still unassigned.
            if (SelectionTextBlock != null)
                UpdateSelectionStatus();
        }

        private void Assembly_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(AssemblyDrawingItem.IsChecked))
                UpdateSelectionStatus();
        }

        private void UpdateSelectionStatus()
        {
            // The count covers all items, including those hidden by the search, while the hint
            // checks only the filtered view; for example, "2 of 7" stays shown while the search
            // matches nothing.
            int selected = _assemblies.Count(assembly => assembly.IsChecked);
            SelectionTextBlock.Text = i18n.GetString("AssemblyDrawingGenerator_SelectionStatus", selected, _assemblies.Count);
            EmptyListTextBlock.Visibility = _assemblyView.IsEmpty ? Visibility.Visible : Visibility.Collapsed;
        }

        private void SelectAllButton_Click(object sender, RoutedEventArgs e)
        {
            // Unlike None, All acts only on the items the search currently shows.
            foreach (AssemblyDrawingItem assembly in _assemblyView.Cast<AssemblyDrawingItem>())
                assembly.IsChecked = true;
        }

        private void SelectNoneButton_Click(object sender, RoutedEventArgs e)
        {
            // Deliberately not scoped to the current filter: "None" makes zero assemblies selected.
            foreach (AssemblyDrawingItem assembly in _assemblies)
                assembly.IsChecked = false;
            // Also clears the highlight, so the next click starts a fresh selection.
            AssemblyListBox.UnselectAll();
        }

        private void MaximumScaleTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Accepts a whole number in the current culture's integer format that is greater than
            // zero; "0", "-5" or "1.5" show the hint and keep the last valid denominator.
            bool isValid = int.TryParse(MaximumScaleTextBox.Text, NumberStyles.Integer, CultureInfo.CurrentCulture, out int value) && value > 0;
            if (isValid)
                MaximumScaleDenominator = value;
            if (ScaleValidationTextBlock != null)
                ScaleValidationTextBlock.Visibility = isValid ? Visibility.Collapsed : Visibility.Visible;
        }

        private void AddParameterButton_Click(object sender, RoutedEventArgs e)
        {
            // A new row starts with no parameter chosen; blank rows stay in the list and are saved
            // as they are.
            SheetParameterAssignments.Add(new AssemblySheetParameterAssignment());
        }

        private void RemoveParameterButton_Click(object sender, RoutedEventArgs e)
        {
            // The Remove button's DataContext is the row it sits in, so only that assignment is
            // removed.
            if (sender is FrameworkElement element
                && element.DataContext is AssemblySheetParameterAssignment assignment)
                SheetParameterAssignments.Remove(assignment);
        }

        private void RestoreInputs()
        {
            // Each box gets the option whose key matches the saved key, or else its first option.
            RestoreSelection(ThreeDViewTemplateComboBox,   _settings.ThreeDViewTemplateKey);
            RestoreSelection(SectionViewTemplateComboBox,  _settings.SectionViewTemplateKey);
            RestoreSelection(ScheduleViewTemplateComboBox, _settings.ScheduleViewTemplateKey);
            RestoreSelection(PositionTagTypeComboBox,      _settings.PositionTagTypeKey);
            RestoreSelection(LinearDimensionTypeComboBox,  _settings.LinearDimensionTypeKey);
            RestoreSelection(TwoDSheetComboBox,            _settings.TwoDSheetKey);
            RestoreSelection(ThreeDSheetComboBox,          _settings.ThreeDSheetKey);
            RestoreSelection(ViewportTypeComboBox,         _settings.ViewportTypeKey);
            RestoreSelection(RevisionComboBox,             _settings.RevisionKey);
            MaximumScaleTextBox.Text         = _settings.MaximumScaleText;
            SheetNumberPatternTextBox.Text   = _settings.SheetNumberPattern;
            SearchTextBox.Text               = _settings.SearchText;
            // A saved key that matches no current sheet parameter leaves the row with an empty
            // parameter box but keeps its value.
            foreach (AssemblySheetParameterInput input in _settings.SheetParameters)
                SheetParameterAssignments.Add(new AssemblySheetParameterAssignment
                {
                    Parameter = SheetParameters.FirstOrDefault(parameter => parameter.Key == input.ParameterKey),
                    Value     = input.Value
                });
        }

        private static void RestoreSelection(System.Windows.Controls.ComboBox comboBox, string key)
        {
            // String equality compares values, and a null saved key matches the null-key entry.
            // When nothing matches, the first item is taken, which for the tag, dimension and
            // viewport boxes is a real type; the result is null if the box has no items.
            comboBox.SelectedItem = comboBox.Items.OfType<AssemblyDrawingOption>().FirstOrDefault(option => option.Key == key)
                                    ?? comboBox.Items.OfType<AssemblyDrawingOption>().FirstOrDefault();
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            // Never close while Revit may still be building a document transaction: _document must stay valid.
            if (_isExecuting)
            {
                e.Cancel = true;
                return;
            }
            // A failed save does not cancel closing; the dialog shows the message SaveInputs has
            // just put in SettingsErrorText.
            if (!SaveInputs())
                new telretiaDialog(i18n.GetString("AssemblyDrawingGenerator_Title"), "AssemblyDrawingGenerator.SettingsSaveFailed", TaskDialogIcon.TaskDialogIconError)
                {
                    Owner = this, MainContent = SettingsErrorText.Text, CommonButtons = TaskDialogCommonButtons.Ok
                }.ShowDialog();
        }

        private bool SaveInputs()
        {
            // A box with no selection stores null, the same as the "none" entries.
            _settings.ThreeDViewTemplateKey   = (ThreeDViewTemplateComboBox.SelectedItem as AssemblyDrawingOption)?.Key;
            _settings.SectionViewTemplateKey  = (SectionViewTemplateComboBox.SelectedItem as AssemblyDrawingOption)?.Key;
            _settings.ScheduleViewTemplateKey = (ScheduleViewTemplateComboBox.SelectedItem as AssemblyDrawingOption)?.Key;
            _settings.PositionTagTypeKey      = (PositionTagTypeComboBox.SelectedItem as AssemblyDrawingOption)?.Key;
            _settings.LinearDimensionTypeKey  = (LinearDimensionTypeComboBox.SelectedItem as AssemblyDrawingOption)?.Key;
            _settings.TwoDSheetKey            = (TwoDSheetComboBox.SelectedItem as AssemblyDrawingOption)?.Key;
            _settings.ThreeDSheetKey          = (ThreeDSheetComboBox.SelectedItem as AssemblyDrawingOption)?.Key;
            _settings.ViewportTypeKey         = (ViewportTypeComboBox.SelectedItem as AssemblyDrawingOption)?.Key;
            _settings.RevisionKey             = (RevisionComboBox.SelectedItem as AssemblyDrawingOption)?.Key;
            _settings.MaximumScaleText        = MaximumScaleTextBox.Text;
            _settings.SheetNumberPattern      = SheetNumberPatternTextBox.Text;
            _settings.SearchText              = SearchTextBox.Text;
            // Rows are stored as they stand; a row with no parameter chosen is saved with a null
            // key.
            _settings.SheetParameters         = SheetParameterAssignments
                .Select(assignment => new AssemblySheetParameterInput
                {
                    ParameterKey = assignment.Parameter?.Key,
                    Value        = assignment.Value
                }).ToList();
            // The outcome picks the error text: with no settings path the session-only message,
            // with HasSaveConflict the conflict message, otherwise the generic failure; both of
            // the latter two name the path.
            bool saved = AssemblyDrawingSettingsStorage.Save(_settingsFilePath, _settings);
            SettingsErrorText.Text = saved ? string.Empty
                : _settingsFilePath == null ? i18n.GetString("AssemblyDrawingGenerator_SettingsSessionOnly")
                : i18n.GetString(_settings.HasSaveConflict
                    ? "AssemblyDrawingGenerator_SettingsConflict"
                    : "AssemblyDrawingGenerator_SettingsSaveFailed", _settingsFilePath);
            SettingsErrorText.Visibility = saved ? Visibility.Collapsed : Visibility.Visible;
            return saved;
        }

        private void CreateDrawingsButton_Click(object sender, RoutedEventArgs e)
        {
            // A second click while a request is pending is ignored.
            if (_isGenerating)
                return;
            // The save result is not checked here: a failed save shows its error text, and the run
            // still uses the in-memory _settings.
            SaveInputs();
            SetGenerating(true);
            try
            {
                UpdateGenerationProgress(0, 1, i18n.GetString("AssemblyDrawingGenerator_Checking"));
                // Raise only queues the request, and Revit calls Execute later, so _isGenerating
                // stays true until CreateDrawings or Execute resets it. Accepted and Pending both
                // mean a run will follow; any other result goes through the catch, which unlocks
                // the inputs and reports the failure.
                ExternalEventRequest request = _externalEvent.Raise();
                if (request != ExternalEventRequest.Accepted && request != ExternalEventRequest.Pending)
                    throw new InvalidOperationException("The assembly drawing external event request was not accepted.");
            }
            catch (Exception exception)
            {
                SetGenerating(false);
                ShowGenerationFailure(exception);
            }
        }

        private void CreateDrawings(UIApplication application)
        {
            _isExecuting = true;
            try
            {
                // The run is refused if the window's document is no longer valid or is not the
                // active document, because the drawings are written into _document.
                Document activeDocument = application.ActiveUIDocument?.Document;
                if (!_document.IsValidObject || activeDocument == null || !activeDocument.IsValidObject || !_document.Equals(activeDocument))
                    throw new AssemblyDrawingException("AssemblyDrawingGenerator_ActiveDocumentChanged");
                // Only checked items go to the service, including items hidden by the current
                // search.
                var checkedAssemblies = _assemblies.Where(assembly => assembly.IsChecked).ToList();
                // Math.Max keeps the bar's total at least 1, so an empty selection still shows 0
                // of 1.
                UpdateGenerationProgress(0, Math.Max(1, checkedAssemblies.Count), i18n.GetString("AssemblyDrawingGenerator_Checking"));
                // The service reports its progress through the same callback, which redraws the
                // window between steps.
                AssemblyDrawingResult result = AssemblyDrawingService.Create(_document, checkedAssemblies, _settings,
                    UpdateGenerationProgress);
                try
                {
                    // Items that got drawings are re-read from the model, refreshing their type
                    // id, HasViews and 3D classification; an item whose instance no longer
                    // resolves is left as it was.
                    foreach (AssemblyDrawingItem assembly in result.Created)
                        if (_document.GetElement(assembly.InstanceUniqueId) is AssemblyInstance createdAssembly)
                        {
                            assembly.TypeUniqueId = _document.GetElement(createdAssembly.GetTypeId())!.UniqueId;
                            assembly.HasViews     = true;
                            assembly.IsThreeDimensional = IsThreeDimensional(_document, createdAssembly);
                        }
                    // Replace the ItemsSource so the ListBox's ItemContainerGenerator cannot hold a stale index
                    // into the freshly sorted view.
                    AssemblyListBox.ItemsSource = null;
                    AssemblyListBox.ItemsSource = _assemblyView;
                    // Clear and UnionWith keep the case-insensitive comparer set in the
                    // constructor, so the preview now skips the newly created numbers.
                    _existingSheetNumbers.Clear();
                    _existingSheetNumbers.UnionWith(new FilteredElementCollector(_document)
                        .OfClass(typeof(ViewSheet)).Cast<ViewSheet>().Select(sheet => sheet.SheetNumber));
                    UpdateSheetNumberPreview();
                }
                catch (Exception ex)
                {
                    // The drawings themselves already exist; a failed UI refresh must neither mark the run as a
                    // failure nor trigger a retry that would duplicate the drawings.
                    Logger.Write(ex, LogLevel.Warning, nameof(CreateDrawings));
                }
                // Created.Count counts successes and checkedAssemblies.Count the items attempted,
                // for example 5 of 7 when two messages appear in Failures.
                if (result.Failures.Count == 0)
                    UpdateGenerationProgress(1, 1, i18n.GetString("AssemblyDrawingGenerator_Created", result.Created.Count));
                else
                {
                    string summary = i18n.GetString("AssemblyDrawingGenerator_CreatedPartially", result.Created.Count, checkedAssemblies.Count);
                    UpdateGenerationProgress(1, 1, summary);
                    // The persistent toast lists the summary, a hint line and then one line per
                    // failure message.
                    var details = string.Join(Environment.NewLine, new[] { summary, i18n.GetString("AssemblyDrawingGenerator_FailedAssembliesHint") }.Concat(result.Failures));
                    ToastService.ShowPersistent(i18n.GetString("AssemblyDrawingGenerator_Title"), details, kind: ToastKind.Warning);
                }
            }
            catch (Exception exception)
            {
                // Errors before or during the service call, including the document check, end here
                // and are reported once.
                ShowGenerationFailure(exception);
            }
            finally
            {
                // Runs on every path, so closing is allowed again and the inputs are unlocked.
                _isExecuting = false;
                SetGenerating(false);
            }
        }

        private void SetGenerating(bool isGenerating)
        {
            _isGenerating = isGenerating;
            // SettingsPanel covers every input in both columns; the footer's progress bar and
            // status text stay live.
            SettingsPanel.IsEnabled = !isGenerating;
            CreateDrawingsButton.IsEnabled = !isGenerating;
            CloseWindowButton.IsEnabled = !isGenerating;
        }

        private void ShowGenerationFailure(Exception exception)
        {
            // AssemblyDrawingException marks an expected refusal: it is logged at Info and its own
            // message is shown as a warning. Any other exception is logged as an error, and the
            // user sees only the generic failure text.
            Logger.Write(exception, exception is AssemblyDrawingException ? LogLevel.Info : LogLevel.Error,
                nameof(ShowGenerationFailure));
            UpdateGenerationProgress(0, 1, i18n.GetString("AssemblyDrawingGenerator_CreateFailed"));
            ToastService.Show(i18n.GetString("AssemblyDrawingGenerator_Title"), exception is AssemblyDrawingException
                ? exception.Message : i18n.GetString("AssemblyDrawingGenerator_CreateFailed"),
                kind: exception is AssemblyDrawingException ? ToastKind.Warning : ToastKind.Error);
        }

        private void CloseWindowButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Escape is ignored during a run, matching the disabled Close button.
            if (e.Key == Key.Escape && !_isGenerating)
            {
                Close();
                e.Handled = true;
            }
        }

        private void UpdateGenerationProgress(int completed, int total, string message)
        {
            // Converts to a percentage for the 0 to 100 bar: 3 of 8 gives 37.5, and a total of 0
            // is treated as 1.
            GenerationProgressBar.Value = completed * 100d / Math.Max(1, total);
            GenerationStatusTextBlock.Text = message;
            GenerationStatusTextBlock.Visibility = Visibility.Visible;
            // UpdateLayout and the empty Render-priority Invoke let WPF lay out and draw the new
            // value before control returns, because the caller keeps the UI thread busy until the
            // run ends.
            UpdateLayout();
            
            Dispatcher.Invoke(DispatcherPriority.Render, new Action(() => { }));
        }

        private void SheetNumberPatternTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Skipped while the preview TextBlock is still unassigned.
            if (SheetNumberPreviewTextBlock != null)
                UpdateSheetNumberPreview();
        }

        private void UpdateSheetNumberPreview()
        {
            // The preview uses the trimmed pattern and asks SheetNumbering for the first number
            // not in _existingSheetNumbers.
            string pattern = SheetNumberPatternTextBox.Text.Trim();
            bool isValidPattern = SheetNumbering.IsValidPattern(pattern);
            string preview = isValidPattern
                ? SheetNumbering.GetAvailableNumbers(pattern, _existingSheetNumbers, 1).FirstOrDefault()
                : null;
            // SetResourceReference keeps the colour bound to the theme resource: muted for a
            // usable number, the error colour for an invalid pattern or when no number is free.
            SheetNumberPreviewTextBlock.SetResourceReference(Control.ForegroundProperty,
                isValidPattern && preview != null ? "Text.Muted" : "Status.Error.Background");
            SheetNumberPreviewTextBlock.Text = !isValidPattern
                ? i18n.GetString("AssemblyDrawingGenerator_InvalidNumberPattern")
                : preview == null
                    ? i18n.GetString("AssemblyDrawingGenerator_NoFreeSheetNumber")
                    : i18n.GetString("AssemblyDrawingGenerator_NextSheetNumber", preview);
        }

        private void AssemblyListBox_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Only clicks on or inside an item's CheckBox are handled. A click elsewhere in the
            // row finds no CheckBox, FindParent of null returns null, and normal selection goes
            // ahead.
            CheckBox checkBox = FindParent<CheckBox>(e.OriginalSource as DependencyObject);
            ListBoxItem item = FindParent<ListBoxItem>(checkBox);
            if (!(item?.DataContext is AssemblyDrawingItem clickedAssembly))
                return;
            // The new state is the inverse of the clicked item's own state and is applied to the
            // whole selection.
            ApplyCheckedStateToSelection(AssemblyListBox, clickedAssembly, !clickedAssembly.IsChecked);
            AssemblyListBox.Focus();
            item.Focus();
            // Marking the event handled stops the CheckBox from toggling itself as well, which
            // would undo the state just set; focusing the item keeps keyboard navigation in the
            // list.
            e.Handled = true;
        }

        private void AssemblyListBox_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Space toggles from the primary SelectedItem's state, so every item in a mixed
            // selection takes the opposite of that item's state.
            if (e.Key != Key.Space || !(AssemblyListBox.SelectedItem is AssemblyDrawingItem selectedAssembly))
                return;
            ApplyCheckedStateToSelection(AssemblyListBox, selectedAssembly, !selectedAssembly.IsChecked);
            e.Handled = true;
        }

        private static void ApplyCheckedStateToSelection(ListBox listBox,
            AssemblyDrawingItem clickedItem, bool isChecked)
        {
            // Checking an item outside the selection first makes it the only selected item. Inside
            // the selection, all selected items follow it: with three selected and the clicked one
            // unchecked, all three become checked.
            if (!listBox.SelectedItems.Contains(clickedItem))
            {
                listBox.SelectedItems.Clear();
                listBox.SelectedItems.Add(clickedItem);
            }

            // A snapshot is iterated, so setting IsChecked, which updates the status text, runs
            // over a fixed list.
            foreach (AssemblyDrawingItem item in listBox.SelectedItems.OfType<AssemblyDrawingItem>().ToList())
                item.IsChecked = isChecked;
        }

        /// <summary>
        /// Walks up the visual tree from child, child included, and returns the first T found, or
        /// null if there is none; a null start returns null.
        /// </summary>
        private static T FindParent<T>(DependencyObject child) where T : DependencyObject
        {
            while (child != null)
            {
                if (child is T parent) return parent;
                child = VisualTreeHelper.GetParent(child);
            }
            return null;
        }

        /// <summary>
        /// Bridges the button click to Revit's API context: Revit calls Execute after
        /// ExternalEvent.Raise has been accepted.
        /// </summary>
        private sealed class DrawingExternalEventHandler : IExternalEventHandler
        {
            private readonly AssemblyDrawingGeneratorWindow _window;

            internal DrawingExternalEventHandler(AssemblyDrawingGeneratorWindow window)
            {
                _window = window;
            }

            public void Execute(UIApplication application)
            {
                // The operation scope returned by EnterOperation is held for the whole run and
                // disposed afterwards.
                using (IDisposable operation = TelretiaRuntime.EnterOperation())
                {
                    // A skipped request must still reset _isGenerating; otherwise the inputs would
                    // stay disabled.
                    if (operation == null || !_window.IsVisible)
                    {
                        Logger.Write("Assembly drawing request was not executed because the runtime or window is unavailable.",
                            LogLevel.Warning, nameof(Execute));
                        _window.SetGenerating(false);
                        return;
                    }
                    _window.CreateDrawings(application);
                }
            }

            /// <summary>
            /// The name Revit associates with this external event.
            /// </summary>
            public string GetName() => "Create assembly drawings";
        }

    }
}
