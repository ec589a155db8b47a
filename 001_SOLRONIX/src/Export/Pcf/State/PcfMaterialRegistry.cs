/*
 * Gives each distinct material description a PCF item code, numbered "1", "2" and so on in the
 * order the descriptions are first registered.
 */
using System.Collections.Generic;
using System.Linq;

namespace SOLRONIX.Export.Pcf.State
{
    /// <summary>
    /// The PCF MATERIALS entries: sequential item codes, numbered from 1, one per distinct description
    /// in first-registered order.
    /// </summary>
    internal sealed class PcfMaterialRegistry
    {
        private readonly Dictionary<string, string> _descriptions = new();

        internal int Count => _descriptions.Count;
        internal IEnumerable<KeyValuePair<string, string>> Entries => _descriptions;

        internal string GetOrAddItemCode(string description)
        {
            // The lookup scans values, so each call costs time in proportion to the number of
            // materials. Matching is exact and case-sensitive.
            var existing = _descriptions.ContainsValue(description)
                ? _descriptions.FirstOrDefault(material => material.Value == description).Key
                : null;
            if (existing is not null) return existing;

            // Codes come from the count, so "A", "B", then "A" again produce "1", "2", "1"; after
            // Clear, numbering starts from "1" again.
            var itemCode = (_descriptions.Count + 1).ToString();
            _descriptions.Add(itemCode, description);
            return itemCode;
        }

        internal void Clear() => _descriptions.Clear();
    }
}
