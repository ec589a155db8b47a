/*
 * Turns a selection of element groups and items into a ready export request. It first saves the
 * current settings, derives a job name and a safe file name, creates the output folders, and then
 * fills in every path the later PCF and drawing steps read. If a folder can't be created, the
 * error goes back through the out parameter instead of being thrown. The caller can then report it
 * and skip the export.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Autodesk.Revit.DB;
using SOLRONIX.Configuration;
using SOLRONIX.Features.Isometrics.Models;
using SOLRONIX.Features.Isometrics.ViewModels;

namespace SOLRONIX.Features.Isometrics.Services;

/// <summary>Builds an immutable export request without touching WPF types.</summary>
internal sealed class IsoExportRequestFactory
{
    private readonly IsoSettings _settings;
    public IsoExportRequestFactory(IsoSettings settings) => _settings = settings;

    public bool TryCreate(
        List<List<Element>> elementGroups,
        List<object> selectedItems,
        bool generateIso,
        bool openViewer,
        out IsoExportRequest request,
        out Exception directoryError)
    {
        request = null;
        directoryError = null;
        _settings.Save();

        // A single selected item supplies its own name. Several items get a timestamp down to
        // milliseconds, so two batch jobs started in the same second still get distinct names.
        string jobName = selectedItems.Count == 1
            ? IsoExportNaming.GetItemName(selectedItems[0])
            : $"Sammel-{DateTime.Now:yyyyMMdd-HHmmss-fff}";
        string fileName = IsoExportNaming.SanitizeFileName(jobName);
        string pcfFolder = _settings.PcfOutputFolder;
        // Each job gets its own drawing folder. All PCF files share one folder and are kept apart
        // only by the job's file name.
        string isoFolder = Path.Combine(_settings.IsoOutputFolder, fileName);

        try
        {
            Directory.CreateDirectory(pcfFolder);
            // This folder is only created when drawings are generated, so a PCF-only export leaves
            // no empty job folder behind.
            if (generateIso) Directory.CreateDirectory(isoFolder);
        }
        catch (Exception ex)
        {
            directoryError = ex;
            return false;
        }

        // A null project folder or template becomes an empty path segment, so the config path is
        // always built. Nothing here checks that the file exists.
        request = new IsoExportRequest
        {
            Items = selectedItems,
            ElementGroups = elementGroups,
            GenerateIso = generateIso,
            OpenViewer = openViewer,
            JobName = jobName,
            PcfPath = Path.Combine(pcfFolder, fileName + ".pcf"),
            IsoOutputFolder = isoFolder,
            PnpIsoPath = _settings.ExePath,
            IsoConfigPath = Path.Combine(_settings.ProjectFolder ?? string.Empty,
                "Isometric", _settings.ProjectTemplate ?? string.Empty, "IsoConfig.xml"),
            RegRoot = _settings.RegRoot
        };

        return true;
    }
}
