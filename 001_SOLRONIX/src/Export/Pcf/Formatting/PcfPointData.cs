/*
 * Holds a point's coordinates and diameter and turns them into one indented PCF line. Every number
 * is written with four decimals in the invariant culture, so the decimal separator is always a dot
 * whatever the machine's locale.
 */
using System.Globalization;

namespace SOLRONIX.Export.Pcf.Formatting
{
    internal sealed class PcfPointData
    {
        internal PcfPointData(double x, double y, double z, double diameter)
        {
            X = x;
            Y = y;
            Z = z;
            Diameter = diameter;
        }

        internal double X { get; }

        internal double Y { get; }

        internal double Z { get; }

        internal double Diameter { get; }
    }

    internal static class PcfPointFormatter
    {
        /// <summary>
        /// Returns an empty string for a null point or an unhandled type. endType follows the
        /// diameter only on end and branch lines, so its empty default leaves a trailing space
        /// there.
        /// </summary>
        internal static string Format(PcfPointData point, PcfPointType type, int branchPointCounter = 1, string endType = "")
        {
            if (point == null)
            {
                return string.Empty;
            }
            string x = point.X.ToString("F4", CultureInfo.InvariantCulture);
            string y = point.Y.ToString("F4", CultureInfo.InvariantCulture);
            string z = point.Z.ToString("F4", CultureInfo.InvariantCulture);
            string d = point.Diameter.ToString("F4", CultureInfo.InvariantCulture);
            switch (type)
            {
                case PcfPointType.EndPoint:
                    return $"    END-POINT {x} {y} {z} {d} {endType}";

                case PcfPointType.BranchPoint:
                    // The counter is spliced into the keyword, so a counter of 2 gives
                    // "BRANCH2-POINT".
                    return $"    BRANCH{branchPointCounter}-POINT {x} {y} {z} {d} {endType}";
                case PcfPointType.CentrePoint:
                    // Centre and coordinate lines carry no diameter or end type.
                    return $"    CENTRE-POINT {x} {y} {z}";
                case PcfPointType.Coordinates:
                    return $"    CO-ORDS {x} {y} {z}";
                default:
                    return string.Empty;
            }
        }
    }
}
