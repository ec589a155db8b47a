/*
 * Drives a step-by-step picker in which each step loads a list of ComponentSelectionChoice items
 * into the search, suggestion and results lists, and applying a choice moves on to the next step.
 * The flow runs from component type to S-key, then to an end type when the S-key needs one, and
 * finally to per-connector end connection slots; the selected values are published through the
 * public properties before DialogResult is set. Each forward step pushes the previous title,
 * choices and search text onto _history so Back can restore it. _changingStep is raised around
 * programmatic list changes so the event handlers ignore them. Mouse and keyboard selections are
 * applied through Dispatcher callbacks that re-check the current step before acting.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Autodesk.Revit.UI;
using SOLRONIX.Features.ElementEditor.Configuration;
using SOLRONIX.Features.ElementEditor.Models.Catalog;
using SOLRONIX.Features.ElementEditor.Models.Connections;
using SOLRONIX.Features.ElementEditor.Models.Selection;
using SOLRONIX.Features.ElementEditor.Services;
using SOLRONIX.Infrastructure.Localization;
using SOLRONIX.UI.Icons;

namespace SOLRONIX.Features.ElementEditor.Views
{
    /// <summary>Window for selecting a component type, S-key and end connections.</summary>
    public partial class ComponentSelectionWindow : Window
    {
        #region Private Static Fields
        /// <summary>
        /// Frozen, shared brushes for the custom S-key message: grey when the key can be added and
        /// the text is only informational, red when it cannot.
        /// </summary>
        private static readonly System.Windows.Media.Brush MessageBrush = CreateBrush(89, 89, 89);
        private static readonly System.Windows.Media.Brush ErrorBrush = CreateBrush(196, 43, 28);
        #endregion
        #region Fields
        /// <summary>
        /// Target width in pixels of one choice tile, used to work out how many UniformGrid columns
        /// fit in a list.
        /// </summary>
        private const double PreferredChoiceWidth = 105.0;
        /// <summary>
        /// Number of connectors on the element being edited; null or zero skips the end connection
        /// step entirely.
        /// </summary>
        private readonly int? _connectorCount;
        /// <summary>
        /// S-key and end connections from the element's existing state, reused as slot values only
        /// when the user ends up on the same effective S-key.
        /// </summary>
        private readonly string? _initialSKey;
        private readonly List<EndConnectionProfile> _initialEndConnections;
        /// <summary>
        /// Cloned profile used to fill every slot on Reset; it may be null, which leaves the slots
        /// empty.
        /// </summary>
        private EndConnectionProfile? _defaultEndConnection;
        /// <summary>
        /// Set while the code itself changes titles, lists or selections, so SelectionChanged,
        /// TextChanged and the deferred callbacks do not treat those changes as user picks.
        /// </summary>
        private bool _changingStep;
        /// <summary>
        /// Set while the end type list selection is being cleared after an assignment, so that
        /// clearing is not handled as a new pick.
        /// </summary>
        private bool _changingEndConnectionType;
        private bool _showingEndConnections;
        /// <summary>
        /// Set when the left button goes down as part of a double click, so the matching button-up
        /// does not apply a choice a second time.
        /// </summary>
        private bool _ignoreChoiceMouseUp;
        /// <summary>
        /// Choices of the current step and the subset shown as suggestions; both lists are
        /// replaced, never mutated, which keeps the references saved in _history stable.
        /// </summary>
        private List<ComponentSelectionChoice> _choices = new List<ComponentSelectionChoice>();
        private List<ComponentSelectionChoice> _suggestedChoices = new List<ComponentSelectionChoice>();
        /// <summary>
        /// Earlier steps, most recent on top; its count decides whether the Back button is shown.
        /// </summary>
        private readonly Stack<ComponentSelectionStep> _history = new Stack<ComponentSelectionStep>();
        /// <summary>
        /// One slot per connector, filled by EndConnectionSlotService and edited in place by
        /// assignments and Reset.
        /// </summary>
        private readonly List<EndConnectionSlot> _endConnectionSlots = new List<EndConnectionSlot>();
        #endregion
        #region Properties
        public ComponentType SelectedComponentType { get; private set; }
        public SKey SelectedSKey { get; private set; }
        public PlaceholderEndType SelectedEndType { get; private set; }
        /// <summary>
        /// Starts as an empty list, so callers never read null even when the dialog closes without
        /// an end connection step.
        /// </summary>
        public IReadOnlyList<EndConnectionProfile> SelectedEndConnections { get; private set; } = new List<EndConnectionProfile>();
        #endregion
        #region Constructors

        /// <summary>
        /// Every component type is offered, but when a connector count is given a type is enabled
        /// only if it matches the selected pipe or supports that many connectors. The first step is
        /// shown without being pushed onto _history, so Back stays hidden there.
        /// </summary>
        public ComponentSelectionWindow(ComponentType[] componentTypes, string? elementSearchText = null, int? connectorCount = null, string? initialSKey = null, IEnumerable<EndConnectionProfile>? initialEndConnections = null, bool selectedElementIsPipe = false, string? selectedElementPartType = null, bool selectedElementIsFlexPipe = false)
        {
            InitializeComponent();
            _connectorCount = connectorCount;
            _initialSKey = initialSKey;
            // Null entries are dropped and the rest are cloned, so later edits to the slots cannot
            // reach the caller's profiles.
            _initialEndConnections = (initialEndConnections ?? Enumerable.Empty<EndConnectionProfile>())
                .Where(profile => profile != null)
                .Select(profile => profile.Clone())
                .ToList();
            var icons = CatalogIconLoader.LoadComponentTypeIcons();
            var allChoices = componentTypes.Select(component =>
            {
                // A type without a loaded icon keeps a null Value and shows no image.
                icons.TryGetValue(component.Name, out var icon);
                return new ComponentSelectionChoice
                {
                    Key = component.Name,
                    PrimaryText = component.Name,
                    ToolTip = component.Name,
                    Value = icon,
                    Item = component,
                    IsEnabled = !connectorCount.HasValue
                        || ComponentSelectionSearchService.IsPipeMatch(component, selectedElementIsPipe)
                        || component.SupportsConnectorCount(connectorCount.Value),
                    SearchText = string.Join(" ", new[] { component.Name }.Concat(component.SearchStrings ?? Enumerable.Empty<string>()))
                };
            }).ToList();
            // Suggestions are picked from allChoices, so they are the same objects that appear in
            // the full list.
            var suggestedChoices = ComponentSelectionSearchService.GetSuggestions(allChoices, elementSearchText, connectorCount, selectedElementIsPipe, selectedElementPartType, selectedElementIsFlexPipe);
            ShowStep(LocalizationService.GetString("Title_ChooseComponentType"), allChoices, suggestedChoices, false);
        }

        #endregion
        #region Methods

        /// <summary>
        /// Freezing makes the brush unmodifiable, which lets the one static instance be shared by
        /// every window.
        /// </summary>
        private static Brush CreateBrush(byte r, byte g, byte b)
        {
            var brush = new SolidColorBrush(Color.FromRgb(r, g, b));
            brush.Freeze();
            return brush;
        }

        /// <summary>
        /// Builds one tile per S-key of the component, labelled with the key and its name. Only
        /// custom keys get CanRemove, and the item template binds that to the visibility of the
        /// remove button.
        /// </summary>
        private static List<ComponentSelectionChoice> CreateSKeyChoices(ComponentType component)
        {
            return SKeyCatalog.GetSKeys(component)
                .Select(sKey =>
                {
                    // Only the first loaded icon for the key is shown; if none were loaded the
                    // tile has no image.
                    var icon = CatalogIconLoader.LoadSKeyIcons(sKey.Key);
                    var tooltip = sKey.Key + " - " + sKey.Name;
                    return new ComponentSelectionChoice
                    {
                        Key = sKey.Key,
                        PrimaryText = sKey.Key,
                        SecondaryText = sKey.Name,
                        ToolTip = tooltip,
                        Value = icon.Values.FirstOrDefault(),
                        Item = sKey,
                        SearchText = tooltip,
                        CanRemove = sKey.IsCustom
                    };
                })
                .ToList();
        }

        /// <summary>
        /// The add panel is shown only on a step whose first choice is an S-key, so an S-key step
        /// with no keys at all also hides it. Clearing the box and re-validating resets the message
        /// and the Add button for the new step.
        /// </summary>
        private void UpdateAddSKeyPanel()
        {
            AddSKeyPanel.Visibility = _choices.FirstOrDefault()?.Item is SKey
                ? Visibility.Visible
                : Visibility.Collapsed;
            CustomSKeyBox.Clear();
            CheckCustomSKeyInput();
        }

        /// <summary>
        /// Validates the custom S-key box, updates the message, its colour and the Add button, and
        /// returns the normalized key when it can be added or null when it cannot. An empty box or
        /// a missing component type clears the message and disables Add.
        /// </summary>
        private string? CheckCustomSKeyInput()
        {
            var key = SKeyCatalog.NormalizeKey(CustomSKeyBox.Text);
            var message = string.Empty;
            var canAdd = false;
            if (key.Length > 0 && SelectedComponentType != null)
            {
                if (!SKeyCatalog.IsValidKey(key))
                {
                    // An invalid key gets an error message only when it has four characters or
                    // contains a character other than '*', A-Z or 0-9. Other invalid input is left
                    // without a message, so text still being typed is not flagged yet, but Add
                    // stays disabled.
                    if (key.Length == 4 || key.Any(c => c != '*' && !(c >= 'A' && c <= 'Z') && !(c >= '0' && c <= '9')))
                    {
                        message = LocalizationService.GetString("CustomSKey_InvalidFormat");
                    }
                }
                else if (SKeyCatalog.GetSKeys(SelectedComponentType).Any(sKey => sKey.Key == key))
                {
                    message = LocalizationService.GetString("CustomSKey_Exists", SelectedComponentType.Name);
                }
                else
                {
                    canAdd = true;
                    // The key may still be added when other component types already use it; the
                    // message then lists those types in the grey informational brush.
                    var otherTypes = SKeyCatalog.GetOtherComponentTypeNames(SelectedComponentType, key);
                    if (otherTypes.Count > 0)
                    {
                        message = LocalizationService.GetString("CustomSKey_ExistsForOtherTypes", string.Join(", ", otherTypes));
                    }
                }
            }

            CustomSKeyMessage.Text = message;
            CustomSKeyMessage.Foreground = canAdd ? MessageBrush : ErrorBrush;
            AddSKeyButton.IsEnabled = canAdd;
            return canAdd ? key : null;
        }

        /// <summary>
        /// Shared by the Add button and the Return key, so both go through the same validation
        /// before anything is added.
        /// </summary>
        private void AddCustomSKey()
        {
            var key = CheckCustomSKeyInput();
            if (key == null)
            {
                return;
            }

            var component = SelectedComponentType!;
            // A failed save only shows the notice; the flow still goes on to select the key just
            // as it does after a successful add.
            if (!SKeyCatalog.Add(component, key))
            {
                ShowNotSavedNotice();
            }

            // The new key is selected and the dialog moves on at once, as if the user had clicked
            // its tile.
            SelectedSKey = SKeyCatalog.GetSKeys(component).First(sKey => sKey.Key == key);
            ContinueAfterSKeySelectionDeferred();
        }

        /// <summary>
        /// Removes a custom S-key and rebuilds the current step's choices in place, without pushing
        /// history, so Back still leads to the component type step.
        /// </summary>
        private void RemoveCustomSKey(SKey sKey)
        {
            if (!SKeyCatalog.Remove(SelectedComponentType!, sKey.Key))
            {
                ShowNotSavedNotice();
            }

            // Guarded so that clearing the selection and refreshing the lists do not fire a
            // choice.
            _changingStep = true;
            try
            {
                _choices = CreateSKeyChoices(SelectedComponentType!);
                ListBoxImages.SelectedItem = null;
                RefreshVisibleChoices();
            }
            finally
            {
                _changingStep = false;
            }

            // Re-validated because the removed key may be the one typed in the box, which can make
            // it addable again.
            CheckCustomSKeyInput();
        }

        /// <summary>
        /// Shows a Revit warning dialog that includes the catalog file path when the custom S-key
        /// change could not be saved.
        /// </summary>
        private static void ShowNotSavedNotice()
        {
            var dialog = new TaskDialog(LocalizationService.GetString("CustomSKey_NotSavedTitle"));
            dialog.MainInstruction = LocalizationService.GetString("CustomSKey_NotSavedTitle");
            dialog.MainContent = LocalizationService.GetString("CustomSKey_NotSaved", SKeyCatalog.FilePath);
            dialog.MainIcon = TaskDialogIcon.TaskDialogIconWarning;
            dialog.Show();
        }

        /// <summary>
        /// Walks up from the clicked element, through the visual tree for visuals and the logical
        /// tree otherwise, and reports whether any ancestor is a button. This keeps a click on a
        /// tile's remove button from also choosing that tile.
        /// </summary>
        private static bool IsInsideButton(DependencyObject source)
        {
            for (var current = source; current != null; current = current is Visual ? VisualTreeHelper.GetParent(current) : LogicalTreeHelper.GetParent(current))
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

        private void CustomSKeyBox_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            // Only Return adds the key; every other key is left for the text box to handle.
            if (e.Key != Key.Return)
            {
                return;
            }

            e.Handled = true;
            AddCustomSKey();
        }

        private void AddSKeyButton_Click(object sender, RoutedEventArgs e)
        {
            AddCustomSKey();
        }

        private void RemoveChoiceButton_Click(object sender, RoutedEventArgs e)
        {
            // Marked handled so that the click on the remove button does not also reach the tile
            // that contains it.
            e.Handled = true;
            if (!((sender as FrameworkElement)?.DataContext is ComponentSelectionChoice choice)
                || !(choice.Item is SKey sKey))
            {
                return;
            }

            RemoveCustomSKey(sKey);
        }

        /// <summary>
        /// Moves to the final step, in which each connector gets an end connection, starting from
        /// the given default. With no connector count, or a count of zero, the dialog finishes at
        /// once with an empty list.
        /// </summary>
        private void ShowEndConnections(EndConnectionProfile defaultEndConnection)
        {
            if (_connectorCount.GetValueOrDefault() <= 0)
            {
                SelectedEndConnections = new List<EndConnectionProfile>();
                DialogResult = true;
                return;
            }

            // The step being left is pushed only if it has choices, so Back can return from the
            // slots to it.
            if (_choices.Count > 0)
            {
                RememberCurrentStep();
            }

            _defaultEndConnection = defaultEndConnection?.Clone();
            var effectiveSKey = GetEffectiveSelectedSKey();
            // The initial connections are reused only when the effective S-key equals the initial
            // one and there is one profile per connector; for example 3 initial profiles on a
            // 2-connector element are ignored and the default is used instead.
            var canUseInitialEndConnections = string.Equals(effectiveSKey, _initialSKey, StringComparison.Ordinal)
                && _initialEndConnections.Count == _connectorCount!.Value;
            EndConnectionSlotService.Initialize(_endConnectionSlots, _connectorCount!.Value, _initialEndConnections, _defaultEndConnection, canUseInitialEndConnections);
            EnsureFlangeHasFlangedEnd();
            _changingStep = true;
            try
            {
                _showingEndConnections = true;
                Title = LocalizationService.GetString("Title_AssignEndConnections", SelectedComponentType?.Name ?? string.Empty);
                SearchPanel.Visibility = Visibility.Collapsed;
                SuggestionsPanel.Visibility = Visibility.Collapsed;
                ChoicesPanel.Visibility = Visibility.Collapsed;
                EndConnectionsPanel.Visibility = Visibility.Visible;
                ResetEndConnectionsButton.Visibility = Visibility.Visible;
                CompleteButton.Visibility = Visibility.Visible;
                // Clearing ItemsSource before setting the same list again makes the ListBox
                // rebuild its items, because the list itself raises no change notifications.
                EndConnectionSlotsListBox.ItemsSource = null;
                EndConnectionSlotsListBox.ItemsSource = _endConnectionSlots;
                EndConnectionTypesListBox.ItemsSource = EndConnectionChoiceFactory.CreateChoices(ComponentCatalog.PlaceholderEndTypes);
                // The first slot is selected so that the first end type the user picks is assigned
                // to it.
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
        /// Returns the S-key after its end type is filled in: when the key needs an end type and
        /// one is chosen, every "**" in the key is replaced by the end type key, so "XY**" with end
        /// type "ZZ" gives "XYZZ". Otherwise the key is returned unchanged, or null when no S-key
        /// is selected.
        /// </summary>
        private string? GetEffectiveSelectedSKey()
        {
            if (SelectedSKey == null)
            {
                return null;
            }

            if (!SelectedSKey.NeedsEndType || SelectedEndType == null)
            {
                return SelectedSKey.Key;
            }

            return SelectedSKey.Key.Replace("**", SelectedEndType.Key);
        }

        /// <summary>
        /// Rebinds the slot list so that edited profiles show up, then restores the selection that
        /// rebinding cleared.
        /// </summary>
        private void RefreshEndConnectionSlots(int selectedIndex)
        {
            EndConnectionSlotsListBox.ItemsSource = null;
            EndConnectionSlotsListBox.ItemsSource = _endConnectionSlots;
            EndConnectionSlotsListBox.SelectedIndex = selectedIndex;
        }

        /// <summary>
        /// Picks the slot to edit next: first the next empty slot after the current one, then the
        /// first empty slot from the start. When every slot is filled it simply steps forward and
        /// stays on the last one. Example with three slots where slot 0 is empty, slot 2 is filled
        /// and the current slot is 1: nothing empty follows, so it wraps to slot 0.
        /// </summary>
        private void SelectNextEndConnectionSlot(int currentIndex)
        {
            var nextIndex = _endConnectionSlots
                .Select((slot, index) => new { slot, index })
                .Where(item => item.index > currentIndex && item.slot.Profile == null)
                .Select(item => item.index)
                .DefaultIfEmpty(-1)
                .First();
            if (nextIndex < 0)
            {
                nextIndex = _endConnectionSlots.FindIndex(slot => slot.Profile == null);
            }

            if (nextIndex >= 0)
            {
                EndConnectionSlotsListBox.SelectedIndex = nextIndex;
            }
            else if (currentIndex + 1 < _endConnectionSlots.Count)
            {
                EndConnectionSlotsListBox.SelectedIndex = currentIndex + 1;
            }
        }

        /// <summary>
        /// A changedSlotIndex of -1 means no single slot was just edited by the user, as at setup
        /// and on Reset.
        /// </summary>
        private void EnsureFlangeHasFlangedEnd(int changedSlotIndex = -1)
        {
            EndConnectionSlotService.EnsureFlangedEnd(SelectedComponentType?.Name, _endConnectionSlots, changedSlotIndex);
        }

        /// <summary>
        /// Complete is enabled only when there is at least one slot and every slot has a profile.
        /// </summary>
        private void UpdateCompleteButton()
        {
            CompleteButton.IsEnabled = _endConnectionSlots.Count > 0
                && _endConnectionSlots.All(slot => slot.Profile != null);
        }

        /// <summary>
        /// Each slot gets its own clone, so a shared choice profile is never edited through a slot.
        /// The flange rule runs before the refresh so the list shows any slots it changed.
        /// </summary>
        private void AssignEndConnection(EndConnectionSlot slot, EndConnectionProfile profile)
        {
            slot.Profile = profile.Clone();
            var currentIndex = EndConnectionSlotsListBox.SelectedIndex;
            EnsureFlangeHasFlangedEnd(currentIndex);
            RefreshEndConnectionSlots(currentIndex);
            SelectNextEndConnectionSlot(currentIndex);
            UpdateCompleteButton();
            // Clearing the type selection lets the same type be chosen again for the next slot,
            // and the flag keeps that clearing from being handled as a pick.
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
        /// Puts every slot back to a clone of the step's default profile; with no default this
        /// empties all slots and disables Complete.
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
        /// Ignored while any slot is still empty; otherwise the profiles are cloned into
        /// SelectedEndConnections before DialogResult ends the dialog.
        /// </summary>
        private void CompleteEndConnections()
        {
            if (_endConnectionSlots.Any(slot => slot.Profile == null))
            {
                return;
            }

            SelectedEndConnections = _endConnectionSlots
                .Select(slot => slot.Profile!.Clone())
                .ToList();
            DialogResult = true;
        }

        /// <summary>
        /// Column counts depend on ActualWidth, which is only known after layout, so they are
        /// recomputed on load and on every resize.
        /// </summary>
        private void ChooseWindow_Loaded(object sender, RoutedEventArgs e)
        {
            UpdateColumnCounts();
        }

        private void ChooseWindow_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            UpdateColumnCounts();
        }

        /// <summary>
        /// Handles selection by keyboard. While the left button is down the mouse-up handler
        /// applies the choice, so a click is not applied twice; disabled choices and programmatic
        /// changes are ignored.
        /// </summary>
        private void OnSelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            if (_changingStep
                || Mouse.LeftButton == MouseButtonState.Pressed
                || e.AddedItems.Count == 0
                || !(e.AddedItems[0] is ComponentSelectionChoice choice)
                || !choice.IsEnabled)
            {
                return;
            }

            ApplyChoiceDeferred(sender as ListBox, choice);
        }

        /// <summary>
        /// The second press of a double click is swallowed, and the flag makes the matching
        /// button-up skip as well, so a double click applies a choice only once.
        /// </summary>
        private void ChoiceList_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            _ignoreChoiceMouseUp = e.ClickCount > 1;
            if (_ignoreChoiceMouseUp)
            {
                e.Handled = true;
            }
        }

        /// <summary>
        /// Applies the tile under the pointer on button-up unless the click was on the tile's
        /// remove button or landed outside an enabled choice.
        /// </summary>
        private void ChoiceList_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (_ignoreChoiceMouseUp)
            {
                _ignoreChoiceMouseUp = false;
                return;
            }

            if (_changingStep
                || !(sender is ListBox listBox)
                || !(e.OriginalSource is DependencyObject source)
                || IsInsideButton(source)
                || !(ItemsControl.ContainerFromElement(listBox, source) is ListBoxItem container)
                || !(container.Content is ComponentSelectionChoice choice)
                || !choice.IsEnabled)
            {
                return;
            }

            ApplyChoiceDeferred(listBox, choice);
        }

        /// <summary>
        /// Applies the choice later at Background priority, after the ListBox has finished its own
        /// selection handling. The callback checks again that the window is visible, no step change
        /// is running, the choice step is still shown with the same list, and the choice is still
        /// that ListBox's selected item; a null listBox never matches.
        /// </summary>
        private void ApplyChoiceDeferred(ListBox? listBox, ComponentSelectionChoice choice)
        {
            var current = _choices;
            Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, new Action(() =>
            {
                if (!IsVisible
                    || _changingStep
                    || _showingEndConnections
                    || !ReferenceEquals(_choices, current)
                    || !ReferenceEquals(listBox?.SelectedItem, choice))
                {
                    return;
                }

                ApplyChoice(choice);
            }));
        }

        /// <summary>
        /// Assigns the picked end type to the slot selected on the left; nothing happens without a
        /// selected slot or when the picked item is not an EndConnectionProfile.
        /// </summary>
        private void EndConnectionType_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_changingStep
                || _changingEndConnectionType
                || !(EndConnectionSlotsListBox.SelectedItem is EndConnectionSlot slot)
                || e.AddedItems.Count == 0
                || !(e.AddedItems[0] is ComponentSelectionChoice choice)
                || !(choice.Item is EndConnectionProfile profile))
            {
                return;
            }

            AssignEndConnection(slot, profile);
        }

        private void ResetEndConnectionsButton_Click(object sender, RoutedEventArgs e)
        {
            ResetEndConnections();
        }

        private void CompleteButton_Click(object sender, RoutedEventArgs e)
        {
            CompleteEndConnections();
        }

        /// <summary>
        /// The null check covers the event firing before ListBoxImages exists; during step changes
        /// the lists are refreshed by the step code itself.
        /// </summary>
        private void SearchBox_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            if (_changingStep || ListBoxImages == null)
            {
                return;
            }

            RefreshVisibleChoices();
        }

        private void BackButton_Click(object sender, RoutedEventArgs e)
        {
            NavigateBack();
        }

        /// <summary>
        /// Shows a choice step: switches back to the choice panels, saves the step being left when
        /// asked and when it has choices, then loads the new lists under the _changingStep guard.
        /// Clearing the search box inside the guard keeps its TextChanged handler from refreshing
        /// again.
        /// </summary>
        private void ShowStep(string title, IEnumerable<ComponentSelectionChoice> choices, IEnumerable<ComponentSelectionChoice>? suggestedChoices = null, bool rememberCurrentStep = true)
        {
            ShowChoicePanels();
            if (rememberCurrentStep && _choices.Count > 0)
            {
                RememberCurrentStep();
            }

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
                UpdateAddSKeyPanel();
            }
            finally
            {
                _changingStep = false;
            }

            SearchBox.Focus();
        }

        /// <summary>
        /// Saves the current list references and search text; this is safe because steps always
        /// assign new lists instead of changing the saved ones.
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
        /// Takes a snapshot of the selected component and S-key and moves on later only if the
        /// window is still shown and neither has changed in the meantime.
        /// </summary>
        private void ContinueAfterSKeySelectionDeferred()
        {
            var selectedComponent = SelectedComponentType;
            var selectedSKey = SelectedSKey;
            Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, new Action(() =>
            {
                if (!IsVisible || !ReferenceEquals(SelectedComponentType, selectedComponent) || !ReferenceEquals(SelectedSKey, selectedSKey))
                {
                    return;
                }

                ContinueAfterSKeySelection();
            }));
        }

        /// <summary>
        /// An S-key that needs an end type leads to an end type step; any other S-key goes straight
        /// to the slots, with its DefaultEndType as the default profile when one is set.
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
                    LocalizationService.GetString("Title_ChooseEndType", SelectedComponentType!.Name),
                    EndConnectionChoiceFactory.CreateChoices(ComponentCatalog.PlaceholderEndTypes),
                    null,
                    true);
            }
            else
            {
                ShowEndConnections(string.IsNullOrWhiteSpace(SelectedSKey.DefaultEndType)
                    ? null
                    : new EndConnectionProfile(SelectedSKey.DefaultEndType, null));
            }
        }

        /// <summary>
        /// Also clears _showingEndConnections, which lets deferred choice callbacks run again.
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
        /// Clears the selections made at the restored step and at every later step, judged by the
        /// kind of item the step offers: a component type step clears all three, an S-key step
        /// clears the S-key and end type, and any other step, including one with no choices, clears
        /// only the end type.
        /// </summary>
        private void ResetSelectionForStep()
        {
            var selectedItem = _choices.FirstOrDefault()?.Item;
            if (selectedItem is ComponentType)
            {
                SelectedComponentType = null;
                SelectedSKey = null;
                SelectedEndType = null;
            }
            else if (selectedItem is SKey)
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
            BackButton.Visibility = _history.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Moves the flow on according to the kind of item chosen.
        /// </summary>
        private void ApplyChoice(ComponentSelectionChoice choice)
        {
            if (choice.Item is ComponentType componentType)
            {
                SelectedComponentType = componentType;
                // The type named "PIPE" finishes the dialog at once, with no S-key, end type or
                // end connections.
                if (string.Equals(componentType.Name, "PIPE", StringComparison.Ordinal))
                {
                    SelectedSKey = null;
                    SelectedEndType = null;
                    SelectedEndConnections = new List<EndConnectionProfile>();
                    DialogResult = true;
                    return;
                }

                // A type without possible S-keys skips the S-key step and opens the slots with no
                // default, so they all start empty unless the initial connections can be reused.
                if (componentType.PossibleSKeys.Count == 0)
                {
                    SelectedSKey = null;
                    ShowEndConnections(null);
                    return;
                }

                ShowStep(LocalizationService.GetString("Title_ChooseSKey", componentType.Name), CreateSKeyChoices(componentType), null, true);
            }
            else if (choice.Item is SKey sKey)
            {
                SelectedSKey = sKey;
                ContinueAfterSKeySelectionDeferred();
            }
            else if (choice.Item is EndConnectionProfile selectedEndConnection)
            {
                // A "none" profile maps to a dedicated none end type; otherwise the end type is
                // looked up by key ignoring case, and it stays null when no entry matches.
                SelectedEndType = selectedEndConnection.IsNone
                    ? EndConnectionChoiceFactory.CreateNoneEndType()
                    : ComponentCatalog.PlaceholderEndTypes.FirstOrDefault(endType => string.Equals(endType.Key, selectedEndConnection.EndType, StringComparison.OrdinalIgnoreCase));
                ShowEndConnections(selectedEndConnection);
            }
        }

        /// <summary>
        /// Restores the previous step. When returning from the slots it switches the panels back
        /// first, and it drops any end connections chosen so far.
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
                // The saved search text is restored while _changingStep is set, so
                // RefreshVisibleChoices below runs once with that text.
                SearchBox.Text = step.SearchText ?? string.Empty;
                SuggestedListBox.SelectedItem = null;
                ListBoxImages.SelectedItem = null;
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

        /// <summary>
        /// Three display modes: with search text the results list shows the filtered choices;
        /// without search text but with suggestions it shows suggestions above and the remaining
        /// choices below; otherwise it shows every choice.
        /// </summary>
        private void RefreshVisibleChoices()
        {
            var searchText = SearchBox.Text?.Trim();
            var hasSearchText = !string.IsNullOrWhiteSpace(searchText);
            var showSuggestions = !hasSearchText && _suggestedChoices.Count > 0;
            SuggestionsPanel.Visibility = showSuggestions ? Visibility.Visible : Visibility.Collapsed;
            SuggestedListBox.ItemsSource = showSuggestions ? _suggestedChoices : null;
            if (hasSearchText)
            {
                ListBoxImages.ItemsSource = ComponentSelectionSearchService.FilterChoices(_choices, searchText);
                ResultsHeader.Content = LocalizationService.GetString("Label_SearchResults");
            }
            else if (showSuggestions)
            {
                ListBoxImages.ItemsSource = ComponentSelectionSearchService.ExcludeSuggestedChoices(_choices, _suggestedChoices);
                ResultsHeader.Content = LocalizationService.GetString("Label_OtherComponentTypes");
            }
            else
            {
                ListBoxImages.ItemsSource = _choices;
                ResultsHeader.Content = LocalizationService.GetString("Label_AllComponentTypes");
            }

            UpdateColumnCounts();
        }

        private void UpdateColumnCounts()
        {
            UpdateColumnCount(SuggestedListBox);
            UpdateColumnCount(ListBoxImages);
            UpdateColumnCount(EndConnectionTypesListBox);
        }

        /// <summary>
        /// Stores the column count in Tag, which the UniformGrid's Columns property is bound to. It
        /// is floor((ActualWidth - 12) / 105), at least 1: a width of 684 gives floor(672 / 105) =
        /// 6. A list that has not been laid out yet keeps its previous value.
        /// </summary>
        private static void UpdateColumnCount(ListBox listBox)
        {
            if (listBox == null || listBox.ActualWidth <= 0)
            {
                return;
            }

            var columns = Math.Max(1, (int)Math.Floor((listBox.ActualWidth - 12) / PreferredChoiceWidth));
            listBox.Tag = columns;
        }
        #endregion
    }
}
