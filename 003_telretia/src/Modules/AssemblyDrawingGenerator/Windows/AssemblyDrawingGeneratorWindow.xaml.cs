/*
 * Builds the assembly-drawing dialog from a snapshot of the Revit document, lets the user pick
 * assemblies and drawing options, and hands generation to Revit through an external event. The
 * constructor collects views, assemblies, sheets, tag, dimension and element types and revisions
 * once, then fills the controls and restores the saved settings into them. Clicking Create copies
 * the inputs into the shared settings object, saves it, and raises the external event. Revit later
 * calls the nested handler, which runs CreateDrawings in its API context, reports progress back
 * into the window and refreshes the list and sheet-number preview. Closing saves the inputs again
 * and is refused while generation is executing.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using telretia.Core;
using telretia.Core.Helper.Revit;
using telretia.Core.Notifications;
using telretia.UI;
using ListBox = System.Windows.Controls.ListBox;

namespace telretia.Modules.AssemblyDrawingGenerator.Windows
{
    // ReSharper disable once RedundantExtendsListEntry
    public partial class AssemblyDrawingGeneratorWindow : Window
    {
        /// <summary>
        /// One row per assembly type, not per instance; its order is the display order and it
        /// always holds every type, even those hidden by the search filter.
        /// </summary>
        private readonly List<AssemblyDrawingItem> _assemblies;
        /// <summary>
        /// Default view over _assemblies that applies FilterAssembly; SelectAll and the empty-list
        /// hint work on this filtered view.
        /// </summary>
        private readonly ICollectionView _assemblyView;
        /// <summary>
        /// Shared with AssemblyDrawingService, so SaveInputs must copy the control values into it
        /// before generation reads it.
        /// </summary>
        private readonly AssemblyDrawingSessionSettings _settings;
        /// <summary>
        /// Compared case-insensitively and includes placeholder sheets, so a preview number never
        /// collides with any existing sheet number.
        /// </summary>
        private readonly HashSet<string> _existingSheetNumbers;
        private readonly Document _document;
        /// <summary>
        /// Null means settings only live for this session; SaveInputs then reports the session-only
        /// message instead of a file error.
        /// </summary>
        private readonly string? _settingsFilePath;
        private readonly ExternalEvent _externalEvent;
        /// <summary>
        /// True from the button click until the handler finishes; it blocks re-entry and the Escape
        /// key.
        /// </summary>
        private bool _isGenerating;
        /// <summary>
        /// True only while CreateDrawings runs inside the Revit API context; Window_Closing cancels
        /// any close during that time.
        /// </summary>
        private bool _isExecuting;

        /// <summary>
        /// Bound by the parameter combo boxes in each assignment row through the window's
        /// DataContext.
        /// </summary>
        public IReadOnlyList<AssemblyDrawingOption> SheetParameters { get; }
        public ObservableCollection<AssemblySheetParameterAssignment> SheetParameterAssignments { get; } = new();
        /// <summary>
        /// Keeps the last valid value: typing "25" sets 25, while "0" or "abc" leaves the previous
        /// value and only shows the validation text.
        /// </summary>
        public int MaximumScaleDenominator { get; private set; } = 10;

        internal AssemblyDrawingGeneratorWindow(Document document, AssemblyDrawingSettingsStorage.LoadedSettings loadedSettings)
        {
            // Checked before any field is set, because every restored input comes from
            // loadedSettings.Settings.
            if (loadedSettings == null)
                throw new ArgumentNullException(nameof(loadedSettings));
            _settings = loadedSettings.Settings;
            _document = document;
            _settingsFilePath = loadedSettings.FilePath;
            // Fetched once and reused for assembly view detection, sheet numbers, sheets and view
            // templates.
            var views = new FilteredElementCollector(document).OfClass(typeof(View)).Cast<View>().ToList();
            // Instance ids that some non-template view is associated with; ids that
            // IsInvalidElementIdValue rejects are dropped, so views without an assembly add
            // nothing.
            var plantableAssemblyIds = new HashSet<long>(views.Where(view => !view.IsTemplate).Select(view => view.AssociatedAssemblyInstanceId.ToLongValue()).Where(id => !id.IsInvalidElementIdValue()));
            _assemblies = new FilteredElementCollector(document).OfClass(typeof(AssemblyInstance)).Cast<AssemblyInstance>()
                .GroupBy(assembly => assembly.GetTypeId().ToLongValue())
                .Select(group =>
                {
                    // Prefers an instance that already has views, then the lowest id: with
                    // instances 5 and 9 where only 9 has a view, 9 is chosen; with neither, 5.
                    var representative = group.OrderByDescending(assembly => plantableAssemblyIds.Contains(assembly.Id.ToLongValue())).ThenBy(assembly => assembly.Id.ToLongValue()).First();
                    return new AssemblyDrawingItem
                    {
                        TypeUniqueId = document.GetElement(representative.GetTypeId()).UniqueId,
                        InstanceUniqueId = representative.UniqueId,
                        Name = representative.AssemblyTypeName,
                        InstanceCount = group.Count(),
                        HasViews = group.Any(assembly => plantableAssemblyIds.Contains(assembly.Id.ToLongValue())),
                        IsThreeDimensional = IsThreeDimensional(document, representative)
                    };
                })
                .OrderBy(assembly => assembly.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
            // Built from all sheets, placeholders included, while the sheet choices below leave
            // placeholders out.
            _existingSheetNumbers = new HashSet<string>(views.OfType<ViewSheet>().Select(sheet => sheet.SheetNumber), StringComparer.OrdinalIgnoreCase);
            var sheets = views.OfType<ViewSheet>().Where(sheet => !sheet.IsPlaceholder)
                .OrderBy(sheet => sheet.SheetNumber, StringComparer.CurrentCultureIgnoreCase).ToList();
            SheetParameters = GetSheetParameters(sheets);
            // The filter is attached before InitializeComponent, when SearchTextBox is still null,
            // which is why FilterAssembly reads the text null-safely.
            _assemblyView = CollectionViewSource.GetDefaultView(_assemblies);
            _assemblyView.Filter = FilterAssembly;
            InitializeComponent();
            StaticWindowHelpers.SetRevitAsOwner(this);
            StaticWindowHelpers.SetMaxHeightToRevitWindow(this);
            DataContext = this;
            AssemblyListBox.ItemsSource = _assemblyView;
            // Every row is watched so that checking one from the template or by code updates the
            // selection counter.
            foreach (var assembly in _assemblies) assembly.PropertyChanged += Assembly_PropertyChanged;
            ThreeDViewTemplateComboBox.ItemsSource = GetViewTemplates(views, ViewType.ThreeD);
            SectionViewTemplateComboBox.ItemsSource = GetViewTemplates(views, ViewType.Section);
            ScheduleViewTemplateComboBox.ItemsSource = GetViewTemplates(views, ViewType.Schedule);
            var tagTypes = new FilteredElementCollector(document).OfCategory(BuiltInCategory.OST_MultiCategoryTags).OfClass(typeof(FamilySymbol)).Cast<FamilySymbol>()
                .OrderBy(type => type.Family.Name, StringComparer.CurrentCultureIgnoreCase).ThenBy(type => type.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
            PositionTagTypeComboBox.ItemsSource = tagTypes.Select(type => new AssemblyDrawingOption(type.UniqueId, type.Family.Name + " : " + type.Name)).ToList();
            // Only fills the key when no tag type was saved, choosing the tag type with this exact
            // family and type name, compared case-insensitively; if none matches it stays null and
            // RestoreSelection falls back to the first tag type.
            _settings.PositionTagTypeKey ??= tagTypes
                .FirstOrDefault(type => string.Equals(type.Family.Name, "ʀx Tags Steel", StringComparison.OrdinalIgnoreCase) && string.Equals(type.Name, "Item Number (Mark) 5.0mm", StringComparison.OrdinalIgnoreCase))?.UniqueId;
            LinearDimensionTypeComboBox.ItemsSource = new FilteredElementCollector(document).OfClass(typeof(DimensionType)).Cast<DimensionType>()
                .Where(type => type.StyleType is DimensionStyleType.Linear or DimensionStyleType.LinearFixed)
                .OrderBy(type => type.Name, StringComparer.CurrentCultureIgnoreCase).Select(type => new AssemblyDrawingOption(type.UniqueId, type.Name)).ToList();
            // The first entry has a null key, meaning no sheet template; the same list serves both
            // sheet combo boxes.
            var sheetOptions = new List<AssemblyDrawingOption> { new(null, i18n.GetString("AssemblyDrawingGenerator_NoSheet")) };
            sheetOptions.AddRange(sheets.Select(sheet => new AssemblyDrawingOption(sheet.UniqueId, sheet.SheetNumber + " - " + sheet.Name)));
            TwoDSheetComboBox.ItemsSource = sheetOptions;
            ThreeDSheetComboBox.ItemsSource = sheetOptions;
            // Offers the viewport element types that have the built-in model type-name parameter,
            // sorted by name.
            ViewportTypeComboBox.ItemsSource = new FilteredElementCollector(document).OfCategory(BuiltInCategory.OST_Viewports).WhereElementIsElementType().Cast<ElementType>().Where(type => type.get_Parameter(BuiltInParameter.ALL_MODEL_TYPE_NAME) != null)
                .OrderBy(type => type.Name, StringComparer.CurrentCultureIgnoreCase).Select(type => new AssemblyDrawingOption(type.UniqueId, type.Name)).ToList();
            // Entries read as sequence number and description, behind a null-key entry for no
            // revision.
            var revisionOptions = new List<AssemblyDrawingOption> { new(null, i18n.GetString("AssemblyDrawingGenerator_NoRevision")) };
            revisionOptions.AddRange(Revision.GetAllRevisionIds(document).Select(document.GetElement).OfType<Revision>().Select(revision => new AssemblyDrawingOption(revision.UniqueId, $"{revision.SequenceNumber} - {revision.Description}")));
            RevisionComboBox.ItemsSource = revisionOptions;
            // Must run after all ItemsSource assignments, because RestoreSelection looks the saved
            // keys up in the combo box items.
            RestoreInputs();
            AddParameterButton.IsEnabled = SheetParameters.Count > 0;
            NoSheetParametersTextBlock.Visibility = SheetParameters.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            UpdateSelectionStatus();
            UpdateSheetNumberPreview();
            // The handler keeps a reference to this window; the event is disposed when the window
            // closes so Revit cannot call into it afterwards.
            _externalEvent = ExternalEvent.Create(new DrawingExternalEventHandler(this));
            Closed += (_, _) => _externalEvent.Dispose();
        }

        /// <summary>
        /// Returns null when the shape cannot be determined, either because no usable geometry was
        /// read or because reading threw; both cases are only logged as warnings.
        /// </summary>
        private static bool? IsThreeDimensional(Document document, AssemblyInstance assembly)
        {
            try
            {
                var geometry = AssemblyDrawingGeometry.TryRead(document, assembly);
                if (geometry != null) return geometry.IsThreeDimensional;
                Logger.Write($"Assembly drawing classification unavailable: instance {assembly.Id.ToLongValue()} has no usable physical member geometry, including nested components.", LogLevel.Warning);
            }
            catch (Exception ex)
            {
                Logger.Write($"Assembly drawing classification failed for instance {assembly.Id.ToLongValue()}.", LogLevel.Warning);
                Logger.Write(ex, LogLevel.Warning);
            }
            return null;
        }

        /// <summary>
        /// Puts a null-key entry for no template first, then the templates of one view type sorted
        /// by name.
        /// </summary>
        private static List<AssemblyDrawingOption> GetViewTemplates(IEnumerable<View> views, ViewType viewType)
        {
            var options = new List<AssemblyDrawingOption> { new(null, i18n.GetString("SelectionViewGenerator_NoTemplate")) };
            options.AddRange(views.Where(view => view.IsTemplate && view.ViewType == viewType)
                .OrderBy(view => view.Name, StringComparer.CurrentCultureIgnoreCase).Select(view => new AssemblyDrawingOption(view.UniqueId, view.Name)));
            return options;
        }

        /// <summary>
        /// Collects the editable, typed parameters found on any sheet, keyed by parameter id,
        /// leaving out sheet number and name which the generator sets itself. A parameter seen on
        /// several sheets is stored once under its id. Names that clash case-insensitively get
        /// their id appended, so two parameters named Drawn By with ids 123 and 456 show as "Drawn
        /// By [123]" and "Drawn By [456]". The option key is the id as invariant text, which is
        /// what the saved assignments store.
        /// </summary>
        private static IReadOnlyList<AssemblyDrawingOption> GetSheetParameters(IEnumerable<ViewSheet> sheets)
        {
            var parameters = new Dictionary<long, string>();
            foreach (var sheet in sheets)
                foreach (Parameter parameter in sheet.Parameters)
                    if (parameter.Definition != null && !parameter.IsReadOnly && parameter.StorageType != StorageType.None && parameter.Id.ToLongValue() != BuiltInParameter.SHEET_NUMBER.ToElementIdValue() && parameter.Id.ToLongValue() != BuiltInParameter.SHEET_NAME.ToElementIdValue())
                        parameters[parameter.Id.ToLongValue()] = parameter.Definition.Name;
            var duplicateNames = new HashSet<string>(parameters.Values.GroupBy(name => name, StringComparer.CurrentCultureIgnoreCase).Where(group => group.Count() > 1).Select(group => group.Key), StringComparer.CurrentCultureIgnoreCase);
            return parameters.OrderBy(entry => entry.Value, StringComparer.CurrentCultureIgnoreCase).ThenBy(entry => entry.Key)
                .Select(entry => new AssemblyDrawingOption(entry.Key.ToString(CultureInfo.InvariantCulture), duplicateNames.Contains(entry.Value) ? $"{entry.Value} [{entry.Key}]" : entry.Value)).ToList();
        }

        /// <summary>
        /// A trimmed empty search shows every row; otherwise the name must contain the text,
        /// ignoring case in the current culture.
        /// </summary>
        private bool FilterAssembly(object item)
        {
            var text = SearchTextBox?.Text?.Trim();
            return item is AssemblyDrawingItem assembly && (string.IsNullOrEmpty(text) || assembly.Name.IndexOf(text, StringComparison.CurrentCultureIgnoreCase) >= 0);
        }

        /// <summary>
        /// The null checks let this run when the text changes before the view or named elements are
        /// available.
        /// </summary>
        private void SearchTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            _assemblyView?.Refresh();
            if (SelectionTextBlock != null) UpdateSelectionStatus();
        }

        private void Assembly_PropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(AssemblyDrawingItem.IsChecked)) UpdateSelectionStatus();
        }

        /// <summary>
        /// The count covers checked rows hidden by the search as well, while the empty hint
        /// reflects only the filtered view.
        /// </summary>
        private void UpdateSelectionStatus()
        {
            SelectionTextBlock.Text = i18n.GetString("AssemblyDrawingGenerator_SelectionStatus", _assemblies.Count(assembly => assembly.IsChecked), _assemblies.Count);
            EmptyListTextBlock.Visibility = _assemblyView.IsEmpty ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Checks only rows that pass the current search, so hidden rows keep their state.
        /// </summary>
        private void SelectAllButton_Click(object sender, RoutedEventArgs e)
        {
            foreach (var assembly in _assemblyView.Cast<AssemblyDrawingItem>()) assembly.IsChecked = true;
        }

        /// <summary>
        /// Unlike SelectAll this clears every row, including hidden ones, and also clears the list
        /// selection.
        /// </summary>
        private void SelectNoneButton_Click(object sender, RoutedEventArgs e)
        {
            foreach (var assembly in _assemblies) assembly.IsChecked = false;
            AssemblyListBox.UnselectAll();
        }

        /// <summary>
        /// Parsed with the current culture; the null check covers the event firing before the
        /// validation text block exists.
        /// </summary>
        private void MaximumScaleTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            var isValid = int.TryParse(MaximumScaleTextBox.Text, NumberStyles.Integer, CultureInfo.CurrentCulture, out var value) && value > 0;
            if (isValid) MaximumScaleDenominator = value;
            if (ScaleValidationTextBlock != null) ScaleValidationTextBlock.Visibility = isValid ? Visibility.Collapsed : Visibility.Visible;
        }

        private void AddParameterButton_Click(object sender, RoutedEventArgs e) => SheetParameterAssignments.Add(new());
        /// <summary>
        /// The row's DataContext is the assignment the button belongs to, so only that row is
        /// removed.
        /// </summary>
        private void RemoveParameterButton_Click(object sender, RoutedEventArgs e)
        {
            if (sender is FrameworkElement { DataContext: AssemblySheetParameterAssignment assignment }) SheetParameterAssignments.Remove(assignment);
        }

        /// <summary>
        /// Combo boxes are restored first, then the text boxes, whose TextChanged handlers update
        /// the scale, preview and filter.
        /// </summary>
        private void RestoreInputs()
        {
            RestoreSelection(ThreeDViewTemplateComboBox, _settings.ThreeDViewTemplateKey);
            RestoreSelection(SectionViewTemplateComboBox, _settings.SectionViewTemplateKey);
            RestoreSelection(ScheduleViewTemplateComboBox, _settings.ScheduleViewTemplateKey);
            RestoreSelection(PositionTagTypeComboBox, _settings.PositionTagTypeKey);
            RestoreSelection(LinearDimensionTypeComboBox, _settings.LinearDimensionTypeKey);
            RestoreSelection(TwoDSheetComboBox, _settings.TwoDSheetKey);
            RestoreSelection(ThreeDSheetComboBox, _settings.ThreeDSheetKey);
            RestoreSelection(ViewportTypeComboBox, _settings.ViewportTypeKey);
            RestoreSelection(RevisionComboBox, _settings.RevisionKey);
            MaximumScaleTextBox.Text = _settings.MaximumScaleText;
            SheetNumberPatternTextBox.Text = _settings.SheetNumberPattern;
            SearchTextBox.Text = _settings.SearchText;
            // A saved key that no longer matches any sheet parameter still adds a row, with an
            // empty parameter and the saved value.
            foreach (var input in _settings.SheetParameters)
                SheetParameterAssignments.Add(new AssemblySheetParameterAssignment { Parameter = SheetParameters.FirstOrDefault(parameter => parameter.Key == input.ParameterKey), Value = input.Value });
        }

        /// <summary>
        /// Falls back to the first item when the key is missing or unknown, which is the
        /// no-template, no-sheet or no-revision entry where one exists.
        /// </summary>
        private static void RestoreSelection(ComboBox comboBox, string? key) => comboBox.SelectedItem = comboBox.Items.OfType<AssemblyDrawingOption>().FirstOrDefault(option => option.Key == key) ?? comboBox.Items.OfType<AssemblyDrawingOption>().FirstOrDefault();

        /// <summary>
        /// Saving happens on every close; a failed save shows an error dialog but does not stop the
        /// window from closing.
        /// </summary>
        private void Window_Closing(object? sender, CancelEventArgs e)
        {
            if (_isExecuting)
            {
                e.Cancel = true;
                return;
            }
            if (SaveInputs()) return;
            new telretiaDialog(i18n.GetString("AssemblyDrawingGenerator_Title"), "AssemblyDrawingGenerator.SettingsSaveFailed", TaskDialogIcon.TaskDialogIconError) { Owner = this, MainContent = SettingsErrorText.Text, CommonButtons = TaskDialogCommonButtons.Ok }.ShowDialog();
        }

        /// <summary>
        /// Writes control values into the shared settings before saving, so the in-memory settings
        /// are current even when the file write fails.
        /// </summary>
        private bool SaveInputs()
        {
            _settings.ThreeDViewTemplateKey = (ThreeDViewTemplateComboBox.SelectedItem as AssemblyDrawingOption)?.Key;
            _settings.SectionViewTemplateKey = (SectionViewTemplateComboBox.SelectedItem as AssemblyDrawingOption)?.Key;
            _settings.ScheduleViewTemplateKey = (ScheduleViewTemplateComboBox.SelectedItem as AssemblyDrawingOption)?.Key;
            _settings.PositionTagTypeKey = (PositionTagTypeComboBox.SelectedItem as AssemblyDrawingOption)?.Key;
            _settings.LinearDimensionTypeKey = (LinearDimensionTypeComboBox.SelectedItem as AssemblyDrawingOption)?.Key;
            _settings.TwoDSheetKey = (TwoDSheetComboBox.SelectedItem as AssemblyDrawingOption)?.Key;
            _settings.ThreeDSheetKey = (ThreeDSheetComboBox.SelectedItem as AssemblyDrawingOption)?.Key;
            _settings.ViewportTypeKey = (ViewportTypeComboBox.SelectedItem as AssemblyDrawingOption)?.Key;
            _settings.RevisionKey = (RevisionComboBox.SelectedItem as AssemblyDrawingOption)?.Key;
            _settings.MaximumScaleText = MaximumScaleTextBox.Text;
            _settings.SheetNumberPattern = SheetNumberPatternTextBox.Text;
            _settings.SearchText = SearchTextBox.Text;
            _settings.SheetParameters = SheetParameterAssignments.Select(assignment => new AssemblySheetParameterInput { ParameterKey = assignment.Parameter?.Key, Value = assignment.Value }).ToList();
            var saved = AssemblyDrawingSettingsStorage.Save(_settingsFilePath, _settings);
            // Chooses the message in order: saved clears it, no file path gives the session-only
            // text, a save conflict gives the conflict text, and anything else the generic failure
            // with the path.
            SettingsErrorText.Text = saved ? string.Empty : _settingsFilePath == null ? i18n.GetString("AssemblyDrawingGenerator_SettingsSessionOnly") : i18n.GetString(_settings.HasSaveConflict ? "AssemblyDrawingGenerator_SettingsConflict" : "AssemblyDrawingGenerator_SettingsSaveFailed", _settingsFilePath);
            SettingsErrorText.Visibility = saved ? Visibility.Collapsed : Visibility.Visible;
            return saved;
        }

        /// <summary>
        /// The save result is not checked here: generation reads the settings object already
        /// updated by SaveInputs.
        /// </summary>
        private void CreateDrawingsButton_Click(object sender, RoutedEventArgs e)
        {
            if (_isGenerating) return;
            SaveInputs();
            SetGenerating(true);
            try
            {
                UpdateGenerationProgress(0, 1, i18n.GetString("AssemblyDrawingGenerator_Checking"));
                // Revit runs the handler later in its API context; Accepted and Pending both mean
                // the request is queued, any other result resets the window and reports a failure.
                var request = _externalEvent.Raise();
                if (request is not (ExternalEventRequest.Accepted or ExternalEventRequest.Pending))
                    throw new InvalidOperationException("The assembly drawing external event request was not accepted.");
            }
            catch (Exception exception)
            {
                SetGenerating(false);
                ShowGenerationFailure(exception);
            }
        }

        /// <summary>
        /// Runs inside the Revit API context via DrawingExternalEventHandler and reports progress
        /// into the window through UpdateGenerationProgress.
        /// </summary>
        private void CreateDrawings(UIApplication application)
        {
            _isExecuting = true;
            try
            {
                var targetDocument = application.ActiveUIDocument?.Document;
                // Refuses to work if the window's document was closed or is no longer the active
                // one, since all stored ids refer to it.
                if (!_document.IsValidObject || targetDocument == null || !targetDocument.IsValidObject || !_document.Equals(targetDocument))
                    throw new AssemblyDrawingException("AssemblyDrawingGenerator_ActiveDocumentChanged");
                // Reads checked rows from the full list, so assemblies hidden by the search are
                // still generated.
                var selection = _assemblies.Where(assembly => assembly.IsChecked).ToList();
                UpdateGenerationProgress(0, Math.Max(1, selection.Count), i18n.GetString("AssemblyDrawingGenerator_Checking"));
                var result = AssemblyDrawingService.Create(_document, selection, _settings, UpdateGenerationProgress);
                // A failure while refreshing the list is only logged, so the result below is still
                // reported.
                try
                {
                    foreach (var created in result.Created)
                    {
                        if (_document.GetElement(created.InstanceUniqueId) is AssemblyInstance assembly)
                        {
                            // The created item is refreshed from the document: its type id is read
                            // again, it is marked as having views and its shape is classified
                            // again.
                            created.TypeUniqueId = _document.GetElement(assembly.GetTypeId()).UniqueId;
                            created.HasViews = true;
                            created.IsThreeDimensional = IsThreeDimensional(_document, assembly);
                        }
                    }
                    // Resetting ItemsSource makes the list redraw rows whose properties changed.
                    AssemblyListBox.ItemsSource = null;
                    AssemblyListBox.ItemsSource = _assemblyView;
                    _existingSheetNumbers.Clear();
                    // The set keeps its case-insensitive comparer after Clear, so new sheet
                    // numbers are compared the same way.
                    _existingSheetNumbers.UnionWith(new FilteredElementCollector(_document).OfClass(typeof(ViewSheet)).Cast<ViewSheet>().Select(sheet => sheet.SheetNumber));
                    UpdateSheetNumberPreview();
                }
                catch (Exception exception)
                {
                    Logger.Write(exception, LogLevel.Warning);
                }
                if (result.Failures.Count == 0)
                {
                    UpdateGenerationProgress(1, 1, i18n.GetString("AssemblyDrawingGenerator_Created", result.Created.Count));
                    return;
                }
                var partialMessage = i18n.GetString("AssemblyDrawingGenerator_CreatedPartially", result.Created.Count, selection.Count);
                UpdateGenerationProgress(1, 1, partialMessage);
                // The toast lists the partial summary, a hint line and then one line per failure,
                // separated by new lines.
                var message = string.Join(Environment.NewLine, new[] { partialMessage, i18n.GetString("AssemblyDrawingGenerator_FailedAssembliesHint") }.Concat(result.Failures));
                ToastService.ShowPersistent(i18n.GetString("AssemblyDrawingGenerator_Title"), message, kind: ToastKind.Warning);
            }
            catch (Exception exception)
            {
                ShowGenerationFailure(exception);
            }
            finally
            {
                _isExecuting = false;
                SetGenerating(false);
            }
        }

        /// <summary>
        /// Disables the settings and both buttons while generating; the window itself can still be
        /// closed unless _isExecuting is set.
        /// </summary>
        private void SetGenerating(bool isGenerating)
        {
            _isGenerating = isGenerating;
            SettingsPanel.IsEnabled = !isGenerating;
            CreateDrawingsButton.IsEnabled = !isGenerating;
            CloseWindowButton.IsEnabled = !isGenerating;
        }

        /// <summary>
        /// AssemblyDrawingException counts as an expected stop: it is logged as information and its
        /// message shown as a warning, while other errors are logged as errors with a generic
        /// message.
        /// </summary>
        private void ShowGenerationFailure(Exception exception)
        {
            Logger.Write(exception, exception is AssemblyDrawingException ? LogLevel.Information : LogLevel.Error);
            UpdateGenerationProgress(0, 1, i18n.GetString("AssemblyDrawingGenerator_CreateFailed"));
            ToastService.Show(i18n.GetString("AssemblyDrawingGenerator_Title"), exception is AssemblyDrawingException ? exception.Message : i18n.GetString("AssemblyDrawingGenerator_CreateFailed"), kind: exception is AssemblyDrawingException ? ToastKind.Warning : ToastKind.Error);
        }

        private void CloseWindowButton_Click(object sender, RoutedEventArgs e) => Close();

        /// <summary>
        /// Escape closes the window only when no generation is in progress.
        /// </summary>
        private void Window_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key != System.Windows.Input.Key.Escape || _isGenerating) return;
            Close();
            e.Handled = true;
        }

        /// <summary>
        /// Converts counts to a percentage, for example 3 of 8 gives 37.5; Math.Max keeps a total
        /// of zero from dividing by zero.
        /// </summary>
        private void UpdateGenerationProgress(int completed, int total, string message)
        {
            GenerationProgressBar.Value = completed * 100d / Math.Max(1, total);
            GenerationStatusTextBlock.Text = message;
            GenerationStatusTextBlock.Visibility = Visibility.Visible;
            UpdateLayout();
            // Waiting on an empty call at Render priority lets queued rendering run, so the bar
            // and text repaint while the UI thread is still busy generating.
            Dispatcher.Invoke(static () => { }, System.Windows.Threading.DispatcherPriority.Render);
        }

        private void SheetNumberPatternTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (SheetNumberPreviewTextBlock != null)
                UpdateSheetNumberPreview();
        }

        /// <summary>
        /// Trims the pattern and asks SheetNumbering for the first number not among the existing
        /// sheet numbers; an invalid pattern and a pattern with no free number both show error text
        /// in the error color.
        /// </summary>
        private void UpdateSheetNumberPreview()
        {
            var pattern = SheetNumberPatternTextBox.Text.Trim();
            var isValid = SheetNumbering.IsValidPattern(pattern);
            var preview = isValid ? SheetNumbering.GetAvailableNumbers(pattern, _existingSheetNumbers, 1).FirstOrDefault() : null;
            SheetNumberPreviewTextBlock.SetResourceReference(ForegroundProperty, isValid && preview != null ? "Text.Muted" : "Status.Error.Background");
            SheetNumberPreviewTextBlock.Text = !isValid ? i18n.GetString("AssemblyDrawingGenerator_InvalidNumberPattern") : preview == null ? i18n.GetString("AssemblyDrawingGenerator_NoFreeSheetNumber") : i18n.GetString("AssemblyDrawingGenerator_NextSheetNumber", preview);
        }

        /// <summary>
        /// Only clicks on a row's check box are handled; elsewhere FindParent returns null and the
        /// list selects as usual.
        /// </summary>
        private void AssemblyListBox_PreviewMouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            var checkBox = FindParent<System.Windows.Controls.CheckBox>(e.OriginalSource as DependencyObject);
            var listBoxItem = FindParent<ListBoxItem>(checkBox);
            if (listBoxItem?.DataContext is not AssemblyDrawingItem clickedAssembly) return;

            // Applies the inverse of the clicked row's state to the whole selection, so clicking
            // an unchecked row's box with three rows selected checks all three.
            ApplyCheckedStateToSelection(AssemblyListBox, clickedAssembly, !clickedAssembly.IsChecked);

            AssemblyListBox.Focus();
            listBoxItem.Focus();
            // Marking the event handled stops the check box from toggling itself again after the
            // selection has been set.
            e.Handled = true;
        }

        /// <summary>
        /// Space toggles based on the SelectedItem and applies that state to all selected rows.
        /// </summary>
        private void AssemblyListBox_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key != System.Windows.Input.Key.Space) return;
            if (AssemblyListBox.SelectedItem is not AssemblyDrawingItem selectedAssembly) return;

            ApplyCheckedStateToSelection(AssemblyListBox, selectedAssembly, !selectedAssembly.IsChecked);
            e.Handled = true;
        }

        /// <summary>
        /// If the clicked row is outside the selection, the selection is first replaced by that
        /// row, so only it changes.
        /// </summary>
        private static void ApplyCheckedStateToSelection(ListBox listBox, AssemblyDrawingItem clickedItem, bool isChecked)
        {
            if (!listBox.SelectedItems.Contains(clickedItem))
            {
                listBox.SelectedItems.Clear();
                listBox.SelectedItems.Add(clickedItem);
            }

            var selectedItems = listBox.SelectedItems.OfType<AssemblyDrawingItem>().ToList();
            foreach (var item in selectedItems)
                item.IsChecked = isChecked;
        }

        /// <summary>
        /// Walks up the visual tree and returns the start element itself if it is already of type
        /// T; a null start returns null.
        /// </summary>
        private static T? FindParent<T>(DependencyObject? child) where T : DependencyObject
        {
            while (child != null)
            {
                if (child is T typed) return typed;
                child = System.Windows.Media.VisualTreeHelper.GetParent(child);
            }
            return null;
        }
        /// <summary>
        /// Bridges the external event to the window: Revit calls Execute in its API context after
        /// CreateDrawingsButton_Click raised the event.
        /// </summary>
        private sealed class DrawingExternalEventHandler : IExternalEventHandler
        {
            private readonly AssemblyDrawingGeneratorWindow _window;
            internal DrawingExternalEventHandler(AssemblyDrawingGeneratorWindow window) => _window = window;
            public void Execute(UIApplication application)
            {
                // The operation scope is disposed when Execute returns, after CreateDrawings has
                // finished.
                using var operation = TelretiaRuntime.EnterOperation();
                // A closed window or unavailable runtime skips generation but still clears the
                // generating state set by the click.
                if (operation == null || !_window.IsVisible)
                {
                    Logger.Write("Assembly drawing request was not executed because the runtime or window is unavailable.", LogLevel.Warning);
                    _window.SetGenerating(false);
                    return;
                }
                _window.CreateDrawings(application);
            }
            public string GetName() => "Create assembly drawings";
        }
    }
}
