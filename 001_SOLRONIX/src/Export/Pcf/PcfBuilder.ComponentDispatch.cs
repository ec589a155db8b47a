/*
 * Turns the exported elements into component blocks of the piping component text and collects
 * check results per element. BuildComponents runs fixed phases: support groups first, because they
 * decide which pipes merge and which connectors are internal; then end-connection profiles for all
 * non-support components; then a type dispatch that writes each element's points and attributes;
 * and last a cross-check of resolved profiles. Each element's text is built in its own
 * StringBuilder and appended to the shared components buffer only when it carries no error.
 * Results for a pipe that belongs to a support group are copied to every pipe of that group.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Autodesk.Revit.DB;
using SOLRONIX.Export.Pcf.Formatting;
using SOLRONIX.Export.Pcf.State;
using SOLRONIX.Features.ElementEditor.Configuration;
using SOLRONIX.Features.ElementEditor.Models.Catalog;
using SOLRONIX.Features.ElementEditor.Models.Connections;
using SOLRONIX.Features.ElementEditor.Services;
using SOLRONIX.Features.Spools.Revit;
using SOLRONIX.Infrastructure.Localization;
using SOLRONIX.Infrastructure.Logging;
using SOLRONIX.Persistence;
using SOLRONIX.Revit.Elements;
using SOLRONIX.Revit.Parameters;
using SOLRONIX.Revit.Compatibility;

namespace SOLRONIX.Export.Pcf
{
    public static partial class PcfBuilder
    {
        /// <summary>
        /// Returns the results of all phases in one list. Support results come first, then
        /// end-connection resolution warnings, then per-element results, then mismatch warnings.
        /// </summary>
        private static List<ParsingResult> BuildComponents(PerformanceLog timing)
        {
            List<ParsingResult> results;
            using (timing.Measure("Prepare pipe groups across supports"))
            {
                results = PrepareSupportGroups();
            }
            List<Element> protectedComponents;
            using (timing.Measure("Prepare component set for end connection check"))
            {
                // Split points and supports are left out of end-connection resolution and
                // validation; supports take part through the pipe groups instead.
                protectedComponents = _context.Elements.Where(element => element != null
                    && !SplitPointClassifier.IsSplitPoint(element)
                    && !HasComponentType(element, "SUPPORT")).ToList();
            }
            using (timing.Measure("Resolve end connection profiles"))
            using (timing.Details("Resolve end connection profiles"))
            {
                // Profiles must be resolved before any component text is built, because the point
                // writer reads them through the delegate it was constructed with.
                results.AddRange(ExpandPipeGroupResults(
                    ResolveAllEndConnections(protectedComponents)));
            }
            using (timing.Measure($"Check components and build PCF component texts (Elements={_context.Elements.Count})"))
            using (timing.Details("Check components and build PCF component texts"))
            {
                // Tracks groups that are already written, so a chain of pipes joined by supports
                // yields one PIPE block from its representative however many of its pipes are in
                // the element list.
                HashSet<PcfPipeGroup> processedGroups = new HashSet<PcfPipeGroup>();
                foreach (Element element in _context.Elements)
                {
                    // Supports rejected during grouping already carry their error results and are
                    // not dispatched at all.
                    if (element != null && _context.InvalidSupports.Contains(element.UniqueId))
                    {
                        continue;
                    }

                    if (element != null
                        && _context.PipeGroups.TryGetValue(element.UniqueId, out PcfPipeGroup group))
                    {
                        if (processedGroups.Add(group))
                        {
                            results.AddRange(ExpandPipeGroupResults(ComponentTypeSwitch(group.Representative)));
                            foreach (Autodesk.Revit.DB.Plumbing.Pipe pipe in group.Pipes.Where(pipe =>
                                pipe.UniqueId != group.Representative.UniqueId))
                            {
                                // The other pipes of the group get no block of their own, but
                                // their comments are still emitted as messages after the group's
                                // block.
                                BuildMessage(_context.ComponentsBuilder, pipe);
                            }
                        }

                        continue;
                    }

                    results.AddRange(ComponentTypeSwitch(element));
                }
            }
            using (timing.Measure("Check resolved end connection profiles for compatibility"))
            using (timing.Details("Check resolved end connection profiles for compatibility"))
            {
                // This check runs last so that profiles from every component, including those set
                // during pipe propagation, are compared with each other.
                results.AddRange(ExpandPipeGroupResults(ValidateResolvedEndConnections(protectedComponents)));
            }

            return results;
        }

        /// <summary>
        /// Replaces a result for any pipe of a support group with one copy per pipe in that group,
        /// so the whole merged run is reported and highlighted, not only the pipe that produced it.
        /// Results for ungrouped elements pass through unchanged. For a group of three pipes, one
        /// result becomes three, all with the same type and message.
        /// </summary>
        private static IEnumerable<ParsingResult> ExpandPipeGroupResults(
            IEnumerable<ParsingResult> results)
        {
            foreach (ParsingResult result in results)
            {
                if (result.Element != null && _context.PipeGroups.TryGetValue(
                    result.Element.UniqueId, out PcfPipeGroup group))
                {
                    foreach (Autodesk.Revit.DB.Plumbing.Pipe pipe in group.Pipes)
                    {
                        yield return new ParsingResult(result.Type, pipe, result.Message);
                    }

                    continue;
                }

                yield return result;
            }
        }

        /// <summary>
        /// Builds one element's block in this order: type keyword, geometry from the type-specific
        /// builder, SKEY, supplementary attributes, insulation, material, model identity and weld
        /// blocks. It then decides whether to keep the block. Early returns for an unknown type or
        /// a missing SKEY drop the local buffer, so nothing of that element reaches the output. An
        /// exception is logged and the results gathered so far are returned with an added error.
        /// </summary>
        private static List<ParsingResult> ComponentTypeSwitch(Element element)
        {
            StringBuilder stringBuilder = new StringBuilder();
            List<ParsingResult> parsingResults = new List<ParsingResult>();
            try
            {
                // Revit-spezifische Anpassungen

                if (SplitPointClassifier.IsSplitPoint(element))
                {
                    // Split points skip the mapping and catalog checks and report no result at
                    // all, not even Okay.
                    BuildSplitPoint(element, stringBuilder);
                    _context.ComponentsBuilder.Append(stringBuilder);
                    return parsingResults;
                }

                var elementMapping = GetElementMapping(element);
                if (elementMapping == null)
                {
                    return new List<ParsingResult> { new ParsingResult(ParsingErrorType.Error, element, LocalizationService.GetString("Error_Message_ElementValues")) };
                }

                // The resolved values are a fresh dictionary, so the Remove calls below never
                // alter the cached mapping.
                var elementValues = GetResolvedElementValues(element);

                // Hier wird sichergestellt, dass der Wert die erwarteten Typen liefert
                ComponentType componentType;
                // The value must match a catalog type name exactly. A missing key, or a name the
                // catalog does not know, ends the element with a single error.
                if (!elementValues.TryGetValue("COMPONENTTYPE", out string componentTypeString) || (componentType = ComponentCatalog.ComponentTypes.FirstOrDefault(x => x.Name == componentTypeString)) == null)
                {
                    return new List<ParsingResult> { new ParsingResult(ParsingErrorType.Error, element, LocalizationService.GetString("Error_Message_ComponentType")) };
                }

                elementValues.Remove("COMPONENTTYPE");

                // Schreibe Component Type
                bool isEquipment = componentType.Name == "EQUIPMENT";
                if (!isEquipment)
                {
                    // Only the first word is written, so a catalog name with a bracketed suffix
                    // contributes just its leading keyword. Equipment writes no keyword because
                    // BuildEquipment writes its own END-CONNECTION-EQUIPMENT blocks.
                    stringBuilder.AppendLine(componentTypeString.Split(' ').First());
                }

                // Verbindungselement behandeln

                if (elementValues is not null && elementValues.TryGetValue("VERBINDUNGSELEMENT", out var vElement))
                {
                    // The VERBINDUNGSELEMENT value is deserialized into a connection component,
                    // which is registered on free end connectors so that BuildConnectionComponents
                    // can write it later.
                    ConnectionComponent connectionComponent = ConnectionComponentSerializer.Deserialize(vElement);
                    ConnectorSet connectorSet = ElementConnectorAccess.GetConnectorSet(element);
                    if (connectorSet != null)
                    {
                        List<Connector> freeConnectors = connectorSet.Cast<Connector>()
                                                                   .Where(conn => conn.ConnectorType == ConnectorType.End)
                                                                   .ToList();
                        foreach (Connector freeConn in freeConnectors)
                        {
                            bool skip = false;
                            // A connector within PointTolerance of one that is already registered
                            // is skipped, so two flanges meeting at the same open end register
                            // only one connection component.
                            foreach (Connector connector in _context.ConnectionComponents.Keys)
                            {
                                if (connector.Origin.DistanceTo(freeConn.Origin) < _context.PointTolerance)
                                {
                                    skip = true;
                                }
                            }
                            if (!skip)
                            {
                                // Only flange ends that do not touch a pipe are registered. Other
                                // component types never register here, even when they carry the
                                // value.
                                if (componentType.Name == "FLANGE"
                                && !ElementConnectorAccess.IsConnectedToPipe(freeConn))
                                {
                                    _context.ConnectionComponents.Add(freeConn, connectionComponent);
                                }
                            }
                        }
                    }
                }

                // The switch compares the full resolved type string, so any type without its own
                // case falls through to the default builder.
                switch (componentTypeString)
                {
                    case "PIPE":
                        parsingResults.AddRange(BuildPipe(element, stringBuilder));
                        break;
                    case "CAP":
                        parsingResults.AddRange(BuildCap(element, stringBuilder));
                        break;
                    case "EQUIPMENT":
                        parsingResults.AddRange(BuildEquipment(element, stringBuilder, elementValues));
                        break;
                    case "FLANGE":
                        parsingResults.AddRange(BuildFlange(element, stringBuilder));
                        break;
                    // INSTRUMENT uses the cap layout. Two connectors give two end points and a
                    // centre point; one connector gives an end point and a second point behind the
                    // face.
                    case "INSTRUMENT":
                        parsingResults.AddRange(BuildCap(element, stringBuilder));
                        break;

                    case "INSTRUMENT-BALLOON":
                    case "INSTRUMENT-DIAL":
                    case "INSTRUMENT-EXTERNAL":
                        parsingResults.AddRange(BuildInstrumentWithCoordinates(element, stringBuilder));
                        break;
                    case "OLET":
                        parsingResults.AddRange(BuildOlet(element, stringBuilder));
                        break;
                    case "REDUCER-ECCENTRIC":
                        parsingResults.AddRange(BuildReducer(element, stringBuilder, true));
                        break;

                    case "TEE":
                        parsingResults.AddRange(BuildTee(element, stringBuilder));
                        break;
                    case "VALVE-3WAY":
                        parsingResults.AddRange(BuildThreeWayValve(element, stringBuilder));
                        break;
                    case "SUPPORT":
                        parsingResults.AddRange(BuildSupport(element, stringBuilder));
                        break;

                    // These catalog types are recognised but only produce an error result. The
                    // error then keeps their partial text out of the output.
                    case "TEE-SET-ON":
                    case "BEND (Return Bend)":
                    case "Y-PIECE-FITTING":
                    case "INSTRUMENT-RETURN":
                    case "REDUCER-CONCENTRIC-TEED":
                    case "BEND-TEED (Fabricated Type)":
                    case "BEND-TEED (Flanged Type)":
                    case "ELBOW-TEED (with Integral Ends)":
                    case "FILTER-OFFSET":
                    case "FILTER-RETURN":
                    case "INSTRUMENT-OFFSET (Non-Primary Direction)":
                    case "INSTRUMENT-TEE":
                    case "LAPJOINT-STUBEND (Stub-End Type)":
                    case "MISC-COMPONENT-OFFSET (Non-Primary Direction)":
                    case "MISC-COMPONENT-RETURN":
                    case "REDUCER-ECCENTRIC-TEED":
                    case "TEE-STUB":
                    case "TRAP-OFFSET":
                    case "TRAP-RETURN":
                        parsingResults.Add(new ParsingResult(ParsingErrorType.Error, element, LocalizationService.GetString("Error_Message_not_implemented")));
                        break;
                    default:
                        if (componentType != null)
                        {
                            // The default builder takes its layout from the type's mandatory
                            // attributes. A CENTRE-POINT entry requests a centre point, and each
                            // attribute beginning with BRANCH adds one branch point; a type
                            // listing CENTRE-POINT and one BRANCH attribute gives true and 1.
                            bool needsCentrePoint = componentType.MandatoryAttributes.Contains("CENTRE-POINT");
                            int anzahlBranchPoints = componentType.MandatoryAttributes.Count(x => x.StartsWith("BRANCH"));
                            parsingResults.AddRange(BuildDefaults(element, stringBuilder, needsCentrePoint, anzahlBranchPoints));
                        }

                        break;
                }

                // Every component except pipes and equipment needs an SKEY. Without one, all
                // results gathered so far are replaced by a single SKEY error, and the block is
                // dropped.
                if (!elementValues.TryGetValue("SKEY", out string skey) && !(element is Autodesk.Revit.DB.Plumbing.Pipe) && !isEquipment)
                {
                    return new List<ParsingResult> { new ParsingResult(ParsingErrorType.Error, element, LocalizationService.GetString("Error_Message_SKey")) };
                }

                if (!(element is Autodesk.Revit.DB.Plumbing.Pipe) && !isEquipment)
                {
                    elementValues.Remove("SKEY");
                    stringBuilder.AppendLine($"    SKEY {skey}");
                }
                else
                {
                    // Pipes and equipment write no SKEY line. They get the cut-length attribute
                    // instead, written to the element's own block.
                    BuildCutLength(stringBuilder, element);
                }

                // Supplementary Attributes
                parsingResults.AddRange(BuildSupplementaryAttributes(stringBuilder, element, componentType, elementValues));

                if (!isEquipment)
                {
                    BuildInsulationAttributes(stringBuilder, element);
                }

                if (!isEquipment)
                {
                    // A missing ITEM-DESCRIPTION is an error, and that error keeps the whole block
                    // out of the output.
                    parsingResults.AddRange(ReadMaterialFromElement(stringBuilder, elementValues, element));
                }

                if (!isEquipment)
                {
                    BuildRevitElementInformation(element, stringBuilder);
                }

                if (!isEquipment)
                {
                    // For pipes, skey holds the mapped SKEY when one exists even though no SKEY
                    // line was written. BuildWeld uses its last two characters only for connectors
                    // without a resolved profile.
                    parsingResults.AddRange(BuildWeld(element, skey, stringBuilder, componentType));
                }

                ParsingErrorType worstResult = ParsingResult.GetWorstResult(parsingResults);
                // A warning still lets the text through; only an error withholds it. The results
                // are returned in either case so they can be shown.
                if (worstResult != ParsingErrorType.Error)
                {
                    _context.ComponentsBuilder.Append(stringBuilder);
                }

                if (parsingResults.Count == 0)
                {
                    // An element without findings gets an explicit Okay result, so every
                    // dispatched element appears in the results.
                    parsingResults.Add(new ParsingResult(ParsingErrorType.Okay, element, ""));
                }

                if (!isEquipment)
                {
                    // The message is appended after the element's block. It is written even when
                    // the block itself was withheld.
                    BuildMessage(_context.ComponentsBuilder, element);
                }
            }
            catch (Exception ex)
            {
                Logger.Write(ex, LogLevel.Info);
                parsingResults.Add(new ParsingResult(ParsingErrorType.Error, element, ex.Message));
            }

            return parsingResults;
        }

        /// <summary>
        /// Writes end points for all connectors except the last anzahlBranchPoints, which become
        /// numbered branch points, followed by an optional centre point. Flexible pipes are limited
        /// to their end connectors, must have exactly two, and take the midpoint of those as
        /// centre. Other elements need a point location for the centre.
        /// </summary>
        private static List<ParsingResult> BuildDefaults(Element element, StringBuilder stringBuilder, bool needCentrePoint, int anzahlBranchPoints = 0)
        {
            List<ParsingResult> parsingResults = new List<ParsingResult>();
            List<Connector> connectors = ElementConnectorAccess.GetConnectorSet(element)?.Cast<Connector>().ToList();

            if (connectors == null)
            {
                return new List<ParsingResult> { new ParsingResult(ParsingErrorType.Error, element, LocalizationService.GetString("Error_Message_Connectoren")) };
            }

            if (element is Autodesk.Revit.DB.Plumbing.FlexPipe)
            {
                connectors = connectors.Where(connector => connector.ConnectorType == ConnectorType.End).ToList();
                if (connectors.Count != 2)
                {
                    return new List<ParsingResult> { new ParsingResult(ParsingErrorType.Error, element, LocalizationService.GetString("Error_Message_Connectoren")) };
                }
            }

            // Too few connectors for the requested branch points is an error. It is checked before
            // any connector is moved to the branch list, so the loop below never runs on an empty
            // list.
            if (connectors.Count < anzahlBranchPoints)
            {
                parsingResults.Add(new ParsingResult(ParsingErrorType.Error, element, LocalizationService.GetString("Error_Message_BranchPoints")));
            }

            XYZ centrePoint = null;
            if (needCentrePoint)
            {
                centrePoint = element is Autodesk.Revit.DB.Plumbing.FlexPipe ? (connectors[0].Origin + connectors[1].Origin) / 2.0 : (element.Location as LocationPoint)?.Point;
                if (centrePoint == null)
                {
                    parsingResults.Add(new ParsingResult(ParsingErrorType.Error, element, LocalizationService.GetString("Error_Message_LocationPoint")));
                }
            }
            // All checks run before anything is written, so a failing element leaves the local
            // buffer untouched.
            if (parsingResults.Count > 0)
            {
                return parsingResults;
            }
            List<Connector> branchConnectors = new List<Connector>();
            // Branches are taken from the end of the connector list. With four connectors and one
            // branch, the last connector becomes branch point 1 and the first three are written as
            // end points.
            for (int i = 0; i < anzahlBranchPoints; i++)
            {
                Connector last = connectors.Last();
                branchConnectors.Add(last);
                connectors.Remove(last);
            }

            foreach (Connector connector in connectors)
            {
                stringBuilder.AppendLine(_points.Format(connector, PcfPointType.EndPoint, 1));
            }
            for (int i = 0; i < branchConnectors.Count; i++)
            {
                stringBuilder.AppendLine(_points.Format(branchConnectors[i], PcfPointType.BranchPoint, i + 1));
            }

            if (needCentrePoint)
            {
                stringBuilder.AppendLine(_points.Format(centrePoint, PcfPointType.CentrePoint, 0, snapToExisting: false));
            }

            return parsingResults;
        }

        // Function to build a 3-way valve
        private static List<ParsingResult> BuildThreeWayValve(Element element, StringBuilder stringBuilder)
        {
            // Needs exactly three end connectors and a point location. The run is the one pair
            // whose connectors face along a common axis and whose origins lie on that axis. The
            // remaining connector is written as the third end point, followed by the centre point.
            List<Connector> connectors = ElementConnectorAccess.GetConnectorSet(element)
                                               ?.Cast<Connector>()
                                               .Where(connector => connector.ConnectorType == ConnectorType.End)
                                               .ToList();
            if (connectors == null || connectors.Count != 3)
            {
                return new List<ParsingResult> { new ParsingResult(ParsingErrorType.Error, element, LocalizationService.GetString("Error_Message_Connectoren")) };
            }

            XYZ centre = (element.Location as LocationPoint)?.Point;
            if (centre == null)
            {
                return new List<ParsingResult> { new ParsingResult(ParsingErrorType.Error, element, LocalizationService.GetString("Error_Message_LocationPoint")) };
            }

            int runStart = -1;
            int runEnd = -1;
            int opposingRunCount = 0;
            // Every pair is tried; with three connectors that is three pairs. A pair counts only
            // if the directions are opposite or equal, the origins are apart, and the line between
            // the origins is parallel to the first connector's axis within a dot product of
            // 0.999999.
            for (int first = 0; first < connectors.Count; first++)
            {
                for (int second = first + 1; second < connectors.Count; second++)
                {
                    if (!ElementConnectorAccess.AreConnectorsOppositeOrSameDirection(connectors[first], connectors[second]))
                    {
                        continue;
                    }

                    XYZ runVector = connectors[second].Origin - connectors[first].Origin;
                    if (runVector.GetLength() <= 1e-09)
                    {
                        continue;
                    }

                    XYZ flow = connectors[first].CoordinateSystem.BasisZ.Normalize();
                    if (Math.Abs(runVector.Normalize().DotProduct(flow)) > 0.999999)
                    {
                        runStart = first;
                        runEnd = second;
                        opposingRunCount++;
                    }
                }
            }

            // Zero or several run candidates leave the branch undetermined, so the valve is
            // rejected rather than guessed.
            if (opposingRunCount != 1)
            {
                return new List<ParsingResult> { new ParsingResult(ParsingErrorType.Error, element, LocalizationService.GetString("Error_Message_NoBranch")) };
            }

            // With exactly one run pair, the branch is the single index left over; for a run of 0
            // and 2, that is 1.
            int branch = Enumerable.Range(0, connectors.Count)
                .First(index => index != runStart && index != runEnd);

            stringBuilder.AppendLine(_points.Format(connectors[runStart], PcfPointType.EndPoint, 1));
            stringBuilder.AppendLine(_points.Format(connectors[runEnd], PcfPointType.EndPoint, 1));
            stringBuilder.AppendLine(_points.Format(connectors[branch], PcfPointType.EndPoint, 1));
            stringBuilder.AppendLine(_points.Format(centre, PcfPointType.CentrePoint, 0, snapToExisting: false));

            return new List<ParsingResult>();
        }

        // Function to build a pipe
        private static List<ParsingResult> BuildPipe(Element element, StringBuilder stringBuilder)
        {
            // Writes a pipe's end points. A pipe that belongs to a support group writes the
            // group's two outer connectors instead, so the merged run appears as one PIPE from end
            // to end.
            List<ParsingResult> parsingResults = new List<ParsingResult>();
            Autodesk.Revit.DB.Plumbing.Pipe pipe = element as Autodesk.Revit.DB.Plumbing.Pipe;
            if (pipe == null)
            {
                parsingResults.Add(new ParsingResult(ParsingErrorType.Error, element, LocalizationService.GetString("Error_Message_Pipe_Cast")));
            }

            if (parsingResults.Count > 0)
            {
                return parsingResults;
            }
            // Only the representative reaches this point for a grouped pipe, since BuildComponents
            // dispatches each group once.
            if (_context.PipeGroups.TryGetValue(pipe.UniqueId, out PcfPipeGroup pipeGroup))
            {
                foreach (Connector connector in pipeGroup.OuterConnectors)
                {
                    stringBuilder.AppendLine(_points.Format(connector, PcfPointType.EndPoint, 1));
                }

                return parsingResults;
            }
            ConnectorManager connectorManager = pipe.ConnectorManager;
            ConnectorSet connectors = ElementConnectorAccess.FilterPipingConnectors(connectorManager.Connectors);

            // Only End-type connectors are written as pipe end points.
            foreach (Connector connection in connectors)
            {
                if (connection.ConnectorType == ConnectorType.End)
                {
                    stringBuilder.AppendLine(_points.Format(connection, PcfPointType.EndPoint, 1));
                }
            }

            return parsingResults;
        }

        // Function to build an olet
        private static List<ParsingResult> BuildOlet(Element el, StringBuilder sb)
        {
            // Writes an olet as a centre point on the header pipe plus a branch point. The centre
            // is a connected Curve connector owned by a pipe, found among the olet connectors'
            // references. The branch is the olet connector farthest from that centre.
            List<ParsingResult> parsingResults = new List<ParsingResult>();
            ConnectorSet cSet = ElementConnectorAccess.GetConnectorSet(el);

            if (cSet == null)
            {
                parsingResults.Add(new ParsingResult(ParsingErrorType.Error, el, LocalizationService.GetString("Error_Message_Connectoren")));
                return parsingResults;
            }
            else
            {
                List<Connector> connectors = cSet.Cast<Connector>().ToList();
                Connector filterConnector = null;

                // The break leaves only the inner loop, so when several olet connectors reference
                // a pipe's curve connector, the one found last is used.
                foreach (Connector connector in connectors)
                {
                    ConnectorSet piping = ElementConnectorAccess.FilterPipingConnectors(connector.AllRefs);
                    foreach (Connector cn in piping)
                    {
                        if (cn.ConnectorType == ConnectorType.Curve)
                        {
                            if (cn.IsConnected)
                            {
                                if (cn.Owner is Autodesk.Revit.DB.Plumbing.Pipe)
                                {
                                    filterConnector = cn;
                                    break;
                                }
                            }
                        }
                    }
                }

                if (filterConnector == null)
                {
                    parsingResults.Add(new ParsingResult(ParsingErrorType.Error, el, LocalizationService.GetString("Error_Did_Not_Find_CentrePoint")));
                    return parsingResults;
                }
                else
                {
                    double maxDistance = 0.0;
                    Connector farthestConnector = null;

                    // The comparison is strict, so a connector at zero distance from the centre is
                    // never chosen; if all connectors are there, the branch error follows.
                    foreach (Connector connector in connectors)
                    {
                        double distance = connector.Origin.DistanceTo(filterConnector.Origin);
                        if (distance > maxDistance)
                        {
                            maxDistance = distance;
                            farthestConnector = connector;
                        }
                    }

                    if (farthestConnector == null)
                    {
                        parsingResults.Add(new ParsingResult(ParsingErrorType.Error, el, LocalizationService.GetString("Error_Did_Not_Find_Branch_Connector")));
                        return parsingResults;
                    }
                    else
                    {
                        sb.AppendLine(_points.Format(filterConnector, PcfPointType.CentrePoint, 1));
                        sb.AppendLine(_points.Format(farthestConnector, PcfPointType.BranchPoint, 1));
                    }
                }
            }
            return parsingResults;
        }

        private static List<ParsingResult> BuildSupport(Element el, StringBuilder sb)
        {
            // The support position comes from the projection made while forming support groups,
            // not from the family's own location. A support that was not grouped has no point and
            // fails here. The radius written is that of its first end connector.
            List<ParsingResult> parsingResults = new List<ParsingResult>();
            if (!_context.SupportPoints.TryGetValue(el.UniqueId, out XYZ support))
            {
                parsingResults.Add(new ParsingResult(ParsingErrorType.Error, el, LocalizationService.GetString("Error_Message_SupportConnectors")));
                return parsingResults;
            }

            sb.AppendLine(_points.Format(support, PcfPointType.Coordinates, GetEndConnectors(el)[0].Radius));
            return parsingResults;
        }

        private static List<ParsingResult> BuildFlange(Element el, StringBuilder sb)
        {
            // Writes exactly two end points for a flange. Its welds and any open-end connection
            // component are produced elsewhere.
            List<ParsingResult> parsingResults = new List<ParsingResult>();
            ConnectorSet cSet = ElementConnectorAccess.GetConnectorSet(el);

            List<Connector> connectors = cSet?.Cast<Connector>().Where(conn => conn.ConnectorType == ConnectorType.End).ToList();
            if (connectors == null || connectors.Count != 2)
            {
                parsingResults.Add(new ParsingResult(ParsingErrorType.Error, el, LocalizationService.GetString("Error_Message_Connectoren")));
                return parsingResults;
            }

            foreach (Connector con in connectors)
            {
                sb.AppendLine(_points.Format(con, PcfPointType.EndPoint, 1));
            }

            return parsingResults;
        }

        /// <summary>
        /// Yields the connectors a connector is joined to. Reference and logical connectors are
        /// left out, as is any connector on the same element, so a fitting is never reported as its
        /// own neighbour. A null connector yields nothing, and a reference whose owner is null is
        /// still yielded.
        /// </summary>
        private static IEnumerable<Connector> GetPhysicalReferences(Connector connector)
        {
            if (connector == null)
            {
                yield break;
            }

            foreach (Connector reference in ElementConnectorAccess.FilterPipingConnectors(connector.AllRefs))
            {
                if (reference == null
                    || reference.ConnectorType == ConnectorType.Reference
                    || reference.ConnectorType == ConnectorType.Logical)
                {
                    continue;
                }

                if (reference.Owner == null || connector.Owner == null || reference.Owner.Id != connector.Owner.Id)
                {
                    yield return reference;
                }
            }
        }

        /// <summary>
        /// Compares the raw mapped COMPONENTTYPE, trimmed and ignoring case, without resolving
        /// placeholders. An element without a mapping or with a blank type never matches.
        /// </summary>
        private static bool HasComponentType(Element element, string componentType)
        {
            using PerformanceLog.DetailMeasurement _ = PerformanceLog.MeasureDetail(
                "End connections: determine component type");
            if (element == null || string.IsNullOrWhiteSpace(componentType))
            {
                return false;
            }

            Dictionary<string, string> mapping = GetElementMapping(element);
            if (mapping == null || !mapping.TryGetValue("COMPONENTTYPE", out string value)
                || string.IsNullOrWhiteSpace(value))
            {
                return false;
            }

            return string.Equals(value.Trim(), componentType.Trim(), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Caches the effective mapping per unique id for the current run, so the many type checks
        /// during end-connection resolution read each element once. The cached dictionary itself is
        /// returned, so callers that change values work on copies. An element without a document
        /// gets an empty dictionary that is not cached.
        /// </summary>
        private static Dictionary<string, string> GetElementMapping(Element element)
        {
            using PerformanceLog.DetailMeasurement _ = PerformanceLog.MeasureDetail(
                "PCF mapping including run cache");
            if (element == null || element.Document == null)
            {
                return new Dictionary<string, string>();
            }

            if (_context.ElementMappings.TryGetValue(element.UniqueId,
                out Dictionary<string, string> cachedMapping))
            {
                PerformanceLog.CountDetail("PCF mapping cache: hit");
                return cachedMapping;
            }

            PerformanceLog.CountDetail("PCF mapping cache: miss");
            Dictionary<string, string> mapping = DocumentDataStore.GetEffectiveElementMapping(element);
            _context.ElementMappings[element.UniqueId] = mapping;
            return mapping;
        }

        /// <summary>
        /// Writes an ISO-SPLIT-POINT only when the element has exactly two connectors at the same
        /// origin. Any other layout writes nothing and reports no error.
        /// </summary>
        private static void BuildSplitPoint(Element element, StringBuilder stringBuilder)
        {
            List<Connector> connectors = ElementConnectorAccess.GetConnectorSet(element)?.Cast<Connector>().ToList();
            if (connectors == null || connectors.Count() != 2)
            {
                return;
            }

            if (connectors[0].Origin.IsAlmostEqualTo(connectors[1].Origin))
            {
                stringBuilder.AppendLine("ISO-SPLIT-POINT");
                stringBuilder.AppendLine(_points.Format(connectors[0].Origin, PcfPointType.Coordinates, 0, snapToExisting: false));
            }
        }

        /// <summary>
        /// Requires three end connectors. The first pair found to be opposite or same-direction is
        /// taken as the run, and the third connector becomes the branch. Connectors are then
        /// written in their original order, with only the branch typed as a branch point.
        /// </summary>
        private static List<ParsingResult> BuildTee(Element element, StringBuilder stringBuilder)
        {
            List<ParsingResult> parsingResults = new List<ParsingResult>();
            List<Connector> connectors = ElementConnectorAccess.GetConnectorSet(element)
                                               ?.Cast<Connector>()
                                               .Where(connector => connector.ConnectorType == ConnectorType.End)
                                               .ToList();

            if (connectors == null || connectors.Count != 3)
            {
                parsingResults.Add(new ParsingResult(ParsingErrorType.Error, element, LocalizationService.GetString("Error_Message_Connectoren")));
                return parsingResults;
            }

            // Der Branch ist der Connector, der zu den anderen beiden entgegengesetzt ist
            int branchIndex = -1;
            int connectorCount = connectors.Count;
            for (int i = 0; i < connectorCount; i++)
            {
                for (int j = i + 1; j < connectorCount; j++)
                {
                    if (ElementConnectorAccess.AreConnectorsOppositeOrSameDirection(connectors[i], connectors[j]))
                    {
                        // Bestimme den Index des dritten Connectors
                        branchIndex = Enumerable.Range(0, connectorCount).First(k => k != i && k != j);
                        break;
                    }
                }

                if (branchIndex != -1)
                {
                    break;
                }
            }

            if (branchIndex == -1)
            {
                parsingResults.Add(new ParsingResult(ParsingErrorType.Error, element, LocalizationService.GetString("Error_Message_NoBranch")));
                return parsingResults;
            }

            // Verarbeite die Connectors
            for (int i = 0; i < connectorCount; i++)
            {
                Connector connector = connectors[i];
                stringBuilder.AppendLine(_points.Format(connector, i == branchIndex ? PcfPointType.BranchPoint : PcfPointType.EndPoint, 1));
            }

            // The centre point is optional here: a tee without a point location still gets its end
            // and branch points and no error.
            if (element.Location is LocationPoint locationPoint)
            {
                XYZ centrePoint = new XYZ(locationPoint.Point.X, locationPoint.Point.Y, locationPoint.Point.Z);
                stringBuilder.AppendLine(_points.Format(centrePoint, PcfPointType.CentrePoint, 0, snapToExisting: false));
            }

            return parsingResults;
        }

        // Function to build a cap
        private static List<ParsingResult> BuildCap(Element element, StringBuilder stringBuilder)
        {
            // Two connectors give two end points and the location as centre. One connector gives
            // its end point, plus a second point set back from the face along the connector axis
            // by the element height, or at the face itself when the height is not positive. Other
            // connector counts write no points and report nothing.
            List<ParsingResult> parsingResults = new List<ParsingResult>();
            IEnumerable<Connector> connectors = ElementConnectorAccess.GetConnectorSet(element)?.Cast<Connector>();
            if (connectors == null)
            {
                parsingResults.Add(new ParsingResult(ParsingErrorType.Error, element, LocalizationService.GetString("Error_Message_Connectoren")));
            }

            if (parsingResults.Count > 0)
            {
                return parsingResults;
            }
            if (connectors.Count() == 2)
            {
                foreach (Connector con in connectors)
                {
                    stringBuilder.AppendLine(_points.Format(con, PcfPointType.EndPoint, 1));
                }

                LocationPoint locationPoint = element.Location as LocationPoint;
                XYZ centrePoint = new XYZ(locationPoint.Point.X, locationPoint.Point.Y, locationPoint.Point.Z);
                stringBuilder.AppendLine(_points.Format(centrePoint, PcfPointType.CentrePoint, 0, snapToExisting: false));
            }
            else if (connectors.Count() == 1)
            {
                stringBuilder.AppendLine(_points.Format(connectors.First(), PcfPointType.EndPoint, 1));
                double capHeight = ElementGeometry.GetHeight(element);
                if (capHeight > 0.0)
                {
                    XYZ capFaceDirection = connectors.First().CoordinateSystem.BasisZ.Normalize();
                    // Example: a face at (0,0,10) with axis (0,0,1) and height 2 gives a second
                    // point at (0,0,8).
                    XYZ capCenter = connectors.First().Origin - capHeight * capFaceDirection;
                    stringBuilder.AppendLine(_points.Format(capCenter, PcfPointType.EndPoint, connectors.First().Radius, snapToExisting: false));
                }
                else
                {
                    stringBuilder.AppendLine(_points.Format(connectors.First().Origin, PcfPointType.EndPoint, connectors.First().Radius, snapToExisting: false));
                }
            }

            return parsingResults;
        }

        // Function to build an instrument with coordinates
        private static List<ParsingResult> BuildInstrumentWithCoordinates(Element element, StringBuilder stringBuilder)
        {
            // Requires exactly one connector and a point location, both checked before writing.
            // Writes the connector as an end point and the location as a co-ordinates point.
            List<ParsingResult> parsingResults = new List<ParsingResult>();
            var connectors = ElementConnectorAccess.GetConnectorSet(element)?.Cast<Connector>();

            // Prüfen, ob genau ein Connector vorhanden ist
            if (connectors == null || connectors.Count() != 1)
            {
                parsingResults.Add(new ParsingResult(ParsingErrorType.Error, element, LocalizationService.GetString("Error_Message_Connectoren")));
            }

            LocationPoint locationPoint = element.Location as LocationPoint;
            if (locationPoint == null)
            {
                parsingResults.Add(new ParsingResult(ParsingErrorType.Error, element, LocalizationService.GetString("Error_Message_LocationPoint")));
            }

            if (parsingResults.Count > 0)
            {
                return parsingResults;
            }

            // Schreibe Endpunkt des Connectors
            stringBuilder.AppendLine(_points.Format(connectors.First(), PcfPointType.EndPoint, 1));

            // Schreibe Koordinaten-Punkt
            stringBuilder.AppendLine(_points.Format(locationPoint.Point, PcfPointType.Coordinates, 0, snapToExisting: false));
            return parsingResults;
        }

        // Function to build a reducer
        private static List<ParsingResult> BuildReducer(Element element, StringBuilder stringBuilder, bool needsFlatDirection)
        {
            // Orders the two connectors so the larger radius is written first; with radii 1 and 2
            // they are swapped. The eccentric reducer also gets its flat direction, and an empty
            // direction is reported as an error, which keeps the block out of the output.
            List<ParsingResult> parsingResults = new List<ParsingResult>();

            IEnumerable<Connector> connectors = ElementConnectorAccess.GetConnectorSet(element)?.Cast<Connector>();

            if (connectors == null || connectors.Count() != 2)
            {
                parsingResults.Add(new ParsingResult(ParsingErrorType.Error, element, LocalizationService.GetString("Error_Message_Connectoren")));
            }

            if (parsingResults.Count > 0)
            {
                return parsingResults;
            }

            // Connector1 should be the biggest, Connector2 smallest
            Connector connector1 = connectors.ElementAt(0);
            Connector connector2 = connectors.ElementAt(1);

            if (connector1.Radius < connector2.Radius)
            {
                Connector temp = connector1;
                connector1 = connector2;
                connector2 = temp;
            }

            if (parsingResults.Count > 0)
            {
                return parsingResults;
            }

            // Write End Point of the connector
            stringBuilder.AppendLine(_points.Format(connector1, PcfPointType.EndPoint, 1));
            stringBuilder.AppendLine(_points.Format(connector2, PcfPointType.EndPoint, 1));

            if (needsFlatDirection)
            {
                string flatDirection = GetFlatDirection(connector1, connector2);
                if (string.IsNullOrEmpty(flatDirection))
                {
                    parsingResults.Add(new ParsingResult(ParsingErrorType.Error, element, LocalizationService.GetString("Error_Message_FlatDirection")));
                }

                stringBuilder.AppendLine($"    FLAT-DIRECTION {flatDirection}");
            }

            return parsingResults;
        }

        // Helper function to determine flat direction
        private static string GetFlatDirection(Connector connector1, Connector connector2)
        {
            // Tests six axis directions. For each, both connector centres are moved by their own
            // radius in that direction, and the line between the moved points is compared with the
            // direction; the least aligned direction wins. Example: large end at the origin with
            // radius 2, small end at (10,0,0) with radius 1. For UP the moved points are (0,0,2)
            // and (10,0,1), giving an alignment of about 0.1, while EAST gives 1. Any exception
            // yields an empty string.
            try
            {
                XYZ startingPoint = _coordinates.ToOutputSpace(connector1.Origin);
                double startingRadius = connector1.Radius;
                XYZ endPoint = _coordinates.ToOutputSpace(connector2.Origin);
                double endRadius = connector2.Radius;

                Dictionary<string, XYZ> directions = new Dictionary<string, XYZ>
                {
                    { "UP", new XYZ(0, 0, 1) },
                    { "DOWN", new XYZ(0, 0, -1) },
                    { "NORTH", new XYZ(0, 1, 0) },
                    { "SOUTH", new XYZ(0, -1, 0) },
                    { "EAST", new XYZ(1, 0, 0) },
                    { "WEST", new XYZ(-1, 0, 0) }
                };

                string flatDirection = string.Empty;
                double minDotProduct = double.MaxValue;

                foreach (var direction in directions)
                {
                    XYZ startPlaneCenter = startingPoint + direction.Value * startingRadius;
                    XYZ endPlaneCenter = endPoint + direction.Value * endRadius;

                    XYZ flowDirection = (startPlaneCenter - endPlaneCenter).Normalize();
                    double dotProduct = flowDirection.DotProduct(direction.Value);
                    double absDotProduct = Math.Abs(dotProduct);

                    // The comparison is strict, so when two directions tie, the one visited first
                    // is kept.
                    if (absDotProduct < minDotProduct)
                    {
                        minDotProduct = absDotProduct;
                        flatDirection = direction.Key;
                    }
                }

                return flatDirection;
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }
    }
}
