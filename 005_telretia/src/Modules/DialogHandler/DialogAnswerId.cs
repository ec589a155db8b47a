/*
 * Identifies one answer to a dialog or failure. Stored by name (StringEnumConverter). Plain dialog
 * answers carry the Win32 / TaskDialogResult button codes (OK 1 ... No 7, Close 8, command links
 * 1001-1004), which are also the values passed to OverrideResult and parsed from "CommandButton_n"
 * and "CommandLink_n" automation ids. None and DialogNone are the same value 0: no answer is given
 * and Revit shows the dialog. Failure answers start at 2000000, so they never collide with button
 * codes; their ApiValue is the FailureResolutionType.
 */
namespace telretia.Modules.DialogHandler;

internal enum DialogAnswerId
{
    None = 0,
    DialogNone = 0,
    DialogOk = 1,
    DialogCancel = 2,
    DialogAbort = 3,
    DialogRetry = 4,
    DialogIgnore = 5,
    DialogYes = 6,
    DialogNo = 7,
    DialogClose = 8,
    DialogCommandLink1 = 1001,
    DialogCommandLink2 = 1002,
    DialogCommandLink3 = 1003,
    DialogCommandLink4 = 1004,

    FailureInvalid = 2000000,
    FailureDefault,
    FailureCreateElements,
    FailureDeleteElements,
    FailureSkipElements,
    FailureMoveElements,
    FailureFixElements,
    FailureDetachElements,
    FailureQuitEditMode,
    FailureUnlockConstraints,
    FailureSetValue,
    FailureSaveDocument,
    FailureShowElements,
    FailureOthers,
    FailureDeleteWarning
}
