/*
 * Builds the text of a selection check result: a localized heading, then either a no-issues line
 * or error and warning sections. Each section is a bulleted list of distinct, non-blank messages,
 * with errors always listed before warnings, all joined with the platform newline. Results of any
 * other type are ignored.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SOLRONIX.Features.ElementEditor.Models.Connections;
using SOLRONIX.Features.ElementEditor.ViewModels;
using SOLRONIX.Infrastructure.Localization;

namespace SOLRONIX.Features.ElementEditor.Services
{
    internal static class ElementCheckMessageFormatter
    {
        public static string Format(List<Export.Pcf.ParsingResult> parsingResults)
        {
            // Duplicates are removed by exact, case-sensitive text while keeping first-seen order,
            // so a message reported several times appears only once.
            var errorMessages = parsingResults
                .Where(result => result.Type == Export.Pcf.PcfBuilder.ParsingErrorType.Error)
                .Select(result => result.Message)
                .Where(message => !string.IsNullOrWhiteSpace(message))
                .Distinct(StringComparer.Ordinal)
                .ToList();
            var warningMessages = parsingResults
                .Where(result => result.Type == Export.Pcf.PcfBuilder.ParsingErrorType.Warning)
                .Select(result => result.Message)
                .Where(message => !string.IsNullOrWhiteSpace(message))
                .Distinct(StringComparer.Ordinal)
                .ToList();

            var lines = new List<string>
                {
                    LocalizationService.GetString("Pane_SelectionCheckResult")
                };

            // Blank messages were filtered out above, so results that carry only blank messages
            // still count as no issues.
            if (errorMessages.Count == 0 && warningMessages.Count == 0)
            {
                lines.Add(LocalizationService.GetString("Pane_SelectionCheckNoIssues"));
            }
            else
            {
                if (errorMessages.Count > 0)
                {
                    lines.Add(LocalizationService.GetString("CheckLegend_Error") + ":");
                    lines.AddRange(errorMessages.Select(message => "• " + message));
                }

                if (warningMessages.Count > 0)
                {
                    lines.Add(LocalizationService.GetString("CheckLegend_Warning") + ":");
                    lines.AddRange(warningMessages.Select(message => "• " + message));
                }
            }

            return string.Join(Environment.NewLine, lines);
        }
    }
}
