/*
 * Defines the two named view filters the working views rely on, building both the filter elements
 * in a document and the graphic overrides drawn for each. The name table is also the key for
 * finding an existing filter by name, so creation and lookup agree only while both use it. The
 * creation methods return InvalidElementId on any exception instead of throwing.
 */
using Autodesk.Revit.DB;
using SOLRONIX.Infrastructure.Logging;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SOLRONIX.Revit.WorkingViews.Filters
{
    internal static class WorkingViewFilterDefinitions
    {
        /// <summary>
        /// Every key is a managed filter. SetSpecialFiltersEnabled switches every key other than
        /// DefaultFilter, and a value with no entry here cannot be found by name.
        /// </summary>
        public static readonly Dictionary<WorkingViewFilter, string> Names = new Dictionary<WorkingViewFilter, string>
        {
            {WorkingViewFilter.DefaultFilter, "PCF_DEFAULT_FILTER"},
            {WorkingViewFilter.SplitPointFilter, "PCF_SPLIT_POINT_FILTER"}
        };

        public static OverrideGraphicSettings CreateGraphicOverrides(WorkingViewFilter filter, Document doc)
        {
            var ogs = new OverrideGraphicSettings();

            if (doc == null)
                return ogs;

            var fillPattern = new FilteredElementCollector(doc)
                .OfClass(typeof(FillPatternElement))
                .Cast<FillPatternElement>()
                .FirstOrDefault(x => x.GetFillPattern().IsSolidFill);

            // Without a solid fill pattern in the document the settings come back empty, so
            // neither line weight nor colors are applied.
            if (fillPattern == null)
                return ogs;

            var fillPatternId = fillPattern.Id;

            ogs.SetSurfaceForegroundPatternId(fillPatternId);
            ogs.SetProjectionLineWeight(1);

            // DefaultFilter draws black edges over a white solid surface. SplitPointFilter only
            // tints the surface cyan and keeps the line color. Any other value keeps just the
            // solid pattern and weight 1.
            switch (filter)
            {
                case WorkingViewFilter.DefaultFilter:
                    ogs.SetProjectionLineColor(new Color(0, 0, 0));
                    ogs.SetSurfaceForegroundPatternColor(new Color(255, 255, 255));
                    break;

                case WorkingViewFilter.SplitPointFilter:
                    ogs.SetSurfaceForegroundPatternColor(new Color(0, 255, 255));
                    break;
            }

            return ogs;
        }

        public static ElementId CreateSplitPointFilter(Document doc)
        {
            try
            {
                const BuiltInParameter paramId = BuiltInParameter.SYMBOL_NAME_PARAM;

                var categories = new List<ElementId>
                {
                    new ElementId(BuiltInCategory.OST_PipeFitting)
                };

                // False makes the match case-insensitive, so a fitting type named split-point
                // matches too.
                var filterRule = ParameterFilterRuleFactory.CreateEqualsRule(new ElementId(paramId), "SPLIT-POINT", false);
                var elementParameterFilter = new ElementParameterFilter(filterRule);

                var filterElement = ParameterFilterElement.Create(doc, Names[WorkingViewFilter.SplitPointFilter], categories);
                filterElement.SetElementFilter(elementParameterFilter);

                Logger.Write($"Filter '{Names[WorkingViewFilter.SplitPointFilter]}' created.", LogLevel.Debug, "CreateSplitPointFilter", SourceFilePath.SourcePath());

                return filterElement.Id;
            }
            catch (Exception ex)
            {
                Logger.Write(ex, LogLevel.Error, "CreateSplitPointFilter", SourceFilePath.SourcePath());
                return ElementId.InvalidElementId;
            }
        }

        public static ElementId CreateDefaultFilter(Document doc)
        {
            try
            {
                var categoryIds = WorkingViewCategories.ModelCategoryIds;

                // No element filter is set, so the filter selects every element of the listed
                // categories.
                var filterElement = ParameterFilterElement.Create(doc, Names[WorkingViewFilter.DefaultFilter], categoryIds);

                Logger.Write($"Filter '{Names[WorkingViewFilter.DefaultFilter]}' created.", LogLevel.Debug, "CreateDefaultFilter", SourceFilePath.SourcePath());

                return filterElement.Id;
            }
            catch (Exception ex)
            {
                Logger.Write(ex, LogLevel.Error, "CreateDefaultFilter", SourceFilePath.SourcePath());
                return ElementId.InvalidElementId;
            }
        }
    }
}
