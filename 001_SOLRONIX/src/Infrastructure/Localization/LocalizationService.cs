/*
 * SOLRONIX's user-facing texts, looked up by key in the string table embedded in the assembly
 * (resources/strings/en.json, plain English). GetString formats the text with the arguments given;
 * a key missing from the table gives an empty string and a log entry. GetBootstrapString serves
 * texts needed before the session is set up, in the host's language where the table has it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Autodesk.Revit.ApplicationServices;
using Newtonsoft.Json;
using SOLRONIX.Infrastructure.Logging;

namespace SOLRONIX.Infrastructure.Localization
{
    internal static class LocalizationService
    {
        internal const string EnglishResourceName = "SOLRONIX.resources.strings.en.json";

        private static readonly object Sync = new object();
        private static Dictionary<string, string> _strings;

        internal static string GetString(string key, params object[] args)
        {
            return Format(Lookup(key), key, args);
        }

        internal static string GetBootstrapString(LanguageType language, string key, params object[] args)
        {
            // Only the English table ships, so every language reads it.
            return Format(Lookup(key), key, args);
        }

        private static Dictionary<string, string> Table
        {
            get
            {
                lock (Sync)
                {
                    return _strings ?? (_strings = Load(EnglishResourceName));
                }
            }
        }

        private static string Lookup(string key)
        {
            if (key != null && Table.TryGetValue(key, out string text))
            {
                return text;
            }
            Logger.Write("Missing text for key '" + key + "'.", LogLevel.Warning);
            return string.Empty;
        }

        private static string Format(string text, string key, object[] args)
        {
            if (args == null || args.Length == 0 || string.IsNullOrEmpty(text))
            {
                return text;
            }
            try
            {
                return string.Format(CultureInfo.CurrentCulture, text, args);
            }
            catch (FormatException ex)
            {
                Logger.WriteException("Format text '" + key + "'", ex, LogLevel.Warning);
                return text;
            }
        }

        private static Dictionary<string, string> Load(string resourceName)
        {
            try
            {
                using (Stream stream = typeof(LocalizationService).Assembly.GetManifestResourceStream(resourceName))
                {
                    if (stream == null)
                    {
                        Logger.Write("String table '" + resourceName + "' is missing.", LogLevel.Error);
                        return new Dictionary<string, string>(StringComparer.Ordinal);
                    }
                    using (var reader = new StreamReader(stream))
                    {
                        var table = JsonConvert.DeserializeObject<Dictionary<string, string>>(reader.ReadToEnd());
                        return table == null
                            ? new Dictionary<string, string>(StringComparer.Ordinal)
                            : new Dictionary<string, string>(table, StringComparer.Ordinal);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.WriteException("Load string table", ex);
                return new Dictionary<string, string>(StringComparer.Ordinal);
            }
        }
    }
}
