/*
 * Holds the entry points for checking and exporting, plus the static state shared by every part of
 * the partial class. One PcfExportContext holds elements, caches, resolved profiles, output
 * buffers and materials, and the coordinate, point, connection and validation services are built
 * once around it. Because this state is static, runs can't overlap, and each entry point resets
 * the context before use. A single-pipeline export builds components, validates them, then fills
 * separate buffers that are joined in a fixed order. The multi-pipeline export repeats the
 * per-pipeline steps for each list and wraps all pipelines in one header and one material list.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using Autodesk.Revit.DB;
using SOLRONIX.Application.Integration;
using SOLRONIX.Export.Pcf.State;
using SOLRONIX.Export.Pcf.Formatting;
using SOLRONIX.Export.Pcf.Output;
using SOLRONIX.Export.Pcf.Revit;
using SOLRONIX.Export.Pcf.Writing;
using SOLRONIX.Export.Pcf.Validation;

#nullable enable

namespace SOLRONIX.Export.Pcf
{
    public static partial class PcfBuilder
    {
        /// <summary>
        /// Created once per process with the tolerance current at that time; each run reapplies the
        /// tolerance from the settings.
        /// </summary>
        private static readonly PcfExportContext _context =
            new PcfExportContext(Configuration.SettingsManager.Iso.ToleranceInFeet);
        private static readonly PcfCoordinateService _coordinates = new PcfCoordinateService(_context);
        /// <summary>
        /// The point writer receives GetResolvedEndConnection so it can read connector profiles
        /// while formatting, which is why profiles are resolved before component text is built.
        /// </summary>
        private static readonly PcfPointWriter _points =
            new PcfPointWriter(_coordinates, GetResolvedEndConnection);
        private static readonly PcfConnectionComponentWriter _connections =
            new PcfConnectionComponentWriter(_points, _context.Materials);
        private static readonly PcfValidationCoordinator _validation = new PcfValidationCoordinator(_context);
        /// <summary>
        /// Spool mapping keys copied into the pipeline block, in this order, whenever they hold a
        /// value.
        /// </summary>
        private static readonly string[] _pipelineAttributeNames = new string[]
        {
            "PIPING-SPEC",
            "TRACING-SPEC",
            "INSULATION-SPEC",
            "PAINTING-SPEC",
            "MISC-SPEC1",
            "REVISION",
            "PROJECT-IDENTIFIER",
            "AREA",
            "NOMINAL-RATING",
            "PIPELINE-TEMP",
            "DESIGN-PRESSURE",
            "OPERATING-PRESSURE",
            "DESIGN-TEMPERATURE",
            "OPERATING-TEMPERATURE"
        };

        /// <summary>
        /// The numeric values do not follow severity: Warning is 0, Error is 1 and Okay is 2.
        /// </summary>
        public enum ParsingErrorType
        {
            Warning = 0,
            Error = 1,
            Okay = 2,
        }

        /// <summary>
        /// Runs the component pass and adds connector warnings, without visualising or writing
        /// anything. An empty list, or elements without a document, give no results.
        /// </summary>
        internal static List<ParsingResult> CheckElements(List<Element> elements)
        {
            using var timing = new Infrastructure.Logging.PerformanceLog(
                $"PCF CheckElements (Elements={elements?.Count ?? 0})");
            using (timing.Measure("Prepare export state and coordinates"))
            {
                if (!PrepareElementBuild(elements))
                {
                    return new List<ParsingResult>();
                }
            }

            List<ParsingResult> parsingResults = BuildComponents(timing);
            using (timing.Measure("Add connector warnings (individual checks including external neighbors)"))
            {
                _validation.AddConnectorWarnings(elements, parsingResults);
            }

            return parsingResults;
        }

        /// <summary>
        /// Shows already computed results on their own, without rebuilding anything.
        /// </summary>
        internal static void VisualizeValidationResults(List<ParsingResult> parsingResults)
        {
            using var timing = new Infrastructure.Logging.PerformanceLog(
                $"PCF separate visualization (Results={parsingResults?.Count ?? 0})");
            _validation.Visualize(parsingResults, timing);
        }

        /// <summary>
        /// Exports one piping system.
        /// </summary>
        public static ParsingErrorType BuildPcf(List<Element> elements, string path = null, bool showFileDialog = false)
        {
            // Add-in mode is established once by the outer facade; internal callers never
            // touch or have to restore the mode state.
            using IDisposable integrationSession = SOLRONIXAccess.Enter(userInitiated: true);
            // A null session means access was refused, and this is reported as an error without
            // touching any export state.
            if (integrationSession == null)
            {
                return ParsingErrorType.Error;
            }

            return BuildPcf(elements, path, showFileDialog, true, out List<ParsingResult> _);
        }

        /// <summary>
        /// Builds, validates and optionally writes one pipeline; parsingResults always holds the
        /// results of this run, or an empty list.
        /// </summary>
        internal static ParsingErrorType BuildPcf(
            List<Element> elements,
            string path,
            bool showFileDialog,
            bool showValidationResult,
            out List<ParsingResult> parsingResults)
        {
            using IDisposable integrationSession = SOLRONIXAccess.Enter(userInitiated: false);
            parsingResults = new List<ParsingResult>();
            if (integrationSession == null)
            {
                return ParsingErrorType.Error;
            }

            return BuildPcfWithAccess(elements, path, showFileDialog, showValidationResult, out parsingResults);
        }

        /// <summary>
        /// The part of the single-pipeline BuildPcf that runs once access was granted.
        /// </summary>
        internal static ParsingErrorType BuildPcfWithAccess(
            List<Element> elements,
            string path,
            bool showFileDialog,
            bool showValidationResult,
            out List<ParsingResult> parsingResults)
        {
            // The timing label says Check when there is neither a path nor a dialog, which is also
            // the case that returns before writing.
            var timing = new Infrastructure.Logging.PerformanceLog(
                $"PCF {(path == null && !showFileDialog ? "Check" : "Export")} / Single pipeline (Elements={elements?.Count ?? 0})");
            try
            {
                parsingResults = new List<ParsingResult>();
                using (timing.Measure("Prepare export state and coordinates"))
                {
                    if (!PrepareElementBuild(elements))
                    {
                        return ParsingErrorType.Error;
                    }
                }

                parsingResults = BuildComponents(timing);
                // Results are visualised for checks as well as exports, before they are evaluated.
                _validation.Visualize(parsingResults, timing);
                PcfValidationSummary validation;
                using (timing.Measure("Evaluate check results"))
                {
                    validation = _validation.Evaluate(parsingResults);
                }
                ParsingErrorType result = validation.Result;

                // Without a path or dialog this is only a check: the result is returned and no
                // header, attributes or file are produced.
                if (path == null
                    && !showFileDialog)
                {
                    return result;
                }

                // The result is shown before writing, so the dialog wait time is included in the
                // measured phase.
                if (showValidationResult)
                {
                    using (timing.Measure("Show check result (including dialog wait time)"))
                    {
                        _validation.ShowResult(validation);
                    }
                }
                using (timing.Measure("Build PCF header"))
                {
                    BuildHeader();
                }

                string comparisonReferenceName;
                using (timing.Measure("Build pipeline attributes"))
                {
                    // The unresolved reference name is kept and passed to the file output, while
                    // the resolved one goes into the text.
                    comparisonReferenceName = BuildPipelineReference(elements);
                }
                using (timing.Measure("Build connection information"))
                {
                    BuildConnectionInformation(elements);
                }
                using (timing.Measure("Build connection components"))
                {
                    BuildConnectionComponents();
                }
                using (timing.Measure("Build material list"))
                {
                    BuildMaterials();
                }

                string pcfContent;
                using (timing.Measure("Merge PCF text"))
                {
                    // Buffers are joined as header, pipeline reference, open ends, components,
                    // connection components and then materials.
                    StringBuilder pcfBuilder = new StringBuilder();
                    pcfBuilder.Append(_context.HeaderBuilder.ToString());
                    pcfBuilder.Append(_context.PipelineReferenceBuilder.ToString());
                    pcfBuilder.Append(_context.ConnectionInformationBuilder.ToString());
                    pcfBuilder.Append(_context.ComponentsBuilder.ToString());
                    pcfBuilder.Append(_context.ConnectionComponentsBuilder.ToString());
                    pcfBuilder.Append(_context.MaterialsBuilder.ToString());
                    pcfContent = pcfBuilder.ToString();
                }
                // The file output receives the validation result together with the content and
                // decides what is returned.
                return PcfFileOutput.Write(
                    path,
                    showFileDialog,
                    result,
                    comparisonReferenceName,
                    pcfContent,
                    logCompletion: false,
                    timing: timing);
            }
            finally
            {
                // Disposed in finally, so timing is logged on every exit path, including early
                // returns.
                timing.Dispose();
            }
        }

        /// <summary>
        /// Exports multiple separate piping systems into one PCF file.
        /// All pipelines must resolve to the same Revit document.
        /// </summary>
        public static ParsingErrorType BuildPcf(List<List<Element>> pipelines, string path = null, bool showFileDialog = false)
        {
            using IDisposable integrationSession = SOLRONIXAccess.Enter(userInitiated: true);
            if (integrationSession == null)
            {
                return ParsingErrorType.Error;
            }

            return BuildPcf(pipelines, path, showFileDialog, true, out List<ParsingResult> _);
        }

        /// <summary>
        /// Builds all pipelines into one text, validating them together. parsingResults collects
        /// every pipeline's results in order.
        /// </summary>
        internal static ParsingErrorType BuildPcf(
            List<List<Element>> pipelines,
            string path,
            bool showFileDialog,
            bool showValidationResult,
            out List<ParsingResult> parsingResults)
        {
            using IDisposable integrationSession = SOLRONIXAccess.Enter(userInitiated: false);
            parsingResults = new List<ParsingResult>();
            if (integrationSession == null)
            {
                return ParsingErrorType.Error;
            }

            return BuildPcfWithAccess(pipelines, path, showFileDialog, showValidationResult, out parsingResults);
        }

        /// <summary>
        /// The part of the multi-pipeline BuildPcf that runs once access was granted.
        /// </summary>
        internal static ParsingErrorType BuildPcfWithAccess(
            List<List<Element>> pipelines,
            string path,
            bool showFileDialog,
            bool showValidationResult,
            out List<ParsingResult> parsingResults)
        {
            parsingResults = new List<ParsingResult>();
            var timing = new Infrastructure.Logging.PerformanceLog(
                $"PCF {(path == null && !showFileDialog ? "Check" : "Export")} / Multi pipeline (Pipelines={pipelines?.Count ?? 0})");
            try
            {
                parsingResults = new List<ParsingResult>();
                using (timing.Measure("Prepare inputs, export state and coordinates"))
                {
                    _context.BoreUnits = Configuration.SettingsManager.Iso.UnitsBore;
                    if (pipelines == null || pipelines.Count == 0)
                    {
                        Infrastructure.Logging.Logger.Write(
                            "No pipelines were provided.",
                            Infrastructure.Logging.LogLevel.Error);
                        return ParsingErrorType.Error;
                    }

                    // A null or empty pipeline fails the whole run before any export state is
                    // reset.
                    if (pipelines.Any(pipeline => pipeline == null || pipeline.Count == 0))
                    {
                        Infrastructure.Logging.Logger.Write(
                            "At least one pipeline contains no elements.",
                            Infrastructure.Logging.LogLevel.Error);
                        return ParsingErrorType.Error;
                    }

                    // Only the first element of the first pipeline is used to find the document.
                    _context.Document = pipelines.First().FirstOrDefault()?.Document;
                    if (_context.Document == null)
                    {
                        Infrastructure.Logging.Logger.Write(
                            "Could not determine the Revit document.",
                            Infrastructure.Logging.LogLevel.Error);
                        return ParsingErrorType.Error;
                    }

                    // Export-level state is reset once for the whole run. Whatever ResetPipeline
                    // leaves in place carries across pipelines, and the material list after the
                    // loop is built from that state.
                    _context.ResetExport();
                    _context.PointTolerance = Configuration.SettingsManager.Iso.ToleranceInFeet;
                    _coordinates.Initialize();
                }
                Stopwatch totalTimer = Stopwatch.StartNew();
                Infrastructure.Logging.Logger.Write(
                    $"Starting PCF build for {pipelines.Count} pipelines.",
                    Infrastructure.Logging.LogLevel.Info);

                StringBuilder combinedComponentsBuilder = new StringBuilder();
                string headerPipelineReferenceName = string.Empty;

                for (int pipelineIndex = 0; pipelineIndex < pipelines.Count; pipelineIndex++)
                {
                    List<Element> pipelineElements = pipelines[pipelineIndex];
                    using (timing.Measure(
                        $"Pipeline {pipelineIndex + 1}/{pipelines.Count} total (Elements={pipelineElements.Count}, including subphases)"))
                    {
                        Infrastructure.Logging.Logger.Write(
                            $"Building pipeline {pipelineIndex + 1} of {pipelines.Count} with {pipelineElements.Count} elements.",
                            Infrastructure.Logging.LogLevel.Info);

                        using (timing.Measure("Prepare pipeline state"))
                        {
                            // Pipeline-level state is reset before the elements are swapped, so
                            // each pipeline starts its component pass afresh.
                            _context.ResetPipeline();
                            _context.Elements = pipelineElements;
                        }
                        List<ParsingResult> pipelineParsingResults = BuildComponents(timing);
                        parsingResults.AddRange(pipelineParsingResults);

                        string pipelineReferenceName;
                        using (timing.Measure("Build pipeline attributes"))
                        {
                            pipelineReferenceName = BuildPipelineReference(pipelineElements);
                        }
                        // The first pipeline's reference name is the one passed to the file
                        // output.
                        if (pipelineIndex == 0)
                        {
                            headerPipelineReferenceName = pipelineReferenceName;
                        }
                        using (timing.Measure("Build connection information"))
                        {
                            BuildConnectionInformation(pipelineElements);
                        }
                        using (timing.Measure("Build connection components"))
                        {
                            BuildConnectionComponents();
                        }

                        // Per-pipeline counts are used only for logging; the overall result is
                        // evaluated from all pipelines together.
                        int errorCount = pipelineParsingResults.Count(
                            result => result.Type == ParsingErrorType.Error);
                        int warningCount = pipelineParsingResults.Count(
                            result => result.Type == ParsingErrorType.Warning);
                        Infrastructure.Logging.Logger.Write(
                            $"PCF pipeline {pipelineIndex + 1}/{pipelines.Count} built. " +
                                $"Errors={errorCount}, Warnings={warningCount}, " +
                                $"ConnectionComponents={_context.ConnectionComponents.Count}.",
                            errorCount > 0
                                ? Infrastructure.Logging.LogLevel.Error
                                : warningCount > 0
                                    ? Infrastructure.Logging.LogLevel.Warning
                                    : Infrastructure.Logging.LogLevel.Info);

                        using (timing.Measure("Merge pipeline text"))
                        {
                            // The pipeline buffers are read right after this pipeline's steps, so
                            // the text appended is their content at this point.
                            combinedComponentsBuilder.Append(
                                _context.PipelineReferenceBuilder.ToString());
                            combinedComponentsBuilder.Append(
                                _context.ConnectionInformationBuilder.ToString());
                            combinedComponentsBuilder.Append(
                                _context.ComponentsBuilder.ToString());
                            combinedComponentsBuilder.Append(
                                _context.ConnectionComponentsBuilder.ToString());
                        }
                    }
                }
                // Results from all pipelines are visualised and evaluated together, once.
                _validation.Visualize(parsingResults, timing);
                PcfValidationSummary validation;
                using (timing.Measure("Evaluate check results"))
                {
                    validation = _validation.Evaluate(parsingResults);
                }
                ParsingErrorType result = validation.Result;
                int totalErrorCount = parsingResults.Count(
                    item => item.Type == ParsingErrorType.Error);
                int totalWarningCount = parsingResults.Count(
                    item => item.Type == ParsingErrorType.Warning);
                // A check stops here after logging totals, without writing a header, a material
                // list or a file.
                if ((path == null && !showFileDialog))
                {
                    totalTimer.Stop();
                    Infrastructure.Logging.Logger.Write(
                        $"PCF check completed. Pipelines={pipelines.Count}, Errors={totalErrorCount}, Warnings={totalWarningCount}, DurationMs={totalTimer.ElapsedMilliseconds}.",
                        totalErrorCount > 0
                            ? Infrastructure.Logging.LogLevel.Error
                            : Infrastructure.Logging.LogLevel.Success);
                    return result;
                }
                if (showValidationResult)
                {
                    using (timing.Measure("Show check result (including dialog wait time)"))
                    {
                        _validation.ShowResult(validation);
                    }
                }

                using (timing.Measure("Build PCF header"))
                {
                    BuildHeader();
                }

                string pcfContent;
                using (timing.Measure("Build material list"))
                {
                    BuildMaterials();
                }
                using (timing.Measure("Merge PCF text"))
                {
                    // One header and one material list wrap the combined text of all pipelines.
                    StringBuilder pcfBuilder = new StringBuilder();
                    pcfBuilder.Append(_context.HeaderBuilder.ToString());
                    pcfBuilder.Append(combinedComponentsBuilder.ToString());
                    pcfBuilder.Append(_context.MaterialsBuilder.ToString());
                    pcfContent = pcfBuilder.ToString();
                }
                // Unlike the single-pipeline export, the file output is asked to write its log
                // here.
                ParsingErrorType outputResult = PcfFileOutput.Write(
                    path,
                    showFileDialog,
                    result,
                    headerPipelineReferenceName,
                    pcfContent,
                    logCompletion: true,
                    timing: timing);
                totalTimer.Stop();

                Infrastructure.Logging.Logger.Write(
                    $"PCF build completed. Pipelines={pipelines.Count}, Errors={totalErrorCount}, Warnings={totalWarningCount}, Materials={_context.Materials.Count}, Result={outputResult}, DurationMs={totalTimer.ElapsedMilliseconds}.",
                    outputResult == ParsingErrorType.Error
                        ? Infrastructure.Logging.LogLevel.Error
                        : Infrastructure.Logging.LogLevel.Success);

                return outputResult;
            }
            finally
            {
                timing.Dispose();
            }
        }
    }
}
