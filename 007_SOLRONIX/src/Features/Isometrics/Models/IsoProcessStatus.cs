namespace SOLRONIX.Features.Isometrics.Models;

/// <summary>
/// The top-level outcome status of an export session, covering every
/// document processed.
/// </summary>
public enum IsoProcessStatus
{
    /// <summary>
    /// Export was started, but no final result message was produced yet.
    /// </summary>
    Running,

    /// <summary>
    /// Every processed element completed without error or warning.
    /// </summary>
    Success,

    /// <summary>
    /// At least one element produced a warning.
    /// </summary>
    Warning,

    /// <summary>
    /// Export could not complete for one or more elements.
    /// </summary>
    Error
}
