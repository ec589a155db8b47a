/*
 * Lists the category ids the working view keeps visible after ApplyDefaults hides all model
 * categories: mechanical equipment plus the pipe, fitting, accessory and insulation categories.
 */
using Autodesk.Revit.DB;
using System.Collections.Generic;

namespace SOLRONIX.Revit.WorkingViews
{
    internal static class WorkingViewCategories
    {
        public static readonly List<ElementId> ModelCategoryIds = new List<ElementId>
        {
            new ElementId(BuiltInCategory.OST_MechanicalEquipment),
            new ElementId(BuiltInCategory.OST_PipeAccessory),
            new ElementId(BuiltInCategory.OST_PipeFitting),
            new ElementId(BuiltInCategory.OST_PipeInsulations),
            new ElementId(BuiltInCategory.OST_PipeCurves),
        };
    }
}
