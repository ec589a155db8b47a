/*
 * Finds the piping connectors of family instances and pipe-like curves and answers questions about
 * them: whether two connectors lie on one axis, and whether a connector leads to a pipe. Every
 * connector set read here is first reduced to piping-domain connectors, so connectors of other
 * domains never influence the results.
 */
using System;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;

namespace SOLRONIX.Revit.Elements
{
    internal static class ElementConnectorAccess
    {
        /// <summary>
        /// Builds a new set and never changes the input; null input gives null, and input without
        /// piping connectors gives an empty set.
        /// </summary>
        internal static ConnectorSet? FilterPipingConnectors(this ConnectorSet? connectors)
        {
            if (connectors == null)
                return null;

            ConnectorSet? result = new ConnectorSet();

            foreach (Connector? connector in connectors)
            {
                if (connector != null && connector.Domain == Domain.DomainPiping)
                    result.Insert(connector);
            }

            return result;
        }

        /// <summary>
        /// Returns null rather than an empty set when the element has no MEP model, no connector
        /// manager or no piping connectors, so a non-null result always holds at least one
        /// connector.
        /// </summary>
        internal static ConnectorSet? GetConnectorSet(Element? element)
        {
            if (element == null)
                return null;

            if (element is FamilyInstance familyInstance && familyInstance.MEPModel != null)
            {
                ConnectorManager? connectorManager = familyInstance.MEPModel.ConnectorManager;
                if (connectorManager == null)
                    return null;

                ConnectorSet? connectors = FilterPipingConnectors(connectorManager.Connectors);
                if (connectors == null || connectors.IsEmpty)
                    return null;

                return connectors;
            }

            if (element is MEPCurve mepCurve)
            {
                ConnectorManager? connectorManager = mepCurve.ConnectorManager;
                if (connectorManager == null)
                    return null;

                ConnectorSet? connectors = FilterPipingConnectors(connectorManager.Connectors);
                if (connectors == null || connectors.IsEmpty)
                    return null;

                return connectors;
            }

            return null;
        }

        /// <summary>
        /// True when the two Z axes are parallel or antiparallel: facing ends give a dot product of
        /// -1 and pass, while a 90 degree branch gives 0 and fails; the tolerance allows a
        /// deviation of about 0.08 degrees.
        /// </summary>
        internal static bool AreConnectorsOppositeOrSameDirection(Connector connector1, Connector connector2)
        {
            XYZ direction1 = connector1.CoordinateSystem.BasisZ.Normalize();
            XYZ direction2 = connector2.CoordinateSystem.BasisZ.Normalize();

            double dot = direction1.DotProduct(direction2);

            double tolerance = 1e-6;
            return Math.Abs(dot) > 1 - tolerance;
        }

        internal static bool IsConnectedToPipe(Connector? connector)
        {
            if (connector == null || connector.Domain != Domain.DomainPiping)
                return false;

            // AllRefs holds the connectors this one is joined to; reference and logical entries
            // are skipped, so only physical connections count.
            foreach (Connector? subconnector in FilterPipingConnectors(connector.AllRefs)!)
            {
                if (subconnector.ConnectorType != ConnectorType.Reference &&
                    subconnector.ConnectorType != ConnectorType.Logical && subconnector.IsConnected)
                {
                    Element? owner = subconnector.Owner;

                    if (owner is Pipe)
                        return true;

                    // A family whose type is named "SPLIT-POINT" is looked through to its other
                    // connectors, one level deep only; a split point behind a split point is not
                    // followed further.
                    if (owner is FamilyInstance splitPoint && splitPoint.Symbol != null && splitPoint.Symbol.Name.Equals("SPLIT-POINT", StringComparison.OrdinalIgnoreCase))
                    {
                        ConnectorSet? splitPointConnectors = GetConnectorSet(splitPoint);
                        if (splitPointConnectors != null)
                        {
                            foreach (Connector splitPointConnector in splitPointConnectors)
                            {
                                // The split point's connector that leads back toward the starting
                                // element is skipped.
                                if (splitPointConnector.Id != subconnector.Id)
                                {
                                    foreach (Connector allRef in FilterPipingConnectors(splitPointConnector.AllRefs)!)
                                    {
                                        if (allRef.IsConnected && 
                                            allRef.ConnectorType != ConnectorType.Reference && 
                                            allRef.ConnectorType != ConnectorType.Logical && 
                                            allRef.Owner is Pipe)
                                            return true;
                                    }
                                }
                            }
                        }
                    }
                }
            }

            return false;
        }
    }
}
