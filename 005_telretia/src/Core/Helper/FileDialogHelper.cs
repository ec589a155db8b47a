/*
 * Wraps the add-in's file and folder pickers so that every open, save and folder request goes
 * through one place. Public methods come in pairs, taking either a WPF Window or a raw IntPtr
 * window handle as owner. Each pair funnels into a private core method that resolves the starting
 * folder, builds a picker with a localized filter and title, shows it, and logs the outcome. The
 * last folder used is kept per caller-supplied path key through Settings.Settings: it is read
 * before a dialog opens and written after a successful choice. The text helpers add a read or an
 * atomic write on top, and only record the folder once that file step succeeds.
 */
using Autodesk.Revit.UI;
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows;

namespace telretia.Core.Helper
{
    /// <summary>
    /// Provides centralized file and folder selection dialogs for the application.
    /// All dialog paths are remembered through the Settings class.
    /// </summary>
    internal static class FileDialogHelper
    {
        /// <summary>
        /// Resource keys for default titles, used by ResolveDialogTitle only when the caller passes
        /// no title of its own; CreateFilePicker chooses between the first two by IsSaveDialog.
        /// </summary>
        private const string OpenFileTitleKey = "FileDialog.OpenFileTitle";
        private const string SaveFileTitleKey = "FileDialog.SaveFileTitle";
        private const string SelectFolderTitleKey = "FileDialog.SelectFolderTitle";

        /// <summary>
        /// Throws an exception if a Windows dialog API returns a non-success result.
        /// </summary>
        /// <param name="result">The HRESULT value returned by the Windows dialog API.</param>
        /// <param name="operation">The operation that should describe the failed operation.</param>
        internal static void EnsureSuccess(int result, string operation)
        {
            // Only zero counts as success; any other value, positive ones included, throws. The X8
            // format prints the 32-bit pattern, so a result of -1 appears as 0xFFFFFFFF, and the
            // raw value is also passed on as the exception's error code.
            if (result != 0)
            {
                throw new COMException(
                    $"{operation} failed. HRESULT: 0x{result:X8}",
                    result);
            }
        }

        /// <summary>
        /// Logs a selection failure and informs the user.
        /// </summary>
        /// <param name="pathKey">Settings key for the last used path.</param>
        /// <param name="exception">The exception that caused the failure.</param>
        /// <param name="owner">Optional owner window.</param>
        internal static void ReportSelectionFailure(
            string pathKey,
            Exception exception,
            Window owner)
        {
            // Two log entries are written, the message with the path key first and then the
            // exception, so the key that identifies the caller's purpose sits next to the stack
            // trace in the log.
            Logger.Write(
                $"File or folder selection failed. Path key: {pathKey}.",
                LogLevel.Error);
            Logger.Write(exception, LogLevel.Error);

            // The same resource string serves as both window title and main instruction, and only
            // an OK button is offered; the owner is passed through unchanged, null included.
            var dialog = new telretiaDialog(
                i18n.GetString("FileDialog_ErrorTitle"),
                "Telretia.FileDialog.Failed",
                TaskDialogIcon.TaskDialogIconError)
            {
                Owner = owner,
                MainInstruction =
                    i18n.GetString("FileDialog_ErrorTitle"),
                MainContent =
                    i18n.GetString("FileDialog_OperationFailed"),
                CommonButtons =
                    TaskDialogCommonButtons.Ok
            };
            // The dialog result is not inspected because OK is the only button.
            dialog.ShowDialog();
        }

        /// <summary>
        /// Returns a file filter string for the specified dialog type.
        /// </summary>
        /// <param name="type">The file dialog type.</param>
        /// <returns>The corresponding file filter string.</returns>
        private static string GetFilter(FileDialogType type)
        {
            // Any FileDialogType without its own arm, AllFiles included, falls through to the
            // AllFiles resource, so a newly added enum member shows the all-files filter until an
            // arm is added here.
            return type switch
            {
                FileDialogType.PcfFile =>
                    i18n.GetString("FileDialog.Filter.PcfFile"),

                FileDialogType.XmlFile =>
                    i18n.GetString("FileDialog.Filter.XmlFile"),

                FileDialogType.JsonFile =>
                    i18n.GetString("FileDialog.Filter.JsonFile"),

                FileDialogType.LrpsFile =>
                    i18n.GetString("FileDialog.Filter.LrpsFile"),

                FileDialogType.DynFile =>
                    i18n.GetString("FileDialog.Filter.DynFile"),

                FileDialogType.RevitProject =>
                    i18n.GetString("FileDialog.Filter.RevitProject"),

                FileDialogType.RevitFamily =>
                    i18n.GetString("FileDialog.Filter.RevitFamily"),

                FileDialogType.RevitProjectOrFamily =>
                    i18n.GetString("FileDialog.Filter.RevitProjectOrFamily"),

                FileDialogType.RevitTemplate =>
                    i18n.GetString("FileDialog.Filter.RevitTemplate"),

                FileDialogType.RevitFamilyTemplate =>
                    i18n.GetString("FileDialog.Filter.RevitFamilyTemplate"),

                FileDialogType.RevitFile =>
                    i18n.GetString("FileDialog.Filter.RevitFile"),

                FileDialogType.CsvFile =>
                    i18n.GetString("FileDialog.Filter.CsvFile"),

                FileDialogType.TextFile =>
                    i18n.GetString("FileDialog.Filter.TextFile"),

                FileDialogType.ExcelFile =>
                    i18n.GetString("FileDialog.Filter.ExcelFile"),

                FileDialogType.PdfFile =>
                    i18n.GetString("FileDialog.Filter.PdfFile"),

                FileDialogType.ImageFile =>
                    i18n.GetString("FileDialog.Filter.ImageFile"),

                FileDialogType.AddinFile =>
                    i18n.GetString("FileDialog.Filter.AddinFile"),

                FileDialogType.DllFile =>
                    i18n.GetString("FileDialog.Filter.DllFile"),

                FileDialogType.ZipFile =>
                    i18n.GetString("FileDialog.Filter.ZipFile"),

                FileDialogType.HistoryDatabase =>
                    i18n.GetString("FileDialog.Filter.HistoryDatabase"),

                _ =>
                    i18n.GetString("FileDialog.Filter.AllFiles")
            };
        }

        #region File Open Dialogs

        /// <summary>
        /// Opens a file selection dialog using the corresponding last used path.
        /// </summary>
        /// <param name="pathKey">Settings key for the last used path.</param>
        /// <param name="type">The file type displayed in the dialog.</param>
        /// <param name="initialDirectory">Optional default directory.</param>
        /// <param name="owner">Optional owner window.</param>
        /// <param name="title">Optional dialog title.</param>
        /// <returns>
        /// The selected file path or null, if the dialog was canceled.
        /// </returns>
        internal static string GetOpenFilePath(
            string pathKey,
            FileDialogType type = FileDialogType.AllFiles,
            string initialDirectory = "",
            Window owner = null,
            string title = null)
        {
            // Passing true makes the core store the chosen file's folder as soon as the dialog
            // closes with OK; GetOpenFilePathCore turns multi-select off and returns only the
            // first path.
            return GetOpenFilePathCore(
                pathKey,
                type,
                initialDirectory,
                owner,
                true,
                title);
        }

        /// <summary>
        /// Opens a file selection dialog using an IntPtr owner.
        /// </summary>
        internal static string GetOpenFilePath(
            string pathKey,
            FileDialogType type,
            string initialDirectory,
            IntPtr owner,
            string title = null)
        {
            // Same flow as the Window overload, for callers that only hold a native owner handle.
            return GetOpenFilePathCore(
                pathKey,
                type,
                initialDirectory,
                owner,
                true,
                title);
        }

        /// <summary>
        /// Opens a file selection dialog and allows multiple files.
        /// </summary>
        /// <param name="pathKey">Settings key for the last used path.</param>
        /// <param name="type">The file type displayed in the dialog.</param>
        /// <param name="initialDirectory">Optional default directory.</param>
        /// <param name="owner">Optional owner window.</param>
        /// <param name="title">Optional dialog title.</param>
        /// <returns>
        /// Selected file paths or null, if the dialog was canceled.
        /// </returns>
        internal static IReadOnlyList<string> GetOpenFilePaths(
            string pathKey,
            FileDialogType type = FileDialogType.AllFiles,
            string initialDirectory = "",
            Window owner = null,
            string title = null)
        {
            // Multi-select comes from the six-argument core overload, which adds allowMultiSelect
            // true; the result is the picker's SelectedFilePaths as is, or null on cancel.
            return GetOpenFilePathsCore(
                pathKey,
                type,
                initialDirectory,
                owner,
                true,
                title);
        }

        /// <summary>
        /// Opens a multi-file selection dialog using an IntPtr owner.
        /// </summary>
        internal static IReadOnlyList<string> GetOpenFilePaths(
            string pathKey,
            FileDialogType type,
            string initialDirectory,
            IntPtr owner,
            string title = null)
        {
            // Mirrors the Window overload; only the owner type differs.
            return GetOpenFilePathsCore(
                pathKey,
                type,
                initialDirectory,
                owner,
                true,
                title);
        }

        /// <summary>
        /// Opens a file selection dialog and reads the selected file content.
        /// </summary>
        /// <returns>File content or null, if no file was selected.</returns>
        internal static string OpenTextFile(
            string pathKey,
            FileDialogType type = FileDialogType.AllFiles,
            string initialDirectory = "",
            Window owner = null,
            Encoding encoding = null,
            string title = null)
        {
            // Passing false defers remembering the folder until the file has been read, so a file
            // that fails to load does not move the next dialog's starting folder.
            string filePath = GetOpenFilePathCore(
                pathKey,
                type,
                initialDirectory,
                owner,
                false,
                title);

            // Null on cancel; the whitespace check also covers an empty path coming back from the
            // picker.
            if (string.IsNullOrWhiteSpace(filePath))
                return null;

            // ReadTextFile logs its own failures and returns null for a missing file or any
            // exception, so a failed read and a cancel both end in null here. An empty file reads
            // as an empty string, which is not null and is returned.
            string content = ReadTextFile(pathKey, filePath, encoding);

            if (content == null)
                return null;

            // Reached only after a successful read, which is why the core call above passed false.
            SaveLastUsedFileDirectory(pathKey, filePath);

            Logger.Write(
                $"Text file opened. Path key: {pathKey}; File: {filePath}",
                LogLevel.Info);

            return content;
        }

        /// <summary>
        /// Opens a file selection dialog and reads the selected file content
        /// using an IntPtr owner.
        /// </summary>
        internal static string OpenTextFile(
            string pathKey,
            FileDialogType type,
            string initialDirectory,
            IntPtr owner,
            Encoding encoding = null,
            string title = null)
        {
            // Same sequence as the Window overload: pick, read, then remember the folder.
            string filePath = GetOpenFilePathCore(
                pathKey,
                type,
                initialDirectory,
                owner,
                false,
                title);

            if (string.IsNullOrWhiteSpace(filePath))
                return null;

            string content = ReadTextFile(pathKey, filePath, encoding);

            if (content == null)
                return null;

            SaveLastUsedFileDirectory(pathKey, filePath);

            Logger.Write(
                $"Text file opened. Path key: {pathKey}; File: {filePath}",
                LogLevel.Info);

            return content;
        }

        #endregion

        #region File Save Dialogs

        /// <summary>
        /// Opens a file save dialog using the corresponding last used path.
        /// </summary>
        internal static string GetSaveFilePath(
            string pathKey,
            FileDialogType type = FileDialogType.AllFiles,
            string initialDirectory = "",
            string defaultFileName = "",
            Window owner = null,
            string title = null)
        {
            // Passing true makes the core store the chosen file's folder right after OK, before
            // the caller has written anything.
            return GetSaveFilePathCore(
                pathKey,
                type,
                initialDirectory,
                defaultFileName,
                owner,
                true,
                title);
        }

        /// <summary>
        /// Opens a file save dialog using an IntPtr owner.
        /// </summary>
        internal static string GetSaveFilePath(
            string pathKey,
            FileDialogType type,
            string initialDirectory,
            string defaultFileName,
            IntPtr owner,
            string title = null)
        {
            // IntPtr counterpart of the overload above, with identical behavior.
            return GetSaveFilePathCore(
                pathKey,
                type,
                initialDirectory,
                defaultFileName,
                owner,
                true,
                title);
        }

        /// <summary>
        /// Opens a file save dialog and writes text content to the selected file.
        /// </summary>
        /// <returns>The saved file path or null, if the dialog was canceled.</returns>
        internal static string SaveTextFile(
            string pathKey,
            string textContent,
            FileDialogType type = FileDialogType.AllFiles,
            string initialDirectory = "",
            string defaultFileName = "",
            Window owner = null,
            Encoding encoding = null,
            string title = null)
        {
            // Passing false defers storing the folder until WriteTextFile succeeds, so a failed
            // write leaves the previous last-used folder in place.
            string filePath = GetSaveFilePathCore(
                pathKey,
                type,
                initialDirectory,
                defaultFileName,
                owner,
                false,
                title);

            if (string.IsNullOrWhiteSpace(filePath))
                return null;

            // A null textContent is written as an empty file; any exception inside is logged and
            // turned into false.
            bool success = WriteTextFile(
                pathKey,
                filePath,
                textContent,
                encoding);

            // No message is shown to the user here; the error is only in the log, and the caller
            // sees null just as after a cancel.
            if (!success)
                return null;

            SaveLastUsedFileDirectory(pathKey, filePath);

            Logger.Write(
                $"Text file saved. Path key: {pathKey}; File: {filePath}",
                LogLevel.Info);

            // The path is returned rather than the content, so the caller knows where the text was
            // written.
            return filePath;
        }

        /// <summary>
        /// Opens a file save dialog and writes text content to the selected file
        /// using an IntPtr owner.
        /// </summary>
        internal static string SaveTextFile(
            string pathKey,
            string textContent,
            FileDialogType type,
            string initialDirectory,
            string defaultFileName,
            IntPtr owner,
            Encoding encoding = null,
            string title = null)
        {
            // Same pick, write and remember sequence as the Window overload.
            string filePath = GetSaveFilePathCore(
                pathKey,
                type,
                initialDirectory,
                defaultFileName,
                owner,
                false,
                title);

            if (string.IsNullOrWhiteSpace(filePath))
                return null;

            bool success = WriteTextFile(
                pathKey,
                filePath,
                textContent,
                encoding);

            if (!success)
                return null;

            SaveLastUsedFileDirectory(pathKey, filePath);

            Logger.Write(
                $"Text file saved. Path key: {pathKey}; File: {filePath}",
                LogLevel.Info);

            return filePath;
        }

        #endregion

        #region Folder Dialogs

        /// <summary>
        /// Opens a folder selection dialog using the corresponding last used path.
        /// </summary>
        internal static string SelectFolder(
            string pathKey,
            string title = null,
            string initialDirectory = "",
            Window owner = null)
        {
            // Folder selection always remembers the chosen folder itself, not its parent, and the
            // core has no flag to defer that.
            return SelectFolderCore(
                pathKey,
                title,
                initialDirectory,
                owner);
        }

        /// <summary>
        /// Opens a folder selection dialog using an IntPtr owner.
        /// </summary>
        internal static string SelectFolder(
            string pathKey,
            IntPtr owner,
            string title = null,
            string initialDirectory = "")
        {
            // IntPtr variant; note that owner is the second parameter here, unlike the Window
            // overload where it comes last.
            return SelectFolderCore(
                pathKey,
                title,
                initialDirectory,
                owner);
        }

        #endregion

        #region Private Core Methods

        /// <summary>
        /// Single-file open is the multi-file flow with allowMultiSelect false; a non-empty list
        /// yields its first entry, and null or an empty list yields null.
        /// </summary>
        private static string GetOpenFilePathCore(
            string pathKey,
            FileDialogType type,
            string initialDirectory,
            Window owner,
            bool saveLastUsedDirectory,
            string title)
        {
            IReadOnlyList<string> filePaths = GetOpenFilePathsCore(
                pathKey,
                type,
                initialDirectory,
                owner,
                saveLastUsedDirectory,
                title,
                false);

            // The property pattern matches only a non-null list with at least one entry, so the
            // null from a cancel maps to null without a separate check.
            return filePaths is { Count: > 0 }
                ? filePaths[0]
                : null;
        }

        private static string GetOpenFilePathCore(
            string pathKey,
            FileDialogType type,
            string initialDirectory,
            IntPtr owner,
            bool saveLastUsedDirectory,
            string title)
        {
            IReadOnlyList<string> filePaths = GetOpenFilePathsCore(
                pathKey,
                type,
                initialDirectory,
                owner,
                saveLastUsedDirectory,
                title,
                false);

            return filePaths is { Count: > 0 }
                ? filePaths[0]
                : null;
        }

        /// <summary>
        /// Six-argument form used by the public multi-file methods; it exists only to pass
        /// allowMultiSelect as true.
        /// </summary>
        private static IReadOnlyList<string> GetOpenFilePathsCore(
            string pathKey,
            FileDialogType type,
            string initialDirectory,
            Window owner,
            bool saveLastUsedDirectory,
            string title)
        {
            return GetOpenFilePathsCore(
                pathKey,
                type,
                initialDirectory,
                owner,
                saveLastUsedDirectory,
                title,
                true);
        }

        private static IReadOnlyList<string> GetOpenFilePathsCore(
            string pathKey,
            FileDialogType type,
            string initialDirectory,
            IntPtr owner,
            bool saveLastUsedDirectory,
            string title)
        {
            return GetOpenFilePathsCore(
                pathKey,
                type,
                initialDirectory,
                owner,
                saveLastUsedDirectory,
                title,
                true);
        }

        /// <summary>
        /// Shared open flow: resolve the starting folder, build a non-save picker with no default
        /// file name, and show it. On OK it optionally remembers the folder and then returns every
        /// selected path.
        /// </summary>
        private static IReadOnlyList<string> GetOpenFilePathsCore(
            string pathKey,
            FileDialogType type,
            string initialDirectory,
            Window owner,
            bool saveLastUsedDirectory,
            string title,
            bool allowMultiSelect)
        {
            Logger.Write(
                $"Opening file dialog. Path key: {pathKey}",
                LogLevel.Debug);

            // ResolveInitialDirectory returns an empty string when neither the given folder nor
            // the remembered one exists, so the picker can receive an empty InitialDirectory.
            var dialog = CreateFilePicker(
                type,
                ResolveInitialDirectory(pathKey, initialDirectory),
                string.Empty,
                false,
                title,
                allowMultiSelect);

            // Any result other than true counts as a cancel.
            bool result = dialog.ShowDialog(owner) == true;

            if (!result)
            {
                Logger.Write(
                    $"File dialog was canceled. Path key: {pathKey}",
                    LogLevel.Debug);

                return null;
            }

            // Only SelectedFilePath feeds the remembered folder, even when several files were
            // picked.
            if (saveLastUsedDirectory)
            {
                SaveLastUsedFileDirectory(pathKey, dialog.SelectedFilePath);
            }

            // Only the number of files is logged at Info, not their paths.
            Logger.Write(
                $"Files selected. Path key: {pathKey}; " +
                $"Count: {dialog.SelectedFilePaths.Count}",
                LogLevel.Info);

            return dialog.SelectedFilePaths;
        }

        /// <summary>
        /// IntPtr twin of the flow above; keep the two in step when changing either.
        /// </summary>
        private static IReadOnlyList<string> GetOpenFilePathsCore(
            string pathKey,
            FileDialogType type,
            string initialDirectory,
            IntPtr owner,
            bool saveLastUsedDirectory,
            string title,
            bool allowMultiSelect)
        {
            Logger.Write(
                $"Opening file dialog. Path key: {pathKey}",
                LogLevel.Debug);

            var dialog = CreateFilePicker(
                type,
                ResolveInitialDirectory(pathKey, initialDirectory),
                string.Empty,
                false,
                title,
                allowMultiSelect);

            bool result = dialog.ShowDialog(owner) == true;

            if (!result)
            {
                Logger.Write(
                    $"File dialog was canceled. Path key: {pathKey}",
                    LogLevel.Debug);

                return null;
            }

            if (saveLastUsedDirectory)
            {
                SaveLastUsedFileDirectory(pathKey, dialog.SelectedFilePath);
            }

            Logger.Write(
                $"Files selected. Path key: {pathKey}; " +
                $"Count: {dialog.SelectedFilePaths.Count}",
                LogLevel.Info);

            return dialog.SelectedFilePaths;
        }

        /// <summary>
        /// Save flow: same folder resolution as open, but the picker is built as a save dialog with
        /// the caller's default file name and never allows multiple selection.
        /// </summary>
        private static string GetSaveFilePathCore(
            string pathKey,
            FileDialogType type,
            string initialDirectory,
            string defaultFileName,
            Window owner,
            bool saveLastUsedDirectory,
            string title)
        {
            Logger.Write(
                $"Opening save file dialog. Path key: {pathKey}",
                LogLevel.Debug);

            // allowMultiSelect is left at its default of false.
            var dialog = CreateFilePicker(
                type,
                ResolveInitialDirectory(pathKey, initialDirectory),
                defaultFileName,
                true,
                title);

            bool result = dialog.ShowDialog(owner) == true;

            if (!result)
            {
                Logger.Write(
                    $"Save file dialog was canceled. Path key: {pathKey}",
                    LogLevel.Debug);

                return null;
            }

            // When this is false, SaveTextFile stores the folder itself after a successful write.
            if (saveLastUsedDirectory)
            {
                SaveLastUsedFileDirectory(pathKey, dialog.SelectedFilePath);
            }

            Logger.Write(
                $"Save file path selected. Path key: {pathKey}; " +
                $"File: {dialog.SelectedFilePath}",
                LogLevel.Info);

            // Only the path is returned; nothing is written here.
            return dialog.SelectedFilePath;
        }

        /// <summary>
        /// IntPtr twin of the save flow above.
        /// </summary>
        private static string GetSaveFilePathCore(
            string pathKey,
            FileDialogType type,
            string initialDirectory,
            string defaultFileName,
            IntPtr owner,
            bool saveLastUsedDirectory,
            string title)
        {
            Logger.Write(
                $"Opening save file dialog. Path key: {pathKey}",
                LogLevel.Debug);

            var dialog = CreateFilePicker(
                type,
                ResolveInitialDirectory(pathKey, initialDirectory),
                defaultFileName,
                true,
                title);

            bool result = dialog.ShowDialog(owner) == true;

            if (!result)
            {
                Logger.Write(
                    $"Save file dialog was canceled. Path key: {pathKey}",
                    LogLevel.Debug);

                return null;
            }

            if (saveLastUsedDirectory)
            {
                SaveLastUsedFileDirectory(pathKey, dialog.SelectedFilePath);
            }

            Logger.Write(
                $"Save file path selected. Path key: {pathKey}; " +
                $"File: {dialog.SelectedFilePath}",
                LogLevel.Info);

            return dialog.SelectedFilePath;
        }

        /// <summary>
        /// Folder flow: the picker starts at the resolved folder, and on OK ResultPath is stored
        /// under the key directly, with no directory extraction as is done for files.
        /// </summary>
        private static string SelectFolderCore(
            string pathKey,
            string title,
            string initialDirectory,
            Window owner)
        {
            Logger.Write(
                $"Opening folder dialog. Path key: {pathKey}",
                LogLevel.Debug);

            var dialog = CreateFolderPicker(
                pathKey,
                title,
                initialDirectory);

            bool result = dialog.ShowDialog(owner) == true;

            if (!result)
            {
                Logger.Write(
                    $"Folder dialog was canceled. Path key: {pathKey}",
                    LogLevel.Debug);

                return null;
            }

            // Stored as is, since the result is already a folder.
            Settings.Settings.SetLastUsedPath(pathKey, dialog.ResultPath);

            Logger.Write(
                $"Folder selected. Path key: {pathKey}; " +
                $"Folder: {dialog.ResultPath}",
                LogLevel.Info);

            return dialog.ResultPath;
        }

        /// <summary>
        /// IntPtr twin of the folder flow above.
        /// </summary>
        private static string SelectFolderCore(
            string pathKey,
            string title,
            string initialDirectory,
            IntPtr owner)
        {
            Logger.Write(
                $"Opening folder dialog. Path key: {pathKey}",
                LogLevel.Debug);

            var dialog = CreateFolderPicker(
                pathKey,
                title,
                initialDirectory);

            bool result = dialog.ShowDialog(owner) == true;

            if (!result)
            {
                Logger.Write(
                    $"Folder dialog was canceled. Path key: {pathKey}",
                    LogLevel.Debug);

                return null;
            }

            Settings.Settings.SetLastUsedPath(pathKey, dialog.ResultPath);

            Logger.Write(
                $"Folder selected. Path key: {pathKey}; " +
                $"Folder: {dialog.ResultPath}",
                LogLevel.Info);

            return dialog.ResultPath;
        }

        #endregion

        #region Picker Factory Methods

        /// <summary>
        /// Builds a FilePicker from already resolved values; the title falls back to the save or
        /// the open default resource depending on isSaveDialog.
        /// </summary>
        private static FilePicker CreateFilePicker(
            FileDialogType type,
            string initialDirectory,
            string defaultFileName,
            bool isSaveDialog,
            string title,
            bool allowMultiSelect = false)
        {
            // Filter comes from GetFilter, so open and save dialogs for the same FileDialogType
            // offer the same choices.
            return new FilePicker
            {
                Filter = GetFilter(type),
                InitialDirectory = initialDirectory,
                DefaultFileName = defaultFileName,
                IsSaveDialog = isSaveDialog,
                AllowMultiSelect = allowMultiSelect,
                Title = ResolveDialogTitle(
                    title,
                    isSaveDialog
                        ? SaveFileTitleKey
                        : OpenFileTitleKey)
            };
        }

        /// <summary>
        /// ForceFileSystem true and Multiselect false are set for every folder dialog. InputPath
        /// uses the same resolution as the file dialogs, so folder and file dialogs sharing a path
        /// key start in the same place.
        /// </summary>
        private static FolderPicker CreateFolderPicker(
            string pathKey,
            string title,
            string initialDirectory)
        {
            return new FolderPicker
            {
                Title = ResolveDialogTitle(
                    title,
                    SelectFolderTitleKey),
                InputPath = ResolveInitialDirectory(
                    pathKey,
                    initialDirectory),
                ForceFileSystem = true,
                Multiselect = false
            };
        }

        /// <summary>
        /// Order of choice: the caller's title translated, then the caller's title untranslated,
        /// then the default resource, then an empty string. Example: a title "Export" whose
        /// translation is empty gives "Export" plus a warning; a null title with an empty resource
        /// gives "" plus a warning.
        /// </summary>
        private static string ResolveDialogTitle(
            string title,
            string defaultTitleKey)
        {
            if (!string.IsNullOrWhiteSpace(title))
            {
                // The caller's title goes through Translate, and a whitespace-only result is
                // treated as no translation.
                string translatedTitle = title.Translate();

                if (!string.IsNullOrWhiteSpace(translatedTitle))
                {
                    return translatedTitle;
                }

                Logger.Write(
                    $"Dialog title translation was empty. Title: {title}",
                    LogLevel.Warning);

                return title;
            }

            // Reached only for null or whitespace titles.
            string localizedTitle = i18n.GetString(defaultTitleKey);

            if (!string.IsNullOrWhiteSpace(localizedTitle))
            {
                return localizedTitle;
            }

            Logger.Write(
                $"Default dialog title was empty. Resource key: {defaultTitleKey}",
                LogLevel.Warning);

            return string.Empty;
        }

        #endregion

        #region Private File and Path Methods

        /// <summary>
        /// Returns the file's text, or null for an empty path, a missing file or any exception;
        /// every null case is logged, so callers need not log again.
        /// </summary>
        private static string ReadTextFile(
            string pathKey,
            string filePath,
            Encoding encoding)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(filePath))
                {
                    Logger.Write(
                        $"Text file was not opened because the file path is empty. " +
                        $"Path key: {pathKey}",
                        LogLevel.Warning);

                    return null;
                }

                // File.Exists is also false for a directory path and for a path the process cannot
                // check, so these cases end here as a warning rather than an exception.
                if (!File.Exists(filePath))
                {
                    Logger.Write(
                        $"Text file does not exist. Path key: {pathKey}; File: {filePath}",
                        LogLevel.Warning);

                    return null;
                }

                // UTF-8 is the default when the caller passes no encoding.
                string content = File.ReadAllText(
                    filePath,
                    encoding ?? Encoding.UTF8);

                Logger.Write(
                    $"Text content read from file. Path key: {pathKey}; File: {filePath}",
                    LogLevel.Debug);

                return content;
            }
            catch (Exception exception)
            {
                // Catch-all: IO, access and decoding errors all become null after the exception is
                // logged.
                Logger.Write(exception, LogLevel.Error);
                return null;
            }
        }

        /// <summary>
        /// Returns true once the text is written, and false for an empty path or any exception; it
        /// creates the target folder first when that folder is missing.
        /// </summary>
        private static bool WriteTextFile(
            string pathKey,
            string filePath,
            string textContent,
            Encoding encoding)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(filePath))
                {
                    Logger.Write(
                        $"Text file was not saved because the file path is empty. " +
                        $"Path key: {pathKey}",
                        LogLevel.Warning);

                    return false;
                }

                // GetDirectoryName gives null for a root path and an empty string for a bare file
                // name, so the folder step is skipped in both cases and the write goes ahead with
                // the path as given.
                string directory = Path.GetDirectoryName(filePath);

                if (!string.IsNullOrWhiteSpace(directory) &&
                    !Directory.Exists(directory))
                {
                    // Done before the write so that a missing folder does not make the write fail.
                    Directory.CreateDirectory(directory);

                    Logger.Write(
                        $"Directory created for text file. Path key: {pathKey}; " +
                        $"Directory: {directory}",
                        LogLevel.Debug);
                }

                // A null textContent becomes empty and encoding defaults to UTF-8, matching
                // ReadTextFile, so a saved file reads back with the same default.
                TextFileHelper.WriteFileAtomically(
                    filePath,
                    textContent ?? string.Empty,
                    encoding ?? Encoding.UTF8,
                    true);

                Logger.Write(
                    $"Text content written to file. Path key: {pathKey}; File: {filePath}",
                    LogLevel.Debug);

                return true;
            }
            catch (Exception exception)
            {
                // Any exception, including one from CreateDirectory, is logged and reported as
                // false; nothing is rethrown.
                Logger.Write(exception, LogLevel.Error);
                return false;
            }
        }

        /// <summary>
        /// Picks the folder a dialog starts in. An explicit initialDirectory wins only if it
        /// exists; otherwise the remembered folder for pathKey is used if it exists; otherwise an
        /// empty string is returned. Example: initialDirectory "D:\Out" is missing and the
        /// remembered "C:\Work" exists, which gives "C:\Work" with one warning logged.
        /// </summary>
        private static string ResolveInitialDirectory(
            string pathKey,
            string initialDirectory)
        {
            if (!string.IsNullOrWhiteSpace(initialDirectory))
            {
                if (Directory.Exists(initialDirectory))
                {
                    return initialDirectory;
                }

                Logger.Write(
                    $"Initial directory does not exist or is not accessible. " +
                    $"Path key: {pathKey}; Directory: {initialDirectory}",
                    LogLevel.Warning);
            }

            // Reached when no initialDirectory was given or it did not exist; in the second case
            // the warning above has already been logged.
            string lastUsedDirectory = Settings.Settings.GetLastUsedPath(pathKey);

            if (!string.IsNullOrWhiteSpace(lastUsedDirectory))
            {
                if (Directory.Exists(lastUsedDirectory))
                {
                    return lastUsedDirectory;
                }

                Logger.Write(
                    $"Last used directory does not exist or is not accessible. " +
                    $"Path key: {pathKey}; Directory: {lastUsedDirectory}",
                    LogLevel.Warning);
            }

            // Returns empty rather than null, so picker properties always receive a string.
            return string.Empty;
        }

        /// <summary>
        /// Stores the folder part of a file path under the key. Example: "C:\Work\plan.xml" stores
        /// "C:\Work"; "plan.xml" has an empty directory and is only logged as a warning; a null or
        /// whitespace path is ignored without logging.
        /// </summary>
        private static void SaveLastUsedFileDirectory(
            string pathKey,
            string filePath)
        {
            if (string.IsNullOrWhiteSpace(filePath))
                return;

            string directory = Path.GetDirectoryName(filePath);

            if (string.IsNullOrWhiteSpace(directory))
            {
                Logger.Write(
                    $"Last used path was not saved because the selected file has no directory. " +
                    $"Path key: {pathKey}",
                    LogLevel.Warning);

                return;
            }

            // Whether the folder exists is not checked here; ResolveInitialDirectory checks it
            // when the value is read back.
            Settings.Settings.SetLastUsedPath(pathKey, directory);
        }

        #endregion
    }
}
