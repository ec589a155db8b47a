/*
 * Finds the managed view filters by name and turns them on or off in a view, or creates them and
 * adds them to a view when they are absent. SetEnabled and SetSpecialFiltersEnabled both lead into
 * one worker. It resolves names to ids, decides whether the view or its template owns filter
 * settings, and changes the state there. Every state change invalidates the document's visibility
 * cache, since enabling a filter changes which elements the view shows. AddOrCreate opens no
 * transaction of its own, so it must run inside one the caller started.
 */
using Autodesk.Revit.DB;
using SOLRONIX.Infrastructure.Logging;
using System.Collections.Generic;
using System.Linq;

namespace SOLRONIX.Revit.WorkingViews.Filters
{
    internal static class WorkingViewFilterService
    {
        /// <summary>
        /// Matches by name ignoring case and takes the first hit. An enum value missing from the
        /// name table, or with no matching filter element, yields InvalidElementId.
        /// </summary>
        private static ElementId FindElementId(Document doc, WorkingViewFilter filter)
        {
            if (!WorkingViewFilterDefinitions.Names.TryGetValue(filter, out string filterName))
                return ElementId.InvalidElementId;

            var match = new FilteredElementCollector(doc)
                .OfClass(typeof(ParameterFilterElement))
                .WhereElementIsNotElementType()
                .FirstOrDefault(f => f.Name.Equals(filterName, System.StringComparison.OrdinalIgnoreCase));

            return match?.Id ?? ElementId.InvalidElementId;
        }
        public static void SetEnabled(Document doc, View view, WorkingViewFilter filter, bool enable, bool useTransaction = true)
        { SetFiltersEnabled(doc, view, new System.Collections.Generic.List<WorkingViewFilter> { filter }, enable, useTransaction); }

        /// <summary>
        /// Switches every filter in the name table except DefaultFilter, so the default filter
        /// keeps its state.
        /// </summary>
        public static void SetSpecialFiltersEnabled(Document doc, View view, bool enable, bool useTransaction = true)
        {
            if (doc == null || view == null)
                return;

            var nonDefaultFilters = WorkingViewFilterDefinitions.Names.Keys
                .Where(f => f != WorkingViewFilter.DefaultFilter)
                .ToList();

            SetFiltersEnabled(doc, view, nonDefaultFilters, enable, useTransaction);
        }

        /// <summary>
        /// With useTransaction false nothing is started, committed or rolled back, so the caller
        /// must already hold an open transaction. An exception is then only logged, and any filters
        /// already switched stay switched in the caller's transaction.
        /// </summary>
        private static void SetFiltersEnabled(Document doc, View view, List<WorkingViewFilter> filters, bool enable, bool useTransaction = true)
        {
            Logger.Write($"Starting SetFiltersEnabled with 'enable ={enable}'", LogLevel.Debug, "SetFiltersEnabled", SourceFilePath.SourcePath());

            if (doc == null || view == null || filters == null || filters.Count == 0)
            {
                Logger.Write("Invalid input parameters. Exiting method.", LogLevel.Warning, "SetFiltersEnabled", SourceFilePath.SourcePath());
                return;
            }

            var action = enable ? "Enable" : "Disable";
            var filterGrammar = filters.Count == 1 ? "Filter" : "Filters";

            // Filters that cannot be found are logged and skipped while the rest proceed. The
            // method stops only if none resolve.
            var filterIds = new List<ElementId>();
            foreach (var filter in filters)
            {
                var filterId = FindElementId(doc, filter);
                if (filterId != ElementId.InvalidElementId)
                {
                    filterIds.Add(filterId);
                }
                else
                {
                    Logger.Write($"Filter '{filter}' could not be found.", LogLevel.Warning, "SetFiltersEnabled", SourceFilePath.SourcePath());
                }
            }

            if (filterIds.Count == 0)
            {
                Logger.Write("No valid filters found. Exiting method.", LogLevel.Warning, "SetFiltersEnabled", SourceFilePath.SourcePath());
                return;
            }

            var viewTemplateId = view.ViewTemplateId;
            // A template id that points to no element falls through to editing the view itself.
            if (viewTemplateId != ElementId.InvalidElementId)
            {
                var viewTemplate = doc.GetElement(viewTemplateId) as View;
                if (viewTemplate == null)
                {
                    Logger.Write("View template does not exist. Continuing.", LogLevel.Warning, "SetFiltersEnabled", SourceFilePath.SourcePath());
                }
                else
                {
                    Logger.Write("Filters are controlled by the assigned view template.", LogLevel.Debug, "SetFiltersEnabled", SourceFilePath.SourcePath());
                    var templateParameterIds = viewTemplate.GetTemplateParameterIds();
                    // Changes go to the template only when it controls the filters parameter,
                    // because then the view's own filter settings are governed by it. Otherwise
                    // the template is ignored and the view is edited.
                    bool hasFilters = templateParameterIds.Contains(new ElementId(BuiltInParameter.VIS_GRAPHICS_FILTERS));
                    if (hasFilters)
                    {
                        Logger.Write("View template controls filters. Changing filters in the template...", LogLevel.Debug, "SetFiltersEnabled", SourceFilePath.SourcePath());
                        using (var trans = new Transaction(doc, $"SOLRONIX - {action} {filterGrammar} in Template"))
                        {
                            if (useTransaction)
                                trans.Start();
                            try
                            {
                                int processed = 0;
                                foreach (var filterId in filterIds)
                                {
                                    // Filters not applied to the template are left alone, so
                                    // processed can be lower than the number of resolved ids.
                                    if (viewTemplate.GetFilters().Contains(filterId))
                                    {
                                        viewTemplate.SetIsFilterEnabled(filterId, enable);
                                        processed++;
                                    }
                                }
                                // Invalidated before commit, so the cache is dropped even if the
                                // commit throws and the change is rolled back.
                                Caching.WorkingViewVisibilityCache.Invalidate(doc);
                                if (useTransaction)
                                    trans.Commit();
                                Logger.Write($"Filter state updated in view template. Filters={processed}, Enabled={enable}.", LogLevel.Debug, "SetFiltersEnabled", SourceFilePath.SourcePath());
                            }
                            catch (System.Exception ex)
                            {
                                if (useTransaction)
                                    trans.RollBack();
                                Logger.Write(ex, LogLevel.Error, "SetFiltersEnabled", SourceFilePath.SourcePath());
                            }
                        }
                        // Returning here leaves the view itself untouched once the template path
                        // was taken, even when the template edit failed.
                        return;
                    }
                }
            }

            Logger.Write("Changing filters directly in the view.", LogLevel.Debug, "SetFiltersEnabled", SourceFilePath.SourcePath());
            using (var trans = new Transaction(doc, $"{action} Filters"))
            {
                if (useTransaction)
                    trans.Start();
                try
                {
                    int processed = 0;
                    foreach (var filterId in filterIds)
                    {
                        // Only filters already applied to the view are toggled. A filter never
                        // added to the view stays absent rather than being added.
                        if (view.GetFilters().Contains(filterId))
                        {
                            view.SetIsFilterEnabled(filterId, enable);
                            processed++;
                        }
                    }
                    Caching.WorkingViewVisibilityCache.Invalidate(doc);
                    if (useTransaction)
                        trans.Commit();
                    Logger.Write($"Filter state updated in view. Filters={processed}, Enabled={enable}.", LogLevel.Debug, "SetFiltersEnabled", SourceFilePath.SourcePath());
                }
                catch (System.Exception ex)
                {
                    if (useTransaction)
                        trans.RollBack();
                    Logger.Write(ex, LogLevel.Error, "SetFiltersEnabled", SourceFilePath.SourcePath());
                }
            }
        }

        /// <summary>
        /// Either way the filter ends up on the view with the overrides from
        /// CreateGraphicOverrides.
        /// </summary>
        public static void AddOrCreate(Document doc, View view, WorkingViewFilter filter)
        {
            Logger.Write($"Processing filter:{filter}", LogLevel.Debug, "AddOrCreate", SourceFilePath.SourcePath());

            var filterId = FindElementId(doc, filter);

            if (filterId != ElementId.InvalidElementId)
            {
                // A filter already on the view is not added twice, but its overrides are always
                // reapplied, replacing any manual changes to its graphics.
                if (!view.GetFilters().Contains(filterId))
                {
                    Logger.Write($"Filter '{filter}' is being added to the view.", LogLevel.Debug, "AddOrCreate", SourceFilePath.SourcePath());
                    view.AddFilter(filterId);
                }

                view.SetFilterOverrides(filterId, WorkingViewFilterDefinitions.CreateGraphicOverrides(filter, doc));
                Logger.Write($"Overrides set for filter '{filter}'.", LogLevel.Debug, "AddOrCreate", SourceFilePath.SourcePath());
            }
            else
            {
                Logger.Write($"Filter '{filter}' does not exist. Creating new filter...", LogLevel.Info, "AddOrCreate", SourceFilePath.SourcePath());

                var createdId = ElementId.InvalidElementId;

                try
                {
                    // Only the two known filter kinds can be created. Any other value leaves
                    // createdId invalid and is logged as a failed creation.
                    if (filter == WorkingViewFilter.DefaultFilter)
                    {
                        createdId = WorkingViewFilterDefinitions.CreateDefaultFilter(doc);
                    }
                    else if (filter == WorkingViewFilter.SplitPointFilter)
                    {
                        createdId = WorkingViewFilterDefinitions.CreateSplitPointFilter(doc);
                    }

                    // The creation methods report failure with InvalidElementId rather than
                    // throwing, so this check, not the catch, is what reports a failed creation.
                    if (createdId != ElementId.InvalidElementId)
                    {
                        view.AddFilter(createdId);
                        view.SetFilterOverrides(createdId, WorkingViewFilterDefinitions.CreateGraphicOverrides(filter, doc));
                        Logger.Write($"New filter '{filter}' created and added to the view.", LogLevel.Debug, "AddOrCreate", SourceFilePath.SourcePath());
                    }
                    else
                    {
                        Logger.Write($"Filter '{filter}' could not be created.", LogLevel.Error, "AddOrCreate", SourceFilePath.SourcePath());
                    }
                }
                catch (System.Exception ex)
                {
                    Logger.Write(ex, LogLevel.Error, "AddOrCreate", SourceFilePath.SourcePath());
                }
            }
        }
    }
}
