/*
 * Reads and writes the start page's JSON lists. Every read passes through Parse and then
 * StartPagePaths.Map, and blank content becomes an empty list or null. Every change is a
 * read-modify-write callback given to TextFileHelper.UpdateFileAtomically (or
 * Settings.UpdatePersistedValue for folders). Each callback parses the current text, changes the
 * list in place and returns the new JSON. Recent and favourite files are kept per version number,
 * while history and links are shared by all versions. AddRecent also appends to the history, and
 * the first history read seeds the history from every version's recent files.
 */
using Newtonsoft.Json;
using System.Collections.Generic;
using System.IO;
using telretia.Core;
using telretia.Core.Helper;
using telretia.Core.Settings;
using System;
using System.Linq;

namespace telretia.Modules.StartPage
{
    /// <summary>
    /// Matches compares only Path, ordinal and case-insensitive, so Name and Load are ignored. Load
    /// starts as true, so JSON without a Load property deserializes as true.
    /// </summary>
    internal sealed class StartPageLink
    {
        public string Name { get; set; }
        public string Path { get; set; }
        public bool Load { get; set; } = true;

        internal bool Matches(StartPageLink other) => string.Equals(Path, other.Path, System.StringComparison.OrdinalIgnoreCase);
    }

    internal static class StartPageStore
    {
        internal static readonly string[] Extensions = { ".rvt", ".rfa", ".rte", ".rft" };
        /// <summary>
        /// AddRecent keeps the newest 40 entries, while UpdateHistory drops openings older than 180
        /// days and then the oldest beyond 1000.
        /// </summary>
        private const int MaxRecent = 40;
        private const int MaxHistory = 1000;
        private static readonly TimeSpan HistoryAge = TimeSpan.FromDays(180);

        /// <summary>
        /// Yields 0 when the version text is not a whole number.
        /// </summary>
        internal static int CurrentVersion => int.TryParse(Globals.RevitVersionNumber, out int version) ? version : 0;
        internal static string Directory => Path.Combine(Globals.AddinSettingsDirectory, "StartPage");
        /// <summary>
        /// The version number is part of the file name, so each version keeps its own recent and
        /// favourite lists, while History.json and Links.json are shared.
        /// </summary>
        private static string RecentPath => Path.Combine(Directory, "Recent-" + Globals.RevitVersionNumber + ".json");
        internal static string FavoritesPath => Path.Combine(Directory, "Favorites-" + Globals.RevitVersionNumber + ".json");
        private static string HistoryPath => Path.Combine(Directory, "History.json");
        internal static string PreviewDirectory => Path.Combine(Directory, "Previews");
        private static string LinksPath => Path.Combine(Directory, "Links.json");

        internal static List<StartPageEntry> ReadRecent()
        {
            return ReadList(RecentPath, "recent files");
        }

        internal static void AddRecent(StartPageEntry entry)
        {
            TextFileHelper.UpdateFileAtomically(RecentPath, current =>
            {
                // An empty or missing file yields an empty list.
                List<StartPageEntry> list = Parse<List<StartPageEntry>>(current)?.Select(StartPagePaths.Map).ToList() ?? new List<StartPageEntry>();
                // Any entry with the same Key is removed first, so reopening a file moves it to
                // the front instead of listing it twice.
                list.RemoveAll(item => item.Key == entry.Key);
                list.Insert(0, entry);
                // Example: with 41 entries after the insert, RemoveRange(40, 1) drops the single
                // oldest one at the end.
                if (list.Count > MaxRecent)
                {
                    list.RemoveRange(MaxRecent, list.Count - MaxRecent);
                }
                return JsonConvert.SerializeObject(list, Formatting.Indented);
            });
            // This is a second atomic update on a different file, run after the recent list is
            // written, so the two files are not changed as one unit.
            UpdateHistory(list => list.Add(Open(entry, DateTime.UtcNow)));
        }

        internal static void RemoveRecent(string key)
        {
            TextFileHelper.UpdateFileAtomically(RecentPath, current =>
            {
                List<StartPageEntry> list = Parse<List<StartPageEntry>>(current)?.Select(StartPagePaths.Map).ToList() ?? new List<StartPageEntry>();
                list.RemoveAll(item => item.Key == key);
                return JsonConvert.SerializeObject(list, Formatting.Indented);
            });
        }

        /// <summary>
        /// Cloud entries are recorded without a Location, only by Key and time.
        /// </summary>
        private static StartPageOpen Open(StartPageEntry entry, DateTime utc)
        {
            return new StartPageOpen
            {
                Key = entry.Key,
                Location = entry.IsCloud ? null : entry.Location,
                Utc = utc
            };
        }

        private static void UpdateHistory(Action<List<StartPageOpen>> change)
        {
            TextFileHelper.UpdateFileAtomically(HistoryPath, current =>
            {
                // With no usable history text, the history is rebuilt from every version's
                // Recent-*.json, each entry stamped with its Modified time or the current time,
                // and ordered oldest first. GetFiles needs the directory to exist, which
                // ReadHistory checks before calling.
                List<StartPageOpen> list = Parse<List<StartPageOpen>>(current)?.Select(StartPagePaths.Map).ToList()
                    ?? System.IO.Directory.GetFiles(Directory, "Recent-*.json")
                        .SelectMany(path => ReadList(path, "recent files"))
                        .Select(entry => Open(entry, entry.Modified?.ToUniversalTime() ?? DateTime.UtcNow))
                        .OrderBy(open => open.Utc)
                        .ToList();
                change(list);
                // The age cut runs after the change, so an opening just added is kept while stale
                // ones go.
                list.RemoveAll(open => DateTime.UtcNow - open.Utc > HistoryAge);
                // The list is oldest first, so removing from index 0 drops the oldest. Example:
                // 1003 openings lose the first 3. History is written without indentation.
                if (list.Count > MaxHistory)
                {
                    list.RemoveRange(0, list.Count - MaxHistory);
                }
                return JsonConvert.SerializeObject(list);
            });
        }

        internal static List<StartPageOpen> ReadHistory()
        {
            try
            {
                // The first read with no history file triggers the seeding through an empty
                // change.
                if (!File.Exists(HistoryPath) && System.IO.Directory.Exists(Directory))
                {
                    UpdateHistory(_ => { });
                }
                return !File.Exists(HistoryPath)
                    ? new List<StartPageOpen>()
                    : Parse<List<StartPageOpen>>(TextFileHelper.ReadTextLocked(HistoryPath))?.Select(StartPagePaths.Map).ToList() ?? new List<StartPageOpen>();
            }
            catch (Exception exception)
            {
                Logger.Write("Start page open history could not be read: " + HistoryPath, LogLevel.Warning);
                Logger.Write(exception, LogLevel.Warning);
                return new List<StartPageOpen>();
            }
        }

        internal static List<StartPageLink> ReadLinks(string key)
        {
            List<StartPageLink> links = null;
            // Returns null, not an empty list, when the file or the key is absent. Unlike
            // ReadList, parse errors are not caught here and reach the caller.
            return File.Exists(LinksPath) && (Parse<Dictionary<string, List<StartPageLink>>>(TextFileHelper.ReadTextLocked(LinksPath))?.TryGetValue(key, out links) ?? false)
                ? links
                : null;
        }

        internal static void SaveLinks(string key, List<StartPageLink> links)
        {
            TextFileHelper.UpdateFileAtomically(LinksPath, current =>
            {
                Dictionary<string, List<StartPageLink>> values = Parse<Dictionary<string, List<StartPageLink>>>(current)
                    ?? new Dictionary<string, List<StartPageLink>>();
                // Replaces the whole list for this key and leaves other keys' lists as they were.
                values[key] = links;
                return JsonConvert.SerializeObject(values, Formatting.Indented);
            });
        }

        internal static List<StartPageEntry> ReadFavorites()
        {
            // The per-version file takes precedence. Without it, the older shared setting is only
            // read, and nothing is written until the first change.
            if (File.Exists(FavoritesPath))
            {
                return ReadList(FavoritesPath, "favorites");
            }

            try
            {
                return Parse<List<StartPageEntry>>(Settings.ReadPersistedValue(Settings.StartPageFavorites))?.Select(StartPagePaths.Map).ToList()
                    ?? new List<StartPageEntry>();
            }
            catch (Exception exception)
            {
                Logger.Write("Shared start page favorites of earlier builds could not be read; they are shown as empty and left unchanged.", LogLevel.Warning);
                Logger.Write(exception, LogLevel.Warning);
                return new List<StartPageEntry>();
            }
        }

        internal static void SetFavorite(StartPageEntry entry, bool favorite)
        {
            ChangeFavorites(list =>
            {
                // Removing before inserting means turning a favourite on moves it to the top, and
                // turning it off removes it.
                list.RemoveAll(item => item.Key == entry.Key);
                if (favorite)
                {
                    list.Insert(0, entry);
                }
            });
        }

        internal static void SetFavoriteColor(string key, string color)
        {
            ChangeFavorites(list =>
            {
                // Every entry with this key is recoloured. If none matches, the file is rewritten
                // unchanged.
                foreach (StartPageEntry entry in list.Where(entry => entry.Key == key))
                {
                    entry.Color = color;
                }
            });
        }

        internal static void ArrangeFavorites(IList<(string Key, int Row)> layout)
        {
            ChangeFavorites(list =>
            {
                // The position in the layout gives both the order and the row. Entries not in the
                // layout keep their Row and sort after the others. OrderBy is stable, so they keep
                // their relative order. Example: list a,b,c with layout (b,1),(a,0) becomes b,a,c
                // with rows 1 and 0.
                List<string> keys = layout.Select(item => item.Key).ToList();
                foreach (StartPageEntry entry in list)
                {
                    int index = keys.IndexOf(entry.Key);
                    if (index >= 0)
                    {
                        entry.Row = layout[index].Row;
                    }
                }
                List<StartPageEntry> ordered = list.OrderBy(entry =>
                {
                    int index = keys.IndexOf(entry.Key);
                    return index < 0 ? int.MaxValue : index;
                }).ToList();
                // The passed list must be changed in place, because ChangeFavorites serializes
                // that same instance after the callback.
                list.Clear();
                list.AddRange(ordered);
            });
        }

        private static void ChangeFavorites(Action<List<StartPageEntry>> change)
        {
            TextFileHelper.UpdateFileAtomically(FavoritesPath, current =>
            {
                // When the favourites file has no content, the older shared setting is the
                // starting point, so the first change copies it into the per-version file.
                List<StartPageEntry> list = Parse<List<StartPageEntry>>(current ?? Settings.ReadPersistedValue(Settings.StartPageFavorites))?.Select(StartPagePaths.Map).ToList() ?? new List<StartPageEntry>();
                change(list);
                return JsonConvert.SerializeObject(list, Formatting.Indented);
            });
        }

        internal static List<string> ReadFolders()
        {
            try
            {
                // Folders live in a persisted setting rather than in the StartPage directory, so
                // they are shared across versions.
                return Parse<List<string>>(Settings.ReadPersistedValue(Settings.StartPageFolders)) ?? new List<string>();
            }
            catch (Exception exception)
            {
                Logger.Write("Start page folder list could not be read; no folders are indexed.", LogLevel.Warning);
                Logger.Write(exception, LogLevel.Warning);
                return new List<string>();
            }
        }

        internal static void ChangeFolders(Action<List<string>> change)
        {
            Settings.UpdatePersistedValue(Settings.StartPageFolders, current =>
            {
                List<string> list = Parse<List<string>>(current) ?? new List<string>();
                change(list);
                // Duplicates differing only in letter case collapse to the first occurrence before
                // saving.
                return JsonConvert.SerializeObject(list.Distinct(System.StringComparer.OrdinalIgnoreCase).ToList());
            });
        }

        internal static List<StartPageEntry> ReadList(string path, string description)
        {
            try
            {
                // A missing file gives an empty list, and a damaged one is logged and also gives
                // an empty list, so one bad file does not stop the page.
                return !File.Exists(path)
                    ? new List<StartPageEntry>()
                    : Parse<List<StartPageEntry>>(TextFileHelper.ReadTextLocked(path))?.Select(StartPagePaths.Map).ToList() ?? new List<StartPageEntry>();
            }
            catch (Exception exception)
            {
                Logger.Write("Start page " + description + " could not be read: " + path, LogLevel.Warning);
                Logger.Write(exception, LogLevel.Warning);
                return new List<StartPageEntry>();
            }
        }

        internal static T Parse<T>(string json) where T : class
        {
            // Null or whitespace text yields null, which callers turn into an empty collection
            // with ??.
            return string.IsNullOrWhiteSpace(json) ? null : JsonConvert.DeserializeObject<T>(json);
        }
    }
}
