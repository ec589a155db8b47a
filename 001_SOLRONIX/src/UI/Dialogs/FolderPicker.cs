/*
 * SOLRONIX's copy of telretia.Core.Helper.FolderPicker (the assemblies do not reference each other).
 * Shows the Windows shell folder picker through COM and collects the chosen folders as parsing
 * paths plus display labels. Callers set the optional properties (start folder, file-system-only,
 * multi-select, title, button text), then call ShowDialog. ShowDialog picks an owner window and
 * applies the settings through the COM interfaces declared here. It then shows the dialog and
 * walks the returned item array. The result lists are cleared at the start of every call and
 * filled only on success, so they always describe the latest call. Each shell HRESULT but one is
 * handed to FileDialogHelper.EnsureSuccess with a description of the step.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using WndInterop = System.Windows.Interop;
using SOLRONIX.Infrastructure.Logging;

namespace SOLRONIX.UI.Dialogs {
    internal partial class FolderPicker {
        /// <summary>
        /// Only GetCount and GetItemAt are called; the other members only occupy their slots,
        /// because a ComImport IUnknown interface is called by slot position, not by name.
        /// Reordering, removing or inserting members would send calls to the wrong native method.
        /// </summary>
        [ComImport]
        [Guid("b63ea76d-1f85-456f-a19c-48159efa858b")]
        [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        interface IShellItemArray {
            /// <summary>
            /// PreserveSig makes each method return its HRESULT as an int instead of raising an
            /// exception, which lets ShowDialog tell cancellation apart from failure and name the
            /// failing step.
            /// </summary>
            [MethodImpl(MethodImplOptions.PreserveSig)]
            int BindToHandler();
            [MethodImpl(MethodImplOptions.PreserveSig)]
            int GetPropertyStore();
            [MethodImpl(MethodImplOptions.PreserveSig)]
            int GetPropertyDescriptionList();
            [MethodImpl(MethodImplOptions.PreserveSig)]
            int GetAttributes();
            [MethodImpl(MethodImplOptions.PreserveSig)]
            int GetCount(out int pdwNumItems);
            [MethodImpl(MethodImplOptions.PreserveSig)]
            int GetItemAt(int dwIndex, out IShellItem ppsi);
            [MethodImpl(MethodImplOptions.PreserveSig)]
            int EnumItems();
        }

        /// <summary>
        /// Same slot-order rule: GetDisplayName must stay third, after BindToHandler and GetParent,
        /// for the calls in ShowDialog to land on the right native method.
        /// </summary>
        [ComImport]
        [Guid("43826D1E-E718-42EE-BC55-A1E261C37BFE")]
        [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        interface IShellItem {
            [MethodImpl(MethodImplOptions.PreserveSig)]
            int BindToHandler();
            [MethodImpl(MethodImplOptions.PreserveSig)]
            int GetParent();
            [MethodImpl(MethodImplOptions.PreserveSig)]
            int GetDisplayName(SIGDN sigdnName, [MarshalAs(UnmanagedType.LPWStr)] out string ppszName);
            [MethodImpl(MethodImplOptions.PreserveSig)]
            int GetAttributes();
            [MethodImpl(MethodImplOptions.PreserveSig)]
            int Compare();
        }

        /// <summary>
        /// ShowDialog uses SetFolder, SetOptions, SetTitle, SetOkButtonLabel, SetFileNameLabel, Show and
        /// GetResults, and each of them depends on every earlier slot being declared, including
        /// slots it never calls.
        /// </summary>
        [ComImport]
        [Guid("d57c7288-d4ad-4768-be02-9d969532d960")]
        [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        interface IFileOpenDialog {
            [MethodImpl(MethodImplOptions.PreserveSig)]
            int Show(IntPtr parent);
            [MethodImpl(MethodImplOptions.PreserveSig)]
            int SetFileTypes();
            [MethodImpl(MethodImplOptions.PreserveSig)]
            int SetFileTypeIndex(int iFileType);
            [MethodImpl(MethodImplOptions.PreserveSig)]
            int GetFileTypeIndex(out int piFileType);
            [MethodImpl(MethodImplOptions.PreserveSig)]
            int Advise();
            [MethodImpl(MethodImplOptions.PreserveSig)]
            int Unadvise();
            [MethodImpl(MethodImplOptions.PreserveSig)]
            int SetOptions(FOS fos);
            [MethodImpl(MethodImplOptions.PreserveSig)]
            int GetOptions(out FOS pfos);
            [MethodImpl(MethodImplOptions.PreserveSig)]
            int SetDefaultFolder(IShellItem psi);
            [MethodImpl(MethodImplOptions.PreserveSig)]
            int SetFolder(IShellItem psi);
            [MethodImpl(MethodImplOptions.PreserveSig)]
            int GetFolder(out IShellItem ppsi);
            [MethodImpl(MethodImplOptions.PreserveSig)]
            int GetCurrentSelection(out IShellItem ppsi);
            [MethodImpl(MethodImplOptions.PreserveSig)]
            int SetFileName([MarshalAs(UnmanagedType.LPWStr)] string pszName);
            [MethodImpl(MethodImplOptions.PreserveSig)]
            int GetFileName([MarshalAs(UnmanagedType.LPWStr)] out string pszName);
            [MethodImpl(MethodImplOptions.PreserveSig)]
            int SetTitle([MarshalAs(UnmanagedType.LPWStr)] string pszTitle);
            [MethodImpl(MethodImplOptions.PreserveSig)]
            int SetOkButtonLabel([MarshalAs(UnmanagedType.LPWStr)] string pszText);
            [MethodImpl(MethodImplOptions.PreserveSig)]
            int SetFileNameLabel([MarshalAs(UnmanagedType.LPWStr)] string pszLabel);
            [MethodImpl(MethodImplOptions.PreserveSig)]
            int GetResult(out IShellItem ppsi);
            [MethodImpl(MethodImplOptions.PreserveSig)]
            int AddPlace(IShellItem psi, int alignment);
            [MethodImpl(MethodImplOptions.PreserveSig)]
            int SetDefaultExtension([MarshalAs(UnmanagedType.LPWStr)] string pszDefaultExtension);
            [MethodImpl(MethodImplOptions.PreserveSig)]
            int Close(int hr);
            [MethodImpl(MethodImplOptions.PreserveSig)]
            int SetClientGuid();
            [MethodImpl(MethodImplOptions.PreserveSig)]
            int ClearClientData();
            [MethodImpl(MethodImplOptions.PreserveSig)]
            int SetFilter([MarshalAs(UnmanagedType.IUnknown)] object pFilter);
            [MethodImpl(MethodImplOptions.PreserveSig)]
            int GetResults(out IShellItemArray ppenum);
            [MethodImpl(MethodImplOptions.PreserveSig)]
            int GetSelectedItems([MarshalAs(UnmanagedType.IUnknown)] out object ppsai);
        }

        /// <summary>
        /// Name formats for IShellItem.GetDisplayName: ShowDialog uses DESKTOPABSOLUTEPARSING for
        /// the path and DESKTOPABSOLUTEEDITING for the label. The underlying type is uint because
        /// most values set the top bit.
        /// </summary>
        enum SIGDN : uint {
            SIGDN_DESKTOPABSOLUTEEDITING = 0x8004c000,
            SIGDN_DESKTOPABSOLUTEPARSING = 0x80028000,
            SIGDN_FILESYSPATH = 0x80058000,
            SIGDN_NORMALDISPLAY = 0x00000000,
            SIGDN_PARENTRELATIVE = 0x80080001,
            SIGDN_PARENTRELATIVEEDITING = 0x80031001,
            SIGDN_PARENTRELATIVEFORADDRESSBAR = 0x8007c001,
            SIGDN_PARENTRELATIVEPARSING = 0x80018001,
            SIGDN_URL = 0x80068000
        }

        /// <summary>
        /// Option bits for IFileOpenDialog.SetOptions, combined with bitwise OR;
        /// FOS_SUPPORTSTREAMABLEITEMS needs an unchecked cast because its bit is the sign bit of
        /// int.
        /// </summary>
        [Flags]
        enum FOS {
            FOS_OVERWRITEPROMPT = 0x00000002,
            FOS_STRICTFILETYPES = 0x00000004,
            FOS_NOCHANGEDIR = 0x00000008,
            FOS_PICKFOLDERS = 0x00000020,
            FOS_FORCEFILESYSTEM = 0x00000040,
            FOS_ALLNONSTORAGEITEMS = 0x00000080,
            FOS_NOVALIDATE = 0x00000100,
            FOS_ALLOWMULTISELECT = 0x00000200,
            FOS_PATHMUSTEXIST = 0x00000800,
            FOS_FILEMUSTEXIST = 0x00001000,
            FOS_CREATEPROMPT = 0x00002000,
            FOS_SHAREAWARE = 0x00004000,
            FOS_NOREADONLYRETURN = 0x00008000,
            FOS_NOTESTFILECREATE = 0x00010000,
            FOS_HIDEMRUPLACES = 0x00020000,
            FOS_HIDEPINNEDPLACES = 0x00040000,
            FOS_NODEREFERENCELINKS = 0x00100000,
            FOS_OKBUTTONNEEDSINTERACTION = 0x00200000,
            FOS_DONTADDTORECENT = 0x02000000,
            FOS_FORCESHOWHIDDEN = 0x10000000,
            FOS_DEFAULTNOMINIMODE = 0x20000000,
            FOS_FORCEPREVIEWPANEON = unchecked((int)0x40000000),
            FOS_SUPPORTSTREAMABLEITEMS = unchecked((int)0x80000000)
        }

        /// <summary>
        /// HRESULT that Show returns when the user closes the dialog without choosing; ShowDialog
        /// turns it into a null result rather than an error.
        /// </summary>
        const int ERROR_CANCELLED = unchecked((int)0x800704C7);
        /// <summary>
        /// Filled in step with _resultNames, so index i in both lists refers to the same selected
        /// folder.
        /// </summary>
        readonly List<string> _resultPaths = new List<string>();
        readonly List<string> _resultNames = new List<string>();

        /// <summary>
        /// Read-only views over the live lists, so a held reference changes on the next ShowDialog
        /// call.
        /// </summary>
        internal IReadOnlyList<string> ResultPaths => _resultPaths;
        internal IReadOnlyList<string> ResultNames => _resultNames;
        /// <summary>
        /// First selection, or null when no call has succeeded yet or the last call was cancelled
        /// or failed.
        /// </summary>
        internal string ResultPath => ResultPaths.FirstOrDefault();
        internal string ResultName => ResultNames.FirstOrDefault();

        /// <summary>
        /// Folder the dialog opens in; null or empty leaves the start folder to the shell. Any
        /// other value must be a name SHCreateItemFromParsingName can resolve, because ShowDialog
        /// checks that call before showing anything.
        /// </summary>
        internal virtual string InputPath {
            get;
            set;
        }

        /// <summary>
        /// When true, SetOptions adds FOS_FORCEFILESYSTEM, limiting the choice to items with a file
        /// system path.
        /// </summary>
        internal virtual bool ForceFileSystem {
            get;
            set;
        }

        /// <summary>
        /// When true, SetOptions adds FOS_ALLOWMULTISELECT; otherwise the dialog accepts a single
        /// choice.
        /// </summary>
        internal virtual bool Multiselect {
            get;
            set;
        }

        /// <summary>
        /// Null keeps the shell's default title; OkButtonLabel and FileNameLabel follow the same
        /// rule and are skipped when null.
        /// </summary>
        internal virtual string Title {
            get;
            set;
        }

        internal virtual string OkButtonLabel {
            get;
            set;
        }

        internal virtual string FileNameLabel {
            get;
            set;
        }

        /// <summary>
        /// Last owner fallback, used when neither the caller nor the process supplies a window.
        /// </summary>
        [DllImport("user32", SetLastError = false)]
        static extern IntPtr GetDesktopWindow();

        /// <summary>
        /// Turns InputPath into an IShellItem for SetFolder and reports failure as an HRESULT
        /// rather than an exception.
        /// </summary>
        [DllImport("shell32")]
        static extern int SHCreateItemFromParsingName(
            [MarshalAs(UnmanagedType.LPWStr)] string pszPath,
            System.Runtime.InteropServices.ComTypes.IBindCtx pbc,
            [MarshalAs(UnmanagedType.LPStruct)] Guid riid,
            out IShellItem ppv);

        /// <summary>
        /// Receives the base options (FOS_PICKFOLDERS) and ORs in the property-driven flags. With
        /// both properties set, 0x20 becomes 0x20 | 0x40 | 0x200 = 0x260. An override must keep
        /// FOS_PICKFOLDERS in the result, or the dialog no longer picks folders.
        /// </summary>
        protected virtual int SetOptions(int options) {
            if (ForceFileSystem) {
                options |= (int)FOS.FOS_FORCEFILESYSTEM;
            }

            if (Multiselect) {
                options |= (int)FOS.FOS_ALLOWMULTISELECT;
            }

            return options;
        }

        /// <summary>
        /// Falls back to the application's main window; Application.Current can be null, so the ?.
        /// lets the owner stay null. With no owner, or a window whose handle is not yet created,
        /// IntPtr.Zero is passed on and the handle overload picks a fallback.
        /// </summary>
        internal bool? ShowDialog(Window owner = null) {
            owner = owner ?? System.Windows.Application.Current?.MainWindow;
            return ShowDialog(owner != null ? new WindowInteropHelper(owner).Handle : IntPtr.Zero);
        }

        /// <summary>
        /// Returns null on cancel and true once at least one folder has been read; this method
        /// never returns false. Every other HRESULT goes to EnsureSuccess, and a blank path or an
        /// empty result raises IOException.
        /// </summary>
        internal virtual bool? ShowDialog(IntPtr owner) {
            // Cleared first so a cancelled or failed call never leaves the previous selection
            // visible.
            _resultPaths.Clear();
            _resultNames.Clear();

            // A new dialog object for each call; all settings below are applied to it before Show.
            var dialog = (IFileOpenDialog)new FileOpenDialog();
            if (!string.IsNullOrEmpty(InputPath)) {
                // InputPath is resolved before any other setting, so an unresolvable start folder
                // ends the call before the dialog appears.
                FileDialogHelper.EnsureSuccess(SHCreateItemFromParsingName(InputPath, null, typeof(IShellItem).GUID, out var initialFolder), "Resolving the initial folder");
                FileDialogHelper.EnsureSuccess(dialog.SetFolder(initialFolder), "Setting the initial folder");
            }

            // FOS_PICKFOLDERS is the fixed base, and SetOptions only adds flags to it.
            var options = FOS.FOS_PICKFOLDERS;
            options = (FOS)SetOptions((int)options);
            FileDialogHelper.EnsureSuccess(dialog.SetOptions(options), "Configuring folder selection");

            if (Title != null) {
                FileDialogHelper.EnsureSuccess(dialog.SetTitle(Title), "Setting the folder dialog title");
            }

            if (OkButtonLabel != null) {
                FileDialogHelper.EnsureSuccess(dialog.SetOkButtonLabel(OkButtonLabel), "Setting the folder dialog button label");
            }

            if (FileNameLabel != null) {
                FileDialogHelper.EnsureSuccess(dialog.SetFileNameLabel(FileNameLabel), "Setting the folder dialog file name label");
            }

            // Owner fallback chain: the process's main window first, then the desktop window, so
            // that Show is given a real parent whenever one exists.
            if (owner == IntPtr.Zero) {
                owner = Process.GetCurrentProcess().MainWindowHandle;
                if (owner == IntPtr.Zero) {
                    owner = GetDesktopWindow();
                }
            }

            var hr = dialog.Show(owner);
            // Cancel is checked before EnsureSuccess so it becomes a null return instead of an
            // error, with both lists left empty.
            if (hr == ERROR_CANCELLED) {
                return null;
            }
            FileDialogHelper.EnsureSuccess(hr, "Showing the folder dialog");

            // GetResults, not GetResult, so single and multiple selections both come back as an
            // item array.
            FileDialogHelper.EnsureSuccess(dialog.GetResults(out var selection), "Retrieving selected folders");
            FileDialogHelper.EnsureSuccess(selection.GetCount(out var count), "Counting selected folders");
            // Each item yields a path and a label; only the label lookup below may fail without
            // stopping the loop.
            for (var i = 0; i < count; i++) {
                FileDialogHelper.EnsureSuccess(selection.GetItemAt(i, out var item), "Retrieving a selected folder");
                // The parsing name is the required value, and a blank one aborts the whole call
                // with IOException.
                FileDialogHelper.EnsureSuccess(item.GetDisplayName(SIGDN.SIGDN_DESKTOPABSOLUTEPARSING, out var path), "Resolving a selected folder path");
                if (string.IsNullOrWhiteSpace(path)) {
                    throw new IOException("The selected folder has no path.");
                }

                // Shell display names are a presentation layer, not a portable path model: GetDisplayName
                // can fail even when the selected item has a valid file system path. Prefer the display name
                // but fall back to the path so an unavailable optional name does not hide the chosen folder.
                var nameResult = item.GetDisplayName(SIGDN.SIGDN_DESKTOPABSOLUTEEDITING, out var name);
                if (nameResult != 0) {
                    // The X8 format writes the HRESULT as eight hex digits, so a negative value
                    // prints as its unsigned bit pattern.
                    Logger.Write($"Folder display name is unavailable; using the selected path as its label. HRESULT: 0x{nameResult:X8}", LogLevel.Warning);
                    name = path;
                }

                // Both lists are appended together so their indexes stay paired.
                _resultPaths.Add(path);
                _resultNames.Add(name);
            }

            // A confirmed dialog that yields zero items is treated as an error rather than a
            // success.
            if (_resultPaths.Count == 0) {
                throw new IOException("The folder dialog returned no selected folders.");
            }

            return true;
        }
    }
}
