/*
 * Persists per-document comparison settings as one indented UTF-8 JSON file in the module
 * directory. Load and Save both resolve the path through GetFilePath, which throws when that
 * directory is unset. Each method catches that throw and any I/O or JSON failure, logs a warning,
 * and then returns an empty map or leaves the file unwritten. Save replaces the whole file, so
 * callers must pass every document's settings, not just the changed ones.
 */
namespace telretia.Modules.DocumentEditHistory
{
    internal static class DocumentEditHistoryCompareSettingsStorage
    {
        private const string FileName = "compare_settings.json";

        internal static System.Collections.Generic.Dictionary<string, DocumentEditHistoryCompareSettings> Load()
        {
            // The ordinal comparer makes keys case-sensitive. The deserialized dictionary's
            // comparer is not carried over, because entries are copied into this one.
            var result = new System.Collections.Generic.Dictionary<string, DocumentEditHistoryCompareSettings>(System.StringComparer.Ordinal);

            try
            {
                var filePath = GetFilePath();
                if (!System.IO.File.Exists(filePath))
                {
                    return result;
                }

                var json = System.IO.File.ReadAllText(filePath, System.Text.Encoding.UTF8);
                if (string.IsNullOrWhiteSpace(json))
                {
                    return result;
                }

                var loaded = Newtonsoft.Json.JsonConvert
                    .DeserializeObject<System.Collections.Generic.Dictionary<string, DocumentEditHistoryCompareSettings>>(json);
                if (loaded == null)
                {
                    return result;
                }

                foreach (var entry in loaded)
                {
                    // Blank keys and null values are dropped, so a file holding {"": {...}, "a":
                    // null} loads as an empty map.
                    if (string.IsNullOrWhiteSpace(entry.Key) || entry.Value == null)
                    {
                        continue;
                    }

                    result[entry.Key] = entry.Value;
                }
            }
            catch (System.Exception ex)
            {
                telretia.Core.Logger.Write(ex, telretia.Core.LogLevel.Warning);
            }

            return result;
        }

        internal static void Save(
            System.Collections.Generic.IReadOnlyDictionary<string, DocumentEditHistoryCompareSettings> settingsByDocumentKey)
        {
            if (settingsByDocumentKey == null)
            {
                return;
            }

            try
            {
                // Creates the folder when it is absent, so a first save does not fail on a missing
                // directory.
                System.IO.Directory.CreateDirectory(telretia.Core.Globals.ModuleDirectory_DocumentEditHistory);
                var json = Newtonsoft.Json.JsonConvert.SerializeObject(settingsByDocumentKey, Newtonsoft.Json.Formatting.Indented);
                System.IO.File.WriteAllText(GetFilePath(), json, System.Text.Encoding.UTF8);
            }
            catch (System.Exception ex)
            {
                telretia.Core.Logger.Write(ex, telretia.Core.LogLevel.Warning);
            }
        }

        private static string GetFilePath()
        {
            if (string.IsNullOrWhiteSpace(telretia.Core.Globals.ModuleDirectory_DocumentEditHistory))
            {
                throw new System.InvalidOperationException("The document edit history module directory is not initialized.");
            }

            return System.IO.Path.Combine(telretia.Core.Globals.ModuleDirectory_DocumentEditHistory, FileName);
        }
    }
}
