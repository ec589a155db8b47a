/*
 * Point kinds for PCF formatting, numbered from 1 so none equals zero.
 */
using SOLRONIX.Infrastructure.Logging;

namespace SOLRONIX.Export.Pcf.Formatting;

internal enum PcfPointType
{
    EndPoint = 1,
    CentrePoint = 2,
    BranchPoint = 3,
    Coordinates = 4
}
