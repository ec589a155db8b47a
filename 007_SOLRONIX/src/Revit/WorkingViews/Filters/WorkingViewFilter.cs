namespace SOLRONIX.Revit.WorkingViews.Filters;

/// <summary>
/// The filter sets of the working views, which decide which category
/// filters a view shows.
/// </summary>
internal enum WorkingViewFilter
{
    /// <summary>
    /// The default set of working view filters.
    /// </summary>
    DefaultFilter = 0,

    /// <summary>
    /// The set used for split point methods.
    /// </summary>
    SplitPointFilter = 1
}
