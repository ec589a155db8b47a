/*
 * Builds export file-name parts: SanitizeFileName replaces each character rejected by
 * Path.GetInvalidFileNameChars with an underscore, with blank input becoming "Export". GetItemName
 * returns a spool's or sub-spool's name, and "Export" otherwise.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using SOLRONIX.Features.Spools.Models;

namespace SOLRONIX.Features.Isometrics.Services;

internal static class IsoExportNaming
{
    public static string SanitizeFileName(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
            value = "Export";

        var invalid = new string(Path.GetInvalidFileNameChars());
        var pattern = "[" + Regex.Escape(invalid) + "]";

        return Regex.Replace(value, pattern, "_");
    }

    public static string GetItemName(object item) =>
        item switch
        {
            SpoolElement spool => spool.Name,
            SubSpoolElement subSpool => subSpool.Name,
            _ => "Export"
        };
}
