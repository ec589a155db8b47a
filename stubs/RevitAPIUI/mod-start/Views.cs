// Stand-in for Autodesk RevitAPIUI (host program, not served by any registry): the open view
// windows of a document. The open views are the active view plus those a caller lists in OpenViewIds.
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace Autodesk.Revit.UI
{
    public partial class UIDocument
    {
        public List<ElementId> OpenViewIds { get; } = new List<ElementId>();
        private readonly Dictionary<ElementId, UIView> _uiViews = new Dictionary<ElementId, UIView>();
        public int UpdateAllOpenViewsCount { get; private set; }

        public IList<UIView> GetOpenUIViews()
        {
            var ids = OpenViewIds.ToList();
            if (ActiveView != null && !ids.Contains(ActiveView.Id)) ids.Add(ActiveView.Id);
            return ids.Select(id => _uiViews.TryGetValue(id, out var view) ? view : _uiViews[id] = new UIView(Document, id)).ToList();
        }

        public void UpdateAllOpenViews() { UpdateAllOpenViewsCount++; }
    }

    public partial class UIView
    {
        internal UIView(Document document, ElementId viewId) { Document = document; ViewId = viewId; }
        internal Document Document { get; }
        public ElementId ViewId { get; }
        public int ZoomToFitCount { get; private set; }
        public void ZoomToFit() { ZoomToFitCount++; }
        public void Close() { }
    }
}
