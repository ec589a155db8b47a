/*
 * The shell's file open dialog COM class that FolderPicker creates (the other part of FolderPicker
 * declares the interfaces it is used through).
 */
using System.Runtime.InteropServices;

namespace telretia.Core.Helper {
    internal partial class FolderPicker {
        [ComImport]
        [Guid("DC1C5A9C-E88A-4DDE-A5A1-60F82A20AEF7")]
        private class FileOpenDialog {
        }
    }
}
