/*
 * Reads simple geometric values of elements: a representative position, and a fitting's size along
 * its connector axis. Both methods log any API exception and return a neutral value, null or 0,
 * instead of throwing, so callers must treat those values as unknown.
 */
using System;
using System.Linq;
using Autodesk.Revit.DB;
using SOLRONIX.Infrastructure.Logging;

namespace SOLRONIX.Revit.Elements
{
    internal static class ElementGeometry
    {
        internal static XYZ? GetPosition(Element element)
        {
            try
            {
                Location? loc = element.Location;

                if (loc is LocationPoint locPoint)
                    return locPoint.Point;

                if (loc is LocationCurve locCurve)
                {
                    Curve? crv = locCurve.Curve;
                    // For a bound curve, normalized parameter 0.5 gives the midpoint; an unbound
                    // curve yields null.
                    if (crv != null && crv.IsBound)
                        return crv.Evaluate(0.5, true);
                }

                return null;
            }
            catch (Exception ex)
            {
                Logger.Write(ex, LogLevel.Error);
                return null;
            }
        }

        internal static double GetHeight(Element? el)
        {
            try
            {
                if (el is not FamilyInstance familyInstance)
                    return 0;

                // Only family instances with piping connectors have a height; pipes and other
                // elements give 0.
                ConnectorSet? connectors = ElementConnectorAccess.FilterPipingConnectors(
                    familyInstance.MEPModel?.ConnectorManager?.Connectors);
                if (connectors == null)
                    return 0;

                // The first piping connector the set yields defines the axis the height is
                // measured along.
                Connector? connector = connectors.Cast<Connector>().FirstOrDefault();
                if (connector == null)
                    return 0;

                Transform transform = familyInstance.GetTransform();
                XYZ direction = connector.CoordinateSystem.BasisZ;

                // GetOriginalGeometry returns geometry in the family's own coordinates, so the
                // connector direction is mapped into that space before it is used with the box.
                Transform inverse = transform.Inverse;
                XYZ directionInFamilyCoords = inverse.OfVector(direction);

                Options opts = new Options
                {
                    DetailLevel = ViewDetailLevel.Fine,
                    IncludeNonVisibleObjects = false
                };

                GeometryElement geomElements = familyInstance.GetOriginalGeometry(opts);
                if (geomElements == null)
                    return 0;

                BoundingBoxXYZ? boundingBox = geomElements.GetBoundingBox();

                if (boundingBox == null)
                    return 0;

                // Measures the box's extent along the connector axis: a connector along the family
                // Z axis and a box from z 0 to z 2 give a height of 2 in internal units.
                XYZ size = boundingBox.Max - boundingBox.Min;
                double height = Math.Abs(size.X * directionInFamilyCoords.X)
                    + Math.Abs(size.Y * directionInFamilyCoords.Y)
                    + Math.Abs(size.Z * directionInFamilyCoords.Z);

                return height;
            }
            catch (Exception ex)
            {
                Logger.Write(ex, LogLevel.Error);

                return 0;
            }
        }
    }
}
