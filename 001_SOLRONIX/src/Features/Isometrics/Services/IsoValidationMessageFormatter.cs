/*
 * Reduces PCF parsing results to the ones that count for validation: Error or Warning results with
 * a non-blank message. CreateIssues turns these into a deduplicated, sorted list of
 * IsoValidationIssue entries. Format returns only a fixed localized summary line when any such
 * result exists, and an empty string otherwise.
 */
using System.Collections.Generic;
using System.Linq;
using SOLRONIX.Export.Pcf;
using SOLRONIX.Features.Isometrics.Models;
using SOLRONIX.Infrastructure.Localization;
using SOLRONIX.Revit.Compatibility;

namespace SOLRONIX.Features.Isometrics.Services
{
    internal static class IsoValidationMessageFormatter
    {
        internal static List<IsoValidationIssue> CreateIssues(List<ParsingResult> parsingResults)
        {
            // A null list is treated as empty. Null results, other result types and blank messages
            // are dropped.
            return (parsingResults ?? new List<ParsingResult>())
                .Where(result => result != null
                    && (result.Type == PcfBuilder.ParsingErrorType.Error || result.Type == PcfBuilder.ParsingErrorType.Warning)
                    && !string.IsNullOrWhiteSpace(result.Message))
                .Select(result => new IsoValidationIssue(
                    RevitCompatibility.GetElementId(result.Element),
                    result.Type == PcfBuilder.ParsingErrorType.Error ? IsoValidationSeverity.Error : IsoValidationSeverity.Warning,
                    result.Message))
                .GroupBy(issue => new { issue.ElementId, issue.Severity, issue.Message })
                .Select(group => group.First())
                .OrderByDescending(issue => issue.Severity)
                .ThenBy(issue => issue.ElementId)
                .ToList();
        }

        /// <summary>
        /// Uses the same filter as CreateIssues, but returns one fixed localized string, not the
        /// messages themselves.
        /// </summary>
        internal static string Format(List<ParsingResult> parsingResults)
        {
            if (parsingResults == null)
                return string.Empty;

            var hasFailures = parsingResults.Any(result => result != null
                && (result.Type == PcfBuilder.ParsingErrorType.Error || result.Type == PcfBuilder.ParsingErrorType.Warning)
                && !string.IsNullOrWhiteSpace(result.Message));
            if (!hasFailures)
                return string.Empty;

            return LocalizationService.GetString("Pane_SelectionCheckResult");
        }
    }
}
