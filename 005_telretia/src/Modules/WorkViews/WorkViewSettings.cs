/*
 * One user's work-view settings as WorkViewStorage keeps them in the model: the margin around the
 * selection, the step, whether Z is kept and the id of the user's work section (null or
 * InvalidElementId when there is none).
 */
using Autodesk.Revit.DB;

namespace telretia.Modules.WorkViews
{
    internal sealed class WorkViewSettings
    {
        internal double ExpansionMillimeters { get; set; } = WorkViewService.SelectionPaddingMillimeters;
        internal double StepMillimeters { get; set; } = WorkViewService.StepMillimeters;
        internal bool PreserveZ { get; set; }
        internal ElementId WorkSectionViewId { get; set; }
    }
}
