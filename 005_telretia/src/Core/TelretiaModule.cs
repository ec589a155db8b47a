/*
 * Defines the base class for the add-in's modules and the registry that finds and runs them. Every
 * non-abstract subclass in the assembly is created once by reflection, sorted by Order and kept
 * for the life of the process. The runtime calls lifecycle and Revit event hooks on all modules
 * through Invoke, which contains each module's failures. When a module asks for an unattended run,
 * only modules that declare support for it are kept.
 */
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace telretia.Core
{
    /// <summary>
    /// Every hook does nothing by default, so a module overrides only what it needs; IsStopped
    /// defaults to true so a module without background work never holds up a runtime stop.
    /// </summary>
    internal abstract class TelretiaModule
    {
        /// <summary>
        /// Ascending Order fixes the sequence in which every hook reaches the modules; equal values
        /// keep discovery order because OrderBy is a stable sort.
        /// </summary>
        internal abstract int Order { get; }
        internal virtual string Name { get { return GetType().Name; } }
        internal virtual bool RequestsUnattendedRun { get { return false; } }
        internal virtual bool SupportsUnattendedRun { get { return false; } }

        internal virtual void StartRuntime(UIControlledApplication application) { }
        internal virtual void StartSession(UIApplication application) { }
        internal virtual void InitializeDocument(Document document) { }
        internal virtual void RequestStop() { }
        internal virtual bool IsStopped { get { return true; } }
        internal virtual void Shutdown() { }

        internal virtual void OnIdling(UIApplication application) { }
        internal virtual void OnDocumentOpening(DocumentOpeningEventArgs e) { }
        internal virtual void OnDocumentOpened(DocumentOpenedEventArgs e) { }
        internal virtual void OnDocumentChanged(DocumentChangedEventArgs e) { }
        internal virtual void OnDocumentClosing(Document document) { }
        internal virtual void OnDocumentSaved(Document document, bool savedAs) { }
        internal virtual void OnCentralUpdateStarting(Document document) { }
        internal virtual void OnCentralUpdateFinished(Document document, bool synchronized, bool succeeded) { }
        internal virtual void OnOutputSuppressed(Document document, bool suppressed) { }
        internal virtual void OnViewActivated(ViewActivatedEventArgs e) { }
        internal virtual void OnSelectionChanged(SelectionChangedEventArgs e) { }
        internal virtual void OnDialogBoxShowing(DialogBoxShowingEventArgs e) { }
        internal virtual void OnFailuresProcessing(FailuresProcessingEventArgs e) { }
        internal virtual void OnSettingsChanged() { }
    }

    internal static class TelretiaModules
    {
        private static IReadOnlyList<TelretiaModule> _all;
        private static TelretiaModule _unattended;

        /// <summary>
        /// Built on first access and reused afterwards, so each module instance lives as long as
        /// the process and keeps its state across hook calls.
        /// </summary>
        internal static IReadOnlyList<TelretiaModule> All { get { return _all ?? (_all = Load()); } }
        /// <summary>
        /// Reading All first makes sure Load has run, because _unattended is only assigned as a
        /// side effect of Load.
        /// </summary>
        internal static TelretiaModule Unattended { get { _ = All; return _unattended; } }

        private static List<TelretiaModule> Load()
        {
            List<TelretiaModule> modules = GetLoadableTypes()
                .Where(type => type.IsClass && !type.IsAbstract && typeof(TelretiaModule).IsAssignableFrom(type))
                .Select(type => (TelretiaModule)Activator.CreateInstance(type, true))
                .OrderBy(module => module.Order)
                .ToList();

            // Only the first requesting module in Order counts, and the filter below applies to it
            // too. For example, with A (Order 1, requests and supports) and B (Order 2, no
            // support), B is logged as skipped and only A remains.
            _unattended = modules.FirstOrDefault(module => module.RequestsUnattendedRun);
            if (_unattended == null)
                return modules;

            List<TelretiaModule> skipped = modules.Where(module => !module.SupportsUnattendedRun).ToList();
            if (skipped.Count > 0)
                Logger.Write("Unattended run of '" + _unattended.Name + "'. Modules skipped: " + string.Join(", ", skipped.Select(module => module.Name)) + ".", LogLevel.Info);

            return modules.Except(skipped).ToList();
        }

        private static IEnumerable<Type> GetLoadableTypes()
        {
            try
            {
                return typeof(TelretiaModule).Assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException ex)
            {
                // Types holds null entries for types that failed to load; they are counted for the
                // log and dropped, so discovery continues with every type that did load.
                Logger.Write(string.Format("Module discovery skipped {0} types that could not be loaded.", ex.Types.Count(type => type == null)), LogLevel.Warning);
                return ex.Types.Where(type => type != null);
            }
        }

        internal static void Invoke(string hook, Action<TelretiaModule> action)
        {
            foreach (TelretiaModule module in All)
            {
                try
                {
                    // Each module gets the hook even if an earlier one threw; the exception is
                    // logged with the module and hook name and swallowed, so callers of Invoke
                    // never see module failures.
                    action(module);
                }
                catch (Exception ex)
                {
                    Logger.Write("Module '" + module.Name + "' failed in '" + hook + "'.", LogLevel.Error);
                    Logger.Write(ex, LogLevel.Error);
                }
            }
        }
    }
}
