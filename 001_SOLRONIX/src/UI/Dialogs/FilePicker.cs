/*
 * Shows the shell's file open or save dialog through the COM IFileDialog interface. Callers set
 * Filter, InitialDirectory, DefaultFileName, Title and IsSaveDialog, then call ShowDialog. It
 * configures the dialog in that order, shows it modally against an owner handle and stores the
 * confirmed path in SelectedFilePath. The result is true on success and null on cancel or failure.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Interop;
using System.Runtime.InteropServices;
using SOLRONIX.Infrastructure.Logging;
using System.Runtime.InteropServices.ComTypes;

namespace SOLRONIX.UI.Dialogs
{
    internal partial class FilePicker
    {
        private const int ERROR_CANCELLED = unchecked((int)0x800704C7);
        internal string Filter { get; set; }
        internal string InitialDirectory { get; set; }
        internal string DefaultFileName { get; set; }
        internal string Title { get; set; }
        internal bool IsSaveDialog { get; set; }

        /// <summary>
        /// Set only after a confirmed selection; otherwise it keeps whatever an earlier call on the
        /// same instance left there.
        /// </summary>
        internal string SelectedFilePath { get; private set; }


        internal bool? ShowDialog(Window? owner = null, bool throwOnError = false)
        {
            // A window whose handle is not created yet gives zero, and the handle overload then
            // replaces zero with a fallback owner.
            IntPtr handle = owner != null
                ? new WindowInteropHelper(owner).Handle
                : System.Diagnostics.Process.GetCurrentProcess().MainWindowHandle;
            return ShowDialog(handle, throwOnError);
        }

        internal virtual bool? ShowDialog(IntPtr owner, bool throwOnError = false)
        {
            int hr; // int de specifierung, weil es sein kann das error cancelled kommt 
            IFileDialog dialog;

            if (IsSaveDialog) // hier wird das IFileDialog interface genutzt
            {
                dialog = (IFileDialog)new FileSaveDialog();
            }
            else
            {
                dialog = (IFileDialog)new FileOpenDialog();
            }

            // Set file types
            if (!string.IsNullOrEmpty(Filter))
            {
                // Filter holds alternating names and patterns, such as "PCF|*.pcf|All|*.*", where
                // four parts give two types. Integer division drops a trailing unpaired part, so
                // five parts still give two types.
                string[] parts = Filter.Split('|'); // hier wird "|" bzw der delimiter des filter textes genutzt 
                uint numTypes = (uint)(parts.Length / 2); // length halbiert um parts zu bekommen 
                COMDLG_FILTERSPEC[] filterSpec = new COMDLG_FILTERSPEC[numTypes]; // in COMDLG_FILTERSPEC templates gespeichert
                for (uint i = 0; i < numTypes; i++)
                {
                    filterSpec[i] = new COMDLG_FILTERSPEC
                    {
                        pszName = parts[i * 2],
                        pszSpec = parts[i * 2 + 1]
                    };
                }
                dialog.SetFileTypes(numTypes, filterSpec);
                // The index is one-based, so this preselects the first filter.
                dialog.SetFileTypeIndex(1);

            }
            if (!string.IsNullOrWhiteSpace(InitialDirectory))
            {
                string initialDirectory = InitialDirectory;
                // A file path is reduced to its folder, so the dialog opens where that file lives.
                if (File.Exists(initialDirectory))
                {
                    initialDirectory = Path.GetDirectoryName(initialDirectory)!;
                }
                if (Directory.Exists(initialDirectory))
                {
                    try
                    {
                        if (SHCreateItemFromParsingName(initialDirectory, null, typeof(IShellItem).GUID, out IShellItem folder) == 0)
                        {
                            dialog.SetDefaultFolder(folder); // Erlaubt IFileDialog den Dialog in diesem Ordner zu starten
                            dialog.SetFolder(folder); // Setzt den 'aktuellen' Ordner auf den selben Wert
                        }
                    }
                    catch (System.IO.FileNotFoundException)
                    {
                        // If the folder disappears between the check and the shell lookup, the
                        // dialog keeps its own default folder.
                        Logger.Write(
                            "File dialog start folder is no longer available; using default folder.",
                            LogLevel.Warning);
                    }
                }
                else
                {
                    Logger.Write(
                        "File dialog start folder does not exist; using default folder.",
                        LogLevel.Warning);
                }
            }
            // Only save dialogs prefill a file name.
            if (IsSaveDialog && !string.IsNullOrEmpty(DefaultFileName))
            {
                dialog.SetFileName(DefaultFileName);
            }

            // The owner falls back from the given handle to the process main window and then to
            // the desktop window, so Show gets a parent.
            if (owner == IntPtr.Zero)
            {
                owner = System.Diagnostics.Process.GetCurrentProcess().MainWindowHandle;
                if (owner == IntPtr.Zero)
                {
                    // Fallback: Desktop window handle
                    owner = GetDesktopWindow();
                }
            }
            if (!string.IsNullOrWhiteSpace(Title))
                dialog.SetTitle(Title);


            hr = dialog.Show(owner);
            // A user cancel returns null even when throwOnError is set.
            if (hr == ERROR_CANCELLED)
                return null;

            // Other failing results throw only when requested; otherwise they also return null.
            if (hr != 0 && throwOnError)
                Marshal.ThrowExceptionForHR(hr);

            if (hr != 0)
                return null;

            if (dialog.GetResult(out IShellItem result) == 0)
            {
                // The shell item's path is read in its file-system form.
                result.GetDisplayName(SIGDN.SIGDN_FILESYSPATH, out string path);
                SelectedFilePath = path;
                return true;
            }

            return null;
        }

        [DllImport("shell32.dll", CharSet = CharSet.Unicode, PreserveSig = false)]
        private static extern int SHCreateItemFromParsingName(
            [MarshalAs(UnmanagedType.LPWStr)] string pszPath,
            IBindCtx pbc,
            [MarshalAs(UnmanagedType.LPStruct)] Guid riid,
            out IShellItem ppv);
        [DllImport("user32.dll")]
        private static extern IntPtr GetDesktopWindow();

    }
}
