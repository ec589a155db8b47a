/*
 * Wraps FilePicker and FolderPicker into one-call open, save and folder dialogs. A FileDialogType
 * picks both the localized filter text and the extension a saved path must end with. Each call
 * builds a new picker, shows it modally against a WPF window or a native handle, and returns the
 * chosen path, or null on cancel. Save results get the expected extension appended when it is
 * missing, and folder selection logs its steps and turns any exception into null.
 */
#nullable disable
using System;
using System.Diagnostics;
using Microsoft.Win32;
using SOLRONIX.Infrastructure.Localization;
using SOLRONIX.Infrastructure.Logging;
using System.Windows.Interop;
using System.Windows;

namespace SOLRONIX.UI.Dialogs
{
    /// <summary>
    /// The debugger steps over these methods instead of into them.
    /// </summary>
    [DebuggerStepThrough]
    internal static class FileDialogHelper
    {
        /// <summary>
        /// The localized strings must hold the pipe-separated name and pattern pairs that
        /// FilePicker splits. Unknown types fall back to the all-files filter.
        /// </summary>
        private static string GetFilter(FileDialogType type) => type switch
        {
            FileDialogType.PcfFile => LocalizationService.GetString("FileFilter_Pcf"),
            FileDialogType.XmlFile => LocalizationService.GetString("FileFilter_Xml"),
            FileDialogType.Plant3DProjectFile => LocalizationService.GetString("FileFilter_Plant3dProject"),
            FileDialogType.JsonFile => LocalizationService.GetString("FileFilter_Json"),
            _ => LocalizationService.GetString("FileFilter_All"),
        };

        /// <summary>
        /// Appends the type's extension unless the path already ends with it, ignoring case. "line"
        /// becomes "line.pcf", "LINE.PCF" stays as it is, and AllFiles returns the path unchanged.
        /// </summary>
        private static string EnsureExtension(string path, FileDialogType type)
        {
            string expectedExt = GetExpectedExtension(type);
            if (string.IsNullOrWhiteSpace(expectedExt))
                return path;

            if (!path.EndsWith(expectedExt, StringComparison.OrdinalIgnoreCase))
                path += expectedExt;

            return path;
        }

        /// <summary>
        /// Plant3DProjectFile shares the .xml extension, and an empty string means no extension is
        /// enforced.
        /// </summary>
        private static string GetExpectedExtension(FileDialogType type) => type switch
        {
            FileDialogType.PcfFile => ".pcf",
            FileDialogType.XmlFile => ".xml",
            FileDialogType.Plant3DProjectFile => ".xml",
            FileDialogType.JsonFile => ".json",
            _ => string.Empty
        };

        /// <summary>
        /// A null owner lets FilePicker fall back to the process main window, and an empty title
        /// leaves the dialog's own caption.
        /// </summary>
        internal static string OpenFile(
            FileDialogType type = FileDialogType.AllFiles,
            string initialDirectory = "",
            Window owner = null,
            string title = "")
        {
            var filter = GetFilter(type);
            var dialog = new FilePicker
            {
                Filter = filter,
                InitialDirectory = initialDirectory,
                Title = title,
                IsSaveDialog = false
            };
            bool? result = dialog.ShowDialog(owner);
            // A cancel and a failed dialog both return null here.
            return result == true ? dialog.SelectedFilePath : null;            
        }

        /// <summary>
        /// Works like the Window overload but takes a native handle and sets no title. FilePicker
        /// replaces a zero handle with the main window or the desktop window.
        /// </summary>
        internal static string OpenFile(FileDialogType type, string initialDirectory, IntPtr owner)
        {
            var filter = GetFilter(type);
            var dialog = new FilePicker
            {
                Filter = filter,
                InitialDirectory = initialDirectory,
                IsSaveDialog = false
            };
            bool? result = dialog.ShowDialog(owner);
            return result == true ? dialog.SelectedFilePath : null;            
        }

        internal static string SaveFile(
            FileDialogType type = FileDialogType.AllFiles,
            string initialDirectory = "",
            string defaultFileName = "",
            Window owner = null)
        {
            var filter = GetFilter(type);
            var dialog = new FilePicker
            {
                Filter = filter,
                InitialDirectory = initialDirectory,
                DefaultFileName = defaultFileName,
                IsSaveDialog = true
            };
            bool? result = dialog.ShowDialog(owner);
            if (result != true)
                return null;
            // The extension is added after the dialog closes, so the returned path can differ from
            // the one typed: "out" becomes "out.json" for JsonFile.
            return EnsureExtension(dialog.SelectedFilePath, type);
        }

        /// <summary>
        /// The handle-based form of the Window overload, with the same extension handling.
        /// </summary>
        internal static string SaveFile(FileDialogType type, string initialDirectory, string defaultFileName, IntPtr owner)
        {
            var filter = GetFilter(type);
            var dialog = new FilePicker
            {
                Filter = filter,
                InitialDirectory = initialDirectory,
                DefaultFileName = defaultFileName,
                IsSaveDialog = true
            };
            bool? result = dialog.ShowDialog(owner);
            if (result != true)
                return null;
            return EnsureExtension(dialog.SelectedFilePath, type);
        }

        /// <summary>
        /// Shows a folder selection dialog with given title and initial directory.
        /// </summary>
        /// <param name="title">The dialog title to display.</param>
        /// <param name="initialDirectory">Initial folder to open.</param>
        /// <returns>The full path to the selected folder or null if canceled.</returns>
        internal static string SelectFolder(string title, string initialDirectory, IntPtr owner)
        {
            try
            {
                Logger.Write("Folder selection opened.", LogLevel.Debug);

                var dialog = new FolderPicker
                {
                    Title = title,
                    InputPath = initialDirectory,
                    ForceFileSystem = true,
                    Multiselect = false
                };
                if (dialog.ShowDialog(owner) == true)
                {
                    Logger.Write("Folder selection confirmed.", LogLevel.Info);
                    return dialog.ResultPath;
                }

                Logger.Write("Folder selection canceled or no folder chosen.", LogLevel.Debug);
                return null;
            }
            catch (Exception ex)
            {
                // Any exception from building or showing the picker is logged and reported as
                // null, the same as a cancel.
                Logger.WriteException("Show folder selection", ex);
                return null;
            }
        }

        internal static string SelectFolder(string title, string initialDirectory, Window owner)
        {
            // A null window, or one whose native handle has not been created yet, gives a zero
            // handle.
            IntPtr ownerHandle = owner != null ? new WindowInteropHelper(owner).Handle : IntPtr.Zero;
            return SelectFolder(title, initialDirectory, ownerHandle);
        }

        /// <summary>
        /// Shows a folder selection dialog using default title and current directory.
        /// </summary>
        /// <returns>The full path to the selected folder or null if canceled.</returns>
        internal static string SelectFolder()
        {
            // Uses the localized default title, no start folder and no owner.
            return SelectFolder(LocalizationService.GetString("FileDialog_SelectFolder"),
                string.Empty,
                IntPtr.Zero);
        }

        /// <summary>
        /// Shows a folder selection dialog with a custom title.
        /// </summary>
        /// <param name="title">The dialog title to display.</param>
        /// <returns>The full path to the selected folder or null if canceled.</returns>
        internal static string SelectFolder(string title)
        {
            return SelectFolder(title,
                string.Empty,
                IntPtr.Zero);
        }
        /// <summary>
        /// Throws the HRESULT of a failed shell dialog step as an exception naming the step.
        /// </summary>
        internal static void EnsureSuccess(int hr, string step)
        {
            if (hr != 0)
            {
                throw new System.ComponentModel.Win32Exception(hr, step + " failed (HRESULT 0x" + hr.ToString("X8") + ").");
            }
        }
    }
}
