/*
 * The dialogs and failures the handler window can offer answers for before they were ever seen.
 * Start reads Revit's failure definition registry on the Revit thread: every definition becomes a
 * CatalogFailure with its severity, description and resolution types. Task dialogs have no source
 * in the Revit API, so the task-dialog part stays empty and TaskDialogsUnavailable tells the window
 * to say so. Revision changes whenever the catalog content changes, which the window polls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using telretia.Core;

namespace telretia.Modules.DialogHandler;

internal static class DialogCatalog
{
    private static readonly object SyncRoot = new();
    private static List<CatalogFailure> failures = new();
    private static Dictionary<string, CatalogTaskDialog> taskDialogs = new(StringComparer.Ordinal);
    private static bool loading;
    private static long revision;

    internal sealed class CatalogTaskDialog
    {
        internal string Id { get; set; } = string.Empty;
        internal string WindowTitle { get; set; } = string.Empty;
        internal string MainInstruction { get; set; } = string.Empty;
        internal string ContentText { get; set; } = string.Empty;
        internal string ExpandedText { get; set; } = string.Empty;
        internal string CollapsedControlText { get; set; } = string.Empty;
        internal string FooterText { get; set; } = string.Empty;
        internal bool FooterIsLink { get; set; }
        internal string VerificationText { get; set; } = string.Empty;
        internal TaskDialogIcon MainIcon { get; set; }
        internal TaskDialogIcon FooterIcon { get; set; }
        internal List<DialogAnswerSnapshot> Answers { get; set; } = new();
    }

    internal sealed class CatalogFailure
    {
        internal string Guid { get; set; } = string.Empty;

        /// <summary>FailureSeverity name, e.g. "Warning".</summary>
        internal string Severity { get; set; } = string.Empty;

        internal string Description { get; set; } = string.Empty;
        internal List<DialogAnswerSnapshot> Resolutions { get; set; } = new();
    }

    internal static bool IsStopped
    {
        get { lock (SyncRoot) return !loading; }
    }

    internal static long Revision
    {
        get { lock (SyncRoot) return revision; }
    }

    internal static bool HasTaskDialogs
    {
        get { lock (SyncRoot) return taskDialogs.Count > 0; }
    }

    internal static bool TaskDialogsUnavailable => !HasTaskDialogs;

    internal static IEnumerable<CatalogTaskDialog> TaskDialogs
    {
        get { lock (SyncRoot) return taskDialogs.Values.OrderBy(x => x.Id, StringComparer.Ordinal).ToList(); }
    }

    internal static IEnumerable<CatalogFailure> Failures
    {
        get { lock (SyncRoot) return failures.ToList(); }
    }

    internal static bool TryGetTaskDialog(string id, out CatalogTaskDialog dialog)
    {
        lock (SyncRoot)
        {
            dialog = null;
            return !string.IsNullOrEmpty(id) && taskDialogs.TryGetValue(id, out dialog);
        }
    }

    /// <summary>
    /// Reads the failure definitions once per session. A definition that cannot be read is
    /// logged and skipped. Resolutions are all offered, since no failure accessor exists yet that
    /// could refuse one.
    /// </summary>
    internal static void Start()
    {
        lock (SyncRoot)
        {
            if (loading) return;
            loading = true;
        }

        var loaded = new List<CatalogFailure>();
        try
        {
            var registry = Autodesk.Revit.ApplicationServices.Application.GetFailureDefinitionRegistry();
            foreach (var definition in registry?.ListAllFailureDefinitions() ?? new List<FailureDefinitionAccessor>())
            {
                try
                {
                    using (definition)
                    {
                        loaded.Add(new CatalogFailure
                        {
                            Guid = definition.GetId().Guid.ToString(),
                            Severity = definition.GetSeverity().ToString(),
                            Description = definition.GetDescriptionText() ?? string.Empty,
                            Resolutions = DialogSnapshot.GetResolutionAnswers(definition, _ => true)
                        });
                    }
                }
                catch (Exception ex)
                {
                    Logger.Write(ex, LogLevel.Warning);
                }
            }
            Logger.Write($"Dialog catalog loaded {loaded.Count} failure definitions.", LogLevel.Debug);
        }
        catch (Exception ex)
        {
            Logger.Write("Dialog catalog could not read the failure definitions.", LogLevel.Warning);
            Logger.Write(ex, LogLevel.Warning);
        }
        finally
        {
            lock (SyncRoot)
            {
                failures = loaded.OrderBy(x => x.Severity, StringComparer.Ordinal).ThenBy(x => x.Guid, StringComparer.Ordinal).ToList();
                revision++;
                loading = false;
            }
        }
    }
}
