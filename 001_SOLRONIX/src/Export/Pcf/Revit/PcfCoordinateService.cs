/*
 * Converts Revit internal points into PCF output coordinates. Initialize must run after the
 * context has a Document; it stores the transforms to shared coordinates and to true north in the
 * context. ConvertPoint can then snap a point to one collected earlier, transform it, and convert
 * the position to millimetres and the diameter to the chosen bore unit. If Initialize failed or
 * was skipped, points pass through in internal coordinates.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using SOLRONIX.Configuration;
using SOLRONIX.Export.Pcf.Formatting;
using SOLRONIX.Export.Pcf.State;
using SOLRONIX.Infrastructure.Logging;

namespace SOLRONIX.Export.Pcf.Revit
{
    /// <summary>
    /// Coordinate reduction in output space. When both <c>SharedCoordinateSystem</c> and
    /// <c>TrueNorth</c> are set, shared coordinates take precedence.
    /// </summary>
    internal sealed class PcfCoordinateService
    {
        private readonly PcfExportContext _context;

        internal PcfCoordinateService(PcfExportContext context)
        {
            _context = context;
        }

        internal void Initialize()
        {
            try
            {
                var projectLocation = _context.Document.ActiveProjectLocation;
                var totalTransformation = projectLocation.GetTotalTransform();
                // The inverse of the active location's total transform maps internal coordinates
                // to shared ones.
                _context.InternalToShared = totalTransformation.Inverse;

                var projectPosition = projectLocation.GetProjectPosition(XYZ.Zero);

                // Only a rotation about Z by the project angle is used; any translation of the
                // project position is not applied.
                _context.InternalToTrueNorth = projectPosition is not null
                    ? Transform.CreateRotation(XYZ.BasisZ, projectPosition.Angle)
                    : null;
            }
            catch (Exception ex)
            {
                // Errors are only logged, so transforms that were not set stay as they were, and
                // ToOutputSpace falls back to the next option or to the untransformed point.
                Logger.Write(ex, LogLevel.Error, "Initialize");
            }
        }

        internal PcfPointData ConvertPoint(XYZ point, double radius, bool snapToExisting = true)
        {
            if (point is null) return null;

            // Snapping happens before the transformation, so tolerance is measured in internal
            // coordinates.
            var outputSpacePoint = ToOutputSpace(snapToExisting ? CheckForSimilarPoint(point) : point);
            var positionX = UnitUtils.ConvertFromInternalUnits(outputSpacePoint.X, UnitTypeId.Millimeters);
            var positionY = UnitUtils.ConvertFromInternalUnits(outputSpacePoint.Y, UnitTypeId.Millimeters);
            var positionZ = UnitUtils.ConvertFromInternalUnits(outputSpacePoint.Z, UnitTypeId.Millimeters);
            // For example, a radius of 0.25 ft gives a diameter of 0.5 ft, which is 152.4 in "MM"
            // or 6 in "INCH".
            var outerDiameter = radius * 2;

            // Any value other than "INCH", including an empty BoreUnits, gives millimetres.
            // Positions are always in millimetres.
            var boreDiameter = _context.BoreUnits switch
            {
                "MM" => UnitUtils.ConvertFromInternalUnits(outerDiameter, UnitTypeId.Millimeters),
                "INCH" => UnitUtils.ConvertFromInternalUnits(outerDiameter, UnitTypeId.Inches),
                _ => UnitUtils.ConvertFromInternalUnits(outerDiameter, UnitTypeId.Millimeters),
            };

            return new PcfPointData(positionX, positionY, positionZ, boreDiameter);
        }

        internal XYZ ToOutputSpace(XYZ point)
        {
            // Shared coordinates are used first, so turning on both settings never applies true
            // north.
            if (SettingsManager.Iso.SharedCoordinateSystem && _context.InternalToShared is not null)
                return _context.InternalToShared.OfPoint(point);
            if (SettingsManager.Iso.TrueNorth && _context.InternalToTrueNorth is not null)
                return _context.InternalToTrueNorth.OfPoint(point);

            return point;
        }

        private XYZ CheckForSimilarPoint(XYZ newPoint)
        {
            // The first collected point within tolerance wins; with tolerance 0.001, a point
            // 0.0005 away from (0,0,0) comes back as (0,0,0).
            foreach (var existingPoint in _context.Points)
            {
                if (existingPoint.DistanceTo(newPoint) <= _context.PointTolerance)
                {
                    return existingPoint;
                }
            }

            // Only points that were not snapped are added, so later points snap to the first one
            // seen at a location.
            _context.Points.Add(newPoint);
            return newPoint;
        }
    }
}
