/*
 * Stores the personal tool catalog as one JSON settings value, plus content-addressed script and
 * icon files. Every write runs through Change, which parses and checks the stored text, applies
 * the edit, then serializes and checks the result again. Save, Move and Remove compare revisions
 * inside that update, so an edit based on a stale copy fails with a conflict instead of
 * overwriting newer data. Asset files are named by their SHA-256 digest and rehashed whenever they
 * are read or reused.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using telretia.Core;
using telretia.Core.Helper;
using telretia.Core.Settings;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace telretia.Modules.DynamoVault
{
    /// <summary>Persists personal Dynamo tools atomically with caller conflict checks.</summary>
    internal sealed class PersonalToolStore
    {
        private string Root => Path.Combine(Globals.AddinSettingsDirectory, "DynamoVault", "Assets");

        internal List<PersonalTool> Read() => Parse(Core.Settings.Settings.ReadPersistedValue(Core.Settings.Settings.DynamoVaultTools)).Tools;

        /// <summary>
        /// Empty or missing text yields an empty catalog. Anything else must pass both the raw JSON
        /// checks and the checks on the typed objects, or CatalogInvalid is thrown.
        /// </summary>
        private static PersonalToolCatalog Parse(string json)
        {
            if (string.IsNullOrEmpty(json)) return new PersonalToolCatalog();
            var root = JObject.Parse(json);
            if (root.Value<int?>("Version") != 1 || !(root["Tools"] is JArray) || !(root["Removed"] is JObject))
                throw new PersonalToolException("DynamoVault.Tools.CatalogInvalid");
            // Token types are checked before deserializing, so a wrong type reports CatalogInvalid
            // rather than a serializer error. Id, Revision, Name, GraphHash, Projects, Families
            // and Values are required; the other fields are checked only when present.
            foreach (JToken token in ((JArray)root["Tools"]))
            {
                var tool = token as JObject;
                if (tool == null || new[] { "Id", "Revision", "Name", "GraphHash" }.Any(key =>
                    { var value = tool[key]; return value == null || value.Type != JTokenType.String; })
                    || tool["Projects"]?.Type != JTokenType.Boolean || tool["Families"]?.Type != JTokenType.Boolean
                    || !(tool["Values"] is JArray) || (tool["Enabled"] != null && tool["Enabled"].Type != JTokenType.Boolean)
                    || (tool["PanelName"] != null && tool["PanelName"].Type != JTokenType.String)
                    || (tool["ShowInputWindow"] != null && tool["ShowInputWindow"].Type != JTokenType.Boolean)
                    || (tool["WatchOutput"] != null && tool["WatchOutput"].Type != JTokenType.Integer))
                    throw new PersonalToolException("DynamoVault.Tools.CatalogInvalid");
            }
            var catalog = root.ToObject<PersonalToolCatalog>();
            // Ids must also be unique ignoring case.
            if (catalog == null || catalog.Version != 1 || catalog.Tools == null || catalog.Removed == null
                || catalog.Tools.Any(x => x == null || !IsId(x.Id) || !IsId(x.Revision) || !IsValidName(x.Name)
                || !IsValidPanelName(x.PanelName)
                    || !Enum.IsDefined(typeof(PersonalToolWatchOutput), x.WatchOutput)
                    || !IsHash(x.GraphHash) || (x.IconHash != null && !IsHash(x.IconHash)) || (!x.Projects && !x.Families)
                    || x.Values == null)
                || catalog.Tools.Select(x => x.Id).Distinct(StringComparer.OrdinalIgnoreCase).Count() != catalog.Tools.Count)
                throw new PersonalToolException("DynamoVault.Tools.CatalogInvalid");
            return catalog;
        }

        internal void Change(Action<PersonalToolCatalog> change)
        {
            Core.Settings.Settings.UpdatePersistedValue(
                Core.Settings.Settings.DynamoVaultTools,
                json =>
                {
                    var catalog = Parse(json);
                    change(catalog);
                    var changed = JsonConvert.SerializeObject(catalog, Formatting.None);
                    // Parsing the new text again makes an edit that leaves the catalog invalid
                    // throw inside the update callback instead of returning that text.
                    Parse(changed);
                    return changed;
                });
        }

        internal PersonalTool Save(PersonalTool tool, PersonalTool expected)
        {
            // The new revision is written onto the passed tool before the update runs.
            tool.Revision = Guid.NewGuid().ToString("N");
            Change(catalog =>
            {
                // For a new tool, expected is null and passes only when no tool holds that id.
                RequireCurrent(catalog, tool.Id, expected);
                var index = catalog.Tools.FindIndex(x => x.Id == tool.Id);
                if (index < 0) catalog.Tools.Add(tool); else catalog.Tools[index] = tool;
                catalog.Removed.Remove(tool.Id);
            });
            Logger.Write($"Personal Dynamo tool saved. ToolId: {tool.Id}.");
            return tool;
        }

        internal void SetEnabled(PersonalTool tool, bool enabled)
        {
            var changed = Copy(tool);
            changed.Enabled = enabled;
            Save(changed, tool);
        }

        /// <summary>Moves within the loaded order, rejecting a changed stored order.</summary>
        internal void Move(PersonalTool tool, int direction, IReadOnlyList<string> expectedOrder)
        {
            // Only single steps up or down are accepted.
            if (direction != -1 && direction != 1)
                throw new ArgumentOutOfRangeException(nameof(direction));
            Change(catalog =>
            {
                RequireCurrent(catalog, tool.Id, tool);
                // The whole stored id order must match what the caller loaded, not just this
                // tool's revision.
                if (!catalog.Tools.Select(item => item.Id).SequenceEqual(expectedOrder))
                    throw new PersonalToolException("DynamoVault.Tools.Conflict", tool.Name);
                var index = catalog.Tools.FindIndex(item => item.Id == tool.Id);
                var target = index + direction;
                // Moving past either end leaves the order as it is; for example index 0 with
                // direction -1 gives target -1.
                if (target < 0 || target >= catalog.Tools.Count) return;
                var moved = catalog.Tools[index];
                catalog.Tools.RemoveAt(index);
                catalog.Tools.Insert(target, moved);
            });
            Logger.Write($"Personal Dynamo tool order saved. ToolId: {tool.Id}.");
        }

        internal void Remove(PersonalTool tool) => Remove(new[] { tool });

        internal void Remove(IReadOnlyList<PersonalTool> tools)
        {
            Change(catalog =>
            {
                // Every revision is checked before anything is removed, so one conflict rejects
                // the whole batch.
                foreach (var expected in tools) RequireCurrent(catalog, expected.Id, expected);
                foreach (var tool in tools)
                {
                    catalog.Tools.RemoveAll(item => item.Id == tool.Id);
                    catalog.Removed.Remove(tool.Id);
                }
            });
            Logger.Write($"Personal Dynamo tools removed. Count: {tools.Count}.");
        }

        internal static void RequireCurrent(PersonalToolCatalog catalog, string id, PersonalTool expected)
        {
            var current = catalog.Tools.FirstOrDefault(x => x.Id == id);
            // Null revisions compare equal, so a missing tool matches a null expected. A tool that
            // was deleted, or saved again since expected was loaded, throws Conflict.
            if (current?.Revision != expected?.Revision) throw new PersonalToolException("DynamoVault.Tools.Conflict", expected?.Name ?? id);
        }

        internal string PutGraph(string json) { return Put(Encoding.UTF8.GetBytes(json), ".dyn"); }
        internal string PutIcon(byte[] png) { return png == null ? null : Put(png, ".png"); }

        /// <summary>
        /// Returns the digest used as the file name. Identical bytes reuse one file, and the lock
        /// file serializes writers of the same asset.
        /// </summary>
        private string Put(byte[] bytes, string extension)
        {
            var hash = Hash(bytes);
            var path = Path.Combine(Root, hash + extension);
            TextFileHelper.UpdateFileAtomically(path + ".lock", _ =>
            {
                if (File.Exists(path))
                {
                    // An existing file is reused only if its content still hashes to its name.
                    if (Hash(File.ReadAllBytes(path)) != hash) throw new PersonalToolException("DynamoVault.Tools.AssetInvalid");
                }
                else TextFileHelper.WriteBytesAtomically(path, bytes, overwriteIfExist: false);
                return null;
            }, null);
            return hash;
        }

        internal string Graph(PersonalTool tool) { return TextFileHelper.DecodeUtf8Strictly(Asset(tool.GraphHash, ".dyn")); }
        internal byte[] Icon(PersonalTool tool) { return tool.IconHash == null ? null : Asset(tool.IconHash, ".png"); }

        private byte[] Asset(string hash, string extension)
        {
            // Only a 64-character hex name is ever combined into the path.
            if (!IsHash(hash)) throw new PersonalToolException("DynamoVault.Tools.AssetInvalid");
            var data = File.ReadAllBytes(Path.Combine(Root, hash + extension));
            // The bytes read are rehashed, so a file changed on disk fails with AssetInvalid.
            if (Hash(data) != hash) throw new PersonalToolException("DynamoVault.Tools.AssetInvalid");
            return data;
        }

        /// <summary>
        /// A deep copy made by a JSON round trip, so edits leave the loaded instance unchanged.
        /// </summary>
        internal static PersonalTool Copy(PersonalTool tool) { return JsonConvert.DeserializeObject<PersonalTool>(JsonConvert.SerializeObject(tool)); }
        /// <summary>
        /// Allows carriage return and line feed but no other control characters; at most 120
        /// characters.
        /// </summary>
        internal static bool IsValidName(string name) { return !string.IsNullOrWhiteSpace(name) && name.Length <= 120 && !name.Any(character => char.IsControl(character) && character != '\r' && character != '\n'); }
        /// <summary>
        /// Unlike a tool name, an empty panel name is allowed, but angle brackets are not.
        /// </summary>
        internal static bool IsValidPanelName(string name) { return name != null && name.Length <= 120 && !name.Any(character => char.IsControl(character) || character == '<' || character == '>'); }
        /// <summary>
        /// The round-trip comparison also rejects uppercase text, since the "N" format writes
        /// lowercase hex.
        /// </summary>
        internal static bool IsId(string value) { return value?.Length == 32 && Guid.TryParseExact(value, "N", out var guid) && value == guid.ToString("N"); }
        internal static bool IsHash(string value) { return value?.Length == 64 && value.All(c => (c >= '0' && c <= '9') || (c >= 'a' && c <= 'f')); }
        /// <summary>
        /// Produces 64 lowercase hex characters, the form IsHash accepts.
        /// </summary>
        internal static string Hash(byte[] bytes) { using (var sha256 = SHA256.Create()) return string.Concat(sha256.ComputeHash(bytes).Select(x => x.ToString("x2"))); }
    }
}
