/*
 * Identifies the two filters used with working views.
 */
using Autodesk.Revit.DB;
using SOLRONIX.Infrastructure.Logging;

namespace SOLRONIX.Revit.WorkingViews.Filters;

internal enum WorkingViewFilter
{
    DefaultFilter,
    SplitPointFilter
}
