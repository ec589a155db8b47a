/*
 * Holds the run-level steps around component building: resetting state, preparing an export,
 * writing the header, pipeline attributes and material list, and forming support groups.
 * PrepareSupportGroups checks every support that sits between two pipe ends, links pipes through
 * valid supports, and turns each straight chain of matching pipes into one pipe group. Each group
 * gets its two outer ends plus a projected point per support. Supports that fail a check are
 * marked invalid and get error results, as do their pipes, and the component pass then skips those
 * supports. All state lives in the shared export context, so these steps must run after
 * PrepareElementBuild and before component text is written.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using SOLRONIX.Export.Pcf.Output;
using SOLRONIX.Export.Pcf.State;
using SOLRONIX.Export.Pcf.Validation;
using SOLRONIX.Application.Integration;
using SOLRONIX.Configuration;
using SOLRONIX.Features.ElementEditor.Configuration;
using SOLRONIX.Features.Spools.Revit;
using SOLRONIX.Infrastructure.Logging;
using SOLRONIX.Persistence;
using SOLRONIX.Revit.Elements;
using SOLRONIX.Revit.Parameters;

namespace SOLRONIX.Export.Pcf
{
    public static partial class PcfBuilder
    {
        /// <summary>
        /// Clears state first, then reads the tolerance from the current settings, so a changed
        /// setting applies from this run on.
        /// </summary>
        internal static void StartRuntime()
        {
            ReleaseRuntimeState();
            _context.PointTolerance = SettingsManager.Iso.ToleranceInFeet;
        }

        /// <summary>
        /// Clears per-export data and drops the document, element list and the InternalToShared and
        /// InternalToTrueNorth values, so no model objects stay referenced between runs.
        /// </summary>
        internal static void ReleaseRuntimeState()
        {
            _context.ResetExport();
            _context.Document = null;
            _context.Elements = new List<Element>();
            _context.InternalToShared = null;
            _context.InternalToTrueNorth = null;
            _context.CurrentPipelineReferenceName = string.Empty;
        }

        /// <summary>
        /// Looks up or creates an item code for the element's ITEM-DESCRIPTION in the run's
        /// material registry. Elements with the same description share one code and one entry in
        /// the material list. A missing or blank description is an error.
        /// </summary>
        private static List<ParsingResult> ReadMaterialFromElement(StringBuilder stringBuilder, Dictionary<string, string> elementValues, Element element)
        {
            List<ParsingResult> parsingResults = new List<ParsingResult>();

            if (!elementValues.TryGetValue("ITEM-DESCRIPTION", out string description)
                || string.IsNullOrWhiteSpace(description))
            {
                parsingResults.Add(new ParsingResult(
                    ParsingErrorType.Error,
                    element,
                    Infrastructure.Localization.LocalizationService.GetString(
                        "Error_Message_Material_Description")));
                return parsingResults;
            }

            string itemCode = _context.Materials.GetOrAddItemCode(description);
            stringBuilder.AppendLine($"    ITEM-CODE {itemCode}");
            stringBuilder.AppendLine($"    DESCRIPTION {description}");
            return parsingResults;
        }

        /// <summary>
        /// The MATERIALS keyword is written even when no material was recorded; entries follow in
        /// the registry's order.
        /// </summary>
        private static void BuildMaterials()
        {
            _context.MaterialsBuilder.AppendLine("MATERIALS");
            if (_context.Materials.Count == 0)
            {
                return;
            }
            foreach (var material in _context.Materials.Entries)
            {
                _context.MaterialsBuilder.AppendLine($"ITEM-CODE {material.Key}");
                _context.MaterialsBuilder.AppendLine($"    DESCRIPTION {material.Value}");
            }
        }

        /// <summary>
        /// All units are fixed except bore units, which come from the setting captured when the
        /// export was prepared.
        /// </summary>
        private static void BuildHeader()
        {
            _context.HeaderBuilder.AppendLine("ISOGEN-FILES         ISOGEN.FLS");
            _context.HeaderBuilder.AppendLine("UNITS-BORE           " + _context.BoreUnits);
            _context.HeaderBuilder.AppendLine("UNITS-CO-ORDS        MM");
            _context.HeaderBuilder.AppendLine("UNITS-WEIGHT         KGS");
            _context.HeaderBuilder.AppendLine("UNITS-BOLT-DIA       MM");
            _context.HeaderBuilder.AppendLine("UNITS-BOLT-LENGTH    MM");
        }

        /// <summary>
        /// Finds the piping system from the first element's connectors and writes the
        /// PIPELINE-REFERENCE block with title-block and spool attributes. The returned name is the
        /// system name, or the spool mapping's reference, before placeholder resolution. If no
        /// piping system is found, nothing is written and an empty string is returned.
        /// </summary>
        private static string BuildPipelineReference(List<Element> elements)
        {
            Element firstElement = elements.First();
            PipingSystem pipingSystem = null;
            string pipelineReferenceName = string.Empty;

            if (firstElement is MEPCurve mepCurve)
            {
                pipingSystem = ElementConnectorAccess.FilterPipingConnectors(mepCurve.ConnectorManager.Connectors)
                    .Cast<Connector>()
                    .Select(conn => conn.MEPSystem)
                    .OfType<PipingSystem>()
                    .FirstOrDefault();
            }
            else if (firstElement is FamilyInstance familyInstance)
            {
                MEPModel mepModel = familyInstance.MEPModel;
                if (mepModel != null)
                {
                    pipingSystem = ElementConnectorAccess.FilterPipingConnectors(mepModel.ConnectorManager?.Connectors)
                        ?.Cast<Connector>()
                        .Select(conn => conn.MEPSystem)
                        .OfType<PipingSystem>()
                        .FirstOrDefault();
                }
            }

            if (pipingSystem != null)
            {
                Dictionary<string, string> spoolMapping = DocumentDataStore.GetSpoolMapping(pipingSystem);

                pipelineReferenceName = pipingSystem.Name;
                if (spoolMapping.TryGetValue("PIPELINE-REFERENCE", out string reference) && !string.IsNullOrEmpty(reference))
                {
                    pipelineReferenceName = reference;
                }

                // Placeholders are resolved per element, and the most frequent non-blank result is
                // written. Example: four elements resolving to A, A, B and A, plus one blank,
                // write A.
                string pipelineReference = elements.Select(e => ParameterHelper.GetParameterValueWithResolvedPlaceholders(e, pipelineReferenceName))
                    .Where(s => !string.IsNullOrWhiteSpace(s))
                    .GroupBy(s => s)
                    .OrderByDescending(g => g.Count())
                    .FirstOrDefault()?.Key;

                _context.PipelineReferenceBuilder.AppendLine($"PIPELINE-REFERENCE   {pipelineReference}");
                // The resolved reference is kept in the context so later steps of the same
                // pipeline can read it.
                _context.CurrentPipelineReferenceName = pipelineReference;

                if (SettingsManager.Iso.TitleBlockItems != null && SettingsManager.Iso.TitleBlockItems.Any())
                {
                    foreach (var item in SettingsManager.Iso.TitleBlockItems)
                    {
                        _context.PipelineReferenceBuilder.AppendLine($"    {item.Key}   {item.Value}");
                    }
                }

                foreach (string attr in _pipelineAttributeNames)
                {
                    if (spoolMapping.TryGetValue(attr, out string val) && !string.IsNullOrEmpty(val))
                    {
                        _context.PipelineReferenceBuilder.AppendLine($"    {attr}  {val}");
                    }
                }
            }

            return pipelineReferenceName;
        }

        /// <summary>
        /// Stores the elements even when the list is empty. Returns false for a null or empty list,
        /// or when the first element has no document; the remaining state is then left as it was.
        /// Otherwise resets export state and initialises coordinates for the document.
        /// </summary>
        private static bool PrepareElementBuild(List<Element> elements)
        {
            _context.BoreUnits = SettingsManager.Iso.UnitsBore;
            _context.Elements = elements;
            if (elements == null || elements.Count == 0)
            {
                return false;
            }

            _context.Document = elements.FirstOrDefault()?.Document;
            if (_context.Document == null)
            {
                return false;
            }

            _context.ResetExport();
            _context.PointTolerance = SettingsManager.Iso.ToleranceInFeet;
            _coordinates.Initialize();
            return true;
        }

        private static List<ParsingResult> PrepareSupportGroups()
        {
            List<ParsingResult> results = new List<ParsingResult>();
            List<SupportBridge> bridges = new List<SupportBridge>();
            HashSet<string> includedIds = new HashSet<string>(_context.Elements.Where(element => element != null)
                .Select(element => element.UniqueId), StringComparer.Ordinal);
            Dictionary<string, string> signatures = new Dictionary<string, string>(StringComparer.Ordinal);

            // Each support is checked once, even if it is listed more than once; split points are
            // excluded.
            foreach (Element support in _context.Elements
                .Where(element => HasComponentType(element, "SUPPORT") && !SplitPointClassifier.IsSplitPoint(element))
                .GroupBy(element => element.UniqueId)
                .Select(group => group.First()))
            {
                List<Element> candidatePipes = new List<Element>();
                try
                {
                    // Connectors are sorted by id, so that support connectors and the pipe ends
                    // they touch line up index by index.
                    List<Connector> connectors = GetEndConnectors(support).OrderBy(connector => connector.Id).ToList();
                    List<List<Connector>> pipeConnections = connectors.Select(connector =>
                        GetPhysicalReferences(connector).Where(reference =>
                            connector.IsConnectedTo(reference)).ToList()).ToList();
                    candidatePipes.AddRange(pipeConnections.SelectMany(items => items)
                        .Select(reference => reference.Owner).OfType<Autodesk.Revit.DB.Plumbing.Pipe>());
                    // A usable support has exactly two round piping end connectors at the same
                    // point, within PointTolerance.
                    if (connectors.Count != 2
                        || connectors.Any(connector => connector.Domain != Domain.DomainPiping
                            || connector.Shape != ConnectorProfileType.Round)
                        || connectors[0].Origin.DistanceTo(connectors[1].Origin) > _context.PointTolerance)
                    {
                        AddSupportFailure(results, support, candidatePipes, "Error_Message_SupportConnectors");
                        continue;
                    }

                    // Each support connector must touch exactly one End connector of a pipe, and
                    // the two pipes must differ.
                    if (pipeConnections.Any(items => items.Count != 1
                        || items[0].ConnectorType != ConnectorType.End
                        || !(items[0].Owner is Autodesk.Revit.DB.Plumbing.Pipe))
                        || pipeConnections[0][0].Owner.UniqueId == pipeConnections[1][0].Owner.UniqueId)
                    {
                        AddSupportFailure(results, support, candidatePipes, "Error_Message_SupportConnections");
                        continue;
                    }

                    List<Connector> pipeEnds = pipeConnections.Select(items => items[0]).ToList();
                    // hasInconsistentTopology is true when some pipe end does not point back to
                    // exactly the support connector it was reached from; that case is rejected.
                    bool hasInconsistentTopology = pipeEnds.Select((end, index) =>
                        {
                            List<Connector> references = GetPhysicalReferences(end)
                                .Where(reference => end.IsConnectedTo(reference)).ToList();
                            return references.Count == 1 && GetEndConnectorKey(references[0]) == GetEndConnectorKey(
                                connectors[index]);
                        })
                        .Any(isConsistent => !isConsistent);
                    if (hasInconsistentTopology)
                    {
                        AddSupportFailure(results, support, candidatePipes, "Error_Message_SupportConnections");
                        continue;
                    }

                    // Both pipes must be in this export and mapped as PIPE, so grouping never
                    // reaches outside the exported set.
                    if (pipeEnds.Any(end => !includedIds.Contains(end.Owner.UniqueId)
                        || !HasComponentType(end.Owner, "PIPE")))
                    {
                        AddSupportFailure(results, support, candidatePipes, "Error_Message_SupportExportScope");
                        continue;
                    }

                    if (!HasStraightSupportGeometry(connectors, pipeEnds))
                    {
                        AddSupportFailure(results, support, candidatePipes, "Error_Message_SupportGeometry");
                        continue;
                    }

                    Autodesk.Revit.DB.Plumbing.Pipe firstPipe = (Autodesk.Revit.DB.Plumbing.Pipe)pipeEnds[0].Owner;
                    Autodesk.Revit.DB.Plumbing.Pipe secondPipe = (Autodesk.Revit.DB.Plumbing.Pipe)pipeEnds[1].Owner;
                    // Pipes joined by a support must share pipe type, piping system and attribute
                    // signature, because the group is written as one PIPE with a single set of
                    // attributes.
                    if (firstPipe.GetTypeId() != secondPipe.GetTypeId()
                        || firstPipe.MEPSystem?.UniqueId != secondPipe.MEPSystem?.UniqueId
                        || !string.Equals(GetSupportPipeSignature(firstPipe, signatures),
                            GetSupportPipeSignature(secondPipe, signatures), StringComparison.Ordinal))
                    {
                        AddSupportFailure(results, support, candidatePipes, "Error_Message_SupportPipeData");
                        continue;
                    }

                    bridges.Add(new SupportBridge { Support = support, SupportEnds = connectors, PipeEnds = pipeEnds });
                }
                catch (Exception ex)
                {
                    Logger.Write(ex, LogLevel.Info);
                    AddSupportFailure(results, support, candidatePipes, "Error_Message_SupportRead");
                }
            }

            // Bridges are indexed by every pipe they touch; a pipe in the middle of a chain
            // appears under two bridges.
            Dictionary<string, List<SupportBridge>> bridgesByPipe = new Dictionary<string, List<SupportBridge>>(
                StringComparer.Ordinal);
            foreach (SupportBridge bridge in bridges)
            {
                foreach (Connector pipeEnd in bridge.PipeEnds)
                {
                    if (!bridgesByPipe.TryGetValue(pipeEnd.Owner.UniqueId, out List<SupportBridge> values))
                    {
                        bridgesByPipe[pipeEnd.Owner.UniqueId] = values = new List<SupportBridge>();
                    }

                    values.Add(bridge);
                }
            }

            HashSet<string> processedPipes = new HashSet<string>(StringComparer.Ordinal);
            // Breadth-first walk over pipes linked by bridges, where each connected set becomes
            // one candidate group. processedPipes makes each pipe join only one set.
            foreach (string start in bridgesByPipe.Keys)
            {
                if (!processedPipes.Add(start))
                {
                    continue;
                }

                Queue<string> queue = new Queue<string>();
                HashSet<SupportBridge> componentBridges = new HashSet<SupportBridge>();
                Dictionary<string, Autodesk.Revit.DB.Plumbing.Pipe> componentPipes = new Dictionary<string, Autodesk.Revit.DB.Plumbing.Pipe>(
                    StringComparer.Ordinal);
                queue.Enqueue(start);
                while (queue.Count > 0)
                {
                    foreach (SupportBridge bridge in bridgesByPipe[queue.Dequeue()])
                    {
                        componentBridges.Add(bridge);
                        foreach (Connector pipeEnd in bridge.PipeEnds)
                        {
                            componentPipes[pipeEnd.Owner.UniqueId] = (Autodesk.Revit.DB.Plumbing.Pipe)pipeEnd.Owner;
                            if (processedPipes.Add(pipeEnd.Owner.UniqueId))
                            {
                                queue.Enqueue(pipeEnd.Owner.UniqueId);
                            }
                        }
                    }
                }

                try
                {
                    // Inner keys are the pipe ends that meet a support; the outer ends are every
                    // other end of the set's pipes.
                    HashSet<string> innerKeys = new HashSet<string>(componentBridges.SelectMany(bridge => bridge.PipeEnds)
                        .Select(GetEndConnectorKey), StringComparer.Ordinal);
                    // Pipes and outer ends are sorted by unique id and key, so the group, its
                    // representative and its end order come out the same on every run.
                    List<Autodesk.Revit.DB.Plumbing.Pipe> orderedPipes = componentPipes.Values.OrderBy(pipe => pipe.UniqueId, StringComparer.Ordinal).ToList();
                    List<Connector> outerEnds = orderedPipes.SelectMany(GetEndConnectors)
                        .Where(end => !innerKeys.Contains(GetEndConnectorKey(end))).OrderBy(GetEndConnectorKey, StringComparer.Ordinal).ToList();
                    Dictionary<string, XYZ> supportPoints = new Dictionary<string, XYZ>(StringComparer.Ordinal);
                    // A set is accepted only as a straight, unbranched chain. That means one
                    // bridge fewer than pipes, exactly two outer ends, all ends on the axis
                    // between them with equal radius, every support projectable, and identical
                    // signatures. Example: pipes P1, P2 and P3 joined by supports S1 and S2 give 2
                    // bridges for 3 pipes and 2 outer ends. Any failure marks every support of the
                    // set invalid and reports the pipes as well.
                    if (componentBridges.Count != componentPipes.Count - 1 || outerEnds.Count != 2
                        || !IsStraightSupportChain(orderedPipes, outerEnds)
                        || componentBridges.Any(bridge => !TryProjectSupportPoint(bridge, outerEnds, supportPoints))
                        || orderedPipes.Any(pipe => !string.Equals(
                            GetSupportPipeSignature(pipe, signatures),
                            GetSupportPipeSignature(orderedPipes[0], signatures),
                            StringComparison.Ordinal)))
                    {
                        foreach (SupportBridge bridge in componentBridges)
                        {
                            AddSupportFailure(results, bridge.Support, componentPipes.Values, "Error_Message_SupportChain");
                        }

                        continue;
                    }

                    // Every pipe of the chain maps to the same group object, which BuildComponents
                    // uses to write the chain only once.
                    PcfPipeGroup group = new PcfPipeGroup(orderedPipes, outerEnds);
                    foreach (Autodesk.Revit.DB.Plumbing.Pipe pipe in orderedPipes)
                    {
                        _context.PipeGroups[pipe.UniqueId] = group;
                    }

                    foreach (KeyValuePair<string, XYZ> supportPoint in supportPoints)
                    {
                        _context.SupportPoints[supportPoint.Key] = supportPoint.Value;
                    }

                    // Excluding the inner keys from GetPcfEndConnectors stops these ends from
                    // being resolved, validated or written as component ends.
                    _context.SupportInternalConnectorKeys.UnionWith(innerKeys);
                }
                catch (Exception ex)
                {
                    Logger.Write(ex, LogLevel.Info);
                    foreach (SupportBridge bridge in componentBridges)
                    {
                        AddSupportFailure(results, bridge.Support, componentPipes.Values,
                            "Error_Message_SupportRead");
                    }
                }
            }

            return results;
        }

        /// <summary>
        /// Checks both sides of a support. Each pipe must be drawn as a line with two end
        /// connectors and a round end. That end must lie within tolerance of the support connector,
        /// and its radius must equal the support's and the first pipe end's within 1e-06. The pipe
        /// must also have non-zero length.
        /// </summary>
        private static bool HasStraightSupportGeometry(IList<Connector> supportEnds,
            IList<Connector> pipeEnds)
        {
            for (int index = 0; index < 2; index++)
            {
                Connector inner = pipeEnds[index];
                Autodesk.Revit.DB.Plumbing.Pipe pipe = (Autodesk.Revit.DB.Plumbing.Pipe)inner.Owner;
                List<Connector> pipeConnectors = GetEndConnectors(pipe);
                if (!((pipe.Location as LocationCurve)?.Curve is Line) || pipeConnectors.Count != 2
                    || inner.Shape != ConnectorProfileType.Round
                    || supportEnds[index].Origin.DistanceTo(inner.Origin) > _context.PointTolerance
                    || Math.Abs(supportEnds[index].Radius - inner.Radius) > 1e-06
                    || Math.Abs(pipeEnds[0].Radius - inner.Radius) > 1e-06)
                {
                    return false;
                }

                Connector outer = pipeConnectors.Single(end => end.Id != inner.Id);
                if (outer.Origin.DistanceTo(inner.Origin) <= 1e-09)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Fails if either support connector lies farther than PointTolerance from the axis between
        /// the outer ends, or beyond either end. Otherwise it stores the projection of the midpoint
        /// of the two support connectors. Example: an axis from (0,0,0) to (10,0,0) with connectors
        /// at (4,0,0) and (4,0,0.001) stores (4,0,0).
        /// </summary>
        private static bool TryProjectSupportPoint(SupportBridge bridge, IList<Connector> outerEnds,
            IDictionary<string, XYZ> supportPoints)
        {
            XYZ start = outerEnds[0].Origin;
            XYZ directionVector = outerEnds[1].Origin - start;
            double axisLength = directionVector.GetLength();
            if (axisLength <= 1e-09)
            {
                return false;
            }

            XYZ direction = directionVector.Normalize();
            foreach (Connector supportEnd in bridge.SupportEnds)
            {
                XYZ offset = supportEnd.Origin - start;
                double parameter = offset.DotProduct(direction);
                // With a unit direction, the cross product's length equals the perpendicular
                // distance from the axis.
                if (offset.CrossProduct(direction).GetLength() > _context.PointTolerance
                    || parameter < -_context.PointTolerance
                    || parameter > axisLength + _context.PointTolerance)
                {
                    return false;
                }
            }

            XYZ outerMidpoint = (bridge.SupportEnds[0].Origin + bridge.SupportEnds[1].Origin) / 2.0;
            double projected = (outerMidpoint - start).DotProduct(direction);
            supportPoints[bridge.Support.UniqueId] = start + direction * projected;
            return true;
        }

        /// <summary>
        /// True when every end of every pipe lies on the axis segment between the outer ends,
        /// within PointTolerance, with the same radius as the first outer end within 1e-06. A
        /// zero-length axis fails.
        /// </summary>
        private static bool IsStraightSupportChain(IList<Autodesk.Revit.DB.Plumbing.Pipe> pipes,
            IList<Connector> outerEnds)
        {
            XYZ axisStart = outerEnds[0].Origin;
            XYZ directionVector = outerEnds[1].Origin - axisStart;
            double axisLength = directionVector.GetLength();
            if (axisLength <= 1e-09)
            {
                return false;
            }

            XYZ direction = directionVector.Normalize();
            return pipes.SelectMany(GetEndConnectors).All(end =>
            {
                XYZ offset = end.Origin - axisStart;
                double parameter = offset.DotProduct(direction);
                return offset.CrossProduct(direction).GetLength() <= _context.PointTolerance
                    && parameter >= -_context.PointTolerance
                    && parameter <= axisLength + _context.PointTolerance
                && Math.Abs(end.Radius - outerEnds[0].Radius) <= 1e-06;
            });
        }

        /// <summary>
        /// Builds the attribute text the pipe would produce, from description, SKEY, supplementary,
        /// insulation and cut-length lines, and caches it per pipe for this grouping pass. Pipes
        /// with equal text can be merged without losing any attribute.
        /// </summary>
        private static string GetSupportPipeSignature(Autodesk.Revit.DB.Plumbing.Pipe pipe,
            Dictionary<string, string> cache)
        {
            if (cache.TryGetValue(pipe.UniqueId, out string signature))
            {
                return signature;
            }

            Dictionary<string, string> mapping = GetResolvedElementValues(pipe);
            StringBuilder builder = new StringBuilder();
            mapping.TryGetValue("ITEM-DESCRIPTION", out string description);
            mapping.TryGetValue("SKEY", out string skey);
            builder.AppendLine(description ?? string.Empty);
            builder.AppendLine(skey ?? string.Empty);
            // The same writers as the real output are used, so a difference in any written
            // attribute splits the pipes.
            BuildSupplementaryAttributes(
                builder,
                pipe,
                ComponentCatalog.ComponentTypes.First(type => type.Name == "PIPE"),
                mapping);
            BuildInsulationAttributes(builder, pipe);
            BuildCutLength(builder, pipe);
            signature = builder.ToString();
            cache[pipe.UniqueId] = signature;
            return signature;
        }

        /// <summary>
        /// Copies the mapping with placeholders resolved against the element, giving callers a
        /// dictionary they may change freely.
        /// </summary>
        private static Dictionary<string, string> GetResolvedElementValues(Element element)
        {
            Dictionary<string, string> resolved =
                new Dictionary<string, string>();
            foreach (KeyValuePair<string, string> value in GetElementMapping(element))
            {
                resolved.Add(
                    value.Key,
                    ParameterHelper.GetParameterValueWithResolvedPlaceholders(
                        element,
                        value.Value));
            }

            return resolved;
        }

        /// <summary>
        /// Marks the support invalid, removes any point projected for it, and adds one error per
        /// involved element that is part of the export.
        /// </summary>
        private static void AddSupportFailure(List<ParsingResult> results, Element support,
            IEnumerable<Element> pipes, string messageKey)
        {
            _context.InvalidSupports.Add(support.UniqueId);
            _context.SupportPoints.Remove(support.UniqueId);
            string message = Infrastructure.Localization.LocalizationService.GetString(messageKey);

            foreach (Element element in new[] { support }.Concat(pipes)
                .Where(element => _context.Elements.Any(included =>
                    included?.UniqueId == element.UniqueId))
                .GroupBy(element => element.UniqueId).Select(group => group.First()))
            {
                // An element already holding this message gets no second copy, so a pipe shared by
                // two failing supports is reported once per message.
                if (!results.Any(result => result.Element.UniqueId == element.UniqueId
                    && result.Message == message))
                {
                    results.Add(new ParsingResult(ParsingErrorType.Error, element, message));
                }
            }
        }

        /// <summary>
        /// End connectors that take part in the output. Pipe ends inside a support chain are left
        /// out.
        /// </summary>
        private static List<Connector> GetPcfEndConnectors(Element element)
        {
            return GetEndConnectors(element)
                .Where(connector => !_context.SupportInternalConnectorKeys.Contains(
                    GetEndConnectorKey(connector)))
                .ToList();
        }

        /// <summary>
        /// SupportEnds holds the support's two connectors, and PipeEnds holds the pipe connectors
        /// they touch, in the same order.
        /// </summary>
        private sealed class SupportBridge
        {
            internal Element Support { get; set; }

            internal List<Connector> SupportEnds { get; set; }

            internal List<Connector> PipeEnds { get; set; }
        }
    }
}
