/*
 * Kind of a dialog snapshot, stored by name: task dialogs and message boxes from their showing
 * events, any other DialogBoxShowing event, a native window seen only on screen, and a failure
 * message from failure processing.
 */
namespace telretia.Modules.DialogHandler;

internal enum DialogType
{
    TaskDialog,
    MessageBox,
    DialogBox,
    Dialog,
    Failure
}
