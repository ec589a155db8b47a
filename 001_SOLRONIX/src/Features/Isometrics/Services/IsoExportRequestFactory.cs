/*
 * Builds an IsoExportRequest from grouped piping elements and the current selection. It saves the
 * settings, derives a job name and a file-safe form of it, creates the output folders, and then
 * fills the request from the settings. If a folder cannot be created, the method returns false and
 * passes the exception out through directoryError instead of throwing it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Autodesk.Revit.DB;
using SOLRONIX.Configuration;
using SOLRONIX.Features.Isometrics.Models;

namespace SOLRONIX.Features.Isometrics.Services
{
    internal sealed class IsoExportRequestFactory
    {
        private readonly IsoSettings _settings;

        public IsoExportRequestFactory(IsoSettings settings)
        {
            _settings = settings;
        }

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
            // Saves the settings first, before any value is read from them to build paths.
            _settings.Save();

            // Exactly one selected item gives that item's name. Zero or several items give a
            // timestamped name down to milliseconds, so batch runs seldom collide.
            var jobName = selectedItems.Count == 1
                ? IsoExportNaming.GetItemName(selectedItems[0])
                : string.Format("Sammel-{0:yyyyMMdd-HHmmss-fff}", DateTime.Now);
            // Only the sanitized name goes into file and folder paths; JobName keeps the
            // unsanitized form.
            var safeJobName = IsoExportNaming.SanitizeFileName(jobName);
            var pcfFolder = _settings.PcfOutputFolder;
            var isoOutputFolder = Path.Combine(_settings.IsoOutputFolder, safeJobName);

            // The PCF folder is always created; the per-job iso folder only when an isometric is
            // wanted.
            try
            {
                Directory.CreateDirectory(pcfFolder);

                if (generateIso)
                    Directory.CreateDirectory(isoOutputFolder);
            }
            catch (Exception exception)
            {
                directoryError = exception;
                return false;
            }

            // The ?? fallbacks turn a null project folder or template into empty path segments,
            // because Path.Combine throws on null.
            request = new IsoExportRequest
            {
                Items = selectedItems,
                ElementGroups = elementGroups,
                GenerateIso = generateIso,
                OpenViewer = openViewer,
                JobName = jobName,
                PcfPath = Path.Combine(pcfFolder, safeJobName + ".pcf"),
                IsoOutputFolder = isoOutputFolder,
                PnpIsoPath = _settings.ExePath,
                IsoConfigPath = Path.Combine(_settings.ProjectFolder ?? string.Empty, "Isometric", _settings.ProjectTemplate ?? string.Empty, "IsoConfig.xml"),
                RegRoot = _settings.RegRoot
            };
            return true;
        }
    }
}
