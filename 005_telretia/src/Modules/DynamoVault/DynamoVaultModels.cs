/*
 * Plain data holders passed between the vault's validation, storage and import steps; only
 * DynamoGraphValidationResult adds behaviour, a validity check and a report.
 * DynamoVaultGraphRecord is the full stored form, including the graph JSON.
 * DynamoVaultExistingGraph carries the same metadata without the JSON but with the DataStorage id,
 * and DynamoVaultImportResult pairs a status with whatever an import produced.
 */
using Autodesk.Revit.DB;
using System;
using System.Collections.Generic;
using System.Linq;

namespace telretia.Modules.DynamoVault;

internal sealed class DynamoInputDescriptor
{
    public string NodeId { get; set; }

    public string Name { get; set; }

    public DynamoInputKind Kind { get; set; }

    public string Value { get; set; }

    public bool IsEditable { get; set; }

    public string SelectionId { get; set; }

    public string DocumentKey { get; set; }

    public string SelectionItemsJson { get; set; }

    /// <summary>
    /// Starts at -1, which is not a valid list index, until a selection is assigned.
    /// </summary>
    public int SelectedIndex { get; set; } = -1;

    public string NumberType { get; set; }

    public double? MinimumValue { get; set; }

    public double? MaximumValue { get; set; }

    public double? StepValue { get; set; }
}

internal sealed class DynamoNodeSummary
{
    public string NodeId { get; set; }

    public string Name { get; set; }

    public string ConcreteType { get; set; }

    public string NodeType { get; set; }

    public string FunctionSignature { get; set; }

    public bool IsPythonNode { get; set; }
}

internal sealed class UnsupportedDynamoNode
{
    public string NodeId { get; set; }

    public string Name { get; set; }

    public string ConcreteType { get; set; }

    public string NodeType { get; set; }

    public string FunctionSignature { get; set; }

    public string Reason { get; set; }
}

/// <summary>
/// The node, input, unsupported-node and error lists are created with the object and have no
/// setters, so callers add to them rather than replace them.
/// </summary>
internal sealed class DynamoGraphValidationResult
{
    public string GraphId { get; set; }

    public string Name { get; set; }

    public string Description { get; set; }

    public string DynamoVersion { get; set; }

    public bool ContainsPython { get; set; }

    /// <summary>
    /// True only when both Errors and UnsupportedNodes are empty; Nodes and Inputs do not affect
    /// it.
    /// </summary>
    public bool IsValid => !Errors.Any()
        && !UnsupportedNodes.Any();

    public List<DynamoNodeSummary> Nodes { get; } = [];

    public List<DynamoInputDescriptor> Inputs { get; } = [];

    public List<UnsupportedDynamoNode> UnsupportedNodes { get; } = [];

    public List<string> Errors { get; } = [];

    /// <summary>
    /// Builds one line per unsupported node, fields joined by " | " and lines by "\n". A node named
    /// "A" with type "T", signature "f" and reason "r" gives "A | T | f | r". Null fields become
    /// empty text in the concatenation, and the result is empty when there are no unsupported
    /// nodes.
    /// </summary>
    public string GetUnsupportedNodeReport()
    {
        if (!UnsupportedNodes.Any())
        {
            return string.Empty;
        }

        return string.Join(
            "\n",
            UnsupportedNodes.Select(x =>
                x.Name
                + " | "
                + x.ConcreteType
                + " | "
                + x.FunctionSignature
                + " | "
                + x.Reason));
    }
}

/// <summary>
/// Fields map one to one onto the storage schema; ImportedUtc is kept as text, and DynJson holds
/// plain JSON here while the stored copy is compressed.
/// </summary>
internal sealed class DynamoVaultGraphRecord
{
    public string RecordId { get; set; }

    public string GraphId { get; set; }

    public string Name { get; set; }

    public string Description { get; set; }

    public string SourceFileName { get; set; }

    public string DynJson { get; set; }

    public string ContentHash { get; set; }

    public string DynamoVersion { get; set; }

    public string ImportedBy { get; set; }

    public string ImportedUtc { get; set; }

    public string NodeSummaryJson { get; set; }

    public string InputSummaryJson { get; set; }

    public bool ContainsPython { get; set; }
}

/// <summary>
/// StorageId is the DataStorage element holding the entity; passing it to Load, Delete or Save
/// works on the same record.
/// </summary>
internal sealed class DynamoVaultExistingGraph
{
    public ElementId? StorageId { get; set; }

    public string RecordId { get; set; }

    public string GraphId { get; set; }

    public string Name { get; set; }

    public string Description { get; set; }

    public string SourceFileName { get; set; }

    public string ContentHash { get; set; }

    public string DynamoVersion { get; set; }

    public string ImportedBy { get; set; }

    public string ImportedUtc { get; set; }

    public string NodeSummaryJson { get; set; }

    public string InputSummaryJson { get; set; }

    public bool ContainsPython { get; set; }
}

internal sealed class DynamoVaultImportResult
{
    public DynamoVaultImportStatus Status { get; set; }

    public ElementId? StorageId { get; set; }

    public string GraphName { get; set; }

    public DynamoGraphValidationResult? ValidationResult { get; set; }

    public DynamoVaultExistingGraph? ExistingGraph { get; set; }

    public Exception? Exception { get; set; }
}
