/*
 * Keeps custom SKEYs per component type name in a JSON file, with both the raw stored lists and a
 * filtered view merged onto each type's built-in keys. Load reads the file once into memory. Add,
 * Remove and Adopt each go through Update, which re-reads the file, applies the change to its
 * latest content, writes the result sorted and then replaces the in-memory state. GetSKeys,
 * Resolve and the other lookups read only the in-memory view, so they reflect the last Load or
 * Update. All comparisons of keys and type names are ordinal.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using SOLRONIX.Features.ElementEditor.Configuration;
using SOLRONIX.Features.ElementEditor.Models.Catalog;
using SOLRONIX.Infrastructure.Files;
using SOLRONIX.Infrastructure.Logging;

namespace SOLRONIX.Features.ElementEditor.Services
{
    /// <summary>Document-independent custom SKEYs saved below the configured SOLRONIX config folder.</summary>
    internal static class SKeyCatalog
    {
        /// <summary>
        /// A valid key is four uppercase letters or digits, or two followed by "**" as a
        /// placeholder. "AB12" and "AB**" match, while "ab12" and "AB1" do not, so user input
        /// should pass through NormalizeKey first.
        /// </summary>
        private static readonly Regex KeyPattern = new Regex("^[A-Z0-9]{2}([A-Z0-9]{2}|\\*\\*)$", RegexOptions.CultureInvariant);
        /// <summary>
        /// Raw lists as last read or written, keyed by type name; Update starts from a copy of
        /// these when the file cannot be used.
        /// </summary>
        private static Dictionary<string,List<string>> _entries = new Dictionary<string,List<string>>(StringComparer.Ordinal);
        /// <summary>
        /// Filtered view built by SetEntries: only valid keys that are not already built into the
        /// type, deduplicated and sorted.
        /// </summary>
        private static Dictionary<string,List<SKey>> _custom = new Dictionary<string,List<SKey>>(StringComparer.Ordinal);
        internal static string FilePath { get { return Path.Combine(FileManager.Instance.ConfigsFolder, "CustomSKeys.json"); } }
        public static void Load()
        {
            string current;
            // When the read fails, the in-memory state stays as it was, and later updates still
            // merge into the file.
            if (!FileManager.Instance.TryReadFile(FilePath, out current)) { Logger.Write("Custom SKEYs could not be read; changes in this session are merged into the existing file.", LogLevel.Warning); return; }
            Dictionary<string,List<string>> loaded;
            // A parse failure is logged inside TryParse and also leaves the state untouched.
            if (current != null && TryParse(current, out loaded)) { SetEntries(loaded); Logger.Write("Custom SKEYs loaded: " + _custom.Values.Sum(delegate(List<SKey> list) { return list.Count; }) + '.', LogLevel.Info); }
        }
        public static string NormalizeKey(string input) { return (input ?? string.Empty).Trim().ToUpperInvariant(); }
        public static bool IsValidKey(string key) { return key != null && KeyPattern.IsMatch(key); }
        public static IReadOnlyList<SKey> GetSKeys(ComponentType type)
        {
            if (type == null) return Array.Empty<SKey>();
            List<SKey> custom;
            // Built-in keys come first and custom ones after. Without custom entries, the type's
            // own list is returned rather than a new one.
            return _custom.TryGetValue(type.Name, out custom) ? type.PossibleSKeys.Concat(custom).ToList() : type.PossibleSKeys;
        }
        public static SKey Resolve(ComponentType type,string stored,out PlaceholderEndType endType)
        {
            endType = null;
            if (string.IsNullOrEmpty(stored)) return null;
            var all = GetSKeys(type);
            var exact = all.FirstOrDefault(delegate(SKey sKey) { return sKey.Key == stored; });
            // An exact match wins. A stored value shorter than two characters cannot name a
            // placeholder.
            if (exact != null || stored.Length < 2) return exact;
            // Otherwise the first two characters select a placeholder. Stored "ABCD" with no exact
            // match looks for "AB**" and then for an end type keyed "CD".
            var placeholder = all.FirstOrDefault(delegate(SKey sKey) { return sKey.Key == stored.Substring(0, 2) + "**"; });
            if (placeholder == null) return null;
            string endTypeKey = stored.Substring(2);
            // Stored "AB" leaves an empty end key, which maps to the none end type instead of a
            // catalog lookup.
            endType = endTypeKey.Length == 0 ? EndConnectionChoiceFactory.CreateNoneEndType()
                : ComponentCatalog.PlaceholderEndTypes.FirstOrDefault(delegate(PlaceholderEndType candidate) { return candidate.Key == endTypeKey; });
            // An unknown end type makes the whole resolve fail, even when a placeholder matched.
            return endType == null ? null : placeholder;
        }
        public static IReadOnlyList<string> GetOtherComponentTypeNames(ComponentType type,string key)
        {
            // Lists every other catalog type whose built-in or custom keys contain exactly this
            // key.
            return ComponentCatalog.ComponentTypes.Where(delegate(ComponentType candidate) { return candidate != type && GetSKeys(candidate).Any(delegate(SKey sKey) { return sKey.Key == key; }); })
                .Select(delegate(ComponentType candidate) { return candidate.Name; }).ToList();
        }
        public static bool Add(ComponentType type,string key)
        {
            bool changed = Update(delegate(Dictionary<string,List<string>> entries) { AddEntry(entries, type.Name, key); });
            Logger.Write("Custom SKEY added for " + type.Name + ". Saved=" + changed + '.', changed ? LogLevel.Info : LogLevel.Warning);
            return changed;
        }
        public static bool Remove(ComponentType type,string key)
        {
            bool changed = Update(delegate(Dictionary<string,List<string>> entries)
            {
                List<string> values;
                // A type whose list becomes empty is dropped, so the file never keeps empty
                // arrays.
                if (entries.TryGetValue(type.Name, out values) && values.Remove(key) && values.Count == 0) entries.Remove(type.Name);
            });
            Logger.Write("Custom SKEY removed for " + type.Name + ". Saved=" + changed + '.', changed ? LogLevel.Info : LogLevel.Warning);
            return changed;
        }
        public static void Adopt(IEnumerable<IReadOnlyDictionary<string,string>> mappings)
        {
            // Tuples compare by value, so the same type and key found in several mappings are
            // added once.
            var found = new HashSet<Tuple<string,string>>();
            foreach (var mapping in mappings)
            {
                string typeName, key;
                if (!mapping.TryGetValue("COMPONENTTYPE", out typeName) || !mapping.TryGetValue("SKEY", out key) || !IsValidKey(key)) continue;
                var definition = ComponentCatalog.ComponentTypes.FirstOrDefault(delegate(ComponentType candidate) { return candidate.Name == typeName; });
                PlaceholderEndType unused;
                // Only catalog types with built-in keys count, and only keys that neither match
                // exactly nor resolve through a placeholder with a known end type.
                if (definition != null && definition.PossibleSKeys.Count > 0 && Resolve(definition, key, out unused) == null) found.Add(Tuple.Create(definition.Name, key));
            }
            // With nothing new found, the file is not touched at all.
            if (found.Count == 0) return;
            bool changed = Update(delegate(Dictionary<string,List<string>> entries) { foreach (var entry in found) AddEntry(entries, entry.Item1, entry.Item2); });
            Logger.Write("Custom SKEYs adopted from the document: " + found.Count + ". Saved=" + changed + '.', changed ? LogLevel.Info : LogLevel.Warning);
        }
        private static void AddEntry(Dictionary<string,List<string>> entries,string type,string key)
        {
            List<string> values;
            if (!entries.TryGetValue(type, out values)) entries[type] = values = new List<string>();
            // Duplicates are skipped, so adding a key that is already stored leaves the list
            // unchanged.
            if (!values.Contains(key)) values.Add(key);
        }
        private static bool Update(Action<Dictionary<string,List<string>>> change)
        {
            Dictionary<string,List<string>> merged = null;
            bool changed = FileManager.Instance.UpdateFile(FilePath, delegate(string current)
            {
                // The callback works on the file's current content, so entries written since Load
                // are kept.
                if (!TryParse(current, out merged))
                {
                    // An unreadable file is first kept aside. If no backup can be made, the
                    // callback throws instead of returning new content.
                    string backup = FileManager.Instance.BackupUnreadableFile(FilePath);
                    if (backup == null) throw new IOException("The unreadable custom SKEY file could not be backed up.");
                    Logger.Write("Custom SKEY file was unreadable and was kept as '" + Path.GetFileName(backup) + "'.", LogLevel.Error);
                    // Without a readable file, the in-memory entries become the starting point.
                    merged = Copy(_entries);
                }
                change(merged);
                // Types and keys are written in ordinal order, so the file content does not depend
                // on insertion order.
                return JsonConvert.SerializeObject(merged.OrderBy(delegate(KeyValuePair<string,List<string>> entry) { return entry.Key; }, StringComparer.Ordinal).ToDictionary(
                    delegate(KeyValuePair<string,List<string>> entry) { return entry.Key; },
                    delegate(KeyValuePair<string,List<string>> entry) { return entry.Value.OrderBy(delegate(string key) { return key; }, StringComparer.Ordinal).ToList(); }), Formatting.Indented);
            });
            // When nothing was saved, the change is still applied to a copy of the in-memory
            // entries, so this session sees it.
            if (!changed || merged == null) { merged = Copy(_entries); change(merged); }
            SetEntries(merged);
            return changed;
        }
        private static bool TryParse(string json,out Dictionary<string,List<string>> entries)
        {
            entries = new Dictionary<string,List<string>>(StringComparer.Ordinal);
            // Empty or whitespace content counts as a valid empty catalog, not as a parse error.
            if (string.IsNullOrWhiteSpace(json)) return true;
            // A JSON null result also gives an empty catalog. The copy drops types whose list is
            // null.
            try { var parsed = JsonConvert.DeserializeObject<Dictionary<string,List<string>>>(json); if (parsed != null) entries = Copy(parsed); return true; }
            catch (JsonException exception) { Logger.WriteException("Parse custom SKEYs", exception); return false; }
        }
        private static Dictionary<string,List<string>> Copy(Dictionary<string,List<string>> source)
        {
            return source.Where(delegate(KeyValuePair<string,List<string>> entry) { return entry.Value != null; })
                .ToDictionary(
                    delegate(KeyValuePair<string,List<string>> entry) { return entry.Key; },
                    delegate(KeyValuePair<string,List<string>> entry) { return entry.Value.ToList(); }, StringComparer.Ordinal);
        }
        private static void SetEntries(Dictionary<string,List<string>> entries)
        {
            _entries = entries;
            _custom = entries.ToDictionary(
                delegate(KeyValuePair<string,List<string>> entry) { return entry.Key; },
                delegate(KeyValuePair<string,List<string>> entry)
                {
                    // A type name missing from the catalog has no built-in list, so all of its
                    // valid keys are kept.
                    var catalog = ComponentCatalog.ComponentTypes.FirstOrDefault(delegate(ComponentType type) { return type.Name == entry.Key; })?.PossibleSKeys;
                    // Keys that duplicate a built-in key are hidden here but stay in _entries and
                    // in the file.
                    return entry.Value.Where(delegate(string key) { return IsValidKey(key) && (catalog == null || !catalog.Any(delegate(SKey sKey) { return sKey.Key == key; })); })
                        .Distinct(StringComparer.Ordinal).OrderBy(delegate(string key) { return key; }, StringComparer.Ordinal).Select(delegate(string key) { return SKey.CreateCustom(key); }).ToList();
                }, StringComparer.Ordinal);
        }
    }
}
