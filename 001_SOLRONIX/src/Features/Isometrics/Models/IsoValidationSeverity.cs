namespace SOLRONIX.Features.Isometrics.Models;

/// <summary>
/// Defines how severe a validation result is.
/// </summary>
public enum IsoValidationSeverity
{
    /// <summary>
    /// Export can continue, but the element needs attention.
    /// </summary>
    Warning,

    /// <summary>
    /// Export cannot continue safely.
    /// </summary>
    Error
}
