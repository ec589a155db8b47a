/*
 * Opens the generator window for the active project document and caches its loaded settings per
 * document. Settings backed by a file are reloaded on each opening. A load failure keeps the
 * window closed and names the settings file in the command's message.
 */
using System;
using System.Runtime.CompilerServices;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using telretia.Core;
using telretia.Modules.AssemblyDrawingGenerator.Windows;

namespace telretia.Modules.AssemblyDrawingGenerator
{
    [Autodesk.Revit.Attributes.Transaction(Autodesk.Revit.Attributes.TransactionMode.Manual)]
    public class OpenAssemblyDrawingGeneratorCommand : IExternalCommand
    {
        /// <summary>
        /// Keyed weakly by document, so cached settings do not keep a closed document alive.
        /// </summary>
        private static readonly ConditionalWeakTable<
            Document,
            AssemblyDrawingSettingsStorage.LoadedSettings> SettingsByDocument = new();

        public Result Execute(
            ExternalCommandData commandData,
            ref string message,
            ElementSet elements)
        {
            using var owner = TelretiaRuntime.EnterOperation();
            // When EnterOperation returns no owner, the command cancels without touching the
            // document.
            if (owner is null)
                return Result.Cancelled;

            try
            {
                var document = commandData.Application.ActiveUIDocument?.Document;
                if (document is null || document.IsFamilyDocument)
                    return Result.Cancelled;

                var shown = ModelessWindowManager.Show(
                    () =>
                    {
                        // A cached entry with a file is dropped so this opening reads the file
                        // afresh and picks up changes made elsewhere. Memory-only entries, which
                        // have a null path, are kept so their edits survive reopening the window.
                        if (SettingsByDocument.TryGetValue(
                            document,
                            out var cached) &&
                            cached.FilePath is not null)
                            SettingsByDocument.Remove(document);
                        return new AssemblyDrawingGeneratorWindow(
                            document,
                            SettingsByDocument.GetValue(
                                document,
                                AssemblyDrawingSettingsStorage.Load));
                    },
                    ModelessWindowCloseTrigger.DocumentChanged |
                    ModelessWindowCloseTrigger.DocumentClosing |
                    ModelessWindowCloseTrigger.AddinShutdown);

                return shown ? Result.Succeeded : Result.Cancelled;
            }
            catch (AssemblyDrawingSettingsStorage.LoadException ex)
            {
                Logger.Write(
                    "Assembly drawing settings load failed. File: '" +
                    ex.FilePath +
                    "'. The window was not opened and existing settings were retained.",
                    LogLevel.Error);
                Logger.Write(ex, LogLevel.Error);
                message = i18n.GetString(
                    "AssemblyDrawingGenerator_SettingsLoadFailed",
                    ex.FilePath);
                return Result.Failed;
            }
            catch (Exception ex)
            {
                Logger.Write(ex, LogLevel.Error);
                message = i18n.GetString("AssemblyDrawingGenerator_CommandFailed");
                return Result.Failed;
            }
        }
    }
}
