/*
 * Wraps one stored script input as a bindable row that the view edits through a checkbox, a text
 * box, a slider or a drop-down. The constructor copies the incoming descriptor, seeds the choice
 * list and normalizes boolean text. Each setter then updates the raw `_value` string and raises
 * change notifications so that the linked controls refresh. Selection changes are written into the
 * private copy through `DynamoInputValues` and mirrored into `_value`. `ToDescriptor` builds a new
 * descriptor from the edited state and the copy's selection and range fields.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;

namespace telretia.Modules.DynamoVault.Windows
{
    /// <summary>
    /// One input row shown in the DynamoVault parameters list.
    /// </summary>
    internal sealed class DynamoVaultInputViewItem : INotifyPropertyChanged
    {
        private readonly DynamoInputDescriptor _selection;
        private DynamoInputChoice? _selectedChoice;
        private readonly string _sourceName;
        private string _value;
        private bool _booleanValue;

        public System.Collections.ObjectModel.ObservableCollection<DynamoInputChoice> Choices { get; } = new();

        internal DynamoVaultInputViewItem(DynamoInputDescriptor input)
        {
            // Round-tripping through JSON produces a separate object. Later `Select` calls write
            // into this copy and leave the caller's descriptor unchanged.
            _selection = Newtonsoft.Json.JsonConvert.DeserializeObject<DynamoInputDescriptor>(Newtonsoft.Json.JsonConvert.SerializeObject(input));
            NodeId = input.NodeId;
            _sourceName = input.Name;
            DisplayName = string.IsNullOrWhiteSpace(input.Name)
                ? telretia.Core.i18n.GetString("DynamoVault.Window.UnnamedInput")
                : input.Name;
            Kind = input.Kind;
            KindText = telretia.Core.i18n.GetString($"DynamoVault.InputKind.{Kind}");
            IsEditable = input.IsEditable;
            _value = input.Value ?? string.Empty;
            // Custom items stored as a JSON array are wrapped under "SerializedItems" before
            // `CustomChoices` reads them. Other selection kinds that have a stored id get a single
            // choice built from the stored value, id, document key and index.
            if (Kind == DynamoInputKind.CustomSelection && input.SelectionItemsJson != null)
            {
                SetChoices(DynamoInputValues.CustomChoices(new Newtonsoft.Json.Linq.JObject
                {
                    ["SerializedItems"] = Newtonsoft.Json.Linq.JArray.Parse(input.SelectionItemsJson)
                }));
            }
            else if (DynamoInputValues.IsSelection(Kind) && !string.IsNullOrEmpty(input.SelectionId))
            {
                SetChoices(new List<DynamoInputChoice> { new()
                {
                    Id = input.SelectionId,
                    Name = input.Value,
                    Value = input.Value,
                    DocumentKey = input.DocumentKey,
                    Index = input.SelectedIndex
                } });
            }

            // A value that does not parse, such as "yes" or an empty string, leaves
            // `_booleanValue` false and is rewritten as "false". "True" is stored as "true".
            if (Kind == DynamoInputKind.Boolean)
            {
                bool.TryParse(_value, out _booleanValue);
                _value = _booleanValue ? "true" : "false";
            }
        }

        public event PropertyChangedEventHandler? PropertyChanged;

        public string NodeId { get; }
        public string DisplayName { get; }
        public DynamoInputKind Kind { get; }
        public string KindText { get; }
        public bool IsEditable { get; }
        public string Value
        {
            // Empty or relative paths read as a localized placeholder, while `_value` keeps the
            // real text.
            get => GetDisplayValue();
            set
            {
                // Null is treated as empty. `NumberValue` is also notified so that the slider
                // follows text edits.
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
                // Unlike `Value`, this setter has no equality check, so every assignment raises
                // both notifications.
                _booleanValue = value;
                _value = value ? "true" : "false";
                OnPropertyChanged();
                OnPropertyChanged(nameof(Value));
            }
        }

        public Visibility BooleanVisibility => Kind == DynamoInputKind.Boolean ? Visibility.Visible : Visibility.Collapsed;
        public Visibility TextValueVisibility => Kind != DynamoInputKind.Boolean && DropdownVisibility == Visibility.Collapsed
            ? Visibility.Visible
            : Visibility.Collapsed;
        public Visibility BrowseVisibility => Kind is DynamoInputKind.FilePath or DynamoInputKind.DirectoryPath or DynamoInputKind.ModelElement
            ? Visibility.Visible
            : Visibility.Collapsed;
        public Visibility DropdownVisibility => DynamoInputValues.IsSelection(Kind) && Kind != DynamoInputKind.ModelElement
            ? Visibility.Visible
            : Visibility.Collapsed;
        public bool IsModelElement => Kind == DynamoInputKind.ModelElement;
        public double MinimumValue => _selection.MinimumValue ?? 0;
        public double MaximumValue => _selection.MaximumValue ?? 100;
        public double StepValue => _selection.StepValue ?? 1;
        /// <summary>
        /// The slider appears only when all three bounds are stored and form a usable range. For
        /// example, min 0, max 10, step 0.5 shows it, while min 5, max 5 hides it. The defaults
        /// above apply only when a value is missing.
        /// </summary>
        public Visibility SliderVisibility => Kind == DynamoInputKind.Number &&
            _selection.MinimumValue.HasValue && _selection.MaximumValue.HasValue && _selection.StepValue.HasValue &&
            MaximumValue > MinimumValue && StepValue > 0 &&
            !double.IsInfinity(MinimumValue) && !double.IsInfinity(MaximumValue) && !double.IsInfinity(StepValue)
                ? Visibility.Visible
                : Visibility.Collapsed;

        public double NumberValue
        {
            // Text is parsed with the invariant culture. Unparsable, NaN or infinite text falls
            // back to `MinimumValue`, so "abc" with no stored minimum reads as 0.
            get => double.TryParse(_value, System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out var number) &&
                !double.IsNaN(number) && !double.IsInfinity(number)
                ? number
                : MinimumValue;
            set
            {
                // Writes happen only while the slider is shown and the value actually moved.
                // `FormatSliderValue` produces the text, and the `Value` setter raises the
                // notifications.
                if (SliderVisibility == Visibility.Visible && value != NumberValue)
                    Value = DynamoInputValues.FormatSliderValue(value, MinimumValue, MaximumValue, StepValue);
            }
        }

        internal bool IsValidNumber(string value)
        {
            if (!double.TryParse(value, System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out var number) ||
                double.IsNaN(number) || double.IsInfinity(number)) return false;

            // 9223372036854775808 is 2^63, used as an exclusive upper bound for long. For example,
            // "3.5" fails here and "4" passes. Minimum and maximum are checked only when the
            // descriptor stores them.
            if (_selection.NumberType == "Integer" &&
                (number != Math.Truncate(number) || number < long.MinValue || number >= 9223372036854775808D))
                return false;
            return (!_selection.MinimumValue.HasValue || number >= MinimumValue) &&
                (!_selection.MaximumValue.HasValue || number <= MaximumValue);
        }

        public DynamoInputChoice? SelectedChoice
        {
            get => _selectedChoice;
            set
            {
                // Null is also passed to `Select`. `Value` is then refreshed from the copy that
                // `Select` updated.
                _selectedChoice = value;
                DynamoInputValues.Select(_selection, value);
                Value = _selection.Value;
                OnPropertyChanged();
            }
        }

        internal void SetChoices(List<DynamoInputChoice> choices)
        {
            // The id and document key are read before the list is touched, so the match below uses
            // the values the copy held on entry.
            var id = _selection.SelectionId;
            var document = _selection.DocumentKey;
            Choices.Clear();
            foreach (var choice in choices) Choices.Add(choice);
            // A match needs both the same `Id` and the same `DocumentKey`. With no match, the
            // selection becomes null.
            SelectedChoice = choices.FirstOrDefault(choice => choice.Id == id && choice.DocumentKey == document);
        }

        /// <summary>
        /// Updates the copy and `Value`, but leaves `_selectedChoice` and its notification
        /// untouched, unlike the `SelectedChoice` setter.
        /// </summary>
        internal void Select(DynamoInputChoice choice)
        {
            DynamoInputValues.Select(_selection, choice);
            Value = _selection.Value;
        }

        /// <summary>
        /// Uses `_sourceName` rather than `DisplayName`, and the raw `_value` rather than the
        /// display text, so localized placeholders are never written back. Boolean text is rebuilt
        /// from `_booleanValue`.
        /// </summary>
        internal DynamoInputDescriptor ToDescriptor() => new()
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

        private void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = "")
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

        private string GetDisplayValue()
        {
            // Folder and file kinds show separate placeholders. All other kinds return the raw
            // text.
            if (Kind == DynamoInputKind.DirectoryPath && IsEmptyPathValue(_value))
                return telretia.Core.i18n.GetString("DynamoVault.Window.NoFolderSelected");
            if (Kind == DynamoInputKind.FilePath && IsEmptyPathValue(_value))
                return telretia.Core.i18n.GetString("DynamoVault.Window.NoFileSelected");
            return _value;
        }

        /// <summary>
        /// A relative path counts as empty. For example, "data\a.txt" shows the placeholder
        /// although `_value` still holds it.
        /// </summary>
        private static bool IsEmptyPathValue(string value)
            => string.IsNullOrWhiteSpace(value) ||
                !System.IO.Path.IsPathRooted(value);
    }
}
