/*
 * The shell's file dialog COM classes (CLSID_FileOpenDialog, CLSID_FileSaveDialog) that FilePicker
 * and FolderPicker create and cast to their dialog interfaces.
 */
using System.Runtime.InteropServices;

namespace SOLRONIX.UI.Dialogs
{
    internal partial class FilePicker
    {
        [ComImport]
        [Guid("DC1C5A9C-E88A-4dde-A5A1-60F82A20AEF7")]
        private class FileOpenDialog
        {
        }

        [ComImport]
        [Guid("C0B4E2F3-BA21-4773-8DBA-335EC946EB8B")]
        private class FileSaveDialog
        {
        }
    }

    internal partial class FolderPicker
    {
        [ComImport]
        [Guid("DC1C5A9C-E88A-4dde-A5A1-60F82A20AEF7")]
        private class FileOpenDialog
        {
        }
    }
}
