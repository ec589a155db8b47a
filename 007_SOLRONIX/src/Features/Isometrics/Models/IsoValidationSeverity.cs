namespace SOLRONIX.Features.Isometrics.Models;

/// <summary>
/// Severity of a pre-export validation message.
/// </summary>
public enum IsoValidationSeverity
{
    /// <summary>
    /// The export can still run, but may be incomplete or incorrect.
    /// </summary>
    Warning,

    /// <summary>
    /// The export cannot start (or must be blocked) until this is fixed.
    /// </summary>
    Error
}
