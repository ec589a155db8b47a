/*
 * Measures the distance in feet between two connector origins. When one connector is the curve
 * connector of a pipe and the other belongs to an olet, it subtracts the pipe's outside radius,
 * stretched by the angle of the connection. The public overload uses the element-mapping olet
 * check; the internal overload takes any predicate, and a null predicate falls back to that check.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using System;

namespace SOLRONIX.Features.Spools.Revit
{
    /// <summary>
    /// Calculates connector deviations while treating the pipe diameter of olet connections correctly.
    /// Olets sit on the surface of their host pipe, while the curve connector of the host pipe lies on its axis.
    /// The outer pipe radius is therefore removed from the olet deviation to avoid a systematic error
    /// of the outer pipe radius.
    /// </summary>
    internal static class ConnectorDeviationCalculator
    {
        public static double GetDeviationFeet(Connector first, Connector second)
        {
            return GetDeviationFeet(first, second, IsOlet);
        }

        // Regression tests provide a predicate, so the olet logic is testable without a Revit document.
        internal static double GetDeviationFeet(Connector first, Connector second, Func<Element, bool> isOlet)
        {
            var rawDistance = first.Origin.DistanceTo(second.Origin);
            Connector pipeCurveConnector = null;
            Element otherOwner = null;

            // Either argument may be the pipe side; the owner of the other connector is then
            // tested as the olet.
            if (IsPipeCurveConnector(first))
            {
                pipeCurveConnector = first;
                otherOwner = second.Owner;
            }
            else if (IsPipeCurveConnector(second))
            {
                pipeCurveConnector = second;
                otherOwner = first.Owner;
            }

            if (pipeCurveConnector == null || !(isOlet?.Invoke(otherOwner) ?? IsOlet(otherOwner)))
                return rawDistance;

            var radius = GetPipeOutsideRadius(pipeCurveConnector);

            if (rawDistance > 1e-9)
            {
                if (!(pipeCurveConnector.Owner is Pipe pipe) ||
                    !(pipe.Location is LocationCurve locationCurve) ||
                    !(locationCurve.Curve is Line line))
                    return rawDistance;

                var oletVector = second.Origin.Subtract(first.Origin);
                // Direction is a unit vector, so this length equals rawDistance times the sine of
                // the angle between the offset and the pipe axis. A zero value means the olet lies
                // on the axis line, and the plain distance is kept.
                var sinAngle = oletVector.CrossProduct(line.Direction).GetLength();
                if (sinAngle <= 1e-9)
                    return rawDistance;

                // Scales the radius by one over the sine, which gives the length along the offset
                // from the axis to the pipe surface. Example: rawDistance 0.2 ft with outer radius
                // 0.1 ft gives 0.1 ft when perpendicular; at 30 degrees the radius becomes 0.2 ft
                // and the deviation 0.
                radius *= rawDistance / sinAngle;
            }

            // When the origins coincide, the radius is used unscaled, so the result equals the
            // radius.
            return Math.Abs(rawDistance - radius);
        }

        /// <summary>
        /// Prefers the outer diameter parameter, then the pipe diameter parameter, each only when
        /// positive, and halves it.
        /// </summary>
        private static double GetPipeOutsideRadius(Connector pipeCurveConnector)
        {
            if (pipeCurveConnector.Owner is Pipe pipe)
            {
                var outsideDiameter = pipe.get_Parameter(BuiltInParameter.RBS_PIPE_OUTER_DIAMETER);
                if (outsideDiameter != null && outsideDiameter.HasValue && outsideDiameter.AsDouble() > 0.0)
                    return outsideDiameter.AsDouble() / 2.0;

                var diameter = pipe.get_Parameter(BuiltInParameter.RBS_PIPE_DIAMETER_PARAM);
                if (diameter != null && diameter.HasValue && diameter.AsDouble() > 0.0)
                    return diameter.AsDouble() / 2.0;
            }

            // Conservative fallback for imported elements without the standard parameters.
            return pipeCurveConnector.Radius;
        }

        private static bool IsPipeCurveConnector(Connector connector)
        {
            return connector != null &&
                   connector.ConnectorType == ConnectorType.Curve &&
                   connector.Owner is Pipe;
        }

        private static bool IsOlet(Element element)
        {
            if (element == null)
                return false;

            var data = Persistence.DocumentDataStore.GetEffectiveElementMapping(element);
            return data.TryGetValue("COMPONENTTYPE", out var componentType) &&
                   string.Equals(componentType, "OLET", StringComparison.OrdinalIgnoreCase);
        }
    }
}
