/*
 * Kinds of cells the element editor's data grid distinguishes.
 */
namespace SOLRONIX.Features.ElementEditor.Models;

public enum DataGridCellType {
    Undefined,
    LongDescription,
    ComponentTypeButton,
    ReadOnly,
    ConnectionReference
}
