/*
 * Defines what is persisted for each personal Dynamo button and for the catalog that holds them,
 * which the store validates on every read and write. A tool refers to its script and icon files by
 * content hash and carries a revision that the store replaces on each save and compares to detect
 * conflicting edits.
 */
using System.Collections.Generic;

namespace telretia.Modules.DynamoVault
{
    /// <summary>Persisted personal Dynamo button definition.</summary>
    internal sealed class PersonalTool
    {
        public string Id { get; set; }
        /// <summary>
        /// A 32-character lowercase GUID, replaced on every save and compared by RequireCurrent.
        /// </summary>
        public string Revision { get; set; }
        public string Name { get; set; }
        public string PanelName { get; set; } = "";
        /// <summary>
        /// The store rejects a tool with both Projects and Families false.
        /// </summary>
        public bool Projects { get; set; } = true;
        public bool Families { get; set; } = true;
        public bool Enabled { get; set; } = true;
        public bool ShowInputWindow { get; set; } = true;
        public List<DynamoInputDescriptor> Values { get; set; } = new List<DynamoInputDescriptor>();
        /// <summary>
        /// A lowercase SHA-256 hex digest naming the .dyn file under the asset root. IconHash is
        /// the same for the .png file, or null when there is no icon.
        /// </summary>
        public string GraphHash { get; set; }
        public string IconHash { get; set; }
        public PersonalToolWatchOutput WatchOutput { get; set; }
        public string ExportedBy { get; set; }
        public string ExportedUtc { get; set; }
        public override string ToString() { return Name; }
    }

    /// <summary>Explicit tools plus removals so stale bootstrap entries cannot resurrect.</summary>
    internal sealed class PersonalToolCatalog
    {
        public int Version { get; set; } = 1;
        public List<PersonalTool> Tools { get; set; } = new List<PersonalTool>();
        /// <summary>
        /// Save and Remove delete a tool's id from this map.
        /// </summary>
        public Dictionary<string, string> Removed { get; set; } = new Dictionary<string, string>();
    }
}
