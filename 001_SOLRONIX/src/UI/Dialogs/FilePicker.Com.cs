/*
 * Declares the COM shapes FilePicker needs to drive the shell file dialog: the filter pair struct,
 * the IFileDialog and IShellItem interfaces, and the one display-name kind it requests. The
 * interfaces must list their methods in the native slot order, because calls are dispatched by
 * that order and not by name.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;

namespace SOLRONIX.UI.Dialogs
{
    internal partial class FilePicker
    {
        /// <summary>
        /// Sequential layout with Unicode strings makes each field marshal as a wide string
        /// pointer, pairing a display name with its pattern.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct COMDLG_FILTERSPEC
        {
            internal string pszName;
            internal string pszSpec;
        }

        [ComImport]
        [Guid("42f85136-db7e-439c-85f1-e4075d135fc8")]
        [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface IFileDialog
        {
            /// <summary>
            /// PreserveSig on every method returns the raw result code as an int instead of
            /// throwing, which lets ShowDialog compare the result of Show against ERROR_CANCELLED.
            /// </summary>
            [PreserveSig]
            int Show(IntPtr parent);
            [PreserveSig]
            int SetFileTypes(uint cFileTypes,
                            [MarshalAs(UnmanagedType.LPArray)]
                            COMDLG_FILTERSPEC[] rgFilterSpec);
            [PreserveSig]
            int SetFileTypeIndex(uint iFileType);
            [PreserveSig]
            int GetFileTypeIndex(out uint piFileType);
            /// <summary>
            /// Advise and Unadvise are declared without parameters only to keep the later methods
            /// in their slots, and the code here never calls them.
            /// </summary>
            [PreserveSig]
            int Advise();
            [PreserveSig]
            int Unadvise();
            [PreserveSig]
            int SetOptions(uint fos);
            [PreserveSig]
            int GetOptions(out uint fos);
            [PreserveSig]
            int SetDefaultFolder(IShellItem psi);
            [PreserveSig]
            int SetFolder(IShellItem psi);
            [PreserveSig]
            int GetFolder(out IShellItem ppsi);
            [PreserveSig]
            int GetCurrentSelection(out IShellItem ppsi);
            [PreserveSig]
            int SetFileName([MarshalAs(UnmanagedType.LPWStr)] string pszName);
            [PreserveSig]
            int GetFileName([MarshalAs(UnmanagedType.LPWStr)] out string pszName);
            [PreserveSig]
            int SetTitle([MarshalAs(UnmanagedType.LPWStr)] string pszTitle);
            [PreserveSig]
            int SetOkButtonLabel([MarshalAs(UnmanagedType.LPWStr)] string pszText);
            [PreserveSig]
            int SetFileNameLabel([MarshalAs(UnmanagedType.LPWStr)] string pszLabel);
            [PreserveSig]
            int GetResult(out IShellItem ppsi);
        }

        [ComImport]
        [Guid("43826D1E-E718-42EE-BC55-A1E261C37BFE")]
        [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface IShellItem
        {
            /// <summary>
            /// Only GetDisplayName is used, and the other members hold slot positions.
            /// </summary>
            [PreserveSig]
            int BindToHandler();
            [PreserveSig]
            int GetParent();
            [PreserveSig]
            int GetDisplayName(SIGDN sigdnName, [MarshalAs(UnmanagedType.LPWStr)] out string ppszName);
            [PreserveSig]
            int GetAttributes();
            [PreserveSig]
            int Compare();
        }

        private enum SIGDN : uint
        {
            /// <summary>
            /// The only name kind FilePicker requests, passed to GetDisplayName to get a
            /// file-system path.
            /// </summary>
            SIGDN_FILESYSPATH = 0x80058000
        }
    }
}
