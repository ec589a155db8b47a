namespace SOLRONIX.Features.Isometrics.Models;

/// <summary>
/// Describes the outcome of an isometric export operation.
/// </summary>
public enum IsoExportResultStatus
{
    /// <summary>
    /// The export completed successfully.
    /// </summary>
    Success,

    /// <summary>
    /// The export completed with warnings.
    /// </summary>
    Warning,

    /// <summary>
    /// The operation failed or produced no output.
    /// </summary>
    Error
}
