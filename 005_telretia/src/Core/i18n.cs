/*
 * Loads translated interface texts for the host language from embedded .resources files into
 * per-language dictionaries, keeping English_USA as the fallback. Initialize picks the language
 * from Globals.RevitLanguage and points the current cache at its dictionary. Each lookup tries the
 * current language, then English_USA, then returns a marker. Found texts pass through
 * FormatStringSafely, which turns line-break tokens into newlines and returns a marker instead of
 * throwing on placeholder or argument errors. If Initialize has not run, the first lookup falls
 * back to English_USA alone.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Resources;
using System;
using System.IO;
using System.Collections;
using System.Diagnostics;

namespace telretia.Core
{
  /// <summary>
  /// Lightweight runtime localization facade backed by embedded .resources files.
  /// Keys are flat strings (e.g. "Common.Ok", "dialog.title").
  /// Format strings support "{0}" and own notation "/n".
  /// Error-Handling:
  /// - Missing key → Placeholder is displayed ("[Key]")
  /// - Wrong Format strings → i18n - Bad PL, Missing or Extra args
  /// - Missing resource file → Fallback to English_USA
  /// </summary>
  [DebuggerStepThrough]
  internal static class i18n
  {
    // --- Settings ---
    static readonly string _languageResourceBaseName = "telretia.Core.i18n.Languages.strings_";

    /// <summary>
    /// Every read or write of the static state below happens inside a lock on this object.
    /// </summary>
    static readonly object _lock = new();
    /// <summary>
    /// Maps a language name to its key-to-text table; after Initialize succeeds, English_USA is
    /// always present.
    /// </summary>
    static readonly Dictionary<string, Dictionary<string, string>> _translations = new();
    static string _currentLanguage = "English_USA";
    /// <summary>
    /// Always points at one of the tables in _translations once initialized, so it is never a
    /// separate copy.
    /// </summary>
    static Dictionary<string, string> _currentTranslationCache = new();
    static bool _initialized = false;

    // --- Public API ---
    internal static void Initialize()
    {
      lock (_lock)
      {
        string wantedLanguage = Globals.RevitLanguage.ToString();
        // For example, the language English_USA maps to the resource
        // telretia.Core.i18n.Languages.strings_English_USA.resources; an unknown language maps straight
        // to the fallback.
        _currentLanguage = ResourceExists(_languageResourceBaseName + wantedLanguage + ".resources") ? wantedLanguage : "English_USA";
        // Ensure fallback is loaded exactly once.
        if (!_translations.ContainsKey("English_USA"))
        {
          // LoadEmbeddedLanguage logs its own errors and throws nothing, so success is judged only
          // by whether the entry now exists.
          LoadEmbeddedLanguage("English_USA");
          if (_translations.ContainsKey("English_USA"))
          {
            Logger.Write("Loaded 'English_USA' as fallback language", LogLevel.Info);
          }
          else
          {
            Logger.Write("Fallback language 'English_USA' could not be loaded", LogLevel.Error);
            throw new InvalidOperationException("Fallback language resource 'English_USA' was not found or could not be loaded.");
          }
        }
        // Load current language if needed
        if (_currentLanguage != "English_USA" && !_translations.ContainsKey(_currentLanguage))
        {
          // If loading fails, no entry is added, and the lookup below falls back.
          LoadEmbeddedLanguage(_currentLanguage);
        }
        // Set current translations (fallback if needed)
        if (!_translations.TryGetValue(_currentLanguage, out _currentTranslationCache))
        {
          // The failed TryGetValue above set the cache to null, so this second call must assign it
          // again.
          if (_translations.TryGetValue("English_USA", out _currentTranslationCache))
          {
            Logger.Write("Using 'English_USA' as fallback language", LogLevel.Info);
          }
          else
          {
            Logger.Write("No valid language resource is available", LogLevel.Error);
            // Throwing here leaves _initialized unchanged, so a later lookup still runs the lazy
            // English_USA setup.
            throw new InvalidOperationException("No valid language resource is available.");
          }
        }
        else
        {
          Logger.Write("Language '" + _currentLanguage + "' loaded and in use", LogLevel.Info);
        }
        _initialized = true;
      }
    }

    internal static string GetString(string key, params object[]? args)
    {
      // An empty translation counts as missing here, so the lookup moves on to the fallback and
      // then to the "[key]" marker.
      return GetStringInternal(key, allowEmpty: false, args);
    }

    internal static string GetOptionalString(string key, params object[]? args)
    {
      // An empty translation is accepted, and a key missing in both languages gives an empty
      // string without a log entry.
      return GetStringInternal(key, allowEmpty: true, args);
    }

    internal static string GetFormatString(string key)
    {
      // With null args, placeholders stay as they are; only the line-break tokens are replaced.
      return GetStringInternal(key, allowEmpty: false, null);
    }

    static string GetStringInternal(string key, bool allowEmpty, object[]? args)
    {
      lock (_lock)
      {
        // A lookup before Initialize leaves the add-in on English_USA until Initialize is called.
        EnsureInitialized();
        // Try current language
        if (_currentTranslationCache.TryGetValue(key, out var value))
        {
          if (allowEmpty || !string.IsNullOrEmpty(value))
          {
            return FormatStringSafely(value, args);
          }
        }
        // Try fallback language (English_USA)
        if (_translations["English_USA"].TryGetValue(key, out value))
        {
          if (allowEmpty || !string.IsNullOrEmpty(value))
          {
            return FormatStringSafely(value, args);
          }
        }
        // Reaching this point means the key is missing or empty in both the current language and
        // English_USA.
        if (allowEmpty)
        {
          return string.Empty;
        }
        Logger.Write("Translation key not found: " + key, LogLevel.Warning);
        // For example, the missing key "Common.Ok" is shown as "[Common.Ok]".
        return "[" + key + "]";
      }
    }

    static void EnsureInitialized()
    {
      if (!_initialized)
      {
        if (!_translations.ContainsKey("English_USA"))
        {
          LoadEmbeddedLanguage("English_USA");
        }
        _currentLanguage = "English_USA";
        _currentTranslationCache = _translations["English_USA"];
        _initialized = true;
        Logger.Write("i18n: Lazy initialization - Fallback language 'English_USA' loaded", LogLevel.Info);
      }
    }

    static string FormatStringSafely(string format, object[]? args)
    {
      try
      {
        // Tokens are replaced before the placeholder scan, so the text that is checked is the same
        // text that gets formatted.
        format = NormalizeLineBreakTokens(format);

        if (args is null)
          return format;

        // Repeated indexes count once: "{0} of {0}" gives the set {0} and needs exactly one
        // argument.
        var placeholders = GetUniquePlaceholderIndexes(format);

        if (placeholders.Count == 0)
          return format; // no {x} → nothing to do

        // Indexes must run from 0 with no gaps; for example, {0} and {2} give max 2 against count
        // minus one of 1, which returns "i18n - Bad PL: 0,2".
        if (!placeholders.Contains(0) || placeholders.Max() != placeholders.Count - 1)
        {
          Logger.Write("Format string error: inconsistent placeholders: " + string.Join(",", placeholders), LogLevel.Warning);
          return "i18n - Bad PL: " + string.Join(",", placeholders);
        }

        if (args.Length < placeholders.Count)
        {
          Logger.Write("Format string error: missing arguments for '" + format + "'", LogLevel.Warning);
          // For example, a text with {0} and {1} and a single argument returns "i18n - Missing 1
          // arg(s)".
          return "i18n - Missing " + (placeholders.Count - args.Length) + " arg(s)";
        }

        if (args.Length > placeholders.Count)
        {
          Logger.Write("Format string error: extra arguments for '" + format + "'", LogLevel.Warning);
          return "i18n - Extra " + (args.Length - placeholders.Count) + " arg(s)";
        }

        // Any exception thrown by string.Format, such as one for unmatched braces, is caught below
        // and shown as a marker.
        return string.Format(format, args);
      }
      catch (Exception ex)
      {
        Logger.Write("Localized text formatting failed; a format error marker will be displayed.", LogLevel.Error);
        Logger.Write(ex, LogLevel.Error);
        return "i18n - Format Err";
      }
    }

    static string NormalizeLineBreakTokens(string? value)
    {
      if (string.IsNullOrEmpty(value))
        return string.Empty;

      // The backslash sequences are literal two-character tokens; "\r\n" is replaced first, so the
      // pair becomes one newline and not two.
      return value
        .Replace("\\r\\n", Environment.NewLine)
        .Replace("\\n", Environment.NewLine)
        .Replace("\\r", Environment.NewLine)
        .Replace("/n", Environment.NewLine);
    }


    static HashSet<int> GetUniquePlaceholderIndexes(string format)
    {
      // Only plain {n} tokens match; forms such as {0:N2} or {0,5} are not counted, but
      // string.Format still fills them.
      MatchCollection matches = Regex.Matches(format, @"\{(\d+)\}");
      HashSet<int> indexes = new();

      foreach (Match match in matches)
      {
        if (int.TryParse(match.Groups[1].Value, out int idx))
          indexes.Add(idx);
      }

      return indexes;
    }

    // --- Loading Logic ---
    static bool ResourceExists(string resourceName)
    {
      Assembly assembly = Assembly.GetExecutingAssembly();
      // The resource name must match exactly, including case.
      return assembly.GetManifestResourceNames().Contains(resourceName);
    }

    static void LoadEmbeddedLanguage(string language)
    {
      try
      {
        string resourceName = _languageResourceBaseName + language + ".resources";
        Assembly assembly = Assembly.GetExecutingAssembly();
        using (Stream? stream = assembly.GetManifestResourceStream(resourceName))
        {
          if (stream == null)
          {
            Logger.Write("Language not found: " + language, LogLevel.Warning);
            return;
          }
          using (ResourceReader reader = new ResourceReader(stream))
          {
            Dictionary<string, string> dict = new();
            foreach (DictionaryEntry entry in reader)
            {
              // A key or value that is not a string makes the cast throw; the catch then drops the
              // whole language, because the table is stored only after the loop ends.
              dict[(string)entry.Key] = (string)entry.Value;
            }
            // Replaces any table already stored for this language.
            _translations[language] = dict;
          }
        }
      }
      catch (Exception ex)
      {
        Logger.Write("Language resource loading failed. Language: '" + language + "'.", LogLevel.Error);
        Logger.Write(ex, LogLevel.Error);
      }
    }
  }
}
