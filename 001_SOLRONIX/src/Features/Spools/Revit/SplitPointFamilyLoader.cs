/*
 * Finds the split-point marker family in the open document, or loads it from a file under the base
 * folder, and returns its first family symbol. If that file is missing, it is first extracted from
 * an embedded resource. GetOrLoadSymbol drives the flow: it searches the document, calls
 * ExtractAndSaveResource only when the file is absent, then calls LoadFamily, which runs its own
 * transaction. Every failure is logged and turned into a null result rather than thrown, so
 * callers must check for null.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Autodesk.Revit.DB;
using SOLRONIX.Infrastructure.Files;
using SOLRONIX.Infrastructure.Logging;

namespace SOLRONIX.Features.Spools.Revit;

internal static class SplitPointFamilyLoader
{
    public static FamilySymbol? GetOrLoadSymbol(Document doc)
    {
        try
        {
            const string familyName = "SPLIT-POINT";
            // The path is built even when the family is already in the document, but it is only
            // used on the load branch.
            var familyPath = Path.Combine(FileManager.Instance.BaseFolder, "families", "SPLIT-POINT.rfa");
            // Matching is by exact, case-sensitive family name, so a family renamed in the
            // document is not found and the file is loaded again.
            var family = new FilteredElementCollector(doc)
                .OfClass(typeof(Family))
                .Cast<Family>()
                .FirstOrDefault(f => f.Name == familyName);

            if (family is not null)
            {
                Logger.Write("Split point family already exists in the document.", LogLevel.Debug);
            }
            else
            {
                if (!File.Exists(familyPath))
                {
                    Logger.Write("Split point family not found; extracting embedded resource.", LogLevel.Warning);
                    // A failed extraction only logs, so LoadFamily still runs and reports the
                    // missing file through its own failure path.
                    ExtractAndSaveResource(familyPath);
                }

                family = LoadFamily(doc, familyPath);
                if (family is null)
                {
                    Logger.Write("Split point family could not be loaded.", LogLevel.Error);
                    return null;
                }
            }

            // Takes only the first symbol id the family reports; if that element is not a
            // FamilySymbol, the as-cast gives null and the check below returns null.
            var symbol = family.GetFamilySymbolIds()
                .Select(id => doc.GetElement(id) as FamilySymbol)
                .FirstOrDefault();

            if (symbol is null)
            {
                Logger.Write("Split point family contains no usable symbol.", LogLevel.Error);
                return null;
            }

            Logger.Write("Split point symbol is available.", LogLevel.Info);
            return symbol;
        }
        catch (Exception ex)
        {
            Logger.Write(ex, LogLevel.Error);
            return null;
        }
    }

    private static Family? LoadFamily(Document doc, string familyPath)
    {
        try
        {
            // Loading changes the document, so it must run inside a started transaction; this one
            // is committed even when loading reports failure.
            using var transaction = new Transaction(doc, "Familie laden");
            transaction.Start();
            // A false result is logged and mapped to null, while exceptions from loading or
            // committing end in the catch below.
            var success = doc.LoadFamily(familyPath, out var family);
            transaction.Commit();

            if (!success)
            {
                Logger.Write("Split point family could not be loaded into the document.", LogLevel.Error);
                return null;
            }

            Logger.Write("Split point family loaded into the document.", LogLevel.Info);
            return family;
        }
        catch (Exception ex)
        {
            Logger.Write(ex, LogLevel.Error);
            return null;
        }
    }

    private static void ExtractAndSaveResource(string outputPath)
    {
        // The resource name includes FileManager's VersionNumber, so each version reads its own
        // embedded copy; a version with no matching resource ends in the not-found branch.
        var resourceName = "SOLRONIX.resources.families._" + FileManager.Instance.VersionNumber + ".SPLIT-POINT.rfa";

        try
        {
            var directoryPath = Path.GetDirectoryName(outputPath);
            if (!Directory.Exists(directoryPath))
            {
                // Creates the whole folder chain so the FileStream below can create the file.
                Directory.CreateDirectory(directoryPath!);
                Logger.Write("Directory for embedded split point family created.", LogLevel.Debug);
            }

            var assembly = Assembly.GetExecutingAssembly();
            using var resourceStream = assembly.GetManifestResourceStream(resourceName);

            if (resourceStream is null)
            {
                Logger.Write("Embedded split point family resource not found.", LogLevel.Error);
                return;
            }

            // FileMode.Create replaces any file already at the path.
            using (var fileStream = new FileStream(outputPath, FileMode.Create, FileAccess.Write))
            {
                resourceStream.CopyTo(fileStream);
            }

            Logger.Write("Embedded split point family saved.", LogLevel.Info);
        }
        catch (Exception ex)
        {
            Logger.Write(ex, LogLevel.Error);
        }
    }
}
