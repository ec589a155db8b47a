/*
 * Turns PCF parsing results into a list of check issues and a single summary text. Both consider
 * only errors and warnings with a non-blank message, and both skip null results.
 */
using System.Collections.Generic;
using System.Linq;
using SOLRONIX.Export.Pcf;
using SOLRONIX.Features.Isometrics.Models;
using SOLRONIX.Infrastructure.Localization;
using SOLRONIX.Revit.Compatibility;

namespace SOLRONIX.Features.Isometrics.Services;

internal static class IsoValidationMessageFormatter
{
    internal static List<IsoValidationIssue> CreateIssues(List<ParsingResult> parsingResults)
    {
        // A null list gives an empty list. Issues with the same element, severity and message
        // collapse into one. They are ordered by descending severity value, then by element id.
        return (parsingResults ?? new List<ParsingResult>())
            .Where(result => result != null
                && (result.Type == PcfBuilder.ParsingErrorType.Error
                    || result.Type == PcfBuilder.ParsingErrorType.Warning)
                && !string.IsNullOrWhiteSpace(result.Message))
            .Select(result => new IsoValidationIssue(
                RevitCompatibility.GetElementId(result.Element),
                result.Type == PcfBuilder.ParsingErrorType.Error
                    ? IsoValidationSeverity.Error
                    : IsoValidationSeverity.Warning,
                result.Message))
            .GroupBy(issue => new { issue.ElementId, issue.Severity, issue.Message })
            .Select(group => group.First())
            .OrderByDescending(issue => issue.Severity)
            .ThenBy(issue => issue.ElementId)
            .ToList();
    }

    internal static string Format(List<ParsingResult> parsingResults)
    {
        // A null list gives an empty string. Otherwise the localized summary text appears only if
        // at least one qualifying issue exists; the individual issues are not listed.
        if (parsingResults == null) return string.Empty;
        bool hasErrors = parsingResults.Any(result => result != null
            && (result.Type == PcfBuilder.ParsingErrorType.Error
                || result.Type == PcfBuilder.ParsingErrorType.Warning)
            && !string.IsNullOrWhiteSpace(result.Message));
        return hasErrors ? LocalizationService.GetString("Pane_SelectionCheckResult") : string.Empty;
    }
}
