// Stand-in for Autodesk RevitAPIUI (host program, not served by any registry): the open view
// windows of a document. Each open view keeps the rectangle it was last zoomed to.
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace Autodesk.Revit.UI
{
    public partial class UIDocument
    {
        private readonly List<UIView> _openViews = new List<UIView>();

        /// <summary>The active view's window, opened on first use, plus every other view opened through <see cref="OpenView"/>.</summary>
        public IList<UIView> GetOpenUIViews()
        {
            if (ActiveView != null) OpenView(ActiveView);
            return new List<UIView>(_openViews);
        }

        /// <summary>Stand-in only: opens a window for the view (what the user does in Revit).</summary>
        public UIView OpenView(View view)
        {
            var existing = _openViews.Find(v => v.ViewId == view.Id);
            if (existing != null) return existing;
            var opened = new UIView(view.Id);
            _openViews.Add(opened);
            return opened;
        }
    }

    public partial class UIView
    {
        internal UIView(ElementId viewId) { ViewId = viewId; }
        public ElementId ViewId { get; }

        /// <summary>Stand-in only: the corners of the last zoom rectangle.</summary>
        public XYZ ZoomCorner1 { get; private set; }
        public XYZ ZoomCorner2 { get; private set; }

        public void ZoomAndCenterRectangle(XYZ viewCorner1, XYZ viewCorner2)
        {
            ZoomCorner1 = viewCorner1;
            ZoomCorner2 = viewCorner2;
        }
    }
}
