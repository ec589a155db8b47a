namespace SOLRONIX.Infrastructure.Logging;

/// <summary>
/// The available severity levels for log entries.
/// </summary>
internal enum LogLevel
{
    /// <summary>
    /// An error that does not prevent the operation from continuing.
    /// </summary>
    Error = 1,

    /// <summary>
    /// A warning that the user should know about.
    /// </summary>
    Warning = 2,

    /// <summary>
    /// General information about plugin activity.
    /// </summary>
    Info = 3,

    /// <summary>
    /// Debugging information for development.
    /// </summary>
    Debug = 4
}
