/*
 * Reads project-owned Isogen settings from the Isometric folder under the selected project folder
 * into an IsoSettings instance. LoadTemplates lists the template subfolders and keeps
 * ProjectTemplate pointing at one of them. LoadTitleBlockValues reads title-block attribute
 * definitions from that template's IsoConfig.xml, so the template has to be resolved before title
 * blocks are loaded. Both report changes through the caller's notifyPropertyChanged callback and
 * log problems instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using SOLRONIX.Configuration;
using SOLRONIX.Infrastructure.Logging;

namespace SOLRONIX.Features.Isometrics.Services.Settings
{
    /// <summary>Reads project-owned Isogen metadata and templates from the selected project folder.</summary>
    internal static class IsoProjectSettingsService
    {
        internal static void LoadTitleBlockValues(
            IsoSettings settings,
            Action<string> notifyPropertyChanged)
        {
            // Cleared first so every early exit below leaves an empty list rather than entries
            // from a previous template.
            settings.TitleBlockItems.Clear();

            try
            {
                if (string.IsNullOrWhiteSpace(settings.ProjectFolder) ||
                    string.IsNullOrWhiteSpace(settings.ProjectTemplate))
                {
                    Logger.Write("ProjectFolder or ProjectTemplate is empty. Title block values are not loaded.", LogLevel.Warning);
                    return;
                }

                // Resolves to ProjectFolder\Isometric\ProjectTemplate\IsoConfig.xml.
                var configPath = Path.Combine(
                    settings.ProjectFolder,
                    "Isometric",
                    settings.ProjectTemplate,
                    "IsoConfig.xml");

                if (!File.Exists(configPath))
                {
                    Logger.Write("Isogen configuration not found in the selected project.", LogLevel.Warning);
                    return;
                }

                var document = XDocument.Load(configPath);
                // Matches Attribute elements at any depth under an Attributes element inside
                // TitleBlock, not only direct children.
                var attributes = document
                    .Descendants("TitleBlock")
                    .Descendants("Attributes")
                    .Descendants("Attribute");

                foreach (var attribute in attributes)
                {
                    var key = attribute.Attribute("Key")?.Value;
                    var tag = attribute.Attribute("Tag")?.Value;

                    // Entries missing Key or Tag are skipped, as are the Index and Count keys;
                    // every kept item starts with an empty Value.
                    if (!string.IsNullOrWhiteSpace(key) &&
                        !string.IsNullOrWhiteSpace(tag) &&
                        key != "Index" &&
                        key != "Count")
                    {
                        settings.TitleBlockItems.Add(new TitleBlockItem
                        {
                            Tag = tag,
                            Key = key,
                            Value = string.Empty
                        });
                    }
                }

                Logger.Write($"Title block definitions loaded:{settings.TitleBlockItems.Count}.");
            }
            catch (Exception ex)
            {
                Logger.WriteException("Load title block definitions", ex, LogLevel.Error);
                // Drops items added before the failure so a half-read file never leaves a partial
                // list.
                settings.TitleBlockItems.Clear();
            }

            notifyPropertyChanged(nameof(IsoSettings.TitleBlockItems));
        }

        internal static void LoadTemplates(
            IsoSettings settings,
            Action<List<string>> setTemplates,
            Action<string> notifyPropertyChanged)
        {
            try
            {
                settings.Templates.Clear();

                if (string.IsNullOrWhiteSpace(settings.ProjectFolder) ||
                    !Directory.Exists(settings.ProjectFolder))
                {
                    Logger.Write("Project folder not set or not found.", LogLevel.Warning);
                    settings.ProjectTemplate = null;
                    return;
                }

                var isometricPath = Path.Combine(settings.ProjectFolder, "Isometric");

                if (!Directory.Exists(isometricPath))
                {
                    Logger.Write("Isometric subfolder not found in the selected project.", LogLevel.Warning);
                    settings.ProjectTemplate = null;
                    return;
                }

                // Every subfolder of Isometric counts as a template except Live Preview; the order
                // is whatever Directory.GetDirectories returns, with no sorting here.
                var templates = Directory
                    .GetDirectories(isometricPath)
                    .Select(Path.GetFileName)
                    .Where(name => name != null && name != "Live Preview")
                    .ToList();

                // The count and the checks that follow read settings.Templates, so setTemplates
                // must store the list there.
                setTemplates(templates);
                Logger.Write($"Isogen templates loaded:{settings.Templates.Count}.");

                if (!settings.Templates.Any())
                {
                    Logger.Write("No valid templates found.", LogLevel.Warning);
                    settings.ProjectTemplate = null;
                }
                else if (!settings.Templates.Contains(settings.ProjectTemplate))
                {
                    // A null or unlisted template falls back to the first folder, e.g. folders A,
                    // Live Preview, B with ProjectTemplate C give Templates [A, B] and
                    // ProjectTemplate A.
                    settings.ProjectTemplate = settings.Templates.First();
                    Logger.Write("First available Isogen template selected.");
                }
            }
            catch (Exception ex)
            {
                Logger.WriteException("Load Isogen templates", ex, LogLevel.Error);
                // Any failure leaves no selected template, which makes LoadTitleBlockValues skip
                // loading.
                settings.ProjectTemplate = null;
            }

            notifyPropertyChanged(nameof(IsoSettings.Templates));
            notifyPropertyChanged(nameof(IsoSettings.ProjectTemplate));
        }
    }
}
