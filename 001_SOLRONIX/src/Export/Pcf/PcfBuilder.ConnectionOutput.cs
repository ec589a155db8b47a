/*
 * Writes the parts of the output that describe how components end: open pipe ends, connection
 * components on free flange ends, welds at component end connectors, and equipment connection
 * points. Welds depend on the end-connection profiles resolved earlier and on the shared
 * weld-coordinate set, which allows one weld per point across all components of a run.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Autodesk.Revit.DB;
using SOLRONIX.Export.Pcf.Formatting;
using SOLRONIX.Export.Pcf.State;
using SOLRONIX.Features.ElementEditor.Models.Catalog;
using SOLRONIX.Features.ElementEditor.Models.Connections;
using SOLRONIX.Infrastructure.Localization;
using SOLRONIX.Infrastructure.Logging;
using SOLRONIX.Revit.Elements;

namespace SOLRONIX.Export.Pcf
{
    public static partial class PcfBuilder
    {
        /// <summary>
        /// When the open-ends setting is on, writes an END-POSITION-OPEN block for every End
        /// connector of the given elements that is not connected. A connector whose connection
        /// state can't be read is counted, and the count is reported in one warning instead of
        /// stopping the pass.
        /// </summary>
        private static void BuildConnectionInformation(List<Element> elements)
        {
            // Prüfe, ob die Offenen Enden gesammelt werden sollen
            if (!Configuration.SettingsManager.Iso.IncludeOpenEnds)
            {
                return;
            }

            List<Connector> openEnds = new List<Connector>();
            int unreadableConnectorsCount = 0;
            foreach (Element element in elements)
            {
                IEnumerable<Connector> endConnectors = ElementConnectorAccess.GetConnectorSet(element)
                    ?.Cast<Connector>()
                    .Where(conn => conn.ConnectorType == ConnectorType.End)
                    .ToList();

                foreach (Connector endConnector in endConnectors ?? Enumerable.Empty<Connector>())
                {
                    try
                    {
                        if (!endConnector.IsConnected)
                        {
                            openEnds.Add(endConnector);
                        }
                    }
                    catch
                    {
                        unreadableConnectorsCount++;
                    }

                }
            }

            if (unreadableConnectorsCount > 0)
            {
                Logger.Write(
                    $"Open ends partially evaluated. UnreadableConnectors={unreadableConnectorsCount}.",
                    LogLevel.Warning);
            }

            // All open ends are collected before any is written, so the warning about unreadable
            // connectors is logged before the blocks.
            foreach (Connector openEnd in openEnds)
            {
                _context.ConnectionInformationBuilder.AppendLine("END-POSITION-OPEN");
                _context.ConnectionInformationBuilder.AppendLine(_points.Format(openEnd, PcfPointType.Coordinates, 1));
            }
        }

        /// <summary>
        /// Writes every connection component registered during dispatch into its own buffer, in the
        /// dictionary's enumeration order.
        /// </summary>
        private static void BuildConnectionComponents()
        {
            foreach (KeyValuePair<Connector, ConnectionComponent> kvp in _context.ConnectionComponents)
            {
                _context.ConnectionComponentsBuilder.Append(_connections.Build(kvp.Key, kvp.Value));
            }
        }

        /// <summary>
        /// Writes a WELD block for each welded end of a component. Supports get none. Pipes in a
        /// group use the group's outer connectors, so no weld is written at the support joints
        /// inside the chain.
        /// </summary>
        private static List<ParsingResult> BuildWeld(Element element, string skey, StringBuilder sb, ComponentType componentType)
        {
            List<ParsingResult> parsingResults = new List<ParsingResult>();
            if (componentType.Name == "SUPPORT")
            {
                return parsingResults;
            }

            // Example: an SKEY whose last two characters are BW gives BW. An SKEY that is not
            // exactly four characters long gives no fallback at all.
            string skeyEndType = !string.IsNullOrEmpty(skey) && skey.Length == 4 ? skey.Substring(2, 2) : null;
            List<Connector> connectors = _context.PipeGroups.TryGetValue(element.UniqueId, out PcfPipeGroup pipeGroup)
                ? pipeGroup.OuterConnectors.ToList()
                : GetEndConnectors(element);
            // When the configured profiles cover every connector, the SKEY fallback is not used.
            // An end configured as something other than a weld therefore stays without a weld,
            // even if its profile could not be resolved.
            bool hasConfiguredEndConnections = GetConfiguredEndConnections(element).Count == connectors.Count
                && connectors.Count > 0;

            foreach (Connector connector in connectors)
            {
                EndConnectionProfile profile = GetResolvedEndConnection(connector);
                string endType = profile?.EndType;
                if (string.IsNullOrEmpty(endType) && !hasConfiguredEndConnections)
                {
                    endType = skeyEndType;
                }

                if (endType != "BW" && endType != "WN" && endType != "SW")
                {
                    continue;
                }

                // WN ends are written with the BW weld type.
                if (endType == "WN")
                {
                    endType = "BW";
                }

                // A non-empty weld SKEY setting replaces the end type for every weld written.
                if (Configuration.SettingsManager.Iso.WeldSkey != string.Empty)
                {
                    endType = Configuration.SettingsManager.Iso.WeldSkey;
                }

                // Flange ends that are open or that meet something other than a pipe get no weld
                // here.
                if (componentType.Name == "FLANGE" && !ElementConnectorAccess.IsConnectedToPipe(connector))
                {
                    continue;
                }

                PcfPointData pointData = _coordinates.ConvertPoint(connector.Origin, connector.Radius, true);
                string weldCoordinates = PcfPointFormatter.Format(pointData, PcfPointType.Coordinates, 1);
                // The key is the formatted coordinate text, so two components sharing one welded
                // joint write it only once, from whichever is built first.
                if (_context.WeldCoordinates.Add(weldCoordinates))
                {
                    string weldEndPoint = PcfPointFormatter.Format(pointData, PcfPointType.EndPoint, 1);
                    sb.AppendLine("WELD");
                    sb.AppendLine(weldEndPoint);
                    sb.AppendLine(weldEndPoint);
                    sb.AppendLine("    FABRICATION-ITEM");
                    sb.AppendLine($"    SKEY {endType}");
                }
            }

            return parsingResults;
        }

        /// <summary>
        /// Requires connectors and a CONNECTION-REFERENCE value. It then writes an
        /// END-CONNECTION-EQUIPMENT block for each equipment connector that some other exported
        /// element connects to. Connectors joined only to elements outside the export produce
        /// nothing.
        /// </summary>
        private static List<ParsingResult> BuildEquipment(Element element, StringBuilder sb, Dictionary<string, string> elementValues)
        {
            List<ParsingResult> parsingResults = new List<ParsingResult>();
            IEnumerable<Connector> connectors = ElementConnectorAccess.GetConnectorSet(element)?.Cast<Connector>();
            if (connectors == null)
            {
                parsingResults.Add(new ParsingResult(ParsingErrorType.Error, element, LocalizationService.GetString("Error_Message_Connectoren")));
            }

            elementValues.TryGetValue("CONNECTION-REFERENCE", out string connectionReference);
            if (string.IsNullOrEmpty(connectionReference))
            {
                parsingResults.Add(new ParsingResult(ParsingErrorType.Error, element, LocalizationService.GetString("Error_Message_ConnectionReference")));
            }

            if (parsingResults.Count > 0)
            {
                return parsingResults;
            }

            foreach (Connector connector in connectors)
            {
                // Each lookup scans every connector of every other exported element, so the cost
                // grows with the size of the export.
                Connector connectedConnector = _context.Elements
                    .Where(other => other.Id != element.Id)
                    .SelectMany(other => ElementConnectorAccess.GetConnectorSet(other)?.Cast<Connector>()
                        ?? Enumerable.Empty<Connector>())
                    .FirstOrDefault(otherConnector => otherConnector.IsConnectedTo(connector));
                if (connectedConnector != null)
                {
                    sb.AppendLine("END-CONNECTION-EQUIPMENT");
                    sb.AppendLine(_points.Format(connector, PcfPointType.Coordinates, 1));
                    sb.AppendLine($"    CONNECTION-REFERENCE {connectionReference}");
                }
            }

            return parsingResults;
        }
    }
}
