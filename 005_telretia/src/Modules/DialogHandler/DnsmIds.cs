/*
 * Loads saved dialog answers from the [DNSM] section of the user's Revit.ini once per process and
 * serves case-insensitive lookups by id. The first lookup calls EnsureInitialized, which builds
 * the path from the application data folder and Globals.RevitVersionNumber; LoadAnswersFromIniFile
 * then fills the shared dictionary that every later lookup reads.
 */
using telretia.Core;
using System;
using System.Collections.Generic;
using System.IO;

namespace telretia.Modules.DialogHandler
{
    internal static class DnsmIds
    {
        private static readonly object _lock = new object();
        /// <summary>
        /// Created only inside the lock. It stays empty when the version is blank or the file is
        /// missing, and keeps only the pairs parsed before a read error.
        /// </summary>
        private static Dictionary<string, string> _answers;
        /// <summary>
        /// Set true on every exit path, failures included, so loading is attempted once and later
        /// lookups never retry.
        /// </summary>
        private static bool _initialized;

        internal static bool Contains(string id)
        {
            return TryGetAnswer(id, out _);
        }

        /// <summary>
        /// A blank id returns false with answer null. Otherwise the answer is the raw text after
        /// '=': "Foo = 1" in the file gives "1" for both "Foo" and "foo".
        /// </summary>
        internal static bool TryGetAnswer(string id, out string answer)
        {
            EnsureInitialized();
            answer = null;
            return !string.IsNullOrWhiteSpace(id) && _answers.TryGetValue(id, out answer);
        }

        private static void EnsureInitialized()
        {
            if (_initialized) return;

            lock (_lock)
            {
                // This second check stops two threads that both passed the first check from
                // loading twice.
                if (_initialized) return;

                _answers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

                var revitVersion = Globals.RevitVersionNumber;
                if (string.IsNullOrWhiteSpace(revitVersion))
                {
                    Logger.Write(
                        "DNSM ids could not be initialized because the Revit version number is empty."
                        , LogLevel.Warning);
                    _initialized = true;
                    return;
                }

                var appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                var revitIniPath = Path.Combine(
                    appData, "Autodesk", "Revit", "Autodesk Revit " + revitVersion, "Revit.ini");

                // Any read error is logged and swallowed, and the loader is still marked
                // initialized.
                try
                {
                    if (!File.Exists(revitIniPath))
                    {
                        Logger.Write($"Revit.ini was not found: {revitIniPath}"
                            , LogLevel.Debug);
                        _initialized = true;
                        return;
                    }

                    LoadAnswersFromIniFile(revitIniPath);
                    Logger.Write(
                        $"Loaded {_answers.Count} DNSM id(s) from Revit.ini."
                        , LogLevel.Debug);
                }
                catch (Exception ex)
                {
                    Logger.Write(ex, LogLevel.Warning);
                }

                _initialized = true;
            }
        }

        /// <summary>
        /// Trims each line and skips blanks and lines starting with ';'. Any bracketed line
        /// switches sections, and only pairs inside [DNSM] are kept, with the header matched
        /// case-insensitively.
        /// </summary>
        private static void LoadAnswersFromIniFile(string iniFilePath)
        {
            using (var reader = new StreamReader(iniFilePath))
            {
                string line;
                bool inDnsmSection = false;

                while ((line = reader.ReadLine()) != null)
                {
                    line = line.Trim();
                    if (string.IsNullOrEmpty(line) || line.StartsWith(";")) continue;

                    if (line.StartsWith("[") && line.EndsWith("]"))
                    {
                        inDnsmSection = line.Equals("[DNSM]", StringComparison.OrdinalIgnoreCase);
                    }
                    else if (inDnsmSection)
                    {
                        var separatorIndex = line.IndexOf('=');
                        // An index above zero requires text before '=', so lines like "=x" or
                        // lines without '=' are ignored.
                        if (separatorIndex > 0)
                        {
                            var key = line.Substring(0, separatorIndex).Trim();
                            if (!string.IsNullOrWhiteSpace(key))
                            {
                                var value = line.Substring(separatorIndex + 1).Trim();
                                _answers[key] = value; // Handles duplicates by overwriting with the last one
                            }
                        }
                    }
                }
            }
        }
    }
}
