/*
 * Runs one export at a time from the panel. StartExport builds a request and hands it to the host
 * through the injected callbacks: a PCF check comes first when neither isometrics nor the viewer
 * are wanted, and an export is requested directly otherwise. The host reports back through
 * OnPcfValidated, OnPcfCompleted or OnPcfFailed. _activeRequest marks the run that is still
 * wanted, and every callback ignores a request that is not that exact object, so a late result
 * from a discarded run does nothing. Isometric generation runs the external process on a worker
 * thread and brings its result back through the dispatcher. Each ending clears _activeRequest,
 * finishes the view model and then calls _updateButtons.
 */
using Autodesk.Revit.DB;
using SOLRONIX.Application.Integration;
using SOLRONIX.Export.Pcf;
using SOLRONIX.Features.Isometrics.Models;
using SOLRONIX.Features.Isometrics.ViewModels;
using SOLRONIX.Features.Spools.Models;
using SOLRONIX.Infrastructure.Localization;
using SOLRONIX.Infrastructure.Logging;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;

namespace SOLRONIX.Features.Isometrics.Services;

internal sealed class IsoExportCoordinator
{
    private readonly IsoViewModel _viewModel;
    private readonly Dispatcher _dispatcher;
    private readonly Func<IsoExportRequest, bool> _requestPcfExport;
    private readonly Func<IsoExportRequest, bool> _requestPcfValidation;
    private readonly Func<IsoExportRequest, bool> _selectPcfPath;
    private readonly Action _updateButtons;
    private readonly IsoExportRequestFactory _requestFactory;
    /// <summary>
    /// Captured once, when the coordinator is built. Every entry point returns early once
    /// SOLRONIXAccess.IsCurrent no longer accepts this value.
    /// </summary>
    private readonly long _generation = SOLRONIXAccess.Generation;
    /// <summary>
    /// This is true only while the isometric process runs, not during the PCF phase. RunIsogenAsync
    /// sets it before starting the process, and its dispatcher continuation clears it.
    /// </summary>
    internal bool IsBusy => _isIsogenRunning;

    /// <summary>
    /// The run that is still wanted. Callbacks compare against it with ReferenceEquals, so another
    /// request object is ignored even if its contents are equal.
    /// </summary>
    private IsoExportRequest? _activeRequest;
    private bool _isIsogenRunning;
    private long _activeOperationId;
    /// <summary>
    /// Started in StartExport, so logged durations cover the whole run, including the PCF work and
    /// any file dialog.
    /// </summary>
    private Stopwatch? _activeStopwatch;
    /// <summary>
    /// Static, so ids are unique across all coordinator instances. Interlocked.Increment makes the
    /// first id 1.
    /// </summary>
    private static long _nextOperationId;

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
    /// While the process is running, the view model is left alone. When RunIsogenAsync's
    /// continuation finds the request no longer active, it calls CancelExport itself.
    /// </summary>
    public void InvalidateContext()
    {
        if (_activeRequest != null)
            Logger.Write($"Iso operation {_activeOperationId} discarded due to context change.", LogLevel.Warning);

        _activeRequest = null;
        if (!_isIsogenRunning)
            _viewModel.CancelExport();
    }

    public void StartExport(bool generateIso, bool openViewer)
    {
        if (!SOLRONIXAccess.IsCurrent(_generation)) return;
        // The scope is disposed when the method returns. A null result means entry was refused,
        // and nothing is started or logged.
        using var operation = SOLRONIXAccess.Enter(true);
        if (operation is null) return;
        var groups = _viewModel.GetSelectedElementGroups();
        var rows = _viewModel.GetSelectedExportItems();
        if (groups.Count == 0 || rows.Count == 0)
        {
            Logger.Write("Iso operation not started: no valid selection.", LogLevel.Warning);
            return;
        }

        var id = Interlocked.Increment(ref _nextOperationId);
        // Null groups count as zero; for example, groups of 3, null and 5 give 8.
        var elementCount = groups.Sum(group => group?.Count ?? 0);

        Logger.Write($"Iso operation {id} started. Groups={groups.Count}, Elements={elementCount}, Isogen={generateIso}, Viewer={openViewer}.");

        // On failure the error is shown against the selected rows, and no run state is set.
        if (!_requestFactory.TryCreate(groups, rows, generateIso, openViewer, out var request, out var error))
        {
            _viewModel.SetImmediateError(rows, error.Message);
            Logger.WriteException($"Iso operation {id}: prepare output folder", error);
            return;
        }

        // This must be set before calling the host, because the On* callbacks discard any request
        // other than this one.
        _activeRequest = request;
        _activeOperationId = id;
        _activeStopwatch = Stopwatch.StartNew();

        // With neither isometrics nor the viewer requested, the run is check-first: validation
        // now, then file selection and export in OnPcfValidated.
        if (!generateIso && !openViewer)
        {
            Logger.Write($"Iso operation {id}: PCF check requested.", LogLevel.Debug);

            _viewModel.BeginValidation(request);
            _updateButtons();

            // A false result means the host did not take the request, and FailToStart ends the run
            // as an error.
            if (!_requestPcfValidation(request))
                FailToStart(request);

            return;
        }

        _viewModel.BeginExport(request);
        _updateButtons();

        Logger.Write($"Iso operation {id}: PCF export requested.", LogLevel.Debug);

        if (!_requestPcfExport(request))
            FailToStart(request);
    }

    public void OnPcfValidated(IsoExportRequest request, PcfBuilder.ParsingErrorType result)
    {
        // This guard also requires SOLRONIXAccess.IsAvailable, unlike StartExport.
        if (!SOLRONIXAccess.IsCurrent(_generation) || !SOLRONIXAccess.IsAvailable || !ReferenceEquals(_activeRequest, request)) return;
        Logger.Write($"Iso operation {_activeOperationId}: PCF check completed. Result={result}, Issues={request.ValidationIssues?.Count ?? 0}.", result == PcfBuilder.ParsingErrorType.Error ? LogLevel.Error : LogLevel.Info);

        _viewModel.SetValidationIssues(request.ValidationIssues);

        // Deferred at Background priority. The same guard is checked again inside, because the run
        // may be discarded or replaced before this body runs.
        _dispatcher.BeginInvoke(() =>
        {
            if (!SOLRONIXAccess.IsCurrent(_generation) || !SOLRONIXAccess.IsAvailable || !ReferenceEquals(_activeRequest, request)) return;
            // Only Error ends the run here; Success and Warning go on to file selection.
            if (result == PcfBuilder.ParsingErrorType.Error)
            {
                Logger.Write($"Iso operation {_activeOperationId} ended after PCF check. Result=Error, DurationMs={GetElapsedMilliseconds()}.", LogLevel.Error);
                _activeRequest = null;

                _viewModel.CompleteValidationFailure(request, request.ValidationMessage);
                _updateButtons();
                
                return;
            }

            // A false result counts as a user cancel: the panel is cancelled rather than marked as
            // an error.
            if (!_selectPcfPath(request))
            {
                Logger.Write($"Iso operation {_activeOperationId}: file selection canceled. DurationMs={GetElapsedMilliseconds()}.");
                _activeRequest = null;

                _viewModel.CancelExport();
                _updateButtons();

                return;
            }

            _viewModel.BeginExport(request);
            // The check's issues are applied again once the panel is back in the export state.
            _viewModel.SetValidationIssues(request.ValidationIssues);
            _updateButtons();
            Logger.Write($"Iso operation {_activeOperationId}: PCF export requested after file selection.", LogLevel.Debug);

            if (!_requestPcfExport(request))
                FailToStart(request);
        }, DispatcherPriority.Background);
    }

    /// <summary>
    /// Shared ending for a request the host refused. The request's PcfPath is still passed on to
    /// the panel.
    /// </summary>
    private void FailToStart(IsoExportRequest request)
    {
        Logger.Write($"Iso operation {_activeOperationId} could not be passed to Revit. DurationMs={GetElapsedMilliseconds()}.", LogLevel.Error);
        _activeRequest = null;

        _viewModel.CompleteExport(
            request,
            IsoExportResultStatus.Error,
            LocalizationService.GetString("Iso_ExportStartFailed"),
            request.PcfPath);

        _updateButtons();
    }

    /// <summary>
    /// Endings are chosen in this order: write failure, then viewer, then Error, then PCF-only, and
    /// otherwise the isometric process.
    /// </summary>
    public void OnPcfCompleted(IsoExportRequest request, PcfBuilder.ParsingErrorType result)
    {
        if (!SOLRONIXAccess.IsCurrent(_generation) || !SOLRONIXAccess.IsAvailable || !ReferenceEquals(_activeRequest, request))
            return;

        Logger.Write($"Iso operation {_activeOperationId}: PCF processing completed. Result={result}, WriteFailed={request.PcfWriteFailed}, Issues={request.ValidationIssues?.Count ?? 0}.", request.PcfWriteFailed || result == PcfBuilder.ParsingErrorType.Error ? LogLevel.Error : LogLevel.Info);
        // A null issue list is treated as empty. Error-severity issues are logged as errors and
        // all others as warnings.
        foreach (var issue in request.ValidationIssues ?? Enumerable.Empty<IsoValidationIssue>())
        {
            Logger.Write($"Iso operation {_activeOperationId}: PCF issue. ElementId={issue.ElementId}, Severity={issue.Severity}, Message={issue.Message}",
                issue.Severity == IsoValidationSeverity.Error ? LogLevel.Error : LogLevel.Warning);
        }

        _viewModel.SetValidationIssues(request.ValidationIssues);

        // A write failure wins over the result, even when the result is Success.
        if (request.PcfWriteFailed)
        {
            Logger.Write($"Iso operation {_activeOperationId} ended. Result=PcfWriteFailed, DurationMs={GetElapsedMilliseconds()}.", LogLevel.Error);
            _activeRequest = null;
            _viewModel.CompleteExport(
                request,
                IsoExportResultStatus.Error,
                LocalizationService.GetString("Iso_PcfFailed"),
                request.PcfPath);

            _updateButtons();
            return;
        }

        // The viewer opens even when the result is Error; its status mirrors the result, and
        // unknown values count as Success.
        if (request.OpenViewer)
        {
            var viewerStatus = result switch
            {
                PcfBuilder.ParsingErrorType.Success => IsoExportResultStatus.Success,
                PcfBuilder.ParsingErrorType.Warning => IsoExportResultStatus.Warning,
                PcfBuilder.ParsingErrorType.Error => IsoExportResultStatus.Error,
                _ => IsoExportResultStatus.Success
            };

            var viewerMessage = result switch
            {
                PcfBuilder.ParsingErrorType.Success => LocalizationService.GetString("Iso_PcfViewerOpened"),
                PcfBuilder.ParsingErrorType.Warning => CombineMessages(
                    LocalizationService.GetString("Iso_PcfWarningsViewerOpened"),
                    request.ValidationMessage),
                PcfBuilder.ParsingErrorType.Error => CombineMessages(
                    LocalizationService.GetString("Iso_PcfErrorsViewerOpened"),
                    request.ValidationMessage),
                _ => LocalizationService.GetString("Iso_PcfViewerOpened")
            };

            // The panel is finished before the viewer opens. If opening throws, CompleteExport
            // runs again with a lowered status: Success and Warning become Warning, and Error
            // stays Error.
            _viewModel.CompleteExport(request, viewerStatus, viewerMessage, request.PcfPath);

            try
            {
                PcfViewerBridge.Open(request.PcfPath);
                Logger.Write($"Iso operation {_activeOperationId}: PCF viewer opened.");
            }
            catch (Exception ex)
            {
                var finalStatus = result == PcfBuilder.ParsingErrorType.Error
                    ? IsoExportResultStatus.Error
                    : IsoExportResultStatus.Warning;

                _viewModel.CompleteExport(
                    request,
                    finalStatus,
                    CombineMessages(viewerMessage, LocalizationService.GetString("Iso_ViewerFailed")),
                    request.PcfPath);

                Logger.WriteException($"Iso operation {_activeOperationId}: open PCF viewer", ex);
            }

            Logger.Write($"Iso operation {_activeOperationId} completed. Result={viewerStatus}, DurationMs={GetElapsedMilliseconds()}.", viewerStatus == IsoExportResultStatus.Error ? LogLevel.Error : LogLevel.Info);
            _activeRequest = null;
            _updateButtons();
            return;
        }

        // Without the viewer, an Error ends as a check failure. When ValidationMessage is blank,
        // the Iso_PcfFailed text is used instead.
        if (result == PcfBuilder.ParsingErrorType.Error)
        {
            Logger.Write($"Iso operation {_activeOperationId} ended. Result=Error, DurationMs={GetElapsedMilliseconds()}.", LogLevel.Error);
            _activeRequest = null;
            var message = string.IsNullOrWhiteSpace(request.ValidationMessage)
                ? LocalizationService.GetString("Iso_PcfFailed")
                : request.ValidationMessage;

            _viewModel.CompleteValidationFailure(request, message);
            _updateButtons();
            return;
        }

        if (!request.GenerateIso)
        {
            // PCF only: a Warning adds the warnings text ahead of the validation message, and
            // anything else counts as Success.
            var finalStatus = result == PcfBuilder.ParsingErrorType.Warning
                ? IsoExportResultStatus.Warning
                : IsoExportResultStatus.Success;
            var message = result == PcfBuilder.ParsingErrorType.Warning
                ? CombineMessages(LocalizationService.GetString("Iso_PcfWarnings"), request.ValidationMessage)
                : LocalizationService.GetString("Iso_PcfSuccess");

            _viewModel.CompleteExport(request, finalStatus, message, request.PcfPath);
            Logger.Write($"Iso operation {_activeOperationId} completed. Result={finalStatus}, DurationMs={GetElapsedMilliseconds()}.", finalStatus == IsoExportResultStatus.Error ? LogLevel.Error : LogLevel.Info);
            _activeRequest = null;
            _updateButtons();
            return;
        }

        // The isometric phase: the panel shows a warning title or a created title, with any
        // validation message placed before the running text.
        var phase = result == PcfBuilder.ParsingErrorType.Warning
            ? LocalizationService.GetString("Default_Title_Warning")
            : LocalizationService.GetString("Iso_StatusPcfCreated");

        var statusMessage = result == PcfBuilder.ParsingErrorType.Warning
            ? CombineMessages(request.ValidationMessage, LocalizationService.GetString("Iso_RunningIsogen"))
            : LocalizationService.GetString("Iso_RunningIsogen");

        _viewModel.UpdateExportProgress(request, phase, statusMessage, request.PcfPath);

        // Not awaited: OnPcfCompleted returns before the process ends, and RunIsogenAsync catches
        // its own failures.
        RunIsogenAsync(request, result);
    }

    public void OnPcfFailed(IsoExportRequest request, string message)
    {
        if (!SOLRONIXAccess.IsCurrent(_generation) || !SOLRONIXAccess.IsAvailable || !ReferenceEquals(_activeRequest, request)) return;
        // The host's message is shown on the panel unchanged.
        Logger.Write($"Iso operation {_activeOperationId} failed during PCF processing. DurationMs={GetElapsedMilliseconds()}.", LogLevel.Error);
        _activeRequest = null;

        _viewModel.CompleteExport(
            request,
            IsoExportResultStatus.Error,
            message,
            request.PcfPath);

        _updateButtons();
    }

    /// <summary>
    /// async void, so nothing observes this method's completion. All outcomes are reported through
    /// the dispatcher blocks below.
    /// </summary>
    private async void RunIsogenAsync(IsoExportRequest request, PcfBuilder.ParsingErrorType pcfResult)
    {
        // If entry is refused, InvalidateContext clears the run and cancels the panel, because
        // _isIsogenRunning is still false at that point.
        using var operation = SOLRONIXAccess.Enter(_generation);
        if (operation is null)
        {
            InvalidateContext();
            return;
        }

        // Set before awaiting, so an InvalidateContext during the process leaves the panel for
        // this method to finish.
        _isIsogenRunning = true;
        // Copied so this run's log lines keep their id even if _activeOperationId changes while
        // the process runs.
        var operationId = _activeOperationId;
        var processStopwatch = Stopwatch.StartNew();
        // Only file names are logged. Template is the name of the folder that holds the config
        // file.
        Logger.Write(
            $"Iso operation {operationId}: Isogen started. " +
            $"PlantVersion={_viewModel.Settings.SelectedVersion}, " +
            $"Exe={Path.GetFileName(request.PnpIsoPath)}, " +
            $"Template={Path.GetFileName(Path.GetDirectoryName(request.IsoConfigPath))}, " +
            $"PCF={Path.GetFileName(request.PcfPath)}, " +
            $"OutputFolder={Path.GetFileName(request.IsoOutputFolder)}, " +
            $"RegRoot={request.RegRoot}.");
        _viewModel.BeginIsoProcess(request);

        try
        {
            var processRequest = new IsogenProcessRequest(
                request.PnpIsoPath,
                request.IsoConfigPath,
                request.PcfPath,
                request.IsoOutputFolder,
                request.RegRoot);
            // Task.Run keeps the blocking process off the dispatcher thread.
            var result = await Task.Run(() => IsogenProcessRunner.Execute(processRequest, operationId));
            processStopwatch.Stop();
            LogProcessStream(operationId, "stdout", result.Output, LogLevel.Info);
            LogProcessStream(operationId, "stderr", result.Error, LogLevel.Warning);
            Logger.Write($"Iso operation {operationId}: Isogen finished. ExitCode={result.ExitCode}, DurationMs={processStopwatch.ElapsedMilliseconds}.", result.ExitCode == 0 ? LogLevel.Info : LogLevel.Error);

            IsoExportResultStatus status;
            string message;

            // A non-zero exit is an Error, showing trimmed stderr or else the exit-code text. Exit
            // 0 with PCF warnings or any stderr is a Warning; for example, exit 0 with stderr "x"
            // after a PCF Success gives Warning. Everything else is Success.
            if (result.ExitCode != 0)
            {
                status = IsoExportResultStatus.Error;
                message = string.IsNullOrWhiteSpace(result.Error)
                    ? LocalizationService.GetString("Iso_IsogenExitCode", result.ExitCode)
                    : TrimDiagnostic(result.Error);
            }
            else if (pcfResult == PcfBuilder.ParsingErrorType.Warning || !string.IsNullOrWhiteSpace(result.Error))
            {
                status = IsoExportResultStatus.Warning;
                message = string.IsNullOrWhiteSpace(result.Error)
                    ? CombineMessages(LocalizationService.GetString("Iso_IsogenWarnings"), request.ValidationMessage)
                    : CombineMessages(TrimDiagnostic(result.Error), request.ValidationMessage);
            }
            else
            {
                status = IsoExportResultStatus.Success;
                message = LocalizationService.GetString("Iso_IsogenSuccess");
            }

            // Back on the dispatcher thread. If the generation is no longer current,
            // _isIsogenRunning stays true.
            await _dispatcher.InvokeAsync(() =>
            {
                if (!SOLRONIXAccess.IsCurrent(_generation)) return;
                _isIsogenRunning = false;
                _viewModel.CompleteIsoProcess(request, status, message);

                // If the run was discarded while the process ran, the panel is cancelled instead
                // of completed.
                if (!ReferenceEquals(_activeRequest, request))
                {
                    Logger.Write($"Iso operation {operationId}: Isogen result not applied due to context change.", LogLevel.Warning);
                    _viewModel.CancelExport();
                    _updateButtons();
                    return;
                }

                _activeRequest = null;

                // After the process, the output folder is passed to the panel instead of the PCF
                // path.
                _viewModel.CompleteExport(
                    request,
                    status,
                    message,
                    request.IsoOutputFolder);

                Logger.Write($"Iso operation {operationId} completed. Result={status}, DurationMs={GetElapsedMilliseconds()}.", status == IsoExportResultStatus.Error ? LogLevel.Error : LogLevel.Info);
                _updateButtons();

            });
        }
        catch (Exception ex)
        {
            // Exceptions from starting or running the process end here, and the same stale-run
            // rules apply to this error path.
            processStopwatch.Stop();
            Logger.WriteException($"Iso operation {operationId}: Isogen after{processStopwatch.ElapsedMilliseconds} ms", ex);
            Logger.Write($"Iso operation {operationId}: Isogen error:{ex.Message}", LogLevel.Error);

            await _dispatcher.InvokeAsync(() =>
            {
                if (!SOLRONIXAccess.IsCurrent(_generation)) return;
                _isIsogenRunning = false;

                _viewModel.CompleteIsoProcess(
                    request,
                    IsoExportResultStatus.Error,
                    ex.Message);

                if (!ReferenceEquals(_activeRequest, request))
                {
                    Logger.Write($"Iso operation {operationId}: Isogen error not applied to the panel due to context change.", LogLevel.Warning);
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
    /// Caps text at 2000 characters plus an ellipsis: 2500 characters of stderr become the first
    /// 2000 followed by "…". Null gives an empty string.
    /// </summary>
    private static string TrimDiagnostic(string? value)
    {
        var text = value?.Trim() ?? string.Empty;
        return text.Length <= 2000 ? text : text.Substring(0, 2000) + "…";
    }

    /// <summary>
    /// Logs one entry per line, numbered from 1, then a summary line. Characters counts the raw
    /// length, including line breaks.
    /// </summary>
    private static void LogProcessStream(long operationId, string streamName, string? value, LogLevel level)
    {
        if (string.IsNullOrEmpty(value))
        {
            Logger.Write($"Iso operation {operationId}: {streamName} empty.");
            return;
        }

        using var reader = new StringReader(value);
        var lineCount = 0;
        while (reader.ReadLine() is { } line)
        {
            lineCount++;
            Logger.Write($"Iso operation {operationId}: {streamName}[{lineCount}]: {line}", level);
        }

        Logger.Write(
            $"Iso operation {operationId}: {streamName} finished. " +
            $"Lines={lineCount}, Characters={value.Length}.");
    }

    /// <summary>
    /// Returns 0 when no run has started yet.
    /// </summary>
    private long GetElapsedMilliseconds()
        => _activeStopwatch?.ElapsedMilliseconds ?? 0;

    /// <summary>
    /// A blank part is dropped: ("A", " ") gives "A", and ("A", "B") gives "A",
    /// Environment.NewLine, "B". When first is blank, second is returned as is.
    /// </summary>
    private static string CombineMessages(string? first, string? second)
    {
        if (string.IsNullOrWhiteSpace(first))
            return second ?? string.Empty;

        if (string.IsNullOrWhiteSpace(second))
            return first;

        return $"{first}{Environment.NewLine}{second}";
    }
}
