namespace SOLRONIX.Features.Isometrics.Models;

/// <summary>
/// Outcome of exporting one pipe.
/// </summary>
public enum IsoExportResultStatus
{
    /// <summary>
    /// The pipe was exported without issues.
    /// </summary>
    Success,

    /// <summary>
    /// The pipe was exported, but validation produced warnings.
    /// </summary>
    Warning,

    /// <summary>
    /// The pipe could not be exported.
    /// </summary>
    Error
}
