/*
 * Three Revit external commands share one flow through SizeTableWorkflow. Each command enters a
 * runtime operation, checks that the active document is a saved family, then creates, exports or
 * imports size tables. All files live under an add-in folder named after the family: a folder of
 * CSV files, one per table, plus a sibling workbook that is copied from an embedded resource the
 * first time it is needed. Export writes every table in the family to CSV and opens the workbook.
 * Import loads every CSV in the folder in one all-or-nothing transaction and then forces a
 * regeneration. Messages that need no answer go to toasts, and questions go to modal dialogs.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using telretia.Core;
using telretia.Core.Helper;
using telretia.Core.Notifications;

namespace telretia.Modules.SizeTable {
    /// <summary>
    /// Manual transaction mode means Revit opens no transaction for this command; the workflow
    /// opens its own where the family is changed. Creating a table only writes files, so this
    /// command never opens one.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public class CreateSizeTableCommand : IExternalCommand {
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements) {
            // A null operation makes the command fail at once, with no dialog and no message. The
            // using block ends the operation on every return path, including the catch path.
            using (IDisposable operation = TelretiaRuntime.EnterOperation()) {
            if (operation == null) return Result.Failed;
            try {
                // The null-conditional lets a missing active UI document reach
                // TryPrepareFamilyDocument as null, where it is rejected with an information
                // message instead of throwing here.
                Document document = commandData.Application.ActiveUIDocument?.Document;
                if (!SizeTableWorkflow.TryPrepareFamilyDocument(document, out Document familyDocument)) {
                    return Result.Failed;
                }

                return SizeTableWorkflow.CreateSizeTable(familyDocument) ? Result.Succeeded : Result.Failed;
            } catch (Exception ex) {
                Logger.Write(ex, LogLevel.Error);
                message = ex.Message;
                SizeTableWorkflow.ShowUnexpectedError(ex);
                return Result.Failed;
            }
            }
        }
    }

    /// <summary>
    /// Same shape as CreateSizeTableCommand, but runs the export, which may fall back to creating a
    /// table when the family has none.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public class ExportSizeTablesCommand : IExternalCommand {
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements) {
            using (IDisposable operation = TelretiaRuntime.EnterOperation()) {
            if (operation == null) return Result.Failed;
            try {
                Document document = commandData.Application.ActiveUIDocument?.Document;
                if (!SizeTableWorkflow.TryPrepareFamilyDocument(document, out Document familyDocument)) {
                    return Result.Failed;
                }

                return SizeTableWorkflow.ExportSizeTables(familyDocument) ? Result.Succeeded : Result.Failed;
            } catch (Exception ex) {
                Logger.Write(ex, LogLevel.Error);
                message = ex.Message;
                SizeTableWorkflow.ShowUnexpectedError(ex);
                return Result.Failed;
            }
            }
        }
    }

    /// <summary>
    /// Same shape as CreateSizeTableCommand, but runs the import, the only command that commits
    /// model changes that stay in the family.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public class ImportSizeTablesCommand : IExternalCommand {
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements) {
            using (IDisposable operation = TelretiaRuntime.EnterOperation()) {
            if (operation == null) return Result.Failed;
            try {
                Document document = commandData.Application.ActiveUIDocument?.Document;
                if (!SizeTableWorkflow.TryPrepareFamilyDocument(document, out Document familyDocument)) {
                    return Result.Failed;
                }

                return SizeTableWorkflow.ImportSizeTables(familyDocument) ? Result.Succeeded : Result.Failed;
            } catch (Exception ex) {
                Logger.Write(ex, LogLevel.Error);
                message = ex.Message;
                SizeTableWorkflow.ShowUnexpectedError(ex);
                return Result.Failed;
            }
            }
        }
    }

    /// <summary>
    /// Stateless helpers shared by the three commands. Paths are rebuilt from the document title on
    /// every call, so export, import and create all agree on the folder for a given family without
    /// storing anything.
    /// </summary>
    internal static class SizeTableWorkflow {
        /// <summary>
        /// Subfolder under the add-in base directory that holds every family's workbook and CSV
        /// folder.
        /// </summary>
        private const string ModuleFolderName = "SizeTable";
        /// <summary>
        /// Embedded resource copied as the per-family workbook; it is matched by name suffix in
        /// CopyEmbeddedResourceToFile.
        /// </summary>
        private const string WorkbookResourceFileName = "SizeTable.xlsm";
        /// <summary>
        /// Embedded resource copied as the starting content of every newly created table CSV.
        /// </summary>
        private const string EmptyCsvResourceFileName = "empty.csv";
        private const string WorkbookExtension = ".xlsm";
        private const string CsvExtension = ".csv";

        /// <summary>
        /// The out value is the same document when the checks pass and null when they fail, so
        /// callers must test the return value before using it. A null, invalid or non-family
        /// document gets an information toast; an unsaved family gets a warning.
        /// </summary>
        internal static bool TryPrepareFamilyDocument(Document document, out Document familyDocument) {
            familyDocument = document;
            if (document == null || !document.IsValidObject || !document.IsFamilyDocument) {
                ShowDialog(
                    StringTranslationExtensions.Translate("SizeTable_Title_Info"),
                    "SizeTable.FamilyRequired",
                    StringTranslationExtensions.Translate("SizeTable_Dialog_FamilyRequired_Instruction"),
                    StringTranslationExtensions.Translate("SizeTable_Dialog_FamilyRequired_Content"),
                    TaskDialogIcon.TaskDialogIconInformation,
                    TaskDialogCommonButtons.Ok);
                familyDocument = null;
                return false;
            }

            // A family counts as unsaved when its PathName is null, empty or only whitespace.
            // Folder and workbook names still come from the title, not from this path.
            if (string.IsNullOrWhiteSpace(document.PathName)) {
                ShowDialog(
                    StringTranslationExtensions.Translate("SizeTable_Title_Warning"),
                    "SizeTable.SaveFamilyRequired",
                    StringTranslationExtensions.Translate("SizeTable_Dialog_SaveFamily_Instruction"),
                    StringTranslationExtensions.Translate("SizeTable_Dialog_SaveFamily_Content"),
                    TaskDialogIcon.TaskDialogIconWarning,
                    TaskDialogCommonButtons.Ok);
                familyDocument = null;
                return false;
            }

            return true;
        }

        /// <summary>
        /// The folder path is computed before the prompt so that the prompt can reject a name whose
        /// CSV already exists there. The family itself is not touched; the new CSV reaches the
        /// family only through a later import.
        /// </summary>
        internal static bool CreateSizeTable(Document document) {
            string familyFolderPath = GetFamilyFolderPath(document);
            if (!TryPromptForTableName(familyFolderPath, out string tableName)) {
                return false;
            }

            // Needed the first time a family is used, because the folder may not exist yet.
            Directory.CreateDirectory(familyFolderPath);
            string csvFilePath = Path.Combine(familyFolderPath, tableName + CsvExtension);
            // Overwrite stays false. The prompt has already checked that this file does not exist.
            CopyEmbeddedResourceToFile(EmptyCsvResourceFileName, csvFilePath);

            // The workbook is created only if it is missing, so edits a user made to an existing
            // workbook are kept.
            string workbookFilePath = EnsureWorkbookFile(document);
            Logger.Write("Created new size table CSV: " + csvFilePath, LogLevel.Info);
            return OpenWorkbook(workbookFilePath);
        }

        /// <summary>
        /// The workbook is ensured before the lock check, so the check always tests a real file and
        /// never reports unlocked just because the file is missing.
        /// </summary>
        internal static bool ExportSizeTables(Document document) {
            string workbookFilePath = EnsureWorkbookFile(document);
            // An open workbook usually holds an exclusive handle. Export stops before writing any
            // CSV so that the workbook never sees half-updated files.
            if (IsFileLocked(workbookFilePath)) {
                ShowDialog(
                    StringTranslationExtensions.Translate("SizeTable_Title_Error"),
                    "SizeTable.Export.FileLocked",
                    StringTranslationExtensions.Translate("SizeTable_Dialog_FileLocked_Instruction"),
                    StringTranslationExtensions.Translate("SizeTable_Dialog_FileLocked_Content", Path.GetFileName(workbookFilePath)),
                    TaskDialogIcon.TaskDialogIconError,
                    TaskDialogCommonButtons.Ok);
                return false;
            }

            string familyFolderPath = GetFamilyFolderPath(document);
            Directory.CreateDirectory(familyFolderPath);
            // The transaction is needed because TryGetSizeTableManager calls
            // CreateFamilySizeTableManager, which changes the document. Every exit path below
            // either commits it or rolls it back.
            using (Transaction transaction = new Transaction(document, StringTranslationExtensions.Translate("SizeTable_Transaction_Export"))) {
                if (transaction.Start() != TransactionStatus.Started) {
                    throw new InvalidOperationException("Size table export transaction could not be started.");
                }

                FamilySizeTableManager manager = null;
                try {
                    // Failing to get a manager is reported as a toast and rolled back, not thrown,
                    // so the command returns Failed without the unexpected-error message.
                    if (!TryGetSizeTableManager(document, out manager)) {
                        ShowManagerUnavailable();
                        transaction.RollBack();
                        return false;
                    }

                    IList<string> tableNames = manager.GetAllSizeTableNames();
                    // With no tables, the manager is released and the transaction rolled back
                    // before asking, so no transaction stays open while dialogs are shown.
                    // Answering Yes hands off to CreateSizeTable, whose result becomes the
                    // export's result.
                    if (tableNames.Count == 0) {
                        manager.Dispose();
                        transaction.RollBack();
                        if (!ConfirmCreateNewSizeTable()) {
                            return false;
                        }

                        return CreateSizeTable(document);
                    }

                    // Each table becomes <folder>\<table name>.csv. For example, a table named
                    // "Sizes" in family "Door" is written to ...\SizeTable\Door\Sizes.csv.
                    foreach (string tableName in tableNames) {
                        string exportFilePath = Path.Combine(familyFolderPath, tableName + CsvExtension);
                        bool exported = manager.ExportSizeTable(tableName, exportFilePath);
                        // The first failed table stops the loop. CSV files written before it stay
                        // on disk, and only the transaction is rolled back.
                        if (!exported) {
                            Logger.Write(
                                "Size table export failed. Table: '" + tableName + "'; File: '" + exportFilePath + "'. Previously exported files remain available.",
                                LogLevel.Error);
                            ShowDialog(
                                StringTranslationExtensions.Translate("SizeTable_Title_Error"),
                                "SizeTable.Export.Failed",
                                StringTranslationExtensions.Translate("SizeTable_Dialog_ExportFailed_Instruction"),
                                StringTranslationExtensions.Translate("SizeTable_Dialog_ExportFailed_Content", tableName),
                                TaskDialogIcon.TaskDialogIconError,
                                TaskDialogCommonButtons.Ok);
                            transaction.RollBack();
                            return false;
                        }

                        Logger.Write("Exported size table file: " + exportFilePath, LogLevel.Debug);
                    }

                    // The manager is released before Commit on the success path.
                    manager.Dispose();
                    // By this point the CSV files are already written, so a failed commit only
                    // raises an error; it does not remove them.
                    if (transaction.Commit() != TransactionStatus.Committed) {
                        throw new InvalidOperationException("Size table export transaction was not committed. Exported files remain available.");
                    }
                    Logger.Write(string.Format("Size table export completed. Tables: {0}; Folder: '{1}'.", tableNames.Count, familyFolderPath), LogLevel.Info);
                } catch {
                    manager?.Dispose();
                    if (transaction.GetStatus() == TransactionStatus.Started) transaction.RollBack();
                    throw;
                }
            }

            // The workbook is opened only after a committed export, so it always sees the complete
            // set of CSV files.
            return OpenWorkbook(workbookFilePath);
        }

        /// <summary>
        /// Import reads the same folder that export and create write. A missing folder or a folder
        /// with no CSV files is reported before any transaction starts.
        /// </summary>
        internal static bool ImportSizeTables(Document document) {
            string familyFolderPath = GetFamilyFolderPath(document);
            if (!Directory.Exists(familyFolderPath)) {
                ShowDialog(
                    StringTranslationExtensions.Translate("SizeTable_Title_Error"),
                    "SizeTable.Import.FolderMissing",
                    StringTranslationExtensions.Translate("SizeTable_Dialog_NoFolder_Instruction"),
                    StringTranslationExtensions.Translate("SizeTable_Dialog_NoFolder_Content", familyFolderPath),
                    TaskDialogIcon.TaskDialogIconError,
                    TaskDialogCommonButtons.Ok);
                return false;
            }

            // Files are sorted by file name so the import order and the failure reported are
            // repeatable. For example, "Beams.csv" is imported before "Columns.csv".
            string[] csvFiles = Directory.GetFiles(familyFolderPath, "*.csv").OrderBy(path => Path.GetFileName(path)).ToArray();
            if (csvFiles.Length == 0) {
                ShowDialog(
                    StringTranslationExtensions.Translate("SizeTable_Title_Error"),
                    "SizeTable.Import.NoCsvFiles",
                    StringTranslationExtensions.Translate("SizeTable_Dialog_NoCsvFiles_Instruction"),
                    StringTranslationExtensions.Translate("SizeTable_Dialog_NoCsvFiles_Content", familyFolderPath),
                    TaskDialogIcon.TaskDialogIconError,
                    TaskDialogCommonButtons.Ok);
                return false;
            }

            // One transaction covers every file, so the import is all or nothing. If the third of
            // three files fails, the two staged tables are rolled back as well.
            using (Transaction transaction = new Transaction(document, StringTranslationExtensions.Translate("SizeTable_Transaction_Import"))) {
                if (transaction.Start() != TransactionStatus.Started) {
                    throw new InvalidOperationException("Size table import transaction could not be started.");
                }

                FamilySizeTableManager manager = null;
                try {
                    if (!TryGetSizeTableManager(document, out manager)) {
                        ShowManagerUnavailable();
                        transaction.RollBack();
                        return false;
                    }

                    int importedCount = 0;
                    foreach (string csvFilePath in csvFiles) {
                        // Used only for logging and messages; ImportSizeTable receives the full
                        // path.
                        string tableName = Path.GetFileNameWithoutExtension(csvFilePath);
                        FamilySizeTableErrorInfo errorInfo = new FamilySizeTableErrorInfo();
                        // A new error-info object per file keeps a failed file's report from
                        // carrying details from an earlier file.
                        bool imported = manager.ImportSizeTable(document, csvFilePath, errorInfo);
                        // The error-info text is shown in the toast. The staged count in the log
                        // shows how many earlier files had succeeded before the rollback.
                        if (!imported) {
                            Logger.Write(string.Format("Size table import failed. File: '{0}'; Staged tables: {1}. All staged model changes will be rolled back.", csvFilePath, importedCount), LogLevel.Error);
                            ShowDialog(
                                StringTranslationExtensions.Translate("SizeTable_Title_Error"),
                                "SizeTable.Import.Failed",
                                StringTranslationExtensions.Translate("SizeTable_Dialog_ImportFailed_Instruction"),
                                StringTranslationExtensions.Translate("SizeTable_Dialog_ImportFailed_Content", tableName, errorInfo.ToString()),
                                TaskDialogIcon.TaskDialogIconError,
                                TaskDialogCommonButtons.Ok);
                            transaction.RollBack();
                            return false;
                        }

                        importedCount++;
                        Logger.Write("Size table import staged: " + tableName, LogLevel.Debug);
                    }

                    // The document is regenerated once after all tables are staged, then again
                    // inside the parameter refresh, so dependent values are recomputed before
                    // commit.
                    document.Regenerate();
                    // Runs before Commit so the refresh is part of the same undoable import.
                    UpdateFirstEditableNumericParameter(document);
                    manager.Dispose();

                    if (transaction.Commit() != TransactionStatus.Committed) {
                        throw new InvalidOperationException("Size table import transaction was not committed.");
                    }
                    Logger.Write(string.Format("Size table import committed. Imported: {0}; Files: {1}; Folder: '{2}'.", importedCount, csvFiles.Length, familyFolderPath), LogLevel.Info);

                    // On this path both counts are equal, because any failed file returns earlier.
                    ShowDialog(
                        StringTranslationExtensions.Translate("SizeTable_Title_Success"),
                        "SizeTable.Import.Success",
                        StringTranslationExtensions.Translate("SizeTable_Dialog_ImportSuccess_Instruction"),
                        StringTranslationExtensions.Translate("SizeTable_Dialog_ImportSuccess_Content", importedCount, csvFiles.Length),
                        TaskDialogIcon.TaskDialogIconInformation,
                        TaskDialogCommonButtons.Ok);
                    return true;
                } catch {
                    manager?.Dispose();
                    if (transaction.GetStatus() == TransactionStatus.Started) transaction.RollBack();
                    throw;
                }
            }
        }

        /// <summary>
        /// Routed through ShowDialog with only an Ok button, so the exception message appears as an
        /// error toast rather than a modal dialog.
        /// </summary>
        internal static void ShowUnexpectedError(Exception ex) {
            ShowDialog(
                StringTranslationExtensions.Translate("SizeTable_Title_Error"),
                "SizeTable.UnexpectedError",
                StringTranslationExtensions.Translate("SizeTable_Dialog_UnexpectedError_Instruction"),
                ex.Message,
                TaskDialogIcon.TaskDialogIconError,
                TaskDialogCommonButtons.Ok);
        }

        /// <summary>
        /// Loops until the user cancels or enters a usable name. A blank name reopens the dialog
        /// silently. A name with invalid characters or one whose CSV already exists reopens it
        /// after a warning. On cancel the out value is an empty string.
        /// </summary>
        private static bool TryPromptForTableName(string familyFolderPath, out string tableName) {
            while (true) {
                // A new window is built on each pass because a WPF window that has been closed
                // cannot be shown again.
                Windows.NewSizeTableWindow dialog = new Windows.NewSizeTableWindow();
                SetWindowOwner(dialog);
                bool? result = dialog.ShowDialog();
                // Both a false and a null dialog result count as cancel.
                if (result != true) {
                    tableName = string.Empty;
                    return false;
                }

                tableName = dialog.TableName.Trim();
                if (string.IsNullOrWhiteSpace(tableName)) {
                    continue;
                }

                if (HasInvalidFileNameCharacter(tableName)) {
                    ShowDialog(
                        StringTranslationExtensions.Translate("SizeTable_Title_Warning"),
                        "SizeTable.New.InvalidName",
                        StringTranslationExtensions.Translate("SizeTable_Dialog_InvalidName_Instruction"),
                        StringTranslationExtensions.Translate("SizeTable_Dialog_InvalidName_Content"),
                        TaskDialogIcon.TaskDialogIconWarning,
                        TaskDialogCommonButtons.Ok);
                    continue;
                }

                // Uniqueness is checked only against CSV files in the family folder, not against
                // tables already inside the family.
                string existingCsvPath = Path.Combine(familyFolderPath, tableName + CsvExtension);
                if (!File.Exists(existingCsvPath)) {
                    return true;
                }

                ShowDialog(
                    StringTranslationExtensions.Translate("SizeTable_Title_Warning"),
                    "SizeTable.New.AlreadyExists",
                    StringTranslationExtensions.Translate("SizeTable_Dialog_TableAlreadyExists_Instruction"),
                    StringTranslationExtensions.Translate("SizeTable_Dialog_TableAlreadyExists_Content", tableName + CsvExtension),
                    TaskDialogIcon.TaskDialogIconWarning,
                    TaskDialogCommonButtons.Ok);
            }
        }

        /// <summary>
        /// Returns false when the document has no owner family or when no manager can be obtained
        /// after the create call. The result of the create call itself is not checked; only the
        /// later get decides.
        /// </summary>
        private static bool TryGetSizeTableManager(Document document, out FamilySizeTableManager manager) {
            manager = null;
            Family family = document.OwnerFamily;
            if (family == null) {
                return false;
            }

            // Must run inside an open transaction, which is why both export and import call this
            // only after Start.
            FamilySizeTableManager.CreateFamilySizeTableManager(document, family.Id);
            manager = FamilySizeTableManager.GetFamilySizeTableManager(document, family.Id);
            return manager != null;
        }

        /// <summary>
        /// Picks the first family parameter that stores a double, is writable, is not reporting and
        /// has no formula.
        /// Its value is moved up by 1 and back, with a regeneration after each step, so formulas
        /// that read size tables are evaluated again. The parameter ends at its starting value.
        /// </summary>
        private static void UpdateFirstEditableNumericParameter(Document document) {
            FamilyManager familyManager = document.FamilyManager;
            FamilyParameter parameter = null;
            foreach (FamilyParameter familyParameter in familyManager.Parameters) {
                // A parameter driven by a formula, marked read-only or reporting cannot be set, so
                // it is skipped. Non-double parameters are skipped because the toggle adds 1.0.
                if (familyParameter.StorageType != StorageType.Double || familyParameter.IsReadOnly || familyParameter.IsReporting || !string.IsNullOrEmpty(familyParameter.Formula)) {
                    continue;
                }

                parameter = familyParameter;
                break;
            }

            if (parameter == null) {
                return;
            }

            FamilyType currentType = familyManager.CurrentType;
            if (currentType == null) {
                return;
            }

            // A missing value is read as 0.0, so such a parameter ends at 0.0 after the toggle.
            // For a value of 2.5, it goes 2.5 → 3.5 → 2.5.
            double currentValue = currentType.AsDouble(parameter) ?? 0.0;
            // Any change works here; 1.0 only needs to differ from the current value so that the
            // set really changes something.
            double adjustedValue = currentValue + 1.0;
            familyManager.Set(parameter, adjustedValue);
            document.Regenerate();
            familyManager.Set(parameter, currentValue);
            document.Regenerate();
            Logger.Write("Refreshed family size table values by toggling parameter: " + parameter.Definition.Name, LogLevel.Debug);
        }

        /// <summary>
        /// One workbook per family, at &lt;root&gt;\&lt;family&gt;.xlsm, next to the family's CSV
        /// folder. It is copied from the embedded resource only when absent.
        /// </summary>
        private static string EnsureWorkbookFile(Document document) {
            string rootFolderPath = GetRootFolderPath();
            Directory.CreateDirectory(rootFolderPath);

            string workbookFilePath = GetWorkbookFilePath(document);
            if (!File.Exists(workbookFilePath)) {
                CopyEmbeddedResourceToFile(WorkbookResourceFileName, workbookFilePath);
            }

            return workbookFilePath;
        }

        /// <summary>
        /// The whole resource is read into memory before writing, so the target is written from a
        /// single byte array. The null-stream check sits inside the using blocks, which dispose a
        /// null stream without error.
        /// </summary>
        private static void CopyEmbeddedResourceToFile(string resourceFileName, string targetFilePath, bool overwrite = false) {
            Assembly assembly = typeof(SizeTableWorkflow).Assembly;
            // FirstOrDefault accepts the first manifest name matching either suffix, in manifest
            // order; the longer module path is not preferred. Any resource whose name ends in "."
            // plus the file name qualifies.
            string resourceName = assembly.GetManifestResourceNames()
                .FirstOrDefault(name =>
                    name.EndsWith(".Modules.SizeTable.Resources." + resourceFileName, StringComparison.OrdinalIgnoreCase) ||
                    name.EndsWith("." + resourceFileName, StringComparison.OrdinalIgnoreCase));
            if (string.IsNullOrEmpty(resourceName)) {
                throw new FileNotFoundException("Embedded resource was not found.", resourceFileName);
            }

            // Creates the target's folder so that callers need not do it first.
            Directory.CreateDirectory(Path.GetDirectoryName(targetFilePath));
            using (Stream resourceStream = assembly.GetManifestResourceStream(resourceName)) {
                using (MemoryStream memory = new MemoryStream()) {
                    if (resourceStream == null) {
                        throw new FileNotFoundException("Embedded resource stream was not found.", resourceName);
                    }

                    resourceStream.CopyTo(memory);
                    TextFileHelper.WriteBytesAtomically(targetFilePath, memory.ToArray(), overwrite: overwrite);
                }
            }

            Logger.Write("Copied embedded resource to file: " + targetFilePath, LogLevel.Debug);
        }

        /// <summary>
        /// Shell execute opens the file with whatever application the system associates with .xlsm.
        /// Failures are logged and shown as a toast, and the method returns false instead of
        /// throwing.
        /// </summary>
        private static bool OpenWorkbook(string workbookFilePath) {
            try {
                ProcessStartInfo startInfo = new ProcessStartInfo(workbookFilePath){UseShellExecute = true};
                Process.Start(startInfo);
                Logger.Write("Opened workbook: " + workbookFilePath, LogLevel.Info);
                return true;
            } catch (Exception ex) {
                Logger.Write(ex, LogLevel.Error);
                ShowDialog(
                    StringTranslationExtensions.Translate("SizeTable_Title_Error"),
                    "SizeTable.OpenWorkbookFailed",
                    StringTranslationExtensions.Translate("SizeTable_Dialog_OpenWorkbookFailed_Instruction"),
                    ex.Message,
                    TaskDialogIcon.TaskDialogIconError,
                    TaskDialogCommonButtons.Ok);
                return false;
            }
        }

        /// <summary>
        /// A missing file counts as not locked. Otherwise the file is opened for exclusive
        /// read-write and closed at once; an IOException or UnauthorizedAccessException counts as
        /// locked, so a read-only file is also reported as locked.
        /// </summary>
        private static bool IsFileLocked(string filePath) {
            if (!File.Exists(filePath)) {
                return false;
            }

            try {
                using (FileStream stream = new FileInfo(filePath).Open(FileMode.Open, FileAccess.ReadWrite, FileShare.None)) {
                    return false;
                }
            } catch (IOException) {
                return true;
            } catch (UnauthorizedAccessException) {
                return true;
            }
        }

        /// <summary>
        /// Yes and No buttons take ShowDialog's modal path, so this waits for an answer; only Yes
        /// returns true, and closing the dialog counts as No.
        /// </summary>
        private static bool ConfirmCreateNewSizeTable() {
            TaskDialogResult result = ShowDialog(
                StringTranslationExtensions.Translate("SizeTable_Title_Warning"),
                "SizeTable.Export.NoSizeTables",
                StringTranslationExtensions.Translate("SizeTable_Dialog_NoSizeTables_Instruction"),
                StringTranslationExtensions.Translate("SizeTable_Dialog_NoSizeTables_Content"),
                TaskDialogIcon.TaskDialogIconWarning,
                TaskDialogCommonButtons.Yes | TaskDialogCommonButtons.No);
            return result == TaskDialogResult.Yes;
        }

        private static void ShowManagerUnavailable() {
            ShowDialog(
                StringTranslationExtensions.Translate("SizeTable_Title_Error"),
                "SizeTable.ManagerUnavailable",
                StringTranslationExtensions.Translate("SizeTable_Dialog_ManagerUnavailable_Instruction"),
                StringTranslationExtensions.Translate("SizeTable_Dialog_ManagerUnavailable_Content"),
                TaskDialogIcon.TaskDialogIconError,
                TaskDialogCommonButtons.Ok);
        }

        /// <summary>
        /// Returns a real dialog result only for modal dialogs. For toasts it returns Ok at once,
        /// so callers that need an answer must pass buttons other than a single Ok or Close.
        /// </summary>
        private static TaskDialogResult ShowDialog(
            string title,
            string id,
            string mainInstruction,
            string mainContent,
            TaskDialogIcon icon,
            TaskDialogCommonButtons buttons) {
            // Ok or Close alone means nothing needs an answer, so a toast replaces the dialog. The
            // id is used only on the modal path.
            if (buttons == TaskDialogCommonButtons.Ok || buttons == TaskDialogCommonButtons.Close) {
                // Error and warning icons map to matching toast kinds; any other icon becomes
                // Info.
                ToastKind kind = icon == TaskDialogIcon.TaskDialogIconError ? ToastKind.Error : icon == TaskDialogIcon.TaskDialogIconWarning ? ToastKind.Warning : ToastKind.Info;
                // Blank parts and a content equal to the instruction are dropped. For example,
                // instruction "Import failed" with empty content yields just "Import failed".
                ToastService.Show(title, string.Join(Environment.NewLine, new[] { mainInstruction, mainContent }
                    .Where(value => !string.IsNullOrWhiteSpace(value)).Distinct()), 6d, kind, null, null);
                return TaskDialogResult.Ok;
            }

            // The modal path replaces null content with an empty string; the instruction is passed
            // as given.
            telretiaDialog dialog = new telretiaDialog(title, id, icon) {
                MainInstruction = mainInstruction,
                MainContent = mainContent ?? string.Empty,
                CommonButtons = buttons
            };
            return dialog.Show();
        }

        /// <summary>
        /// Sets the owner only when a main window handle is known. Errors are logged as warnings
        /// and the window is still shown without an owner.
        /// </summary>
        private static void SetWindowOwner(Window window) {
            try {
                if (Globals.MainWindowHandle != IntPtr.Zero) new System.Windows.Interop.WindowInteropHelper(window).Owner = Globals.MainWindowHandle;
            } catch (Exception ex) { Logger.Write(ex, LogLevel.Warning); }
        }

        /// <summary>
        /// The workbook path differs from the folder path only by the .xlsm extension, so the two
        /// always sit side by side.
        /// </summary>
        private static string GetWorkbookFilePath(Document document) {
            return Path.Combine(GetRootFolderPath(), GetSafeFamilyName(document) + WorkbookExtension);
        }

        private static string GetFamilyFolderPath(Document document) {
            return Path.Combine(GetRootFolderPath(), GetSafeFamilyName(document));
        }

        /// <summary>
        /// Every module file lives under &lt;add-in base&gt;\SizeTable.
        /// </summary>
        private static string GetRootFolderPath() {
            return Path.Combine(Globals.AddinBaseDirectory, ModuleFolderName);
        }

        /// <summary>
        /// Built from the document title with its extension removed. For example, "Door.rfa" gives
        /// "Door".
        /// </summary>
        private static string GetSafeFamilyName(Document document) {
            return SanitizeFileName(Path.GetFileNameWithoutExtension(document.Title));
        }

        /// <summary>
        /// Each invalid character becomes an underscore, then the result is trimmed. For example,
        /// "A:B" becomes "A_B". A null, empty or all-blank name becomes "Family", so a path segment
        /// is always produced.
        /// </summary>
        private static string SanitizeFileName(string fileName) {
            string result = fileName ?? string.Empty;
            foreach (char invalidFileNameCharacter in Path.GetInvalidFileNameChars()) {
                result = result.Replace(invalidFileNameCharacter, '_');
            }

            result = result.Trim();
            return string.IsNullOrWhiteSpace(result) ? "Family" : result;
        }

        /// <summary>
        /// User-typed names are rejected rather than sanitized, so a table name always matches its
        /// CSV file name exactly.
        /// </summary>
        private static bool HasInvalidFileNameCharacter(string value) {
            foreach (char invalidFileNameCharacter in Path.GetInvalidFileNameChars()) {
                if (value.IndexOf(invalidFileNameCharacter) >= 0) {
                    return true;
                }
            }

            return false;
        }
    }
}
