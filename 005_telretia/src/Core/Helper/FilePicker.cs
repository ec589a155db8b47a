/*
 * Shows the shell's file open or save dialog through COM (template: the SOLRONIX FilePicker), with
 * multi-selection for open dialogs. Callers set Filter ("Name|*.ext|…"), InitialDirectory,
 * DefaultFileName, Title, IsSaveDialog and AllowMultiSelect, then call ShowDialog: true with
 * SelectedFilePath (the first) and SelectedFilePaths filled, null on cancel. Other failures throw
 * a COMException through FileDialogHelper.EnsureSuccess.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Windows;
using System.Windows.Interop;

namespace telretia.Core.Helper
{
    /// <summary>
    /// The dialog mode, filter, options, start folder, file name and title are applied to a fresh
    /// COM dialog in that order, then the owner window is resolved and the dialog is shown.
    /// _selectedFilePaths is the only state kept between calls, and SelectedFilePath and
    /// SelectedFilePaths both read it. After a confirmed dialog, multi-select open dialogs read an
    /// item array, while every other case reads the single result item. The nested interfaces are
    /// called by slot position. IFileOpenDialog repeats the IFileDialog slots so that the same COM
    /// object can be cast to either.
    /// </summary>
    internal class FilePicker
    {
        /// <summary>
        /// Show returns this HRESULT when the user closes the dialog without choosing; ShowDialog
        /// checks it before EnsureSuccess so it becomes a null return rather than an exception.
        /// </summary>
        private const int ERROR_CANCELLED = unchecked((int)0x800704C7);
        /// <summary>
        /// These bits are ORed into the value GetOptions reports, so the shell's default options
        /// are kept.
        /// </summary>
        private const uint FOS_OVERWRITEPROMPT = 0x2;
        private const uint FOS_FORCEFILESYSTEM = 0x40;
        private const uint FOS_ALLOWMULTISELECT = 0x200;
        private const uint FOS_PATHMUSTEXIST = 0x800;
        private const uint FOS_FILEMUSTEXIST = 0x1000;
        /// <summary>
        /// Format for IShellItem.GetDisplayName that asks for a file system path; it is a uint
        /// because its top bit is set.
        /// </summary>
        private const uint SIGDN_FILESYSPATH = 0x80058000;

        /// <summary>
        /// Cleared at the start of each ShowDialog call, so after a cancel it is empty and it never
        /// mixes results from two calls.
        /// </summary>
        private readonly List<string> _selectedFilePaths = new List<string>();

        internal string Filter { get; set; }
        internal string InitialDirectory { get; set; }
        internal string DefaultFileName { get; set; }
        internal string Title { get; set; }
        internal bool IsSaveDialog { get; set; }
        internal bool AllowMultiSelect { get; set; }

        /// <summary>
        /// Null until a call has added a path; otherwise the first path in selection order.
        /// </summary>
        internal string SelectedFilePath => _selectedFilePaths.Count > 0 ? _selectedFilePaths[0] : null;
        /// <summary>
        /// A view over the live list, so a held reference changes on the next ShowDialog call.
        /// </summary>
        internal IReadOnlyList<string> SelectedFilePaths => _selectedFilePaths;

        /// <summary>
        /// Application.Current can be null, and the ?. then leaves the owner null. A window whose
        /// handle is not yet created also yields IntPtr.Zero, which the handle overload replaces
        /// with a fallback.
        /// </summary>
        internal bool? ShowDialog(Window owner = null)
        {
            owner = owner ?? Application.Current?.MainWindow;
            return ShowDialog(owner != null ? new WindowInteropHelper(owner).Handle : IntPtr.Zero);
        }

        /// <summary>
        /// Returns null on cancel and true once at least one path has been read; it never returns
        /// false.
        /// </summary>
        internal virtual bool? ShowDialog(IntPtr owner)
        {
            _selectedFilePaths.Clear();
            // A new dialog object for each call; the save class is cast to the shared IFileDialog
            // slots.
            var dialog = IsSaveDialog ? (IFileDialog)new FileSaveDialog() : (IFileDialog)new FileOpenDialog();

            if (!string.IsNullOrEmpty(Filter))
            {
                // Name and pattern alternate. "Text|*.txt|All|*.*" splits into 4 parts and gives 2
                // specs. An odd count drops the trailing name, because 3 / 2 = 1, and "Text" alone
                // gives 0 specs, so no file types are set.
                string[] parts = Filter.Split('|');
                var specs = new COMDLG_FILTERSPEC[parts.Length / 2];
                for (int i = 0; i < specs.Length; i++)
                    specs[i] = new COMDLG_FILTERSPEC { pszName = parts[i * 2], pszSpec = parts[i * 2 + 1] };
                if (specs.Length > 0)
                {
                    FileDialogHelper.EnsureSuccess(dialog.SetFileTypes((uint)specs.Length, specs), "Setting the file types");
                    // The file type index is 1-based, so 1 selects the first spec.
                    FileDialogHelper.EnsureSuccess(dialog.SetFileTypeIndex(1), "Selecting the file type");
                }
            }

            // The options are read before setting them, so the OR below adds to the defaults
            // instead of replacing them.
            FileDialogHelper.EnsureSuccess(dialog.GetOptions(out uint options), "Reading the dialog options");
            // For a multi-select open dialog this adds 0x40 | 0x800 | 0x1000 | 0x200 = 0x1A40 to
            // the defaults.
            options |= FOS_FORCEFILESYSTEM | FOS_PATHMUSTEXIST;
            options |= IsSaveDialog ? FOS_OVERWRITEPROMPT : FOS_FILEMUSTEXIST;
            // Multi-selection is only requested for open dialogs; the same condition at 754
            // decides how the results are read.
            if (!IsSaveDialog && AllowMultiSelect)
                options |= FOS_ALLOWMULTISELECT;
            FileDialogHelper.EnsureSuccess(dialog.SetOptions(options), "Setting the dialog options");

            if (!string.IsNullOrWhiteSpace(InitialDirectory))
            {
                // A file path is reduced to its folder, so the dialog opens where that file lives.
                string folderPath = File.Exists(InitialDirectory) ? Path.GetDirectoryName(InitialDirectory) : InitialDirectory;
                // The start folder is optional. A missing folder or a failed parse leaves the
                // shell's choice, and SetFolder's HRESULT is not checked, so none of these steps
                // stops the call.
                if (Directory.Exists(folderPath) && SHCreateItemFromParsingName(folderPath, null, typeof(IShellItem).GUID, out IShellItem folder) == 0)
                    dialog.SetFolder(folder);
            }

            // The default file name is applied only to save dialogs, even when it is set for an
            // open dialog.
            if (IsSaveDialog && !string.IsNullOrEmpty(DefaultFileName))
                FileDialogHelper.EnsureSuccess(dialog.SetFileName(DefaultFileName), "Setting the file name");
            if (!string.IsNullOrWhiteSpace(Title))
                FileDialogHelper.EnsureSuccess(dialog.SetTitle(Title), "Setting the dialog title");

            // Owner fallback chain: the process's main window first, then the desktop window, so
            // Show is always given a parent handle.
            if (owner == IntPtr.Zero)
            {
                owner = Process.GetCurrentProcess().MainWindowHandle;
                if (owner == IntPtr.Zero)
                    owner = GetDesktopWindow();
            }

            int hr = dialog.Show(owner);
            if (hr == ERROR_CANCELLED)
                return null;
            FileDialogHelper.EnsureSuccess(hr, "Showing the file dialog");

            // Only a multi-select open dialog uses the item array; otherwise GetResult returns the
            // one chosen item.
            if (!IsSaveDialog && AllowMultiSelect)
            {
                // The cast is valid here because this branch only runs when the object was created
                // as FileOpenDialog.
                var openDialog = (IFileOpenDialog)dialog;
                FileDialogHelper.EnsureSuccess(openDialog.GetResults(out IShellItemArray items), "Retrieving the selected files");
                FileDialogHelper.EnsureSuccess(items.GetCount(out uint count), "Counting the selected files");
                // The count and index are unsigned to match the IShellItemArray declarations.
                for (uint i = 0; i < count; i++)
                {
                    FileDialogHelper.EnsureSuccess(items.GetItemAt(i, out IShellItem item), "Retrieving a selected file");
                    FileDialogHelper.EnsureSuccess(item.GetDisplayName(SIGDN_FILESYSPATH, out string path), "Resolving a selected file path");
                    _selectedFilePaths.Add(path);
                }
            }
            else
            {
                FileDialogHelper.EnsureSuccess(dialog.GetResult(out IShellItem item), "Retrieving the selected file");
                FileDialogHelper.EnsureSuccess(item.GetDisplayName(SIGDN_FILESYSPATH, out string path), "Resolving the selected file path");
                _selectedFilePaths.Add(path);
            }

            // A confirmed dialog that yields no path is treated as an error, not as success.
            if (_selectedFilePaths.Count == 0)
                throw new IOException("The file dialog returned no selected file.");
            return true;
        }

        /// <summary>
        /// Returns the HRESULT instead of throwing; the caller at 733 treats only 0 as success.
        /// </summary>
        [DllImport("shell32.dll", CharSet = CharSet.Unicode, PreserveSig = true)]
        private static extern int SHCreateItemFromParsingName(
            [MarshalAs(UnmanagedType.LPWStr)] string pszPath,
            IBindCtx pbc,
            [MarshalAs(UnmanagedType.LPStruct)] Guid riid,
            out IShellItem ppv);

        [DllImport("user32.dll")]
        private static extern IntPtr GetDesktopWindow();

        /// <summary>
        /// Sequential Unicode layout matches the native pair of wide-string pointers that
        /// SetFileTypes reads as an array.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct COMDLG_FILTERSPEC
        {
            internal string pszName;
            internal string pszSpec;
        }

        [ComImport, Guid("DC1C5A9C-E88A-4DDE-A5A1-60F82A20AEF7")]
        private class FileOpenDialog { }

        [ComImport, Guid("C0B4E2F3-BA21-4773-8DBA-335EC946EB8B")]
        private class FileSaveDialog { }

        /// <summary>The IFileDialog slots in native order (Advise/Unadvise only hold their slots).</summary>
        [ComImport, Guid("42f85136-db7e-439c-85f1-e4075d135fc8"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface IFileDialog
        {
            [PreserveSig] int Show(IntPtr parent);
            [PreserveSig] int SetFileTypes(uint cFileTypes, [MarshalAs(UnmanagedType.LPArray)] COMDLG_FILTERSPEC[] rgFilterSpec);
            [PreserveSig] int SetFileTypeIndex(uint iFileType);
            [PreserveSig] int GetFileTypeIndex(out uint piFileType);
            [PreserveSig] int Advise();
            [PreserveSig] int Unadvise();
            [PreserveSig] int SetOptions(uint fos);
            [PreserveSig] int GetOptions(out uint fos);
            [PreserveSig] int SetDefaultFolder(IShellItem psi);
            [PreserveSig] int SetFolder(IShellItem psi);
            [PreserveSig] int GetFolder(out IShellItem ppsi);
            [PreserveSig] int GetCurrentSelection(out IShellItem ppsi);
            [PreserveSig] int SetFileName([MarshalAs(UnmanagedType.LPWStr)] string pszName);
            [PreserveSig] int GetFileName([MarshalAs(UnmanagedType.LPWStr)] out string pszName);
            [PreserveSig] int SetTitle([MarshalAs(UnmanagedType.LPWStr)] string pszTitle);
            [PreserveSig] int SetOkButtonLabel([MarshalAs(UnmanagedType.LPWStr)] string pszText);
            [PreserveSig] int SetFileNameLabel([MarshalAs(UnmanagedType.LPWStr)] string pszLabel);
            [PreserveSig] int GetResult(out IShellItem ppsi);
        }

        /// <summary>IFileOpenDialog repeats the IFileDialog slots before its own.</summary>
        [ComImport, Guid("d57c7288-d4ad-4768-be02-9d969532d960"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface IFileOpenDialog
        {
            [PreserveSig] int Show(IntPtr parent);
            [PreserveSig] int SetFileTypes(uint cFileTypes, [MarshalAs(UnmanagedType.LPArray)] COMDLG_FILTERSPEC[] rgFilterSpec);
            [PreserveSig] int SetFileTypeIndex(uint iFileType);
            [PreserveSig] int GetFileTypeIndex(out uint piFileType);
            [PreserveSig] int Advise();
            [PreserveSig] int Unadvise();
            [PreserveSig] int SetOptions(uint fos);
            [PreserveSig] int GetOptions(out uint fos);
            [PreserveSig] int SetDefaultFolder(IShellItem psi);
            [PreserveSig] int SetFolder(IShellItem psi);
            [PreserveSig] int GetFolder(out IShellItem ppsi);
            [PreserveSig] int GetCurrentSelection(out IShellItem ppsi);
            [PreserveSig] int SetFileName([MarshalAs(UnmanagedType.LPWStr)] string pszName);
            [PreserveSig] int GetFileName([MarshalAs(UnmanagedType.LPWStr)] out string pszName);
            [PreserveSig] int SetTitle([MarshalAs(UnmanagedType.LPWStr)] string pszTitle);
            [PreserveSig] int SetOkButtonLabel([MarshalAs(UnmanagedType.LPWStr)] string pszText);
            [PreserveSig] int SetFileNameLabel([MarshalAs(UnmanagedType.LPWStr)] string pszLabel);
            [PreserveSig] int GetResult(out IShellItem ppsi);
            [PreserveSig] int AddPlace(IShellItem psi, int alignment);
            [PreserveSig] int SetDefaultExtension([MarshalAs(UnmanagedType.LPWStr)] string pszDefaultExtension);
            [PreserveSig] int Close(int hr);
            [PreserveSig] int SetClientGuid();
            [PreserveSig] int ClearClientData();
            [PreserveSig] int SetFilter([MarshalAs(UnmanagedType.IUnknown)] object pFilter);
            [PreserveSig] int GetResults(out IShellItemArray ppenum);
            [PreserveSig] int GetSelectedItems(out IShellItemArray ppsai);
        }

        /// <summary>
        /// GetDisplayName must stay in the third slot, after BindToHandler and GetParent. Its
        /// format is declared as uint so that SIGDN_FILESYSPATH passes without a cast.
        /// </summary>
        [ComImport, Guid("43826D1E-E718-42EE-BC55-A1E261C37BFE"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface IShellItem
        {
            [PreserveSig] int BindToHandler();
            [PreserveSig] int GetParent();
            [PreserveSig] int GetDisplayName(uint sigdnName, [MarshalAs(UnmanagedType.LPWStr)] out string ppszName);
            [PreserveSig] int GetAttributes();
            [PreserveSig] int Compare();
        }

        /// <summary>
        /// Only GetCount and GetItemAt are called, and they depend on the four slots before them
        /// being declared in this order.
        /// </summary>
        [ComImport, Guid("B63EA76D-1F85-456F-A19C-48159EFA858B"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface IShellItemArray
        {
            [PreserveSig] int BindToHandler();
            [PreserveSig] int GetPropertyStore();
            [PreserveSig] int GetPropertyDescriptionList();
            [PreserveSig] int GetAttributes();
            [PreserveSig] int GetCount(out uint pdwNumItems);
            [PreserveSig] int GetItemAt(uint dwIndex, out IShellItem ppsi);
            [PreserveSig] int EnumItems();
        }
    }
}
