/*
 * Runs isometrics-pane requests inside the host's API context. The pane stores a command and its
 * inputs through the setters, and the host later calls Execute. Execute copies the pending state
 * and clears it, then opens an operation scope. It checks that the context captured by SetCommand
 * still matches the pane, the document and every target element, and then dispatches the command.
 * Export and validation first save spool values, then check each element group, write the messages
 * and issues onto the request, and report the outcome back to the pane. A generation number taken
 * at construction makes a handler from an older generation drop its requests.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using SOLRONIX.Application.Integration;
using SOLRONIX.Export.Pcf;
using SOLRONIX.Features.Isometrics.Models;
using SOLRONIX.Features.Isometrics.Services;
using SOLRONIX.Features.Isometrics.Views;
using SOLRONIX.Features.Spools.Models;
using SOLRONIX.Features.Spools.Services;
using SOLRONIX.Infrastructure.Localization;
using SOLRONIX.Infrastructure.Logging;
using SOLRONIX.Revit.Compatibility;
using SOLRONIX.Revit.WorkingViews;

namespace SOLRONIX.Features.Isometrics.Revit
{
    public sealed class IsoRevitEventHandler : IExternalEventHandler
    {
        public enum Command
        {
            LoadVisibleSpools,
            SetSelection,
            ClearSelection,
            Export,
            ValidatePcfExport,
            FocusValidationElement,
            PickSpool,
            AddSpoolToSelection,
            PlaceSplitPoint,
            RemoveSplitPoint,
            SaveSpoolValues
        }

        private readonly IsoPane _pane;
        /// <summary>
        /// Captured once at construction and compared in Execute, so a handler outlived by a newer
        /// generation cancels instead of running.
        /// </summary>
        private readonly long _generation = SOLRONIXAccess.Generation;
        private IsoRevitEventHandler.Command _currentCommand;
        private IsoRequestContext _context;
        /// <summary>
        /// Set only by SetCommand and cleared by CancelPending; while it is false, Execute does
        /// nothing even if inputs were set.
        /// </summary>
        private bool _hasCommand;
        private List<Element> _commandElements;
        private List<SpoolElement> _spoolElements;
        private SpoolElement _targetSpool;
        private IsoExportRequest _exportRequest;
        /// <summary>
        /// Nullable so that "no element requested" differs from any real id; FocusElement returns
        /// early when it has no value.
        /// </summary>
        private long? _validationElementId;

        public IsoRevitEventHandler(IsoPane pane)
        {
            _pane = pane;
        }

        /// <summary>
        /// Captures the pane's request context at request time so Execute can later verify it.
        /// Inputs stored by the other setters are not reset here; only CancelPending clears them,
        /// so they should be set for each request.
        /// </summary>
        public void SetCommand(Command command)
        {
            _currentCommand = command;
            _context = _pane.CaptureRequestContext();
            _hasCommand = true;
        }

        public void SetCommandElements(List<Element> elements)
        {
            _commandElements = elements;
        }

        public void SetExportRequest(IsoExportRequest request)
        {
            _exportRequest = request;
        }

        public void SetValidationElementId(long elementId)
        {
            _validationElementId = elementId;
        }

        public void SetSpoolElements(List<SpoolElement> spoolElements)
        {
            _spoolElements = spoolElements;
        }

        public void SetTargetSpool(SpoolElement targetSpool)
        {
            _targetSpool = targetSpool;
        }

        /// <summary>
        /// Drops every pending input together, so a later Execute returns immediately until
        /// SetCommand is called again.
        /// </summary>
        internal void CancelPending()
        {
            _hasCommand = false;
            _context = null;
            _commandElements = null;
            _spoolElements = null;
            _targetSpool = null;
            _exportRequest = null;
            _validationElementId = null;
        }

        public void Execute(UIApplication app)
        {
            if (!_hasCommand)
            {
                return;
            }

            // A stale generation discards the request without calling back into the pane.
            if (!SOLRONIXAccess.IsCurrent(_generation))
            {
                CancelPending();
                return;
            }

            // Takes local copies and then clears the fields, so each request runs at most once and
            // its inputs cannot leak into a command that is set while this one runs.
            var command = _currentCommand;
            var context = _context;
            var commandElements = _commandElements;
            var spoolElements = _spoolElements;
            var targetSpool = _targetSpool;
            var exportRequest = _exportRequest;
            var validationElementId = _validationElementId;
            CancelPending();

            // ClearSelection uses the host's own operation scope when access is active; every
            // other command goes through SOLRONIXAccess.Enter.
            IDisposable operation = command == Command.ClearSelection && SOLRONIXAccess.IsActive
                ? SOLRONIXAccess.Host.EnterOperation()
                : SOLRONIXAccess.Enter();
            using (operation)
            {
                // A null scope means entry was refused, so the pane is told the request was
                // rejected. A using block over null is allowed in C#.
                if (operation == null)
                {
                    _pane.RejectRequest(command, exportRequest);
                    return;
                }

                try
                {
                    if (ShouldLogCommand(command))
                    {
                        Logger.Write($"Iso Revit request started. Type={command}.");
                    }

                    // CanExecute gets false only for ClearSelection. Every target list (elements,
                    // spool systems, target spool system, export groups) must still be known to
                    // the captured context.
                    var contextMatches = context != null
                        && context.CanExecute(_pane, app, command != Command.ClearSelection)
                        && context.Contains(commandElements)
                        && context.Contains(spoolElements?.Select(spool => spool?.PipingSystem))
                        && context.Contains(targetSpool == null ? null : new Element[] { targetSpool.PipingSystem })
                        && context.Contains(exportRequest?.ElementGroups?.SelectMany(group => group));
                    if (!contextMatches)
                    {
                        Logger.Write("Iso request discarded because its document, data revision or targets changed.");
                        // The rejection is reported only while the context is still current for
                        // the pane, so the pane is not reset over a request it has already moved
                        // past.
                        if (context?.IsCurrent(_pane) == true)
                        {
                            _pane.RejectRequest(command, exportRequest);
                        }
                        return;
                    }

                    // Set for the commands that change the model, and always reset in the finally
                    // block, even when the command throws.
                    _pane.IsWritingModel = command == Command.SaveSpoolValues
                        || command == Command.Export
                        || command == Command.ValidatePcfExport
                        || command == Command.PlaceSplitPoint
                        || command == Command.RemoveSplitPoint;
                    switch (command)
                    {
                        case Command.LoadVisibleSpools:
                            _pane.LoadVisibleSpools(app);
                            break;

                        case Command.SetSelection:
                            SpoolSelectionService.VisualizeSelection(app, commandElements);
                            break;

                        case Command.ClearSelection:
                            SpoolSelectionService.VisualizeSelection(app, null);
                            break;

                        case Command.Export:
                            ExecuteExport(exportRequest, spoolElements);
                            break;

                        case Command.ValidatePcfExport:
                            ExecuteValidation(exportRequest, spoolElements);
                            break;

                        case Command.FocusValidationElement:
                            FocusElement(app, validationElementId);
                            break;

                        case Command.PickSpool:
                            var pickedSpool = SpoolSelectionService.PickSpool(app, _pane.ViewModel.SpoolElements);
                            // The context is checked again after the pick, so the picked spool is
                            // applied only if the request is still valid for the pane.
                            if (context.CanExecute(_pane, app, true))
                            {
                                _pane.SelectPickedSpool(pickedSpool);
                            }
                            break;

                        case Command.AddSpoolToSelection:
                            SpoolSelectionService.SelectElements(app, commandElements);
                            break;

                        case Command.PlaceSplitPoint:
                        {
                            // The system id and name are read before the edit, which can
                            // invalidate the spool's element; GetSystemUniqueId turns an invalid
                            // element into null.
                            var targetSystemId = GetSystemUniqueId(targetSpool);
                            var targetName = targetSpool?.Name;
                            SplitPointService.Place(app, app.ActiveUIDocument?.Document, commandElements);
                            targetSpool = null;
                            _pane.ScheduleSpoolReloadAfterEdit(targetSystemId, targetName);
                            break;
                        }

                        case Command.RemoveSplitPoint:
                        {
                            var targetSystemId = GetSystemUniqueId(targetSpool);
                            var targetName = targetSpool?.Name;
                            SplitPointService.Remove(app, commandElements);
                            targetSpool = null;
                            _pane.ScheduleSpoolReloadAfterEdit(targetSystemId, targetName);
                            break;
                        }

                        case Command.SaveSpoolValues:
                            SpoolParameterService.Save(spoolElements);
                            break;
                    }

                    if (ShouldLogCommand(command))
                    {
                        Logger.Write($"Iso Revit request completed. Type={command}.");
                    }
                }
                catch (Exception exception)
                {
                    Logger.WriteException($"Execute Iso Revit request. Type={command}", exception);
                    if ((command == Command.Export || command == Command.ValidatePcfExport) && exportRequest != null)
                    {
                        _pane.OnPcfFailed(exportRequest, exception.Message);
                    }
                    else if (command == Command.LoadVisibleSpools && context?.IsCurrent(_pane) == true)
                    {
                        _pane.RejectRequest(command);
                    }
                }
                finally
                {
                    _pane.IsWritingModel = false;
                }
            }
        }

        /// <summary>
        /// Returns null for a null spool, a null piping system, or a system element that Revit
        /// reports as no longer valid.
        /// </summary>
        private static string GetSystemUniqueId(SpoolElement spool)
        {
            try
            {
                return spool?.PipingSystem?.UniqueId;
            }
            catch (Autodesk.Revit.Exceptions.InvalidObjectException)
            {
                return null;
            }
        }

        /// <summary>
        /// An empty or missing group list returns without any pane callback. A failed save only
        /// logs a warning, and the export continues. Check results from all groups are combined
        /// into the worst result. With errors and no viewer requested, the results are visualized
        /// and reported without writing a file.
        /// </summary>
        private void ExecuteExport(IsoExportRequest request, List<SpoolElement> spools)
        {
            if (request?.ElementGroups == null || request.ElementGroups.Count == 0)
            {
                return;
            }

            if (!SpoolParameterService.Save(spools))
            {
                Logger.Write(LocalizationService.GetString("Iso_SavePropertiesFailed"), LogLevel.Warning);
            }

            var results = request.ElementGroups.SelectMany(PcfBuilder.CheckElements).ToList();
            var worstResult = ParsingResult.GetWorstResult(results);
            request.ValidationMessage = IsoValidationMessageFormatter.Format(results);
            request.ValidationIssues = IsoValidationMessageFormatter.CreateIssues(results);

            if (worstResult == PcfBuilder.ParsingErrorType.Error && !request.OpenViewer)
            {
                PcfBuilder.VisualizeValidationResults(results);
                _pane.OnPcfCompleted(request, worstResult);
                return;
            }

            PcfBuilder.ParsingErrorType writeResult;

            // A single group uses the single-group BuildPcf overload; several groups are written
            // together into the one PcfPath.
            if (request.ElementGroups.Count == 1)
            {
                writeResult = PcfBuilder.BuildPcf(request.ElementGroups[0], request.PcfPath,
                    showFileDialog: false, showValidationResult: false, out _);

            }
            else
            {
                writeResult = PcfBuilder.BuildPcf(request.ElementGroups, request.PcfPath,
                    showFileDialog: false, showValidationResult: false, out _);
            }

            request.PcfWriteFailed = writeResult == PcfBuilder.ParsingErrorType.Error;
            // A failed write overrides the check result. For example, a Warning check followed by
            // an Error write is reported as Error.
            var completedResult = request.PcfWriteFailed
                ? PcfBuilder.ParsingErrorType.Error
                : worstResult;

            _pane.OnPcfCompleted(request, completedResult);
        }

        /// <summary>
        /// Selection and focus commands are not logged, while all other commands log their start
        /// and completion.
        /// </summary>
        private static bool ShouldLogCommand(Command command)
        {
            return command != Command.SetSelection
                && command != Command.ClearSelection
                && command != Command.FocusValidationElement;
        }

        /// <summary>
        /// Runs the same save and check steps as ExecuteExport, but always visualizes the results
        /// and never writes a file; the outcome goes to OnPcfValidated.
        /// </summary>
        private void ExecuteValidation(IsoExportRequest request, List<SpoolElement> spools)
        {
            if (request?.ElementGroups == null || request.ElementGroups.Count == 0)
            {
                return;
            }

            if (!SpoolParameterService.Save(spools))
            {
                Logger.Write(LocalizationService.GetString("Iso_SavePropertiesFailed"), LogLevel.Warning);
            }

            var results = request.ElementGroups.SelectMany(PcfBuilder.CheckElements).ToList();
            var worstResult = ParsingResult.GetWorstResult(results);
            request.ValidationMessage = IsoValidationMessageFormatter.Format(results);
            request.ValidationIssues = IsoValidationMessageFormatter.CreateIssues(results);
            PcfBuilder.VisualizeValidationResults(results);
            _pane.OnPcfValidated(request, worstResult);
        }

        /// <summary>
        /// Returns silently when there is no active document, no id, or no element for the id. It
        /// needs the working view, switches to it if needed, and selects the element. The zoom is
        /// skipped if the element has no bounding box in that view or the view is not open, but the
        /// selection stays.
        /// </summary>
        private static void FocusElement(UIApplication app, long? elementIdValue)
        {
            var uiDocument = app?.ActiveUIDocument;
            if (uiDocument == null || !elementIdValue.HasValue)
            {
                return;
            }

            var elementId = RevitCompatibility.CreateElementId(elementIdValue.Value);
            var element = uiDocument.Document.GetElement(elementId);
            if (element == null)
            {
                return;
            }

            var workingView = WorkingViewService.Find(uiDocument.Document);
            if (workingView == null)
            {
                Logger.Write("Validation element could not be focused because the working view was not found.",
                    LogLevel.Warning);
                return;
            }

            if (uiDocument.ActiveView?.Id != workingView.Id)
            {
                uiDocument.ActiveView = workingView;
            }

            uiDocument.Selection.SetElementIds(new List<ElementId> { elementId });

            var boundingBox = element.get_BoundingBox(workingView);
            var openView = uiDocument.GetOpenUIViews()
                .FirstOrDefault(openView => openView.ViewId == workingView.Id);
            if (boundingBox == null || openView == null)
            {
                return;
            }

            GetPaddedBounds(boundingBox, out var minimum, out var maximum);
            openView.ZoomAndCenterRectangle(minimum, maximum);
        }

        /// <summary>
        /// All eight corners are transformed because the box's Transform can rotate it, so only the
        /// transformed corners give a true axis-aligned extent. The padding is 25% of the diagonal
        /// with a floor of 1.0 internal unit. For example, a 4×3×0 box has diagonal 5 and gets
        /// padding 1.25 on each side, while a box with diagonal 2 gets 1.0, not 0.5.
        /// </summary>
        private static void GetPaddedBounds(BoundingBoxXYZ boundingBox, out XYZ minimum, out XYZ maximum)
        {
            var transform = boundingBox.Transform ?? Transform.Identity;
            var localMinimum = boundingBox.Min;
            var localMaximum = boundingBox.Max;
            var corners = new[]
            {
                new XYZ(localMinimum.X, localMinimum.Y, localMinimum.Z),
                new XYZ(localMinimum.X, localMinimum.Y, localMaximum.Z),
                new XYZ(localMinimum.X, localMaximum.Y, localMinimum.Z),
                new XYZ(localMinimum.X, localMaximum.Y, localMaximum.Z),
                new XYZ(localMaximum.X, localMinimum.Y, localMinimum.Z),
                new XYZ(localMaximum.X, localMinimum.Y, localMaximum.Z),
                new XYZ(localMaximum.X, localMaximum.Y, localMinimum.Z),
                new XYZ(localMaximum.X, localMaximum.Y, localMaximum.Z)
            };

            var firstPoint = transform.OfPoint(corners[0]);
            // Both extremes start at the first transformed corner, and the loop widens them over
            // the other seven.
            var globalMinimum = new XYZ(firstPoint.X, firstPoint.Y, firstPoint.Z);
            var globalMaximum = new XYZ(firstPoint.X, firstPoint.Y, firstPoint.Z);
            foreach (var corner in corners.Skip(1).Select(transform.OfPoint))
            {
                globalMinimum = new XYZ(
                    Math.Min(globalMinimum.X, corner.X),
                    Math.Min(globalMinimum.Y, corner.Y),
                    Math.Min(globalMinimum.Z, corner.Z));
                globalMaximum = new XYZ(
                    Math.Max(globalMaximum.X, corner.X),
                    Math.Max(globalMaximum.Y, corner.Y),
                    Math.Max(globalMaximum.Z, corner.Z));
            }

            var diagonal = (globalMaximum - globalMinimum).GetLength();
            var padding = Math.Max(diagonal * 0.25, 1.0);
            var paddingVector = new XYZ(padding, padding, padding);
            minimum = globalMinimum - paddingVector;
            maximum = globalMaximum + paddingVector;
        }

        /// <summary>
        /// The name the host uses to identify this external event handler.
        /// </summary>
        public string GetName()
        {
            return "SOLRONIX Isometrien";
        }
    }
}
