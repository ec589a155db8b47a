namespace SOLRONIX.Features.Isometrics.Models;

/// <summary>
/// Lifecycle status for one Isometrics process row.
/// </summary>
public enum IsoProcessStatus
{
    /// <summary>
    /// Exporter is active.
    /// </summary>
    Running,

    /// <summary>
    /// Export completed successfully.
    /// </summary>
    Success,

    /// <summary>
    /// Export completed with warnings.
    /// </summary>
    Warning,

    /// <summary>
    /// Export failed.
    /// </summary>
    Error
}
