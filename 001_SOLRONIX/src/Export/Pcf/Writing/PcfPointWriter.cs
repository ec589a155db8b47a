/*
 * Formats PCF point lines from connectors or raw points. A connector is first reduced to its
 * origin and radius, and for end and branch points its end-connection text is looked up through
 * the injected resolver. The point then goes to PcfCoordinateService for snapping, output-space
 * transformation and unit conversion, and PcfPointFormatter turns the result into text.
 */
using System;
using Autodesk.Revit.DB;
using SOLRONIX.Configuration;
using SOLRONIX.Export.Pcf.Formatting;
using SOLRONIX.Export.Pcf.Revit;
using SOLRONIX.Features.ElementEditor.Models.Connections;

namespace SOLRONIX.Export.Pcf.Writing
{
    /// <summary>
    /// Converts Revit connector coordinates into output-space PCF point text.
    /// </summary>
    internal sealed class PcfPointWriter
    {
        private readonly PcfCoordinateService _coordinates;
        private readonly Func<Connector, EndConnectionProfile> _resolveEndConnection;

        internal PcfPointWriter(PcfCoordinateService coordinates, Func<Connector, EndConnectionProfile> resolveEndConnection)
        {
            _coordinates = coordinates;
            _resolveEndConnection = resolveEndConnection;
        }

        internal string Format(Connector connector, PcfPointType type, int branchPointCounter = 1, string endType = "")
        {
            // The resolver runs only for end and branch points whose end type was not given; other
            // point types, and an empty resolver result, keep an empty end type.
            if (string.IsNullOrWhiteSpace(endType)
                && type is PcfPointType.EndPoint or PcfPointType.BranchPoint)
            {
                endType = _resolveEndConnection(connector)?.DisplayText
                    ?? String.Empty;
            }

            // The origin is copied into a new XYZ, and the connector radius is passed on so the
            // bore value is filled in.
            return Format(new XYZ(connector.Origin.X, connector.Origin.Y, connector.Origin.Z),
                type, connector.Radius, branchPointCounter, endType);
        }

        internal string Format(XYZ point, PcfPointType type, double radius = 0,
            int branchPointCounter = 1, string endType = "", bool snapToExisting = true)
        {
            // With snapToExisting set, the point may be swapped for an earlier one within
            // tolerance before it is converted, and a new point is added to the shared point list.
            var data = _coordinates.ConvertPoint(point, radius, snapToExisting);

            return PcfPointFormatter.Format(data, type, branchPointCounter, endType);
        }
    }
}
