/*
 * The model side of MepConnections: finds the end connectors of pipes, ducts, fittings and
 * fabrication parts, picks the nearest free one to a point, connects two connectors after moving the
 * source element onto the target, disconnects a connector from everything it is joined to, and
 * turns a fitting about the axis of one of its connectors. Every change runs in its own
 * transaction.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using telretia.Core;

namespace telretia.Modules.MepConnections
{
    internal static class MepConnectionService
    {
        /// <summary>
        /// The physical end connectors of an MEP element; none for other elements.
        /// </summary>
        internal static IList<Connector> GetConnectors(Element element)
        {
            ConnectorManager manager = element switch
            {
                MEPCurve curve => curve.ConnectorManager,
                FamilyInstance instance => instance.MEPModel?.ConnectorManager,
                FabricationPart part => part.ConnectorManager,
                _ => null
            };

            if (manager == null)
                return new List<Connector>();

            return manager.Connectors
                .Cast<Connector>()
                .Where(connector => connector.ConnectorType == ConnectorType.End)
                .ToList();
        }

        /// <summary>
        /// The free end connector of the element nearest the point, or null when it has none.
        /// </summary>
        internal static Connector ClosestUnused(Element element, XYZ point)
        {
            if (element == null || point == null)
                return null;

            return GetConnectors(element)
                .Where(connector => !connector.IsConnected)
                .OrderBy(connector => connector.Origin.DistanceTo(point))
                .FirstOrDefault();
        }

        /// <summary>
        /// The connected end connector of the element nearest the point, or null when it has none.
        /// </summary>
        internal static Connector ClosestConnected(Element element, XYZ point)
        {
            if (element == null || point == null)
                return null;

            return GetConnectors(element)
                .Where(connector => connector.IsConnected)
                .OrderBy(connector => connector.Origin.DistanceTo(point))
                .FirstOrDefault();
        }

        /// <summary>
        /// The connectors a fitting can be turned about; none for anything but a pipe fitting.
        /// </summary>
        internal static IList<Connector> GetRotationConnectors(Element element)
        {
            if (!(element is FamilyInstance instance) || !(instance.MEPModel is MechanicalFitting))
                return new List<Connector>();

            return GetConnectors(element);
        }

        /// <summary>
        /// Moves the source connector's element so that connector lies on the target connector,
        /// then connects the two. Returns false, with nothing changed, when either is missing, they
        /// belong to one element, or one is already connected.
        /// </summary>
        internal static bool Connect(Document document, Connector source, Connector target)
        {
            if (document == null || source == null || target == null ||
                source.Owner == null || target.Owner == null ||
                source.Owner.Id == target.Owner.Id ||
                source.IsConnected || target.IsConnected)
            {
                return false;
            }

            using (var transaction = new Transaction(document, "MepConnections_Connect".Translate()))
            {
                transaction.Start();
                XYZ translation = target.Origin - source.Origin;

                if (!translation.IsZeroLength() && source.Owner.Location?.Move(translation) != true)
                {
                    transaction.RollBack();
                    return false;
                }

                source.ConnectTo(target);
                return transaction.Commit() == TransactionStatus.Committed;
            }
        }

        /// <summary>
        /// Disconnects the connector from every connector it is joined to. Returns the number of
        /// connections removed.
        /// </summary>
        internal static int Disconnect(Document document, Connector connector)
        {
            if (document == null || connector == null || !connector.IsConnected)
                return 0;

            var joined = connector.AllRefs
                .Cast<Connector>()
                .Where(other => other.Owner != null && other.Owner.Id != connector.Owner.Id)
                .ToList();

            if (joined.Count == 0)
                return 0;

            using (var transaction = new Transaction(document, "MepConnections_Disconnect".Translate()))
            {
                transaction.Start();

                foreach (var other in joined)
                    connector.DisconnectFrom(other);

                return transaction.Commit() == TransactionStatus.Committed ? joined.Count : 0;
            }
        }

        /// <summary>
        /// Turns the element by the angle in degrees about the axis of its connector (through the
        /// connector's origin along its direction). Returns false when the element or connector is
        /// missing or the change fails; the failure is logged.
        /// </summary>
        internal static bool Rotate(Document document, ElementId elementId, int connectorId, double angle)
        {
            Element element = document?.GetElement(elementId);
            Connector connector = GetRotationConnectors(element).FirstOrDefault(item => item.Id == connectorId);

            if (connector == null || element.Location == null)
                return false;

            try
            {
                using (var transaction = new Transaction(document, "MepConnections_Rotate".Translate()))
                {
                    transaction.Start();
                    Line axis = Line.CreateUnbound(connector.Origin, connector.CoordinateSystem.BasisZ);

                    if (!element.Location.Rotate(axis, angle * Math.PI / 180.0))
                    {
                        transaction.RollBack();
                        return false;
                    }

                    return transaction.Commit() == TransactionStatus.Committed;
                }
            }
            catch (Exception ex)
            {
                Logger.Write(ex, LogLevel.Warning);
                return false;
            }
        }
    }
}
