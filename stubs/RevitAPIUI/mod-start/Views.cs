// Stand-in for Autodesk RevitAPIUI (host program, not served by any registry): refreshing and
// fitting the open view windows of a document. Nothing is drawn; the calls are counted.
using Autodesk.Revit.DB;

namespace Autodesk.Revit.UI
{
    public partial class UIDocument
    {
        public int UpdateAllOpenViewsCount { get; private set; }
        public void UpdateAllOpenViews() { UpdateAllOpenViewsCount++; }
    }

    public partial class UIView
    {
        public int ZoomToFitCount { get; private set; }
        public void ZoomToFit() { ZoomToFitCount++; }
    }
}
