namespace SOLRONIX.Features.ElementEditor.Models;

/// <summary>
/// Lets the source file define which type of DataGrid cell it is.
/// </summary>
public enum DataGridCellType
{
    /// <summary>
    /// Long description with default formatting.
    /// </summary>
    LongDescription,

    /// <summary>
    /// Used for adding component types.
    /// </summary>
    ComponentTypeButton,

    /// <summary>
    /// Used for simple one-dimensional values that do not require custom
    /// formatting.
    /// </summary>
    ReadOnly,

    /// <summary>
    /// Used for all end and branch connection types.
    /// </summary>
    ConnectionReference,
}
