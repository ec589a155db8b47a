/*
 * Moves personal tools between users as a zip package with one entry, package.json: who exported
 * it and when, and per tool its definition, graph text and icon (Base64 PNG, null for the standard
 * icon). Import checks every graph and icon before anything is stored, then writes all tools in one
 * store change. A tool whose id is already stored is updated, copied under a new id or skipped as
 * chosen; an update must still match the stored copy the choice was made on.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using Newtonsoft.Json;
using telretia.Core.Helper;

namespace telretia.Modules.DynamoVault
{
    internal sealed class PersonalToolPackage
    {
        private const string EntryName = "package.json";

        public int Version { get; set; } = 1;
        public string ExportedBy { get; set; }
        public string ExportedUtc { get; set; }
        public List<PersonalToolPackageEntry> Tools { get; set; } = new List<PersonalToolPackageEntry>();

        /// <summary>
        /// Characters a file name cannot hold become underscores, so "Walls/Doors" gives
        /// "Walls_Doors.zip".
        /// </summary>
        internal static string SuggestFileName(string name)
        {
            var invalid = Path.GetInvalidFileNameChars();
            var text = new string((name ?? "").Select(c => invalid.Contains(c) ? '_' : c).ToArray()).Trim();
            return (text.Length == 0 ? "DynamoTools" : text) + ".zip";
        }

        internal static void Export(string path, IList<PersonalTool> tools, string user)
        {
            var store = new PersonalToolStore();
            var package = new PersonalToolPackage { ExportedBy = user ?? "", ExportedUtc = DateTime.UtcNow.ToString("O") };
            foreach (var tool in tools)
            {
                var icon = store.Icon(tool);
                package.Tools.Add(new PersonalToolPackageEntry
                {
                    Tool = PersonalToolStore.Copy(tool),
                    Graph = store.Graph(tool),
                    Icon = icon == null ? null : Convert.ToBase64String(icon)
                });
            }
            using (var memory = new MemoryStream())
            {
                using (var zip = new ZipArchive(memory, ZipArchiveMode.Create, true))
                using (var writer = new StreamWriter(zip.CreateEntry(EntryName).Open(), new UTF8Encoding(false)))
                    writer.Write(JsonConvert.SerializeObject(package, Formatting.Indented));
                TextFileHelper.WriteBytesAtomically(path, memory.ToArray(), true);
            }
        }

        internal static PersonalToolPackage Read(string path)
        {
            PersonalToolPackage package;
            using (var zip = new ZipArchive(File.OpenRead(path), ZipArchiveMode.Read))
            {
                var entry = zip.GetEntry(EntryName) ?? throw new PersonalToolException("DynamoVault.Tools.CatalogInvalid");
                using (var stream = entry.Open())
                    package = JsonConvert.DeserializeObject<PersonalToolPackage>(TextFileHelper.ReadTextStrictly(stream));
            }
            // Every entry needs a tool with a valid id and a graph; ids must be unique ignoring case.
            if (package?.Tools == null || package.Version != 1 || package.Tools.Count == 0
                || package.Tools.Any(entry => entry?.Tool == null || !PersonalToolStore.IsId(entry.Tool.Id) || entry.Graph == null)
                || package.Tools.Select(entry => entry.Tool.Id).Distinct(StringComparer.OrdinalIgnoreCase).Count() != package.Tools.Count)
                throw new PersonalToolException("DynamoVault.Tools.CatalogInvalid");
            return package;
        }

        /// <summary>
        /// Returns the number of tools written. Tools without a stored twin in snapshot need no
        /// choice; a missing choice for a conflicting tool skips it.
        /// </summary>
        internal int Import(Dictionary<string, PersonalToolImportChoice> choices, IReadOnlyList<PersonalTool> snapshot)
        {
            var store = new PersonalToolStore();
            var imported = new List<(PersonalTool Tool, PersonalTool Expected)>();
            foreach (var entry in Tools)
            {
                var existing = snapshot.FirstOrDefault(tool => tool.Id == entry.Tool.Id);
                var choice = existing == null ? PersonalToolImportChoice.Update
                    : choices != null && choices.TryGetValue(entry.Tool.Id, out var chosen) ? chosen : PersonalToolImportChoice.Skip;
                if (choice == PersonalToolImportChoice.Skip) continue;
                PersonalToolGraph.ValidateForManagement(entry.Graph);
                var tool = PersonalToolStore.Copy(entry.Tool);
                if (choice == PersonalToolImportChoice.Copy) tool.Id = Guid.NewGuid().ToString("N");
                tool.Revision = Guid.NewGuid().ToString("N");
                tool.GraphHash = store.PutGraph(entry.Graph);
                tool.IconHash = entry.Icon == null ? null : store.PutIcon(RequireIcon(entry.Icon));
                tool.ExportedBy = ExportedBy;
                tool.ExportedUtc = ExportedUtc;
                imported.Add((tool, choice == PersonalToolImportChoice.Update ? existing : null));
            }
            if (imported.Count == 0) return 0;
            store.Change(catalog =>
            {
                foreach (var item in imported)
                {
                    PersonalToolStore.RequireCurrent(catalog, item.Tool.Id, item.Expected);
                    var index = catalog.Tools.FindIndex(tool => tool.Id == item.Tool.Id);
                    if (index < 0) catalog.Tools.Add(item.Tool); else catalog.Tools[index] = item.Tool;
                    catalog.Removed.Remove(item.Tool.Id);
                }
            });
            return imported.Count;
        }

        /// <summary>
        /// Decodes the icon once to reject anything PersonalToolIcons would not load. Kept apart so
        /// the imaging code is only reached for a package that carries icons.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static byte[] RequireIcon(string icon)
        {
            var bytes = Convert.FromBase64String(icon);
            PersonalToolIcons.Load(bytes);
            return bytes;
        }
    }
}
