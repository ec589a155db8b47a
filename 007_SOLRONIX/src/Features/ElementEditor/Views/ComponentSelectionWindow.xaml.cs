/*
 * Walks the user through a stack of choice steps: component type, then catalog key, then
 * optionally an end type, and finally one connection profile per connector end. Every choice step
 * is shown by ShowStep, which pushes the previous step onto _history so NavigateBack can restore
 * it, and ApplyChoice decides the next step from the type of the chosen item. Choice clicks and
 * keyboard selections are both funnelled through ApplyChoiceDeferred, which runs on the dispatcher
 * and rechecks that the step has not changed. The _changing* flags suppress event handlers while
 * code itself resets lists, text and selections. Results are read from the Selected* properties
 * after DialogResult is set to true.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using SOLRONIX.Features.ElementEditor.Configuration;
using SOLRONIX.Features.ElementEditor.Models.Catalog;
using SOLRONIX.Features.ElementEditor.Models.Connections;
using SOLRONIX.Features.ElementEditor.Models.Selection;
using SOLRONIX.Features.ElementEditor.Services;
using SOLRONIX.Infrastructure.Localization;
using SOLRONIX.UI.Icons;
using Autodesk.Revit.UI;

namespace SOLRONIX.Features.ElementEditor.Views
{
    /// <summary>
    /// Interaction logic for ComponentSelectionWindow.xaml
    /// </summary>
    public partial class ComponentSelectionWindow : Window
    {
        /// <summary>
        /// Width in device-independent pixels reserved per tile column; UpdateColumnCount divides
        /// the usable list width by it.
        /// </summary>
        private const double PreferredChoiceWidth = 105;
        /// <summary>
        /// Frozen brushes shared by all windows: grey for informational key messages, red for
        /// messages that block adding a custom key.
        /// </summary>
        private static readonly System.Windows.Media.Brush MessageBrush =
            CreateBrush(89, 89, 89);
        private static readonly System.Windows.Media.Brush ErrorBrush =
            CreateBrush(196, 43, 28);

        /// <summary>
        /// Items of the step currently shown; replaced with a new list on every step change, which
        /// lets ApplyChoiceDeferred detect a stale click by reference comparison.
        /// </summary>
        private List<ComponentSelectionChoice> _choices =
            new List<ComponentSelectionChoice>();
        private List<ComponentSelectionChoice> _suggestedChoices =
            new List<ComponentSelectionChoice>();
        /// <summary>
        /// Earlier choice steps, newest on top; the Back button is shown only while this is not
        /// empty.
        /// </summary>
        private readonly Stack<ComponentSelectionStep> _history =
            new Stack<ComponentSelectionStep>();
        /// <summary>
        /// Number of connector ends to assign; null or zero skips the end connection step and
        /// closes the dialog with an empty list.
        /// </summary>
        private readonly System.Nullable<int> _connectorCount;
        private readonly string _initialSKey;
        /// <summary>
        /// Cloned profiles from the caller, reused only when the effective key equals _initialSKey
        /// and the count equals _connectorCount.
        /// </summary>
        private readonly List<EndConnectionProfile> _initialEndConnections;
        /// <summary>
        /// Clone of the profile used to prefill slots and restore them on Reset; null leaves slots
        /// empty.
        /// </summary>
        private EndConnectionProfile _defaultEndConnection;
        private readonly List<EndConnectionSlot> _endConnectionSlots =
            new List<EndConnectionSlot>();
        /// <summary>
        /// True while code changes titles, lists or search text, so selection and text handlers
        /// ignore the resulting events.
        /// </summary>
        private bool _changingStep;
        /// <summary>
        /// Set while AssignEndConnection clears the type list selection, so that clearing does not
        /// assign again.
        /// </summary>
        private bool _changingEndConnectionType;
        /// <summary>
        /// True while the end connection panel is shown; deferred choice callbacks quit when it is
        /// set.
        /// </summary>
        private bool _showingEndConnections;
        /// <summary>
        /// Set by a double-click mouse-down so the following mouse-up does not apply a choice a
        /// second time.
        /// </summary>
        private bool _ignoreChoiceMouseUp;

        public ComponentType SelectedComponentType { get; private set; }
		public SKey SelectedSKey { get; private set; }
		public PlaceholderEndType SelectedEndType { get; private set; }
		/// <summary>
		/// Starts as an empty list so callers never read null, even when the dialog is cancelled.
		/// </summary>
		public System.Collections.Generic.IReadOnlyList<EndConnectionProfile>
			SelectedEndConnections { get; private set; } =
				new List<EndConnectionProfile>();
		/// <summary>
		/// Builds the first step from componentTypes; connectorCount, pipe and part type data from
		/// the selected element only affect which types are enabled and suggested.
		/// </summary>
		public ComponentSelectionWindow(ComponentType[] componentTypes,
			string elementSearchText = null,
			System.Nullable<int> connectorCount = null,
			string initialSKey = null,
			System.Collections.Generic.IEnumerable<EndConnectionProfile> initialEndConnections = null,
			bool selectedElementIsPipe = false,
			string selectedElementPartType = null,
			bool selectedElementIsFlexPipe = false)
        {
            InitializeComponent();
            _connectorCount = connectorCount;
            _initialSKey = initialSKey;
            // Null entries are dropped and each profile is cloned, so edits in the dialog never
            // touch the caller's objects.
            _initialEndConnections = (initialEndConnections ?? Enumerable.Empty<EndConnectionProfile>())
                .Where(profile => profile != null)
                .Select(profile => profile.Clone())
                .ToList();
            var icons = CatalogIconLoader.LoadComponentTypeIcons();

            // A type is enabled when no connector count is known, when the pipe check matches, or
            // when the type supports that count; SearchText joins the name and its search strings
            // with spaces, for example a name with strings "a" and "b" gives "Name a b".
            var choices = componentTypes
                .Select(component => new ComponentSelectionChoice
                {
                    Key = component.Name,
                    PrimaryText = component.Name,
                    ToolTip = component.Name,
                    Value = icons.TryGetValue(component.Name, out var icon) ? icon : null,
                    Item = component,
                    IsEnabled = !connectorCount.HasValue
                        || ComponentSelectionSearchService.IsPipeMatch(component, selectedElementIsPipe)
                        || component.SupportsConnectorCount(connectorCount.Value),
                    SearchText = string.Join(
                        " ",
                        new[] { component.Name }.Concat(component.SearchStrings ?? Enumerable.Empty<string>()))
                })
                .ToList();

            // Suggestions are computed once for the first step and stored with it, so Back
            // restores them.
            var suggestedChoices = ComponentSelectionSearchService.GetSuggestions(
                choices,
                elementSearchText,
                connectorCount,
                selectedElementIsPipe,
                selectedElementPartType,
                selectedElementIsFlexPipe);

            // rememberCurrentStep is false because there is no earlier step to return to.
            ShowStep(LocalizationService.GetString("Title_ChooseComponentType"),
                choices,
                suggestedChoices,
                false);
        }
        /// <summary>
        /// Builds one tile per catalog key of the component, with the key as main text and its name
        /// below; only custom keys get the remove button through CanRemove.
        /// </summary>
        private static System.Collections.Generic.List<ComponentSelectionChoice> CreateSKeyChoices(
            ComponentType component)
        {
            return SKeyCatalog.GetSKeys(component)
                .Select(sKey =>
                {
                    // Icons are loaded per key, and a key without an icon gets a null image from
                    // FirstOrDefault.
                    var icons = CatalogIconLoader.LoadSKeyIcons(new[] { sKey.Key });
                    var toolTip = $"{sKey.Key} - {sKey.Name}";
                    return new ComponentSelectionChoice
                    {
                        Key = sKey.Key,
                        PrimaryText = sKey.Key,
                        SecondaryText = sKey.Name,
                        ToolTip = toolTip,
                        Value = icons.Values.FirstOrDefault(),
                        Item = sKey,
                        SearchText = toolTip,
                        CanRemove = sKey.IsCustom
                    };
                })
                .ToList();
        }

        /// <summary>
        /// Frozen brushes cannot be modified, which lets one static instance be shared by every
        /// window and thread.
        /// </summary>
        private static System.Windows.Media.Brush CreateBrush(byte red, byte green, byte blue)
        {
            var brush = new System.Windows.Media.SolidColorBrush(
                System.Windows.Media.Color.FromRgb(red, green, blue));
            brush.Freeze();

            return brush;
        }

        /// <summary>
        /// Shows the custom key input only when the current step lists keys, judged by the first
        /// item, so an empty key list also hides it; the box is cleared and revalidated on every
        /// step change.
        /// </summary>
        private void UpdateAddSKeyPanel()
        {
            var currentChoices = _choices;
            // Judged by the first choice only, because all choices of one step are built from the
            // same kind of item.
            AddSKeyPanel.Visibility = currentChoices.FirstOrDefault()?.Item is SKey
                ? Visibility.Visible
                : Visibility.Collapsed;
            CustomSKeyBox.Clear();
            CheckCustomSKeyInput();
        }

        /// <summary>
        /// Validates the normalized text in CustomSKeyBox, updates the message, its colour and the
        /// add button, and returns the normalized key when it can be added, otherwise null.
        /// </summary>
        private string CheckCustomSKeyInput()
        {
            var input = SKeyCatalog.NormalizeKey(CustomSKeyBox.Text);
            var message = string.Empty;
            var canAddSKey = false;

            // Empty input or no chosen component type leaves the message blank and the button
            // disabled.
            if (input.Length != 0 && SelectedComponentType != null)
            {
                if (!SKeyCatalog.IsValidKey(input))
                {
                    // An invalid key gets a format message only when it has length 4 or holds a
                    // character other than A–Z, 0–9 or '*'; other invalid input just keeps the
                    // button disabled without text.
                    if (input.Length == 4 || input.Any(character => (character < 'A' || character > 'Z')
                        && (character < '0' || character > '9')
                        && character != '*'))
                    {
                        message = LocalizationService.GetString("CustomSKey_InvalidFormat");
                    }
                }
                else if (SKeyCatalog.GetSKeys(SelectedComponentType)
                    .Any(sKey => sKey.Key == input))
                {
                    message = LocalizationService.GetString(
                        "CustomSKey_Exists",
                        SelectedComponentType.Name);
                }
                else
                {
                    // Adding is allowed; a message about other component types using the same key
                    // is only informational and so is drawn in the grey brush.
                    canAddSKey = true;
                    var otherTypes = SKeyCatalog.GetOtherComponentTypeNames(
                        SelectedComponentType,
                        input);
                    if (otherTypes.Count > 0)
                    {
                        message = LocalizationService.GetString(
                            "CustomSKey_ExistsForOtherTypes",
                            string.Join(", ", otherTypes));
                    }
                }
            }

            CustomSKeyMessage.Text = message;
            CustomSKeyMessage.Foreground = canAddSKey ? MessageBrush : ErrorBrush;
            AddSKeyButton.IsEnabled = canAddSKey;

            // The returned key is the normalized form, so AddCustomSKey adds exactly what was
            // checked.
            return canAddSKey ? input : null;
        }

        /// <summary>
        /// Reached from the Enter key and the + button; both revalidate first, so a disabled button
        /// state cannot be bypassed from the keyboard.
        /// </summary>
        private void AddCustomSKey()
        {
            var input = CheckCustomSKeyInput();
            if (input == null)
            {
                return;
            }

            var componentType = SelectedComponentType;
            if (!SKeyCatalog.Add(componentType, input))
            {
                ShowNotSavedNotice();
            }

            // The selected key is read back from the catalog so SelectedSKey is the catalog's own
            // SKey object for that key.
            SelectedSKey = SKeyCatalog.GetSKeys(componentType).First(sKey => sKey.Key == input);
            ContinueAfterSKeySelectionDeferred();
        }

        /// <summary>
        /// Removes a custom key from the catalog and rebuilds the key tiles in place without
        /// pushing a history step.
        /// </summary>
        private void RemoveCustomSKey(SKey sKey)
        {
            if (!SKeyCatalog.Remove(SelectedComponentType, sKey.Key))
            {
                ShowNotSavedNotice();
            }

            // The rebuild runs under _changingStep so clearing the selection cannot trigger a
            // choice; the input is revalidated afterwards because the removed key may now be
            // addable again.
            _changingStep = true;
            try
            {
                _choices = CreateSKeyChoices(SelectedComponentType);
                ListBoxImages.SelectedItem = null;
                RefreshVisibleChoices();
            }
            finally
            {
                _changingStep = false;
            }

            CheckCustomSKeyInput();
        }

        /// <summary>
        /// Revit task dialog warning that the custom key change was not saved, naming the catalog
        /// file path.
        /// </summary>
        private static void ShowNotSavedNotice()
        {
            new TaskDialog(LocalizationService.GetString("CustomSKey_NotSavedTitle"))
            {
                MainInstruction = LocalizationService.GetString("CustomSKey_NotSavedTitle"),
                MainContent = LocalizationService.GetString("CustomSKey_NotSaved", SKeyCatalog.FilePath),
                MainIcon = TaskDialogIcon.TaskDialogIconWarning
            }.Show();
        }

        /// <summary>
        /// Walks up from the clicked element to the root and reports whether any ancestor is a
        /// button, so clicks on the remove button never select the tile.
        /// </summary>
        private static bool IsInsideButton(System.Windows.DependencyObject source)
        {
            // Non-visual elements, such as text content, have no visual parent, so the walk uses
            // the logical parent for them.
            for (var current = source;
				current != null;
				current = current is System.Windows.Media.Visual
					? System.Windows.Media.VisualTreeHelper.GetParent(current)
					: System.Windows.LogicalTreeHelper.GetParent(current))
            {
                if (current is System.Windows.Controls.Primitives.ButtonBase)
                {
                    return true;
                }
            }

            return false;
        }

        private void CustomSKeyBox_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            CheckCustomSKeyInput();
        }

        /// <summary>
        /// Enter adds the key and is marked handled so it does not reach other handlers of the
        /// window.
        /// </summary>
        private void CustomSKeyBox_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key != Key.Enter)
            {
                return;
            }

            e.Handled = true;
            AddCustomSKey();
        }

        private void AddSKeyButton_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            AddCustomSKey();
        }

        /// <summary>
        /// The button's DataContext is the tile's choice from the item template; only SKey items
        /// can be removed.
        /// </summary>
        private void RemoveChoiceButton_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // Marked handled so the click does not bubble on to the list as a tile selection.
            e.Handled = true;
            var choice = (sender as System.Windows.FrameworkElement)?.DataContext as ComponentSelectionChoice;
			if (choice?.Item is SKey sKey)
			{
				RemoveCustomSKey(sKey);
			}
        }
#region End connections
        /// <summary>
        /// Switches the window to the end connection panel, filling one slot per connector either
        /// from the caller's previous profiles or from defaultEndConnection.
        /// </summary>
        private void ShowEndConnections(EndConnectionProfile defaultEndConnection)
        {
			// With no connector count, or a count of zero, there is nothing to assign, so the
			// dialog closes with an empty list.
			if ((_connectorCount ?? 0) <= 0)
			{
				SelectedEndConnections = new List<EndConnectionProfile>();
				DialogResult = true;
				return;
			}

            // The current choice step is pushed so Back returns to it; steps without choices are
            // not pushed.
            if (_choices.Count > 0)
            {
                RememberCurrentStep();
            }

            _defaultEndConnection = defaultEndConnection?.Clone();
            var selectedSKey = GetEffectiveSelectedSKey();
			// Previous profiles are reused only for the same effective key and the same number of
			// ends, otherwise the slots start from the default.
			var usePreviousEndConnections = string.Equals(
                    selectedSKey,
                    _initialSKey,
                    System.StringComparison.Ordinal)
				&& _initialEndConnections.Count == _connectorCount.Value;

            EndConnectionSlotService.Initialize(
                _endConnectionSlots,
				_connectorCount.Value,
				_initialEndConnections,
				_defaultEndConnection,
				usePreviousEndConnections);
            // Runs after Initialize so the flange rule from EndConnectionSlotService applies to
            // the freshly filled slots; -1 means no single slot was changed.
            EnsureFlangeHasFlangedEnd();

            _changingStep = true;
            try
            {
                _showingEndConnections = true;
                Title = LocalizationService.GetString(
                    "Title_AssignEndConnections",
                    SelectedComponentType?.Name ?? string.Empty);
                SearchPanel.Visibility = Visibility.Collapsed;
                SuggestionsPanel.Visibility = Visibility.Collapsed;
                ChoicesPanel.Visibility = Visibility.Collapsed;
                EndConnectionsPanel.Visibility = Visibility.Visible;
                ResetEndConnectionsButton.Visibility = Visibility.Visible;
				CompleteButton.Visibility = Visibility.Visible;
                // Setting null first makes the ListBox rebuild from the list, which a plain List
                // does not signal on its own.
                EndConnectionSlotsListBox.ItemsSource = null;
                EndConnectionSlotsListBox.ItemsSource = _endConnectionSlots;
                EndConnectionTypesListBox.ItemsSource = EndConnectionChoiceFactory.CreateChoices(
                    ComponentCatalog.PlaceholderEndTypes);
                EndConnectionSlotsListBox.SelectedIndex = 0;
                EndConnectionTypesListBox.SelectedItem = null;
                UpdateCompleteButton();
                UpdateBackButton();
                UpdateColumnCounts();
            }
            finally
            {
                _changingStep = false;
            }
        }

        /// <summary>
        /// Returns the selected key with any "**" replaced by the chosen end type key, for example
        /// a key "AB**" with end type key "FL" gives "ABFL"; keys without an end type are returned
        /// unchanged, and no key gives null.
        /// </summary>
        private string GetEffectiveSelectedSKey()
        {
            var sKey = SelectedSKey;
			if (sKey == null)
			{
				return null;
			}

			return sKey.NeedsEndType && SelectedEndType != null
				? sKey.Key.Replace("**", SelectedEndType.Key)
				: sKey.Key;
        }

        /// <summary>
        /// Rebinds the slot list so changed profiles are redrawn, then restores the selected slot
        /// index.
        /// </summary>
        private void RefreshEndConnectionSlots(int selectedIndex)
        {
            EndConnectionSlotsListBox.ItemsSource = null;
            EndConnectionSlotsListBox.ItemsSource = _endConnectionSlots;
            EndConnectionSlotsListBox.SelectedIndex = selectedIndex;
        }

        /// <summary>
        /// Moves selection to the next empty slot after currentIndex, wrapping to the first empty
        /// slot; with 3 slots, current 1, slot 0 empty and slot 2 filled, it selects 0.
        /// </summary>
        private void SelectNextEndConnectionSlot(int currentIndex)
        {
            var nextEmptyIndex = _endConnectionSlots
                .Select((slot, index) => new { slot, index })
                .Where(item => item.index > currentIndex && item.slot.Profile == null)
                .Select(item => item.index)
                .DefaultIfEmpty(-1)
                .First();

            if (nextEmptyIndex < 0)
            {
                nextEmptyIndex = _endConnectionSlots.FindIndex(
                    slot => slot.Profile == null);
            }

            // When every slot is filled it only steps to the following slot, and on the last slot
            // it stays where it is.
            if (nextEmptyIndex >= 0)
            {
                EndConnectionSlotsListBox.SelectedIndex = nextEmptyIndex;
            }
            else if (currentIndex + 1 < _endConnectionSlots.Count)
            {
                EndConnectionSlotsListBox.SelectedIndex = currentIndex + 1;
            }
        }

        /// <summary>
        /// Delegates the flange rule to EndConnectionSlotService using the component type name;
        /// changedSlotIndex is the slot the user just set, or -1 when all slots were recomputed.
        /// </summary>
        private void EnsureFlangeHasFlangedEnd(int changedSlotIndex = -1)
        {
            EndConnectionSlotService.EnsureFlangedEnd(
                SelectedComponentType?.Name,
                _endConnectionSlots,
                changedSlotIndex);
        }

        /// <summary>
        /// Complete is enabled only when at least one slot exists and every slot has a profile.
        /// </summary>
        private void UpdateCompleteButton()
        {
            CompleteButton.IsEnabled = _endConnectionSlots.Count > 0
				&& _endConnectionSlots.All(slot => slot.Profile != null);
        }

        /// <summary>
        /// Called from the type list handler when a type is picked for the selected slot.
        /// </summary>
        private void AssignEndConnection(EndConnectionSlot slot, EndConnectionProfile profile)
        {
            // The profile is cloned so slots never share an instance with the choice list or with
            // each other.
            slot.Profile = profile.Clone();
            var currentIndex = EndConnectionSlotsListBox.SelectedIndex;
            EnsureFlangeHasFlangedEnd(currentIndex);
            RefreshEndConnectionSlots(currentIndex);
            SelectNextEndConnectionSlot(currentIndex);
            UpdateCompleteButton();

            // Clearing the type selection lets the same type be picked again for the next slot;
            // the flag keeps that clear from assigning it.
            _changingEndConnectionType = true;
            try
            {
                EndConnectionTypesListBox.SelectedItem = null;
            }
            finally
            {
                _changingEndConnectionType = false;
            }
        }

        /// <summary>
        /// Sets every slot back to a clone of the default profile, or null when there is none, then
        /// reapplies the flange rule and selects the first slot.
        /// </summary>
        private void ResetEndConnections()
        {
            foreach (var slot in _endConnectionSlots)
            {
				slot.Profile = _defaultEndConnection?.Clone();
            }

            EnsureFlangeHasFlangedEnd();
            RefreshEndConnectionSlots(0);
            UpdateCompleteButton();
        }

        /// <summary>
        /// Copies clones of all slot profiles into SelectedEndConnections and closes the dialog; it
        /// does nothing while any slot is still empty.
        /// </summary>
        private void CompleteEndConnections()
        {
			// Nur vollständige Endverbindungen werden übernommen.
            if (_endConnectionSlots.Any(slot => slot.Profile == null))
            {
                return;
            }

            SelectedEndConnections = _endConnectionSlots
                .Select(slot => slot.Profile.Clone())
                .ToList();
            DialogResult = true;
        }
#endregion
        private void ChooseWindow_Loaded(object sender, System.Windows.RoutedEventArgs e)
        {
            UpdateColumnCounts();
        }

        private void ChooseWindow_SizeChanged(object sender, System.Windows.SizeChangedEventArgs e)
        {
            UpdateColumnCounts();
        }

        /// <summary>
        /// Handles selection in both tile lists; mouse selections are left to the mouse-up handler,
        /// so this path mainly applies keyboard selection.
        /// </summary>
        private void OnSelectionChanged(object sender,
            System.Windows.Controls.SelectionChangedEventArgs e)
        {
            // While the left button is down the click is still in progress, and the mouse-up
            // handler applies it instead.
            if (_changingStep
                || Mouse.LeftButton == MouseButtonState.Pressed
                || e.AddedItems.Count == 0)
            {
                return;
            }

            if (!(e.AddedItems[0] is ComponentSelectionChoice choice) || !choice.IsEnabled)
            {
                return;
            }

            // WPF must finish its own mouse handling before the step changes.
            ApplyChoiceDeferred(sender as System.Windows.Controls.ListBox, choice);
        }

        /// <summary>
        /// Shared by both tile lists to detect double-clicks.
        /// </summary>
        private void ChoiceList_PreviewMouseLeftButtonDown(object sender,
            System.Windows.Input.MouseButtonEventArgs e)
        {
            // DoubleClick already contains the two physical click messages.
            _ignoreChoiceMouseUp = e.ClickCount > 1;
            if (_ignoreChoiceMouseUp)
            {
                e.Handled = true;
            }
        }

        /// <summary>
        /// Applies the tile under the mouse when the button is released, except on a double-click,
        /// during a step change, or when the click came from a button such as the remove button.
        /// </summary>
        private void ChoiceList_PreviewMouseLeftButtonUp(object sender,
            System.Windows.Input.MouseButtonEventArgs e)
        {
            if (_ignoreChoiceMouseUp)
            {
                _ignoreChoiceMouseUp = false;
                return;
            }

            if (_changingStep
                || !(sender is System.Windows.Controls.ListBox listBox)
                || !(e.OriginalSource is System.Windows.DependencyObject source)
                || IsInsideButton(source))
            {
                return;
            }

            // Finds the ListBoxItem that contains the clicked element; clicks outside any tile
            // give null and are ignored.
            var container = System.Windows.Controls.ItemsControl
                .ContainerFromElement(listBox, source)
				as System.Windows.Controls.ListBoxItem;
            if (!(container?.Content is ComponentSelectionChoice choice) || !choice.IsEnabled)
            {
                return;
            }

            ApplyChoiceDeferred(listBox, choice);
        }

        /// <summary>
        /// Queues ApplyChoice at Background priority and drops it if, by then, the window is
        /// hidden, a step change is running, the end connection panel is shown, the step's list was
        /// replaced or the choice is no longer selected.
        /// </summary>
        private void ApplyChoiceDeferred(
            System.Windows.Controls.ListBox listBox,
            ComponentSelectionChoice choice)
        {
            // The current list reference identifies the step; ShowStep and NavigateBack replace
            // _choices, so a stale callback fails the ReferenceEquals check.
            var selectedChoices = _choices;
            Dispatcher.BeginInvoke(
                System.Windows.Threading.DispatcherPriority.Background,
                new System.Action(() =>
                {
                    if (!IsVisible
                        || _changingStep
                        || _showingEndConnections
                        || !ReferenceEquals(_choices, selectedChoices)
                        || !ReferenceEquals(listBox?.SelectedItem, choice))
                    {
                        return;
                    }

                    ApplyChoice(choice);
                }));
        }

        /// <summary>
        /// Assigns the picked connection type to the selected slot; ignored during step changes and
        /// while AssignEndConnection clears the selection.
        /// </summary>
        private void EndConnectionType_SelectionChanged(object sender,
            System.Windows.Controls.SelectionChangedEventArgs e)
        {
            if (_changingStep || _changingEndConnectionType)
            {
                return;
            }

            // Nothing happens when no slot is selected or the picked tile does not carry an
            // EndConnectionProfile.
            if (!(EndConnectionSlotsListBox.SelectedItem is EndConnectionSlot slot)
                || e.AddedItems.Count == 0
                || !(e.AddedItems[0] is ComponentSelectionChoice choice)
                || !(choice.Item is EndConnectionProfile profile))
            {
                return;
            }

            AssignEndConnection(slot, profile);
        }

        private void ResetEndConnectionsButton_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            ResetEndConnections();
        }

        private void CompleteButton_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            CompleteEndConnections();
        }

        /// <summary>
        /// The null check covers TextChanged events raised before the list controls exist.
        /// </summary>
        private void SearchBox_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            if (_changingStep || ListBoxImages == null)
            {
                return;
            }

            RefreshVisibleChoices();
        }

        private void BackButton_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            NavigateBack();
        }
#region Navigation
        /// <summary>
        /// Chooses the main list content: search results when text is entered, all choices except
        /// suggestions when suggestions exist, otherwise all choices; the suggestion row shows only
        /// when there is no search text.
        /// </summary>
        private void RefreshVisibleChoices()
        {
            var searchText = SearchBox.Text?.Trim();
            var hasSearchText = !string.IsNullOrWhiteSpace(searchText);
            var hasSuggestions = !hasSearchText && _suggestedChoices.Count > 0;
            SuggestionsPanel.Visibility = hasSuggestions
                ? Visibility.Visible
                : Visibility.Collapsed;
            SuggestedListBox.ItemsSource = hasSuggestions ? _suggestedChoices : null;

            // Searching hides suggestions and searches the full list, so suggested items also
            // appear in the results.
            if (hasSearchText)
            {
                ListBoxImages.ItemsSource = ComponentSelectionSearchService.FilterChoices(
                    _choices,
                    searchText);
                ResultsHeader.Content = LocalizationService.GetString("Label_SearchResults");
            }
            else if (hasSuggestions)
            {
                ListBoxImages.ItemsSource = ComponentSelectionSearchService.ExcludeSuggestedChoices(
                    _choices,
                    _suggestedChoices);
                ResultsHeader.Content = LocalizationService.GetString(
                    "Label_OtherComponentTypes");
            }
            else
            {
                ListBoxImages.ItemsSource = _choices;
                ResultsHeader.Content = LocalizationService.GetString(
                    "Label_AllComponentTypes");
            }

            UpdateColumnCounts();
        }
        /// <summary>
        /// Replaces the shown choices with a new step, pushing the previous one to history when
        /// requested and when it had choices.
        /// </summary>
        private void ShowStep(
            string title,
            System.Collections.Generic.IEnumerable<ComponentSelectionChoice> choices,
            System.Collections.Generic.IEnumerable<ComponentSelectionChoice> suggestedChoices = null,
            bool rememberCurrentStep = true)
        {
            ShowChoicePanels();

            // The current step is pushed before _choices is replaced, so the history holds the
            // step being left.
            if (rememberCurrentStep && _choices.Count > 0)
            {
                RememberCurrentStep();
            }

            // The flag keeps SearchBox.Clear and the selection resets from triggering the text and
            // selection handlers.
            _changingStep = true;
            try
            {
                Title = title;
                _choices = choices.ToList();
                _suggestedChoices = suggestedChoices?.ToList() ?? new List<ComponentSelectionChoice>();
                SearchBox.Clear();
				SuggestedListBox.SelectedItem = null;
                ListBoxImages.SelectedItem = null;
                RefreshVisibleChoices();
                UpdateBackButton();
                // Das Eingabefeld gilt fuer die gesamte SKey-Liste. Es ist daher
                // unabhaengig vom SearchBox und den Ein-/Endverbindungen.
                UpdateAddSKeyPanel();
            }
            finally
            {
                _changingStep = false;
            }

            SearchBox.Focus();
        }

        /// <summary>
        /// Stores the current list references and search text; NavigateBack restores them as they
        /// are.
        /// </summary>
        private void RememberCurrentStep()
        {
            _history.Push(new ComponentSelectionStep
            {
                Title = Title,
                Choices = _choices,
                SuggestedChoices = _suggestedChoices,
                SearchText = SearchBox.Text
            });
        }

        /// <summary>
        /// Defers the next step until WPF has finished the current input, and skips it if the
        /// component type or key changed in between or the window is no longer visible.
        /// </summary>
        private void ContinueAfterSKeySelectionDeferred()
        {
            var selectedComponent = SelectedComponentType;
            var selectedSKey = SelectedSKey;
            Dispatcher.BeginInvoke(
                System.Windows.Threading.DispatcherPriority.Background,
                new System.Action(() =>
                {
                    if (!IsVisible
                        || !ReferenceEquals(SelectedComponentType, selectedComponent)
                        || !ReferenceEquals(SelectedSKey, selectedSKey))
                    {
                        return;
                    }

                    ContinueAfterSKeySelection();
                }));
        }

        /// <summary>
        /// Keys that need an end type get an end type step; other keys go to the end connections,
        /// with the key's default end type as the prefill profile when it is set.
        /// </summary>
        private void ContinueAfterSKeySelection()
        {
			if (SelectedSKey == null)
			{
				return;
			}

            if (SelectedSKey.NeedsEndType)
            {
                ShowStep(
                    LocalizationService.GetString("Title_ChooseEndType", SelectedComponentType.Name),
                    EndConnectionChoiceFactory.CreateChoices(ComponentCatalog.PlaceholderEndTypes));
            }
            else
            {
                ShowEndConnections(string.IsNullOrWhiteSpace(SelectedSKey.DefaultEndType)
                    ? null
                    : new EndConnectionProfile(SelectedSKey.DefaultEndType));
            }
        }

        /// <summary>
        /// Shows search and choice panels and hides the end connection panel and its buttons; also
        /// clears _showingEndConnections so deferred choices work again.
        /// </summary>
        private void ShowChoicePanels()
        {
			_showingEndConnections = false;
            SearchPanel.Visibility = Visibility.Visible;
            ChoicesPanel.Visibility = Visibility.Visible;
            EndConnectionsPanel.Visibility = Visibility.Collapsed;
            ResetEndConnectionsButton.Visibility = Visibility.Collapsed;
			CompleteButton.Visibility = Visibility.Collapsed;
        }

		/// <summary>
		/// Clears the selections made on and after the restored step, judged by the type of its
		/// first item: component types clear everything, keys clear key and end type, any other
		/// step clears only the end type.
		/// </summary>
		private void ResetSelectionForStep()
		{
			var restoredChoice = _choices.FirstOrDefault()?.Item;
			if (restoredChoice is ComponentType)
			{
				SelectedComponentType = null;
				SelectedSKey = null;
				SelectedEndType = null;
			}
			else if (restoredChoice is SKey)
			{
				SelectedSKey = null;
				SelectedEndType = null;
			}
			else
			{
				SelectedEndType = null;
			}
		}
		private void UpdateBackButton()
		{
            BackButton.Visibility = _history.Count > 0
                ? Visibility.Visible
                : Visibility.Collapsed;
        }

        /// <summary>
        /// Advances the dialog according to the type of the chosen item.
        /// </summary>
        private void ApplyChoice(ComponentSelectionChoice choice)
        {
            switch (choice.Item)
            {
                case ComponentType componentType:
                    SelectedComponentType = componentType;
                    // The component type named "PIPE" closes the dialog at once with no key, no
                    // end type and no end connections.
                    if (string.Equals(componentType.Name, "PIPE", System.StringComparison.Ordinal))
                    {
                        SelectedSKey = null;
                        SelectedEndType = null;
                        SelectedEndConnections = new List<EndConnectionProfile>();
                        DialogResult = true;
                        break;
                    }

                    // A type without possible keys skips the key step and goes straight to the end
                    // connections with no default profile.
                    if (componentType.PossibleSKeys.Count == 0)
                    {
                        SelectedSKey = null;
                        ShowEndConnections(null);
                        break;
                    }

                    ShowStep(
                        LocalizationService.GetString("Title_ChooseSKey", componentType.Name),
                        CreateSKeyChoices(componentType));
                    break;

                case SKey sKey:
                    SelectedSKey = sKey;
                    ContinueAfterSKeySelectionDeferred();
                    break;

                case EndConnectionProfile selectedEndConnection:
                    // A "none" profile maps to a created none end type; others match the catalog
                    // end types by key ignoring case, giving null when no key matches.
                    SelectedEndType = selectedEndConnection.IsNone
                        ? EndConnectionChoiceFactory.CreateNoneEndType()
                        : ComponentCatalog.PlaceholderEndTypes.FirstOrDefault(
                            endType => string.Equals(
                                endType.Key,
                                selectedEndConnection.EndType,
                                System.StringComparison.OrdinalIgnoreCase));
                    ShowEndConnections(selectedEndConnection);
                    break;
            }
        }

        /// <summary>
        /// Pops the last step and restores its title, lists and search text, and leaves the end
        /// connection panel if it was shown.
        /// </summary>
        private void NavigateBack()
        {
            if (_history.Count == 0)
            {
                return;
            }

            var step = _history.Pop();
            _changingStep = true;
            try
            {
                if (_showingEndConnections)
                {
                    ShowChoicePanels();
                }

                Title = step.Title;
                _choices = step.Choices;
                _suggestedChoices = step.SuggestedChoices;
                // Restored inside the _changingStep block, so the TextChanged handler stays quiet
                // and RefreshVisibleChoices runs once below.
                SearchBox.Text = step.SearchText ?? string.Empty;
                SuggestedListBox.SelectedItem = null;
                ListBoxImages.SelectedItem = null;
                // Must run after _choices is restored, because it decides what to clear from that
                // step's first item.
                ResetSelectionForStep();
                SelectedEndConnections = new List<EndConnectionProfile>();
                RefreshVisibleChoices();
                UpdateBackButton();
                UpdateAddSKeyPanel();
            }
            finally
            {
                _changingStep = false;
            }

            SearchBox.Focus();
        }
        #endregion
        /// <summary>
        /// Called on load, resize and list refresh, since the column count depends on each list's
        /// current width.
        /// </summary>
        private void UpdateColumnCounts()
        {
            UpdateColumnCount(SuggestedListBox);
            UpdateColumnCount(ListBoxImages);
            UpdateColumnCount(EndConnectionTypesListBox);
        }

        /// <summary>
        /// Stores the column count in the list's Tag, which the UniformGrid items panel binds to;
        /// lists not yet measured keep their old value.
        /// </summary>
        private static void UpdateColumnCount(System.Windows.Controls.ListBox listBox)
        {
            if (listBox == null || listBox.ActualWidth <= 0)
            {
                return;
            }

            // Subtracts 12 pixels from the width before dividing and keeps at least one column; a
            // width of 760 gives floor(748 / 105) = 7 and a width of 100 gives 1.
            var columnCount = System.Math.Max(
                1,
                (int)System.Math.Floor((listBox.ActualWidth - 12) / PreferredChoiceWidth));
            listBox.Tag = columnCount;
        }
    }
}
