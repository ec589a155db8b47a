/*
 * Holds the mutable state of one PCF export run, shared by the writers, the coordinate service and
 * the validation code. It contains the text buffers for each PCF section, the points collected for
 * snapping, the material registry, and lookup tables for connection parts, welds, end connections
 * and pipe or support grouping. The two reset methods set its lifetime: ResetExport starts a whole
 * export fresh, while ResetPipeline clears only what belongs to one pipeline. This lets material
 * numbering and header text carry over across the pipelines of one export.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Autodesk.Revit.DB;
using SOLRONIX.Features.ElementEditor.Models.Connections;

namespace SOLRONIX.Export.Pcf.State
{
    /// <summary>
    /// Shared state of one PCF export run: output builders, collected points and lookup tables.
    /// </summary>
    internal sealed class PcfExportContext
    {
        /// <summary>
        /// PointTolerance is the distance, in document internal units, within which a new point is
        /// snapped to one collected earlier.
        /// </summary>
        internal PcfExportContext(double pointTolerance)
        {
            PointTolerance = pointTolerance;
        }

        internal Document Document { get; set; }
        internal double PointTolerance { get; set; }

        internal Transform InternalToShared { get; set; }
        internal Transform InternalToTrueNorth { get; set; }

        internal StringBuilder HeaderBuilder { get; } = new();
        internal StringBuilder PipelineReferenceBuilder { get; } = new();
        internal StringBuilder ConnectionInformationBuilder { get; } = new();
        internal StringBuilder ComponentsBuilder { get; } = new();
        internal StringBuilder MaterialsBuilder { get; } = new();
        internal StringBuilder ConnectionComponentsBuilder { get; } = new();
        /// <summary>
        /// Points are stored in internal coordinates before the output transformation, and snapping
        /// compares against them.
        /// </summary>
        internal List<XYZ> Points { get; } = new();
        /// <summary>
        /// This registry is cleared only by ResetExport, so item codes stay unique across all
        /// pipelines of one export.
        /// </summary>
        internal PcfMaterialRegistry Materials { get; } = new();
        internal Dictionary<Connector, ConnectionComponent> ConnectionComponents { get; } = new();
        internal HashSet<string> WeldCoordinates { get; } = new(StringComparer.Ordinal);
        internal string CurrentPipelineReferenceName { get; set; } = string.Empty;

        internal Dictionary<string, Dictionary<string, string>> ElementMappings { get; } = new(StringComparer.Ordinal);

        internal List<Element> Elements { get; set; } = new();

        internal string BoreUnits { get; set; } = string.Empty;
        internal Dictionary<string, EndConnectionProfile> ResolvedEndConnections { get; } = new(StringComparer.Ordinal);

        internal Dictionary<string, PcfPipeGroup> PipeGroups { get; } = new(StringComparer.Ordinal);
        internal Dictionary<string, XYZ> SupportPoints { get; } = new(StringComparer.Ordinal);
        internal HashSet<string> SupportInternalConnectorKeys { get; } = new(StringComparer.Ordinal);
        internal HashSet<string> InvalidSupports { get; } = new(StringComparer.Ordinal);

        /// <summary>
        /// Document, transforms, Elements, BoreUnits, PointTolerance and
        /// CurrentPipelineReferenceName are not touched here, so they must be set again by the
        /// caller if needed.
        /// </summary>
        internal void ResetExport()
        {
            HeaderBuilder.Clear();
            PipelineReferenceBuilder.Clear();
            ConnectionInformationBuilder.Clear();
            ComponentsBuilder.Clear();
            MaterialsBuilder.Clear();
            ConnectionComponentsBuilder.Clear();
            Points.Clear();
            Materials.Clear();
            ConnectionComponents.Clear();
            WeldCoordinates.Clear();
            ElementMappings.Clear();
            ResolvedEndConnections.Clear();
            ResetSupportGroups();
        }

        /// <summary>
        /// Header, materials and element mappings survive, so the shared MATERIALS section and
        /// numbering continue from one pipeline to the next.
        /// </summary>
        internal void ResetPipeline()
        {
            PipelineReferenceBuilder.Clear();
            ConnectionInformationBuilder.Clear();
            ComponentsBuilder.Clear();
            ConnectionComponentsBuilder.Clear();
            // Clearing points per pipeline means a point is never snapped to one from a different
            // pipeline.
            Points.Clear();
            ConnectionComponents.Clear();
            WeldCoordinates.Clear();
            ResolvedEndConnections.Clear();
            ResetSupportGroups();
            CurrentPipelineReferenceName = string.Empty;
        }

        /// <summary>
        /// Both reset paths rely on this, so support and pipe-group data never outlives a pipeline.
        /// </summary>
        private void ResetSupportGroups()
        {
            PipeGroups.Clear();
            SupportPoints.Clear();
            SupportInternalConnectorKeys.Clear();
            InvalidSupports.Clear();
        }
    }
}
