/*
 * Gathers validation results for a PCF build and turns them into feedback for the user.
 * AddConnectorWarnings adds deviation warnings to the list that the builder already filled.
 * Evaluate then reduces that list to the worst result and the ids of elements that have errors.
 * ShowResult picks a dialog from that summary, and errors also select the failed elements.
 * Visualize writes graphic overrides inside its own transaction, so it must not run while another
 * transaction is open on the same document.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using SOLRONIX.Configuration;
using SOLRONIX.Infrastructure.Localization;
using SOLRONIX.Infrastructure.Logging;
using SOLRONIX.Export.Pcf.State;
using SOLRONIX.Features.Spools.Revit;
using SOLRONIX.Features.Spools.Services;
using SOLRONIX.Revit.Compatibility;
using SOLRONIX.Revit.WorkingViews.Visualization;
using SOLRONIX.UI.Dialogs;

namespace SOLRONIX.Export.Pcf.Validation
{
    /// <summary>
    /// A plain result pair: the worst parsing result and the ids of elements that had errors.
    /// </summary>
    internal sealed class PcfValidationSummary
    {
        internal PcfValidationSummary(PcfBuilder.ParsingErrorType result, List<long> failedElementIds)
        {
            Result = result;
            FailedElementIds = failedElementIds;
        }

        internal PcfBuilder.ParsingErrorType Result { get; }
        /// <summary>
        /// The list given to the constructor is stored as it is, so ids can appear more than once
        /// if one element has several errors.
        /// </summary>
        internal IReadOnlyList<long> FailedElementIds { get; }
    }

    /// <summary>Collects component validation results and presents the failed-element feedback.</summary>
    internal sealed class PcfValidationCoordinator
    {
        private readonly PcfExportContext _context;

        internal PcfValidationCoordinator(PcfExportContext context)
        {
            _context = context;
        }

        internal void AddConnectorWarnings(List<Element> elements, List<ParsingResult> parsingResults)
        {
            // Null elements and split-point elements are skipped and get no deviation check.
            foreach (Element element in elements.Where(element => element is not null && !SplitPointClassifier.IsSplitPoint(element)))
            {
                var maxConnectorDeviation = ConnectorDeviationService.GetMaxConnectorDeviationForElement(element);
                // The negated comparison means a NaN deviation also produces a warning, not only
                // values above the tolerance.
                if (!(maxConnectorDeviation <= SettingsManager.Iso.Tolerance))
                {
                    parsingResults.Add(new ParsingResult(PcfBuilder.ParsingErrorType.Warning, element, String.Format(
                            CultureInfo.CurrentCulture, LocalizationService.GetString("Warning_Message_ConnectorDeviation"),
                            maxConnectorDeviation, SettingsManager.Iso.Tolerance)));
                }
            }
        }
        internal PcfValidationSummary Evaluate(List<ParsingResult> parsingResults)
        {
            // Only Error results add ids; warnings affect the worst result but never the
            // selection.
            var failedElementIds = new List<long>();
            foreach (var result in parsingResults)
            {
                if (result.Type == PcfBuilder.ParsingErrorType.Error)
                {
                    // An element with several errors is added once per error.
                    failedElementIds.Add(RevitCompatibility.GetElementId(result.Element));
                }
            }

            // An empty list is passed to GetWorstResult as it is; the summary keeps whatever that
            // method returns.
            var worstResult = ParsingResult.GetWorstResult(parsingResults);
            return new PcfValidationSummary(worstResult, failedElementIds);
        }

        internal void ShowResult(PcfValidationSummary validation)
        {
            var worstResult = validation.Result;
            var failedElementIds = validation.FailedElementIds;

            switch (worstResult)
            {
                // Okay produces no dialog and changes nothing.
                case PcfBuilder.ParsingErrorType.Okay:
                    break;
                case PcfBuilder.ParsingErrorType.Error:
                    {
                        // Ids whose elements no longer exist in the document are dropped before
                        // selection, but they are still listed in the dialog text below.
                        var failedElements = failedElementIds.Select(id => new ElementId((int)id))
                            .Where(eid => _context.Document.GetElement(eid) != null).ToList();

                        // The selection is replaced, so the user sees only the failed elements
                        // selected.
                        UIDocument uiDoc = new(_context.Document);
                        uiDoc.Selection.SetElementIds(failedElements);

                        TaskDialog taskDialog = new(LocalizationService.GetString("Default_Title_Error"));
                        taskDialog.MainIcon = TaskDialogIcon.TaskDialogIconError;
                        taskDialog.MainInstruction = LocalizationService.GetString(
                            worstResult == PcfBuilder.ParsingErrorType.Error ? "Pcf_BuildComponentsError" : "Pcf_BuildComponentsWarning");

                        // The failed ids are shown one per line in the dialog body.
                        string content = LocalizationService.GetString("Pcf_FailedElements", string.Join(Environment.NewLine, failedElementIds));
                        taskDialog.MainContent = content;
                        taskDialog.CommonButtons = TaskDialogCommonButtons.Ok;
                        taskDialog.Show();
                    }
                    break;
                default:
                    // Every result other than Okay and Error, such as a warning, goes to
                    // ModelCheckDialog without an element list.
                    ModelCheckDialog.Show(worstResult, null, LocalizationService.GetString(worstResult == PcfBuilder.ParsingErrorType.Error ? "Pcf_BuildComponentsError" : "Pcf_BuildComponentsWarning"), false, footerUrl: "https://vendor.example/kontakt/");
                    break;
            }
        }

        // Visualizes the results in 3D views as graphic overrides.
        internal void Visualize(List<ParsingResult> parsingResults, PerformanceLog timing)
        {
            using (timing.Measure("Check visualization total (including transaction)"))
            {
            // With no document or no results, nothing is timed beyond the outer measure, and no
            // transaction is opened.
            if (_context.Document is null || parsingResults is null || parsingResults.Count == 0) return;

            using (Transaction transaction = new(_context.Document, "Visualize Parsing Results"))
            {
                try
                {
                    // Each step is timed separately, so slow regeneration at commit can be told
                    // apart from applying the overrides.
                    using (timing.Measure("Check visualization: start transaction")) transaction.Start();
                    using (timing.Measure("Check visualization: apply colors and graphic overrides"))
                    using (timing.Details("Check visualization: apply colors and graphic overrides"))
                        WorkingViewCheckVisualizer.Apply(_context.Document, parsingResults);
                    using (timing.Measure("Check visualization: commit including Revit regeneration and events"))
                        transaction.Commit();
                }
                catch (Exception ex)
                {
                    Logger.Write(ex, LogLevel.Error, "Visualize");
                    // A rollback happens only if the transaction is still open; if Start or Commit
                    // failed, the status is not Started and nothing more is done.
                    if (transaction.GetStatus() == TransactionStatus.Started)
                        using (timing.Measure("Check visualization: rollback after error"))
                            transaction.RollBack();
                }
            }
            }
        }
    }
}
