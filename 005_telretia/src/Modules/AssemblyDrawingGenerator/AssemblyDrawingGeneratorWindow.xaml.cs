/*
 * Holds the data types behind the assembly drawing window and the sheet number generator.
 * AssemblyDrawingSessionSettings is the JSON-persisted form of the window's inputs. Its three
 * ignored properties let the storage class detect unchanged saves and concurrent edits.
 * SheetNumbering finds the highest used number that fits a pattern with one run of '*'
 * placeholders and proposes the numbers after it.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using Autodesk.Revit.DB;
using telretia.Core;

namespace telretia.Modules.AssemblyDrawingGenerator
{
    /// <summary>
    /// Only IsChecked raises PropertyChanged, so later changes to the other properties are not seen
    /// by bindings.
    /// </summary>
    public sealed class AssemblyDrawingItem : INotifyPropertyChanged
    {
        private bool _isChecked;

        public string TypeUniqueId { get; set; }

        public string InstanceUniqueId { get; set; }

        public string Name { get; set; }

        public int InstanceCount { get; set; }

        public string InstanceCountLabel =>
            i18n.GetString("AssemblyDrawingGenerator_InstanceCount", InstanceCount);

        public bool HasViews { get; set; }

        public bool? IsThreeDimensional { get; set; }

        /// <summary>
        /// A null IsThreeDimensional marks an item with no geometry, and the hint wraps the name in
        /// the no-geometry message.
        /// </summary>
        public string GeometryStatusHint => IsThreeDimensional is null
            ? i18n.GetString("AssemblyDrawingGenerator_NoGeometry", Name)
            : Name;

        public bool IsChecked
        {
            get => _isChecked;
            set
            {
                // Setting the same value raises no event.
                if (_isChecked == value)
                    return;

                _isChecked = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsChecked)));
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
    }

    public sealed class AssemblyDrawingOption
    {
        public AssemblyDrawingOption(string key, string displayName)
        {
            Key = key;
            DisplayName = displayName;
        }

        public string Key { get; }

        public string DisplayName { get; }
    }

    public sealed class AssemblySheetParameterAssignment
    {
        public AssemblyDrawingOption Parameter { get; set; }

        public string Value { get; set; } = string.Empty;
    }

    internal sealed class AssemblyDrawingSessionSettings
    {
        // Concurrency state only; never persist or expose it as a user setting.
        [Newtonsoft.Json.JsonIgnore]
        internal string StoredJson { get; set; }

        /// <summary>
        /// Holds the serialized form at the last load or successful save; Save compares against it
        /// to skip writing unchanged settings.
        /// </summary>
        [Newtonsoft.Json.JsonIgnore]
        internal string SavedJson { get; set; }

        /// <summary>
        /// Set by Save when the file changed since loading; every save clears it first.
        /// </summary>
        [Newtonsoft.Json.JsonIgnore]
        internal bool HasSaveConflict { get; set; }

        public string SearchText { get; set; } = string.Empty;

        public string MaximumScaleText { get; set; } = "10";

        public string ThreeDViewTemplateKey { get; set; }

        public string SectionViewTemplateKey { get; set; }

        public string ScheduleViewTemplateKey { get; set; }

        public string PositionTagTypeKey { get; set; }

        public string LinearDimensionTypeKey { get; set; }

        public string SheetNumberPattern { get; set; } = "F24P1-F-S-G-ACS-3***";

        public string TwoDSheetKey { get; set; }

        public string ThreeDSheetKey { get; set; }

        public string ViewportTypeKey { get; set; }

        public string RevisionKey { get; set; }

        /// <summary>
        /// Starts with one empty entry; the loader replaces rather than extends this list and
        /// rejects null entries.
        /// </summary>
        public List<AssemblySheetParameterInput> SheetParameters { get; set; } =
            new() { new AssemblySheetParameterInput() };
    }

    internal sealed class AssemblySheetParameterInput
    {
        public string ParameterKey { get; set; }

        public string Value { get; set; } = string.Empty;
    }

    internal sealed class AssemblyDrawingResult
    {
        internal List<AssemblyDrawingItem> Created { get; } = new();
        
        internal List<string> Failures { get; } = new();
    }

    /// <summary>
    /// The message is the localized text for the key, formatted with the arguments.
    /// </summary>
    internal sealed class AssemblyDrawingException : Exception
    {
        internal AssemblyDrawingException(string key, params object[] arguments)
            : base(i18n.GetString(key, arguments))
        {
        }

        internal AssemblyDrawingException(Exception inner, string key, params object[] arguments)
            : base(i18n.GetString(key, arguments), inner)
        {
        }
    }

    internal static class SheetNumbering
    {
        /// <summary>
        /// True only when the pattern has a '*' and everything from the first to the last '*' is
        /// also '*'. For example, 'S-***' passes, while 'S-*1*' and null fail.
        /// </summary>
        internal static bool IsValidPattern(string pattern)
        {
            var firstPlaceholder = pattern?.IndexOf('*') ?? -1;
            return firstPlaceholder >= 0 &&
                pattern.Substring(
                        firstPlaceholder,
                        pattern.LastIndexOf('*') - firstPlaceholder + 1)
                    .All(character => character == '*');
        }

        internal static IReadOnlyList<string> GetAvailableNumbers(
            string pattern,
            IEnumerable<string> existingNumbers,
            int count)
        {
            if (!IsValidPattern(pattern))
                throw new ArgumentException(
                    "The sheet number pattern must contain one consecutive group of digit placeholders.",
                    nameof(pattern));
            if (count < 0)
                throw new ArgumentOutOfRangeException(nameof(count));

            var result = new List<string>();
            var firstPlaceholder = pattern.IndexOf('*');
            var lastPlaceholder = pattern.LastIndexOf('*');
            var prefix = pattern.Substring(0, firstPlaceholder);
            var suffix = pattern.Substring(lastPlaceholder + 1);
            var width = lastPlaceholder - firstPlaceholder + 1;
            string maximum = null;
            foreach (var number in existingNumbers)
            {
                // Only numbers of the pattern's length whose prefix and suffix match, ignoring
                // case, count, so the digit slice lines up with the placeholders.
                if (number is null ||
                    number.Length != pattern.Length ||
                    !number.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) ||
                    !number.EndsWith(suffix, StringComparison.OrdinalIgnoreCase))
                    continue;

                var suppliedDigits = number.Substring(firstPlaceholder, width);
                // All slices have the same width and only ASCII digits, so ordinal comparison
                // picks the numerically largest.
                if (suppliedDigits.All(character => character >= '0' && character <= '9') &&
                    (maximum is null ||
                        string.CompareOrdinal(suppliedDigits, maximum) > 0))
                    maximum = suppliedDigits;
            }

            // With no match the sequence starts at all zeros, such as 'S-000', and otherwise one
            // past the maximum. For 'S-***' with 'S-007' and 'S-012', a count of 2 yields 'S-013'
            // and 'S-014'. A maximum of '999' returns an empty list.
            var digits = (maximum ?? new string('0', width)).ToCharArray();
            if (maximum is not null && !TryIncrement(digits))
                return result;

            while (result.Count < count)
            {
                result.Add(prefix + new string(digits) + suffix);
                // When the digits wrap past all nines the list ends early, so a maximum of '997'
                // with count 5 gives only '998' and '999'.
                if (!TryIncrement(digits))
                    break;
            }

            return result;
        }

        /// <summary>
        /// Adds one in place, carrying from the right; when every digit was '9' it returns false
        /// and leaves all zeros.
        /// </summary>
        private static bool TryIncrement(char[] digits)
        {
            for (var index = digits.Length - 1; index >= 0; index--)
                if (digits[index] == '9')
                    digits[index] = '0';
                else
                {
                    digits[index]++;
                    return true;
                }
            return false;
        }
    }
}
