/*
 * Log levels numbered from 1 for Error up to 4 for Debug, so a larger value means more output is
 * written.
 */
namespace SOLRONIX.Infrastructure.Logging;

internal enum LogLevel
{
    /// <summary>
    /// Write only critical errors
    /// </summary>
    Error = 1,

    /// <summary>
    /// Write only errors and warnings
    /// </summary>
    Warning = 2,

    /// <summary>
    /// Write only information, errors and warnings
    /// </summary>
    Info = 3,

    /// <summary>
    /// Write everything
    /// </summary>
    Debug = 4,

    /// <summary>
    /// A completed operation; written whenever Info is
    /// </summary>
    Success = 5
}
