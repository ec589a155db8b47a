/*
 * Runs one spool export at a time for the panel. StartExport turns the current selection into a
 * request and passes it to the injected callbacks, either as a check only or as a direct export.
 * Results come back through OnPcfValidated, OnPcfCompleted or OnPcfFailed, and each of these
 * ignores a request that is no longer the same reference as _activeRequest. A checked request goes
 * on to path selection and then export. A finished export opens the viewer, ends the run, or
 * starts the external generator on a worker thread, whose outcome is marshalled back through the
 * dispatcher. Setting _activeRequest to null ends a run, and _updateButtons follows every state
 * change.
 */
using Autodesk.Revit.DB;
using SOLRONIX.Export.Pcf;
using SOLRONIX.Features.Isometrics.Models;
using SOLRONIX.Features.Isometrics.ViewModels;
using SOLRONIX.Features.Spools.Models;
using SOLRONIX.Infrastructure.Logging;
using SOLRONIX.Infrastructure.Localization;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using SOLRONIX.Application.Integration;
using System.Windows.Threading;

namespace SOLRONIX.Features.Isometrics.Services
{
    /// <summary>
    /// Only one request is tracked at a time; starting another replaces it, and late results for
    /// the earlier one are then dropped by the reference checks.
    /// </summary>
    internal sealed class IsoExportCoordinator
    {
        private readonly IsoViewModel _viewModel;
        private readonly Dispatcher _dispatcher;
        /// <summary>
        /// Each of the three callbacks returns false when it did not accept the request. For export
        /// and check that leads to FailToStart; for path selection it cancels the run.
        /// </summary>
        private readonly Func<IsoExportRequest, bool> _requestPcfExport;
        private readonly Func<IsoExportRequest, bool> _requestPcfValidation;
        private readonly Func<IsoExportRequest, bool> _selectPcfPath;
        private readonly Action _updateButtons;
        private readonly IsoExportRequestFactory _requestFactory;
        /// <summary>
        /// Captured once at construction. Every entry point tests it with SOLRONIXAccess.IsCurrent and
        /// returns without effect when it no longer matches.
        /// </summary>
        private readonly long _generation = SOLRONIXAccess.Generation;

        /// <summary>
        /// Null means no run is active. Callbacks compare against this field by reference, not by
        /// content.
        /// </summary>
        private IsoExportRequest _activeRequest;
        /// <summary>
        /// Set for the whole generator run and cleared only on the dispatcher afterwards. It is the
        /// sole source of IsBusy.
        /// </summary>
        private bool _isIsogenRunning;
        /// <summary>
        /// Operation id and stopwatch are used only in log lines. They are not reset when a run
        /// ends.
        /// </summary>
        private long _activeOperationId;
        private Stopwatch _activeStopwatch;
        /// <summary>
        /// Static, so ids are shared by all instances. Interlocked.Increment makes the first run id
        /// 1.
        /// </summary>
        private static long _nextOperationId;

        internal bool IsBusy => _isIsogenRunning;

        public IsoExportCoordinator(
            IsoViewModel viewModel,
            Dispatcher dispatcher,
            Func<IsoExportRequest, bool> requestPcfExport,
            Func<IsoExportRequest, bool> requestPcfValidation,
            Func<IsoExportRequest, bool> selectPcfPath,
            Action updateButtons)
        {
            _viewModel = viewModel;
            _dispatcher = dispatcher;
            _requestPcfExport = requestPcfExport;
            _requestPcfValidation = requestPcfValidation;
            _selectPcfPath = selectPcfPath;
            _updateButtons = updateButtons;
            _requestFactory = new IsoExportRequestFactory(viewModel.Settings);
        }

        /// <summary>
        /// Drops the active request so any pending callbacks for it are ignored. While the
        /// generator runs, the panel is left alone, because RunIsogenAsync sees the mismatch on
        /// completion and cancels the panel itself.
        /// </summary>
        public void InvalidateContext()
        {
            if (_activeRequest != null)
            {
                Logger.Write(
                    $"Iso operation {_activeOperationId} discarded due to context change.",
                    LogLevel.Warning);
            }

            _activeRequest = null;
            if (!_isIsogenRunning)
            {
                _viewModel.CancelExport();
            }
        }

        public void StartExport(bool generateIso, bool openViewer)
        {
            // Both guards return silently. The using scope covers only this synchronous start, not
            // the later callbacks.
            if (!SOLRONIXAccess.IsCurrent(_generation)) return;
            using var operation = SOLRONIXAccess.Enter(true);
            if (operation == null) return;

            List<List<Element>> groups = _viewModel.GetSelectedElementGroups();
            List<object> items = _viewModel.GetSelectedExportItems();
            // Both lists must be non-empty. Otherwise nothing is created and no field changes.
            if (groups.Count == 0 || items.Count == 0)
            {
                Logger.Write(
                    "Iso operation not started: no valid selection.",
                    LogLevel.Warning);
                return;
            }

            // The id is taken only after the selection check, so rejected starts use no id.
            long operationId = Interlocked.Increment(ref _nextOperationId);
            // Null groups count as zero; for example, groups of 3, null and 5 log Elements=8.
            int selectedElementCount = groups.Sum(group => group?.Count ?? 0);
            Logger.Write(
                $"Iso operation {operationId} started. Groups={groups.Count}, Elements={selectedElementCount}, Isogen={generateIso}, Viewer={openViewer}.",
                LogLevel.Info);

            // On failure the error goes straight to the selected items and the log, and no new run
            // is recorded.
            if (!_requestFactory.TryCreate(groups, items, generateIso, openViewer,
                                           out IsoExportRequest request,
                                           out Exception outputException))
            {
                _viewModel.SetImmediateError(items, outputException.Message);
                Logger.WriteException(
                    $"Iso operation {operationId}: prepare output folder",
                    outputException,
                    LogLevel.Error);
                return;
            }

            // Set before either callback is called, so results that refer to this request pass the
            // reference checks.
            _activeRequest = request;
            _activeOperationId = operationId;
            _activeStopwatch = Stopwatch.StartNew();

            // With neither generator nor viewer requested, only the check runs. OnPcfValidated
            // then asks for a path and requests the export itself.
            if (!generateIso && !openViewer)
            {
                Logger.Write(
                    $"Iso operation {operationId}: PCF check requested.",
                    LogLevel.Debug);

                _viewModel.BeginValidation(request);
                _updateButtons();

                if (!_requestPcfValidation(request))
                {
                    FailToStart(request);
                }
            }
            else
            {
                _viewModel.BeginExport(request);
                _updateButtons();

                Logger.Write(
                    $"Iso operation {operationId}: PCF export requested.",
                    LogLevel.Debug);
                if (!_requestPcfExport(request))
                {
                    FailToStart(request);
                }
            }
        }

        /// <summary>
        /// Reports the outcome of a check-only request. Issues are shown at once on the calling
        /// thread, while the rest is queued on the dispatcher at Background priority.
        /// </summary>
        public void OnPcfValidated(IsoExportRequest request, PcfBuilder.ParsingErrorType result)
        {
            if (!SOLRONIXAccess.IsCurrent(_generation) || !SOLRONIXAccess.IsAvailable || !ReferenceEquals(_activeRequest, request)) return;
            Logger.Write(
                $"Iso operation {_activeOperationId}: PCF check completed. Result={result}, Issues={request.ValidationIssues?.Count ?? 0}.",
                result == PcfBuilder.ParsingErrorType.Error
                    ? LogLevel.Error
                    : LogLevel.Info);

            _viewModel.SetValidationIssues(request.ValidationIssues);
            _dispatcher.BeginInvoke(new Action(() =>
            {
                // The guard is repeated because the request may be replaced or invalidated while
                // the action waits in the queue.
                if (!SOLRONIXAccess.IsCurrent(_generation) || !SOLRONIXAccess.IsAvailable || !ReferenceEquals(_activeRequest, request)) return;
                // An Error result ends the run as a check failure without asking for a path.
                if (result == PcfBuilder.ParsingErrorType.Error)
                {
                    Logger.Write(
                        $"Iso operation {_activeOperationId} ended after PCF check. Result=Error, DurationMs={GetElapsedMilliseconds()}.",
                        LogLevel.Error);
                    _activeRequest = null;
                    _viewModel.CompleteValidationFailure(request, request.ValidationMessage);
                    _updateButtons();
                    return;
                }

                // False here means no path was chosen. The run is cancelled rather than reported
                // as an error.
                if (!_selectPcfPath(request))
                {
                    Logger.Write(
                        $"Iso operation {_activeOperationId}: file selection canceled. DurationMs={GetElapsedMilliseconds()}.",
                        LogLevel.Info);
                    _activeRequest = null;
                    _viewModel.CancelExport();
                    _updateButtons();
                    return;
                }

                // Switches the panel from the check state to the export state for the same
                // request, then shows its issues again.
                _viewModel.BeginExport(request);
                _viewModel.SetValidationIssues(request.ValidationIssues);
                _updateButtons();
                Logger.Write(
                    $"Iso operation {_activeOperationId}: PCF export requested after file selection.",
                    LogLevel.Debug);
                if (!_requestPcfExport(request))
                {
                    FailToStart(request);
                }
            }), DispatcherPriority.Background);
        }

        /// <summary>
        /// Used when the export or check callback rejects the request. Ends the run as Error with a
        /// localized message and whatever PcfPath the request holds at that point.
        /// </summary>
        private void FailToStart(IsoExportRequest request)
        {
            Logger.Write(
                $"Iso operation {_activeOperationId} could not be passed to Revit. DurationMs={GetElapsedMilliseconds()}.",
                LogLevel.Error);
            _activeRequest = null;
            _viewModel.CompleteExport(
                request,
                IsoExportResultStatus.Error,
                LocalizationService.GetString("Iso_ExportStartFailed"),
                request.PcfPath);
            _updateButtons();
        }

        /// <summary>
        /// Handles a finished export, testing cases in this order: write failure, viewer requested
        /// (taken even when the result is Error), Error result, no generator requested, and finally
        /// the generator run.
        /// </summary>
        public void OnPcfCompleted(IsoExportRequest request, PcfBuilder.ParsingErrorType result)
        {
            if (!SOLRONIXAccess.IsCurrent(_generation) || !SOLRONIXAccess.IsAvailable || !ReferenceEquals(_activeRequest, request)) return;
            Logger.Write(
                $"Iso operation {_activeOperationId}: PCF processing completed. Result={result}, WriteFailed={request.PcfWriteFailed}, Issues={request.ValidationIssues?.Count ?? 0}.",
                request.PcfWriteFailed || result == PcfBuilder.ParsingErrorType.Error
                    ? LogLevel.Error
                    : LogLevel.Info);

            // A null issue list logs nothing. Error-severity issues log at Error level and all
            // others at Warning.
            foreach (IsoValidationIssue issue in request.ValidationIssues ?? Enumerable.Empty<IsoValidationIssue>())
            {
                Logger.Write(
                    $"Iso operation {_activeOperationId}: PCF issue. ElementId={issue.ElementId}, Severity={issue.Severity}, Message={issue.Message}",
                    issue.Severity == IsoValidationSeverity.Error
                        ? LogLevel.Error
                        : LogLevel.Warning);
            }
            _viewModel.SetValidationIssues(request.ValidationIssues);

            // A failed write ends the run before any viewer or generator step, whatever the parse
            // result.
            if (request.PcfWriteFailed)
            {
                Logger.Write(
                    $"Iso operation {_activeOperationId} ended. Result=PcfWriteFailed, DurationMs={GetElapsedMilliseconds()}.",
                    LogLevel.Error);
                _activeRequest = null;
                _viewModel.CompleteExport(
                    request,
                    IsoExportResultStatus.Error,
                    LocalizationService.GetString("Iso_PcfFailed"),
                    request.PcfPath);
                _updateButtons();
                return;
            }

            if (request.OpenViewer)
            {
                // Error maps to Error, Warning to Warning, and any other result to Success. The
                // same mapping is used further down.
                IsoExportResultStatus status = result == PcfBuilder.ParsingErrorType.Error
                    ? IsoExportResultStatus.Error
                    : result == PcfBuilder.ParsingErrorType.Warning
                        ? IsoExportResultStatus.Warning
                        : IsoExportResultStatus.Success;
                string viewerMessage = result == PcfBuilder.ParsingErrorType.Error
                    ? CombineMessages(LocalizationService.GetString("Iso_PcfErrorsViewerOpened"), request.ValidationMessage)
                    : result == PcfBuilder.ParsingErrorType.Warning
                        ? CombineMessages(LocalizationService.GetString("Iso_PcfWarningsViewerOpened"), request.ValidationMessage)
                        : LocalizationService.GetString("Iso_PcfViewerOpened");
                // Completion is reported before the viewer opens. If Open throws, CompleteExport
                // is called again, overwriting that report.
                _viewModel.CompleteExport(request, status, viewerMessage, request.PcfPath);
                try
                {
                    PcfViewerBridge.Open(request.PcfPath);
                    Logger.Write(
                        $"Iso operation {_activeOperationId}: PCF viewer opened.",
                        LogLevel.Info);
                }
                catch (Exception ex)
                {
                    // A viewer failure lowers Success to Warning but keeps Error. For example, a
                    // clean export whose viewer throws shows Warning, with the viewer-opened text
                    // followed by the viewer-failed text on the next line.
                    IsoExportResultStatus viewerStatus = result == PcfBuilder.ParsingErrorType.Error
                        ? IsoExportResultStatus.Error
                        : IsoExportResultStatus.Warning;
                    _viewModel.CompleteExport(
                        request,
                        viewerStatus,
                        CombineMessages(
                            viewerMessage,
                            LocalizationService.GetString("Iso_ViewerFailed")),
                        request.PcfPath);
                    Logger.WriteException(
                        $"Iso operation {_activeOperationId}: open PCF viewer",
                        ex,
                        LogLevel.Error);
                }

                // Logs the status computed before the viewer attempt, so a viewer failure does not
                // change the logged Result.
                Logger.Write(
                    $"Iso operation {_activeOperationId} completed. Result={status}, DurationMs={GetElapsedMilliseconds()}.",
                    status == IsoExportResultStatus.Error
                        ? LogLevel.Error
                        : LogLevel.Info);
                _activeRequest = null;
                _updateButtons();
                return;
            }

            // Reached only without the viewer. Uses the request's ValidationMessage, or a generic
            // failure text when that message is blank.
            if (result == PcfBuilder.ParsingErrorType.Error)
            {
                Logger.Write(
                    $"Iso operation {_activeOperationId} ended. Result=Error, DurationMs={GetElapsedMilliseconds()}.",
                    LogLevel.Error);
                _activeRequest = null;
                string message = string.IsNullOrWhiteSpace(request.ValidationMessage)
                    ? LocalizationService.GetString("Iso_PcfFailed")
                    : request.ValidationMessage;
                _viewModel.CompleteValidationFailure(request, message);
                _updateButtons();
                return;
            }

            if (!request.GenerateIso)
            {
                // Error has already returned above, so here status is Warning or Success. Only
                // Warning adds the validation message.
                IsoExportResultStatus status = result == PcfBuilder.ParsingErrorType.Error
                    ? IsoExportResultStatus.Error
                    : result == PcfBuilder.ParsingErrorType.Warning
                        ? IsoExportResultStatus.Warning
                        : IsoExportResultStatus.Success;
                string message = result == PcfBuilder.ParsingErrorType.Warning
                    ? CombineMessages(LocalizationService.GetString("Iso_PcfWarnings"), request.ValidationMessage)
                    : LocalizationService.GetString("Iso_PcfSuccess");
                _viewModel.CompleteExport(request, status, message, request.PcfPath);
                Logger.Write(
                    $"Iso operation {_activeOperationId} completed. Result={status}, DurationMs={GetElapsedMilliseconds()}.",
                    status == IsoExportResultStatus.Error
                        ? LogLevel.Error
                        : LogLevel.Info);
                _activeRequest = null;
                _updateButtons();
                return;
            }

            // _activeRequest stays set, because RunIsogenAsync ends the run. With warnings, the
            // validation message comes before the running-generator text.
            string pcfTitle = result == PcfBuilder.ParsingErrorType.Warning
                ? LocalizationService.GetString("Default_Title_Warning")
                : LocalizationService.GetString("Iso_StatusPcfCreated");
            string pcfMessage = result == PcfBuilder.ParsingErrorType.Warning
                ? CombineMessages(request.ValidationMessage, LocalizationService.GetString("Iso_RunningIsogen"))
                : LocalizationService.GetString("Iso_RunningIsogen");
            _viewModel.UpdateExportProgress(request, pcfTitle, pcfMessage, request.PcfPath);
            RunIsogenAsync(request, result);
        }

        /// <summary>
        /// Ends the run as Error, showing the caller's message unchanged.
        /// </summary>
        public void OnPcfFailed(IsoExportRequest request, string message)
        {
            if (!SOLRONIXAccess.IsCurrent(_generation) || !SOLRONIXAccess.IsAvailable || !ReferenceEquals(_activeRequest, request)) return;
            Logger.Write(
                $"Iso operation {_activeOperationId} failed during PCF processing. DurationMs={GetElapsedMilliseconds()}.",
                LogLevel.Error);
            _activeRequest = null;
            _viewModel.CompleteExport(request, IsoExportResultStatus.Error, message, request.PcfPath);
            _updateButtons();
        }

        /// <summary>
        /// Async void, so the caller does not wait for it. Failures of the process run are caught
        /// below, and results are applied through the dispatcher.
        /// </summary>
        private async void RunIsogenAsync(IsoExportRequest request, PcfBuilder.ParsingErrorType pcfResult)
        {
            using var operation = SOLRONIXAccess.Enter(_generation);
            // If the scope cannot be entered, InvalidateContext also cancels the panel, since
            // _isIsogenRunning has not been set yet.
            if (operation == null) { InvalidateContext(); return; }
            _isIsogenRunning = true;
            // The id is copied because a new StartExport during the await would overwrite
            // _activeOperationId.
            long operationId = _activeOperationId;
            Stopwatch processStopwatch = Stopwatch.StartNew();
            Logger.Write(
                $"Iso operation {operationId}: Isogen started. " +
                $"PlantVersion={_viewModel.Settings.SelectedVersion}, " +
                $"Exe={Path.GetFileName(request.PnpIsoPath)}, " +
                $"Template={Path.GetFileName(Path.GetDirectoryName(request.IsoConfigPath))}, " +
                $"PCF={Path.GetFileName(request.PcfPath)}, " +
                $"OutputFolder={Path.GetFileName(request.IsoOutputFolder)}, " +
                $"RegRoot={request.RegRoot}.",
                LogLevel.Info);
            _viewModel.BeginIsoProcess(request);

            try
            {
                var processRequest = new IsogenProcessRequest(
                    request.PnpIsoPath,
                    request.IsoConfigPath,
                    request.PcfPath,
                    request.IsoOutputFolder,
                    request.RegRoot);
                // The process runs on a thread-pool thread. Its stdout and stderr are logged line
                // by line after it exits.
                IsoProcessResult isoResult = await System.Threading.Tasks.Task.Run(
                    () => IsogenProcessRunner.Execute(processRequest, operationId));
                processStopwatch.Stop();
                LogProcessStream(
                    operationId,
                    "stdout",
                    isoResult.Output,
                    LogLevel.Info);
                LogProcessStream(
                    operationId,
                    "stderr",
                    isoResult.Error,
                    LogLevel.Warning);
                Logger.Write(
                    $"Iso operation {operationId}: Isogen finished. ExitCode={isoResult.ExitCode}, DurationMs={processStopwatch.ElapsedMilliseconds}.",
                    isoResult.ExitCode == 0 ? LogLevel.Info : LogLevel.Error);

                IsoExportResultStatus status;
                string message;
                // A nonzero exit gives Error, using stderr when present or else the exit code
                // text. Exit 0 gives Warning when the check had warnings or stderr is non-blank,
                // and Success otherwise. For example, exit 0 with stderr "x" gives Warning with
                // "x", then the validation message.
                if (isoResult.ExitCode != 0)
                {
                    status = IsoExportResultStatus.Error;
                    message = string.IsNullOrWhiteSpace(isoResult.Error)
                        ? LocalizationService.GetString("Iso_IsogenExitCode", isoResult.ExitCode)
                        : TrimDiagnostic(isoResult.Error);
                }
                else if (pcfResult == PcfBuilder.ParsingErrorType.Warning
                         || !string.IsNullOrWhiteSpace(isoResult.Error))
                {
                    status = IsoExportResultStatus.Warning;
                    message = string.IsNullOrWhiteSpace(isoResult.Error)
                        ? CombineMessages(LocalizationService.GetString("Iso_IsogenWarnings"), request.ValidationMessage)
                        : CombineMessages(TrimDiagnostic(isoResult.Error), request.ValidationMessage);
                }
                else
                {
                    status = IsoExportResultStatus.Success;
                    message = LocalizationService.GetString("Iso_IsogenSuccess");
                }

                await _dispatcher.InvokeAsync(() =>
                {
                    if (!SOLRONIXAccess.IsCurrent(_generation)) return;
                    // Cleared before the reference check, so IsBusy becomes false even when the
                    // result is discarded.
                    _isIsogenRunning = false;
                    _viewModel.CompleteIsoProcess(request, status, message);
                    // The request was replaced or invalidated during the run, so the panel is
                    // cancelled instead of completed.
                    if (!ReferenceEquals(_activeRequest, request))
                    {
                        Logger.Write(
                            $"Iso operation {operationId}: Isogen result not applied due to context change.",
                            LogLevel.Warning);
                        _viewModel.CancelExport();
                        _updateButtons();
                        return;
                    }
                    _activeRequest = null;
                    // Unlike the PCF-only paths, completion points at the output folder rather
                    // than the PCF file.
                    _viewModel.CompleteExport(
                        request,
                        status,
                        message,
                        request.IsoOutputFolder);
                    Logger.Write(
                        $"Iso operation {operationId} completed. Result={status}, DurationMs={GetElapsedMilliseconds()}.",
                        status == IsoExportResultStatus.Error
                            ? LogLevel.Error
                            : LogLevel.Info);
                    _updateButtons();
                });
            }
            catch (Exception ex)
            {
                processStopwatch.Stop();
                Logger.WriteException(
                    $"Iso operation {operationId}: Isogen after{processStopwatch.ElapsedMilliseconds} ms",
                    ex,
                    LogLevel.Error);
                Logger.Write(
                    $"Iso operation {operationId}: Isogen error:{ex.Message}",
                    LogLevel.Error);
                await _dispatcher.InvokeAsync(() =>
                {
                    if (!SOLRONIXAccess.IsCurrent(_generation)) return;
                    _isIsogenRunning = false;
                    _viewModel.CompleteIsoProcess(request, IsoExportResultStatus.Error, ex.Message);
                    if (!ReferenceEquals(_activeRequest, request))
                    {
                        Logger.Write(
                            $"Iso operation {operationId}: Isogen error not applied to the panel due to context change.",
                            LogLevel.Warning);
                        _viewModel.CancelExport();
                        _updateButtons();
                        return;
                    }
                    _activeRequest = null;
                    _viewModel.CompleteExport(
                        request,
                        IsoExportResultStatus.Error,
                        ex.Message,
                        request.IsoOutputFolder);
                    _updateButtons();
                });
            }
        }

        /// <summary>
        /// Trims the text and turns null into an empty string. Text over 2000 characters is cut to
        /// its first 2000 plus "…"; for example, 2500 characters become 2001.
        /// </summary>
        private static string TrimDiagnostic(string value)
        {
            string text = value?.Trim() ?? string.Empty;
            return text.Length <= 2000
                ? text
                : text.Substring(0, 2000) + "…";
        }

        /// <summary>
        /// Writes one entry per line, numbered from 1, then a summary. Null or empty input writes a
        /// single "empty" entry, and Characters counts line breaks too.
        /// </summary>
        private static void LogProcessStream(
            long operationId,
            string streamName,
            string value,
            LogLevel level)
        {
            if (string.IsNullOrEmpty(value))
            {
                Logger.Write(
                    $"Iso operation {operationId}: {streamName} empty.",
                    LogLevel.Info);
                return;
            }

            using var reader = new StringReader(value);
            int lineNumber = 0;
            string line;
            while ((line = reader.ReadLine()) != null)
            {
                lineNumber++;
                Logger.Write(
                    $"Iso operation {operationId}: {streamName}[{lineNumber}]: {line}",
                    level);
            }
            Logger.Write(
                $"Iso operation {operationId}: {streamName} finished. Lines={lineNumber}, Characters={value.Length}.",
                LogLevel.Info);
        }

        /// <summary>
        /// Returns 0 before the first run has started.
        /// </summary>
        private long GetElapsedMilliseconds()
        {
            return _activeStopwatch?.ElapsedMilliseconds ?? 0L;
        }

        /// <summary>
        /// Joins with a line break and skips blank parts: ("", "b") gives "b", ("a", null) gives
        /// "a", and (null, null) gives "".
        /// </summary>
        private static string CombineMessages(string first, string second)
        {
            if (string.IsNullOrWhiteSpace(first))
            {
                return second ?? string.Empty;
            }

            return string.IsNullOrWhiteSpace(second)
                ? first
                : first + Environment.NewLine + second;
        }
    }
}
