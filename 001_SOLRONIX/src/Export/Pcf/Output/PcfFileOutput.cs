/*
 * Asks the user where to save when needed and writes the merged PCF text there. No dialog is shown
 * when the component result is an Error, so only a path given by the caller can be written in that
 * case. A successful write stores the path as the next start folder and returns Okay. If the first
 * write fails, it is tried once more, and an exception during the dialog or the first write
 * returns Error.
 */
using System;
using System.IO;
using SOLRONIX.Infrastructure.Files;
using SOLRONIX.Infrastructure.Logging;
using SOLRONIX.UI.Dialogs;

namespace SOLRONIX.Export.Pcf.Output
{
    internal static class PcfFileOutput
    {
        internal static PcfBuilder.ParsingErrorType Write(string path, bool showFileDialog,
            PcfBuilder.ParsingErrorType componentsResult, string pipelineReference, string merged, bool logCompletion,
            PerformanceLog timing)
        {
            try
            {
                // An Error component result skips the dialog, and the path given by the caller is
                // used as it is.
                if (showFileDialog && componentsResult != PcfBuilder.ParsingErrorType.Error)
                {
                    using (timing.Measure("PCF file dialog (including user wait time)"))
                    {
                        // The dialog opens in the folder of the last written file only if that
                        // file still exists; otherwise a fixed start location is used. A zero owner
                        // handle gives the main window as owner, as a missing owner window does.
                        if (File.Exists(PcfExportDialogState.LastSelectedPath))
                        {
                            path = FileDialogHelper.SaveFile(FileDialogType.PcfFile,
                                Path.GetDirectoryName(PcfExportDialogState.LastSelectedPath),
                                pipelineReference + ".pcf", IntPtr.Zero);
                        }
                        else
                            path = FileDialogHelper.SaveFile(FileDialogType.PcfFile,
                                "::{20D04FE0-3AEA-1069-A2D8-08002B30309D}", // Pfad zu Arbeitsplatz
                                pipelineReference + ".pcf", IntPtr.Zero);
                    }
                    // A cancelled dialog leaves the path empty, so nothing is written and Okay is
                    // returned at the end.
                    if (string.IsNullOrEmpty(path)) Logger.Write("PCF file selection canceled.");
                }

                if (!string.IsNullOrEmpty(path))
                {
                    bool pcfWriteSucceeded;
                    using (timing.Measure("Write PCF file (first write path)"))
                        pcfWriteSucceeded = FileManager.Instance.WriteFile(path, merged);
                    if (pcfWriteSucceeded)
                    {
                        // The path is remembered only after a successful write, so a failed target
                        // never becomes the next start folder.
                        PcfExportDialogState.LastSelectedPath = path;
                        if (logCompletion) Logger.Write("PCF build completed.");
                        return PcfBuilder.ParsingErrorType.Okay;
                    }
                }
            }
            catch (Exception ex)
            {
                // Exceptions from the dialog or the first write end the method here, and the
                // second write is not tried.
                Logger.WriteException("Create PCF file in first write path", ex);
                return PcfBuilder.ParsingErrorType.Error;
            }
            
            // Reached with a non-empty path only when the first write returned false; a second
            // false result is reported as Error.
            if (!string.IsNullOrEmpty(path))
            {
                bool pcfWriteSucceeded;
                using (timing.Measure("Write PCF file (second write path)"))
                    pcfWriteSucceeded = FileManager.Instance.WriteFile(path, merged);
                if (pcfWriteSucceeded)
                {
                    PcfExportDialogState.LastSelectedPath = path;
                    if (logCompletion) Logger.Write("PCF build completed.");
                    return PcfBuilder.ParsingErrorType.Okay;
                }
                Logger.Write("PCF file could not be written; the export is reported as failed.", LogLevel.Error);
                return PcfBuilder.ParsingErrorType.Error;
            }
            // An empty path, from a cancel or from no path and no dialog, counts as Okay even
            // though no file was written.
            return PcfBuilder.ParsingErrorType.Okay;
        }
    }
}
