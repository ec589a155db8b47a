/*
 * Turns one stored graph into an immutable row for the window's graph list. The constructor copies
 * the graph's identity and metadata once, replacing missing text with empty strings. Two computed
 * properties then build the subtitle and the localized metadata line from those copies.
 */
using Autodesk.Revit.DB;
using telretia.Core;

namespace telretia.Modules.DynamoVault.Windows
{
    /// <summary>
    /// Represents one saved DynamoVault graph in the revision list.
    /// Stores data needed for display and selecting the correct graph for actions.
    /// </summary>
    internal sealed class DynamoVaultGraphViewItem
    {
        internal DynamoVaultGraphViewItem(
            DynamoVaultExistingGraph graph)
        {
            StorageId = graph.StorageId;
            RecordId = graph.RecordId;
            // A blank name falls back to the source file name as given, before that name is
            // normalized, so a graph with neither shows a null display name.
            DisplayName = string.IsNullOrWhiteSpace(graph.Name)
                ? graph.SourceFileName
                : graph.Name;
            Description =
                graph.Description ?? string.Empty;
            DynamoVersion =
                graph.DynamoVersion ?? string.Empty;
            SourceFileName =
                graph.SourceFileName ?? string.Empty;
            ImportedUtc =
                graph.ImportedUtc ?? string.Empty;
            InputSummaryJson =
                graph.InputSummaryJson ?? string.Empty;
            ContainsPython = graph.ContainsPython;
        }

        public ElementId StorageId { get; }

        public string RecordId { get; }

        public string DisplayName { get; }

        public string Description { get; }

        public string DynamoVersion { get; }

        public string SourceFileName { get; }

        public string ImportedUtc { get; }

        public string InputSummaryJson { get; }

        public bool ContainsPython { get; }

        /// <summary>
        /// For example, source Walls.dyn with version text v gives "Walls.dyn | Dynamo v"; a blank
        /// version gives just "Walls.dyn".
        /// </summary>
        public string SubTitle
        {
            get
            {
                if (!string.IsNullOrWhiteSpace(DynamoVersion))
                    return
                        SourceFileName +
                        " | Dynamo " +
                        DynamoVersion;

                return SourceFileName;
            }
        }

        /// <summary>
        /// Recomputed on every read from the copied values, with the Python flag shown as the
        /// localized yes or no text.
        /// </summary>
        public string MetaText =>
            i18n.GetString(
                "DynamoVault.Window.GraphMeta",
                DynamoVersion,
                ImportedUtc,
                ContainsPython
                    ? i18n.GetString("DynamoVault.Window.Yes")
                    : i18n.GetString("DynamoVault.Window.No"));
    }
}
