/*
 * Copies and compares flat name-to-value mappings with ordinal, case-sensitive string rules. Both
 * mapping stores and DocumentDataFormat rely on it, so stored and compared mappings follow the
 * same rules.
 */
using Autodesk.Revit.DB;
using SOLRONIX.Persistence.Caching;
using SOLRONIX.Persistence.Models;
using System.Collections.Generic;

namespace SOLRONIX.Persistence.Mappings
{
    internal static class MappingValues
    {
        /// <summary>
        /// A null input gives an empty mapping. Null, empty or whitespace keys are dropped, null
        /// values become empty strings, and when a key repeats the last value wins.
        /// </summary>
        internal static Dictionary<string, string> CloneMapping(IEnumerable<KeyValuePair<string, string>> values)
        {
            Dictionary<string, string> mapping = new Dictionary<string, string>(System.StringComparer.Ordinal);
            if (values == null)
            {
                return mapping;
            }

            foreach (KeyValuePair<string, string> pair in values)
            {
                if (!string.IsNullOrWhiteSpace(pair.Key))
                {
                    mapping[pair.Key] = pair.Value ?? string.Empty;
                }
            }

            return mapping;
        }

        /// <summary>
        /// Two nulls count as equal and a single null as unequal. Key lookup uses the second
        /// dictionary's comparer and values are compared ordinally, so {A=x} and {A=X} differ.
        /// </summary>
        internal static bool MappingsEqual(
            IDictionary<string, string> first,
            IDictionary<string, string> second)
        {
            if (ReferenceEquals(first, second))
            {
                return true;
            }
            if (first == null || second == null || first.Count != second.Count)
            {
                return false;
            }

            foreach (KeyValuePair<string, string> pair in first)
            {
                if (!second.TryGetValue(pair.Key, out string? otherValue) ||
                    !string.Equals(pair.Value, otherValue, System.StringComparison.Ordinal))
                {
                    return false;
                }
            }
            return true;
        }
    }
}
