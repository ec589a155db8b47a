/*
 * Wraps one saved script input so the dialog's controls can bind to it. The constructor
 * deep-copies the incoming descriptor into _selection, builds any choice list and normalizes
 * boolean text. After that, the text value lives in _value. Value, BooleanValue, NumberValue and
 * SelectedChoice all write through to it and raise change notifications, which keeps the bound
 * controls in step. The visibility properties choose the editor for each kind, and slider limits
 * come from the copied descriptor with defaults. ToDescriptor builds a new descriptor from _value
 * and the selection state kept in _selection.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using Newtonsoft.Json;
using telretia.Core;

namespace telretia.Modules.DynamoVault.Windows
{
    /// <summary>
    /// Presentation wrapper around an input descriptor, exposing
    /// a typed value plus the observable selection list for choice-based kinds.
    /// </summary>
    internal sealed class DynamoVaultInputViewItem : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// A private copy, so DynamoInputValues.Select can change its selection id, document key,
        /// index and value without touching the caller's descriptor.
        /// </summary>
        private readonly DynamoInputDescriptor _selection;
        private DynamoInputChoice _selectedChoice;
        /// <summary>
        /// Keeps the raw name, even when blank, so ToDescriptor writes back the original name and
        /// not the localized placeholder shown in DisplayName.
        /// </summary>
        private readonly string _sourceName;
        private string _value;
        private bool _booleanValue;

        public string NodeId { get; }
        public string DisplayName { get; }
        public DynamoInputKind Kind { get; }
        public string KindText { get; }
        public bool IsEditable { get; }
        public ObservableCollection<DynamoInputChoice> Choices { get; } = new ObservableCollection<DynamoInputChoice>();
        internal DynamoVaultInputViewItem(DynamoInputDescriptor input)
        {
            // Serializing and then deserializing gives an independent copy; only members that
            // Newtonsoft.Json serializes carry over.
            _selection = JsonConvert.DeserializeObject<DynamoInputDescriptor>(JsonConvert.SerializeObject(input));
            NodeId = input.NodeId;
            _sourceName = input.Name;
            DisplayName = string.IsNullOrWhiteSpace(input.Name)
                ? i18n.GetString("DynamoVault.Window.UnnamedInput")
                : input.Name;
            Kind = input.Kind;
            KindText = i18n.GetString($"DynamoVault.InputKind.{Kind}");
            IsEditable = input.IsEditable;
            _value = input.Value ?? string.Empty;

            // Custom selection items arrive as a JSON array string. Wrapping it in an object under
            // "SerializedItems" gives CustomChoices the shape it reads. JArray.Parse throws if the
            // text is not a JSON array.
            if (Kind == DynamoInputKind.CustomSelection && input.SelectionItemsJson != null)
            {
                SetChoices(DynamoInputValues.CustomChoices(new Newtonsoft.Json.Linq.JObject
                {
                    ["SerializedItems"] = Newtonsoft.Json.Linq.JArray.Parse(input.SelectionItemsJson)
                }));
            }
            else if (DynamoInputValues.IsSelection(Kind) && !string.IsNullOrEmpty(input.SelectionId))
            {
                // For other selection kinds with a saved id, a single choice is built from the
                // stored value so the dropdown can show the current pick. Its id and document key
                // equal those in _selection, so SetChoices selects it.
                SetChoices(new List<DynamoInputChoice>
                {
                    new DynamoInputChoice
                    {
                        Id = input.SelectionId,
                        Name = input.Value,
                        Value = input.Value,
                        DocumentKey = input.DocumentKey,
                        Index = input.SelectedIndex
                    }
                });
            }

            // Text that is not a boolean, such as "yes" or empty text, becomes false. _value is
            // then rewritten in lowercase, so "True" becomes "true".
            if (Kind == DynamoInputKind.Boolean)
            {
                bool.TryParse(_value, out _booleanValue);
                _value = _booleanValue ? "true" : "false";
            }
        }

        public string Value
        {
            get => GetDisplayValue();
            set
            {
                // Null is treated as empty, and an unchanged value raises nothing. NumberValue is
                // also notified so a slider follows typed text.
                if (_value == (value ?? string.Empty)) return;
                _value = value ?? string.Empty;
                OnPropertyChanged();
                OnPropertyChanged(nameof(NumberValue));
            }
        }

        public bool BooleanValue
        {
            get => _booleanValue;
            set
            {
                // Notifies even when the value is unchanged, and keeps _value in step so Value
                // bindings reflect the checkbox.
                _booleanValue = value;
                _value = value ? "true" : "false";
                OnPropertyChanged();
                OnPropertyChanged(nameof(Value));
            }
        }

        public Visibility BooleanVisibility =>
            Kind == DynamoInputKind.Boolean ? Visibility.Visible : Visibility.Collapsed;

        /// <summary>
        /// The text box shows for every non-boolean kind without a dropdown, including model
        /// elements, which also get the browse button.
        /// </summary>
        public Visibility TextValueVisibility =>
            Kind != DynamoInputKind.Boolean && DropdownVisibility != Visibility.Visible
                ? Visibility.Visible
                : Visibility.Collapsed;

        public Visibility BrowseVisibility => Kind == DynamoInputKind.FilePath ||
            Kind == DynamoInputKind.DirectoryPath ||
            Kind == DynamoInputKind.ModelElement
            ? Visibility.Visible : Visibility.Collapsed;

        /// <summary>
        /// Model elements are excluded here, so they fall back to the text box and browse button.
        /// </summary>
        public Visibility DropdownVisibility =>
            DynamoInputValues.IsSelection(Kind) && Kind != DynamoInputKind.ModelElement
                ? Visibility.Visible
                : Visibility.Collapsed;

        public bool IsModelElement => Kind == DynamoInputKind.ModelElement;
        /// <summary>
        /// The defaults 0, 100 and 1 apply only when the descriptor sets no limit; SliderVisibility
        /// still requires all three to be set.
        /// </summary>
        public double MinimumValue => _selection.MinimumValue ?? 0;
        public double MaximumValue => _selection.MaximumValue ?? 100;
        public double StepValue => _selection.StepValue ?? 1;
        /// <summary>
        /// The slider appears only for numbers with explicit, finite limits, a minimum strictly
        /// below the maximum and a positive step. For example, min 5 and max 5 hides it.
        /// </summary>
        public Visibility SliderVisibility => Kind == DynamoInputKind.Number &&
            _selection.MinimumValue.HasValue &&
            _selection.MaximumValue.HasValue &&
            _selection.StepValue.HasValue &&
            MaximumValue > MinimumValue &&
            StepValue > 0 &&
            !double.IsInfinity(MinimumValue) &&
            !double.IsInfinity(MaximumValue) &&
            !double.IsInfinity(StepValue)
            ? Visibility.Visible : Visibility.Collapsed;

        public double NumberValue
        {
            // Parses with the invariant culture, so "1.5" is read the same in any locale. Text
            // that does not parse, or is NaN or infinite, reports MinimumValue; for example, "abc"
            // with a minimum of 2 gives 2.
            get => double.TryParse(
                _value,
                NumberStyles.Float,
                CultureInfo.InvariantCulture,
                out var parsed) && !double.IsNaN(parsed) && !double.IsInfinity(parsed)
                ? parsed
                : MinimumValue;
            set
            {
                // Writes only while the slider is shown and the value has moved. The formatted
                // text goes through Value so both notifications fire.
                if (SliderVisibility == Visibility.Visible && value != NumberValue)
                {
                    Value = DynamoInputValues.FormatSliderValue(
                        value,
                        MinimumValue,
                        MaximumValue,
                        StepValue);
                }
            }
        }

        /// <summary>
        /// Uses the same parsing rules as NumberValue, then applies the integer and limit checks.
        /// </summary>
        internal bool IsValidNumber(string value)
        {
            if (!double.TryParse(
                    value,
                    NumberStyles.Float,
                    CultureInfo.InvariantCulture,
                    out var parsed) ||
                double.IsNaN(parsed) ||
                double.IsInfinity(parsed))
            {
                return false;
            }
            // Integer inputs must be whole and inside the range of long, so "2.5" fails and "3.0"
            // passes. The upper test uses >= because long.MaxValue converted to double rounds up
            // to 2^63.
            if (_selection.NumberType == "Integer")
            {
                if (parsed != Math.Truncate(parsed) ||
                    parsed < long.MinValue ||
                    parsed >= long.MaxValue)
                {
                    return false;
                }
            }
            // Each bound is checked only when the descriptor sets it, so a missing limit never
            // imposes the 0 or 100 defaults.
            return (!_selection.MinimumValue.HasValue || parsed >= MinimumValue) &&
                (!_selection.MaximumValue.HasValue || parsed <= MaximumValue);
        }

        public DynamoInputChoice SelectedChoice
        {
            get => _selectedChoice;
            set
            {
                _selectedChoice = value;
                // Order matters: Select updates _selection first, then its Value is copied into
                // _value so the text box and ToDescriptor agree.
                DynamoInputValues.Select(_selection, value);
                Value = _selection.Value;
                OnPropertyChanged();
            }
        }

        internal void SetChoices(List<DynamoInputChoice> choices)
        {
            // The id and document key are captured before clearing, so the earlier pick can be
            // found in the new list even if clearing the bound collection resets SelectedChoice. A
            // match needs both to be equal; with no match, SelectedChoice becomes null.
            var id = _selection.SelectionId;
            var document = _selection.DocumentKey;
            Choices.Clear();
            foreach (var c in choices)
                Choices.Add(c);
            SelectedChoice = choices.FirstOrDefault(choice =>
                choice.Id == id && choice.DocumentKey == document);
        }

        internal void Select(DynamoInputChoice choice)
        {
            // Unlike the SelectedChoice setter, this updates the selection and value without
            // changing _selectedChoice or notifying SelectedChoice.
            DynamoInputValues.Select(_selection, choice);
            Value = _selection.Value;
        }

        /// <summary>
        /// The boolean value is rebuilt from _booleanValue. Other kinds use the raw _value rather
        /// than GetDisplayValue, so placeholder text never reaches the descriptor.
        /// </summary>
        internal DynamoInputDescriptor ToDescriptor() => new DynamoInputDescriptor
        {
            NodeId = NodeId,
            Name = _sourceName,
            Kind = Kind,
            Value = Kind == DynamoInputKind.Boolean ? (_booleanValue ? "true" : "false") : _value,
            IsEditable = IsEditable,
            SelectionId = _selection.SelectionId,
            DocumentKey = _selection.DocumentKey,
            SelectedIndex = _selection.SelectedIndex,
            SelectionItemsJson = _selection.SelectionItemsJson,
            NumberType = _selection.NumberType,
            MinimumValue = _selection.MinimumValue,
            MaximumValue = _selection.MaximumValue,
            StepValue = _selection.StepValue
        };

        private void OnPropertyChanged([CallerMemberName] string propertyName = "")
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// File and folder inputs may be left unset. Their stored values are
        /// not rooted paths in that state, so they are presented as an
        /// explicit empty state instead of the raw text.
        /// </summary>
        private string GetDisplayValue()
        {
            if (Kind == DynamoInputKind.DirectoryPath && IsEmptyPathValue(_value))
                return i18n.GetString("DynamoVault.Window.NoFolderSelected");
            if (Kind == DynamoInputKind.FilePath && IsEmptyPathValue(_value))
                return i18n.GetString("DynamoVault.Window.NoFileSelected");

            return _value;
        }

        /// <summary>
        /// Relative paths such as "data\a.txt" count as empty, as does blank text.
        /// </summary>
        private static bool IsEmptyPathValue(string value) =>
            string.IsNullOrWhiteSpace(value) || !Path.IsPathRooted(value);
    }
}
