/*
 * Opens a modeless reference-file window for the active document and turns each of its user
 * actions into a request on one of two external-event handlers, because a modeless window cannot
 * change the model directly and Revit must run that work in its API context. Each window callback
 * stores its request in the handler's fields and raises the event. Later, Revit calls Execute,
 * which copies and resets those fields, checks that the window's document is still the active one,
 * and hands the work to LrpsJsonApplyService. Outcomes go back to the window as status lines and
 * progress values. Closing the window clears both handlers and disposes their events.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using telretia.Core;
using telretia.Core.Helper.Revit;
using telretia.Modules.LRPS.Windows;

namespace telretia.Modules.LRPS
{
    /// <summary>
    /// Manual mode leaves transactions to the code. This command opens none itself; it only builds
    /// and shows the window.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public class ApplyLrpsJsonCommand : IExternalCommand
    {
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elementSet)
        {
            // When EnterOperation yields no lifetime, the command returns Cancelled without
            // touching the document. Otherwise the using block keeps the operation open until
            // Execute returns.
            using (var lifetime = TelretiaRuntime.EnterOperation())
            {
                if (lifetime == null)
                    return Result.Cancelled;

                try
                {
                    var uiDocument = commandData.Application.ActiveUIDocument;
                    var doc = uiDocument?.Document;
                    if (doc == null)
                    {
                        Logger.Write("LRPS apply was blocked because no active document is available.", LogLevel.Warning);
                        return Result.Failed;
                    }

                    // The window is built in a factory handed to ModelessWindowManager, along with
                    // triggers that close it on a document change, on document closing or on
                    // add-in shutdown. The returned flag only decides whether the info line is
                    // logged, and Succeeded is returned either way.
                    var shown = ModelessWindowManager.Show(
                        () =>
                        {
                            // Each window gets its own pair of handlers and events. Because of
                            // this, an automation toggle and an apply-side request never overwrite
                            // each other's pending fields.
                            var applyHandler = new LrpsApplyExternalEventHandler();
                            var applyExternalEvent = ExternalEvent.Create(applyHandler);
                            var automationHandler = new LrpsAutomationExternalEventHandler();
                            var automationExternalEvent = ExternalEvent.Create(automationHandler);

                            // The variable is declared before construction so that the callbacks
                            // can capture it. They only run after the constructor returns, by
                            // which time it holds the window.
                            FileSelectionWindow window = null;
                            window = new FileSelectionWindow(
                                doc,
                                () =>
                                {
                                    // Every callback follows the same pattern: store the request
                                    // on the handler, then raise the event. The work itself
                                    // happens later, when Revit calls the handler's Execute.
                                    applyHandler.RequestApply(window);
                                    applyExternalEvent.Raise();
                                },
                                referenceFilePaths =>
                                {
                                    applyHandler.RequestAddReferenceFiles(referenceFilePaths, window);
                                    applyExternalEvent.Raise();
                                },
                                referenceFile =>
                                {
                                    applyHandler.RequestRemoveReferenceFile(referenceFile, window);
                                    applyExternalEvent.Raise();
                                },
                                referenceFile =>
                                {
                                    applyHandler.RequestExportReferenceFile(referenceFile, window);
                                    applyExternalEvent.Raise();
                                },
                                referenceFileStates =>
                                {
                                    applyHandler.RequestSaveReferenceFileStates(referenceFileStates, window);
                                    applyExternalEvent.Raise();
                                },
                                enabled =>
                                {
                                    automationHandler.RequestSetEnabled(doc, enabled, window);
                                    automationExternalEvent.Raise();
                                },
                                () =>
                                {
                                    applyHandler.RequestTogglePreview(window);
                                    applyExternalEvent.Raise();
                                });
                            // This must follow construction because the preview is bound to the
                            // window's SetPreviewState and AppendStatus. Until it runs, _preview
                            // is null and toggle requests do nothing.
                            applyHandler.InitializePreview(doc, window);

                            // Closing the window is the only place the handlers are cleared and
                            // the events disposed. Clear also closes the preview.
                            window.Closed += (sender, args) =>
                            {
                                applyHandler.Clear();
                                automationHandler.Clear();
                                applyExternalEvent.Dispose();
                                automationExternalEvent.Dispose();
                            };

                            return window;
                        },
                        ModelessWindowCloseTrigger.DocumentChanged
                        | ModelessWindowCloseTrigger.DocumentClosing
                        | ModelessWindowCloseTrigger.AddinShutdown);
                    if (shown)
                    {
                        Logger.Write("LRPS apply modeless reference file window opened.", LogLevel.Info);
                    }

                    return Result.Succeeded;
                }
                catch (Exception ex)
                {
                    Logger.Write("Opening the LRPS reference file window failed.", LogLevel.Error);
                    Logger.Write(ex, LogLevel.Error);
                    // A failure to load stored reference-file states gets its own message key. Any
                    // other exception falls back to the generic failure text.
                    message = i18n.GetString(ex is LrpsJsonApplyService.ReferenceFileStatesLoadException
                        ? "LRPS_ReferenceStatesLoadBlocked"
                        : "LRPS_FileSelectionWindowStatusFailed");
                    return Result.Failed;
                }
            }
        }
    }

    /// <summary>
    /// Holds a single pending request in fields, not a queue. Each Request method overwrites the
    /// previous one, so two actions made before Revit calls Execute leave only the last one to run.
    /// </summary>
    internal sealed class LrpsApplyExternalEventHandler : IExternalEventHandler
    {
        private enum LrpsApplyExternalEventRequestType
        {
            None,
            Apply,
            AddReferenceFile,
            RemoveReferenceFile,
            ExportReferenceFile,
            SaveReferenceFileStates,
            TogglePreview
        }

        private LrpsApplyExternalEventRequestType _requestType;
        private IReadOnlyList<string> _referenceFilePaths;
        private LrpsReferenceFileViewModel _referenceFile;
        private FileSelectionWindow _window;
        private IReadOnlyList<LrpsReferenceFileState> _referenceFileStates;
        private LrpsApplyOptions _applyOptions;
        /// <summary>
        /// Unlike the request fields, the preview lives across requests. It is not reset in
        /// Execute's finally block, only in Clear.
        /// </summary>
        private LrpsReferencePreview _preview;

        internal void InitializePreview(Document document, FileSelectionWindow window)
        {
            _preview = new LrpsReferencePreview(
                document,
                window.SetPreviewState,
                window.AppendStatus);
        }

        internal void RequestTogglePreview(FileSelectionWindow window)
        {
            _requestType = LrpsApplyExternalEventRequestType.TogglePreview;
            // The reference paths are read from the window at request time. With a null window
            // they stay null, and the preview gets sources for a null path list.
            _referenceFilePaths = window?.CreateApplyOptions().ReferenceFilePaths;
            _window = window;
        }

        internal void RequestApply(FileSelectionWindow window)
        {
            _requestType = LrpsApplyExternalEventRequestType.Apply;
            // The options are taken when the request is made. Edits in the window between Raise
            // and Execute are therefore not part of this apply.
            _applyOptions = window?.CreateApplyOptions();
            _referenceFilePaths = null;
            _referenceFile = null;
            _window = window;
        }

        internal void RequestAddReferenceFiles(
            IReadOnlyList<string> referenceFilePaths,
            FileSelectionWindow window)
        {
            _requestType = LrpsApplyExternalEventRequestType.AddReferenceFile;
            // Blank paths are dropped here. A list of only blank paths becomes empty and is
            // cancelled in ExecuteAddReferenceFiles, just as a null list is.
            _referenceFilePaths = referenceFilePaths?.Where(referenceFilePath => !string.IsNullOrWhiteSpace(referenceFilePath)).ToList();
            _referenceFile = null;
            _window = window;
        }

        internal void RequestRemoveReferenceFile(LrpsReferenceFileViewModel referenceFile, FileSelectionWindow window)
        {
            _requestType = LrpsApplyExternalEventRequestType.RemoveReferenceFile;
            _referenceFilePaths = null;
            _referenceFile = referenceFile;
            _window = window;
        }

        internal void RequestExportReferenceFile(LrpsReferenceFileViewModel referenceFile, FileSelectionWindow window)
        {
            _requestType = LrpsApplyExternalEventRequestType.ExportReferenceFile;
            _referenceFilePaths = null;
            _referenceFile = referenceFile;
            _window = window;
        }

        internal void RequestSaveReferenceFileStates(
            IReadOnlyList<LrpsReferenceFileState> referenceFileStates,
            FileSelectionWindow window)
        {
            _requestType = LrpsApplyExternalEventRequestType.SaveReferenceFileStates;
            _referenceFilePaths = null;
            _referenceFile = null;
            // The list is copied, so later changes to the caller's list do not reach the pending
            // request.
            _referenceFileStates = referenceFileStates?.ToList();
            _window = window;
        }

        /// <summary>
        /// Closes the preview and drops every field, including the window. After this, Execute
        /// returns early because the request type is None.
        /// </summary>
        internal void Clear()
        {
            _preview?.Close();
            _preview = null;
            _requestType = LrpsApplyExternalEventRequestType.None;
            _referenceFilePaths = null;
            _referenceFile = null;
            _referenceFileStates = null;
            _window = null;
            _applyOptions = null;
        }

        public void Execute(UIApplication app)
        {
            using (var lifetime = TelretiaRuntime.EnterOperation())
            {
                if (lifetime == null)
                    return;

                // The fields are copied into locals first, so this run works on one consistent
                // request even if a new Request call overwrites the fields meanwhile. The finally
                // block can then reset the fields without affecting the work in progress.
                var requestType = _requestType;
                var referenceFilePaths = _referenceFilePaths?.ToList();
                var referenceFile = _referenceFile;
                var referenceFileStates = _referenceFileStates?.ToList();
                var window = _window;
                var applyOptions = _applyOptions;

                try
                {
                    // None occurs after Clear, or when the event fires again after the finally
                    // block has already consumed the request.
                    if (requestType == LrpsApplyExternalEventRequestType.None)
                        return;

                    var doc = app?.ActiveUIDocument?.Document;
                    if (doc == null)
                    {
                        window?.AppendStatus(
                            i18n.GetString("LRPS_FileSelectionWindowStatusNoDocument"),
                            FileSelectionWindow.LrpsStatusMessageKind.Error);
                        Logger.Write("LRPS apply request failed because no active document is available.", LogLevel.Error);
                        return;
                    }

                    // The window stays bound to the document it was opened for. If the user has
                    // switched to another document, or that one is no longer valid, the request is
                    // dropped with a warning instead of running against the wrong model.
                    if (!doc.IsValidObject || (window != null && !doc.Equals(window.TargetDocument)))
                    {
                        window?.AppendStatus(
                            i18n.GetString("LRPS_ApplyStatusDocumentChanged"),
                            FileSelectionWindow.LrpsStatusMessageKind.Warning);
                        Logger.Write("LRPS request cancelled because its source document is no longer active.", LogLevel.Warning);
                        return;
                    }

                    switch (requestType)
                    {
                        case LrpsApplyExternalEventRequestType.Apply:
                            // A request made without a window falls back to options that the
                            // service builds from the document.
                            var options = applyOptions ?? LrpsJsonApplyService.CreateApplyOptions(doc);
                            // Apply's own status and progress reach the window through these
                            // callbacks. Its return value is not passed to HandleResult.
                            LrpsJsonApplyService.Apply(
                                doc,
                                options,
                                (message, messageKind) => window?.AppendStatus(message, messageKind),
                                value => window?.SetProgressValue(value));
                            break;

                        case LrpsApplyExternalEventRequestType.SaveReferenceFileStates:
                            var saveReferenceFileStateResult = LrpsJsonApplyService.SaveReferenceFileStates(
                                doc,
                                referenceFileStates);
                            HandleResult(saveReferenceFileStateResult, window);
                            // The preview is only refreshed after a successful save. A cancelled
                            // or failed save leaves it as it was.
                            if (saveReferenceFileStateResult == Result.Succeeded)
                            {
                                RefreshPreview(doc, window);
                            }
                            break;

                        case LrpsApplyExternalEventRequestType.AddReferenceFile:
                            if (ExecuteAddReferenceFiles(
                                    doc,
                                    referenceFilePaths,
                                    window) == Result.Succeeded)
                            {
                                RefreshPreview(doc, window);
                            }
                            break;

                        case LrpsApplyExternalEventRequestType.RemoveReferenceFile:
                            if (ExecuteRemoveReferenceFile(
                                    doc,
                                    referenceFile,
                                    window) == Result.Succeeded)
                            {
                                RefreshPreview(doc, window);
                            }
                            break;

                        case LrpsApplyExternalEventRequestType.ExportReferenceFile:
                            ExecuteExportReferenceFile(doc, referenceFile, window);
                            break;

                        case LrpsApplyExternalEventRequestType.TogglePreview:
                            // Toggling hides the preview if it is currently requested. Otherwise
                            // it shows the preview, using sources for the paths captured when the
                            // toggle was requested.
                            if (_preview?.IsRequested == true)
                            {
                                _preview.Hide();
                            }
                            else
                            {
                                _preview?.Show(LrpsJsonApplyService.GetPreviewSources(doc, referenceFilePaths));
                            }
                            break;
                    }
                }
                catch (Exception ex)
                {
                    Logger.Write(ex, LogLevel.Error);
                    // An exception from any branch becomes a single error status line. The finally
                    // block still re-enables the window.
                    window?.AppendStatus(
                        i18n.GetString(ex is LrpsJsonApplyService.ReferenceFileStatesLoadException
                            ? "LRPS_ReferenceStatesLoadBlocked"
                            : "LRPS_FileSelectionWindowStatusFailed"),
                        FileSelectionWindow.LrpsStatusMessageKind.Error);
                }
                finally
                {
                    // This always runs, even on an early return or an exception. It ends the
                    // window's processing state and resets the request fields, but leaves _window
                    // and _preview as they are.
                    window?.SetProcessingState(false);
                    _requestType = LrpsApplyExternalEventRequestType.None;
                    _referenceFilePaths = null;
                    _referenceFile = null;
                    _referenceFileStates = null;
                    _applyOptions = null;
                }
            }
        }

        public string GetName()
        {
            return "LRPS apply external event handler";
        }

        /// <summary>
        /// Runs only while the preview is requested. It reads the window's current reference paths,
        /// not the request's copy, so the preview reflects the list after the add, remove or save.
        /// </summary>
        private void RefreshPreview(Document document, FileSelectionWindow window)
        {
            if (_preview?.IsRequested == true)
            {
                _preview.Show(LrpsJsonApplyService.GetPreviewSources(
                    document,
                    window.CreateApplyOptions().ReferenceFilePaths));
            }
        }

        private static Result ExecuteAddReferenceFiles(
            Document doc,
            IReadOnlyList<string> referenceFilePaths,
            FileSelectionWindow window)
        {
            // An empty or null list reports Cancelled without calling the service, so the caller
            // does not refresh the preview.
            if (referenceFilePaths == null || referenceFilePaths.Count == 0)
            {
                Logger.Write(
                    "LRPS reference file add was blocked because no valid reference file path is available.",
                    LogLevel.Warning);
                HandleResult(Result.Cancelled, window);
                return Result.Cancelled;
            }

            window?.AppendStatus(
                i18n.GetString("LRPS_FileSelectionWindowStatusStarted"),
                FileSelectionWindow.LrpsStatusMessageKind.Info);
            var result = LrpsJsonApplyService.AddReferenceFiles(doc, referenceFilePaths);
            // The cache is invalidated for Succeeded and for Cancelled, and skipped only on
            // Failed. The window's list is reloaded in every case.
            if (result != Result.Failed)
            {
                LrpsJsonApplyService.InvalidateReferenceFileCache(doc);
            }
            window?.ReloadReferenceFiles();
            HandleResult(result, window);
            return result;
        }

        private static Result ExecuteRemoveReferenceFile(
            Document doc,
            LrpsReferenceFileViewModel referenceFile,
            FileSelectionWindow window)
        {
            window?.AppendStatus(
                i18n.GetString("LRPS_FileSelectionWindowStatusStarted"),
                FileSelectionWindow.LrpsStatusMessageKind.Info);
            var result = LrpsJsonApplyService.RemoveReferenceFile(doc, referenceFile);
            // The cached entry is removed only when the removal succeeded. The list is still
            // reloaded so the window matches the stored state.
            if (result == Result.Succeeded)
            {
                LrpsJsonApplyService.RemoveReferenceFileFromCache(doc, referenceFile?.FileName);
            }
            window?.ReloadReferenceFiles();
            HandleResult(result, window);
            return result;
        }

        private static void ExecuteExportReferenceFile(
            Document doc,
            LrpsReferenceFileViewModel referenceFile,
            FileSelectionWindow window)
        {
            var result = LrpsJsonApplyService.ExportReferenceFile(doc, referenceFile, window, out var destinationPath);
            // Any result other than Succeeded goes through HandleResult's generic text. Success
            // instead reports the destination path that the service returned.
            if (result != Result.Succeeded)
            {
                HandleResult(result, window);
                return;
            }

            window?.SetProgressValue(100d);
            window?.AppendStatus(
                string.Format(i18n.GetFormatString("LRPS_FileSelectionWindowStatusExported"), destinationPath),
                FileSelectionWindow.LrpsStatusMessageKind.Success);
        }

        /// <summary>
        /// Maps a Result to a status line. Only Succeeded sets the progress to 100; Cancelled
        /// becomes a warning, and Failed or any other value becomes an error.
        /// </summary>
        private static void HandleResult(Result result, FileSelectionWindow window)
        {
            if (result == Result.Succeeded)
            {
                window?.SetProgressValue(100d);
                window?.AppendStatus(
                    i18n.GetString("LRPS_FileSelectionWindowStatusFinished"),
                    FileSelectionWindow.LrpsStatusMessageKind.Success);
            }
            else if (result == Result.Cancelled)
            {
                window?.AppendStatus(
                    i18n.GetString("LRPS_FileSelectionWindowStatusCancelled"),
                    FileSelectionWindow.LrpsStatusMessageKind.Warning);
            }
            else
            {
                window?.AppendStatus(
                    i18n.GetString("LRPS_FileSelectionWindowStatusFailed"),
                    FileSelectionWindow.LrpsStatusMessageKind.Error);
            }
        }
    }
}
