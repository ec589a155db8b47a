// Stand-in for Autodesk RevitAPIUI (host program, not served by any registry): the screen rectangle
// of an open view window (a caller sets it) and its zoom corners (the last zoom rectangle).
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace Autodesk.Revit.UI
{
    public partial class UIView
    {
        /// <summary>Stand-in only: the window's screen rectangle.</summary>
        public Rectangle WindowRectangle { get; set; } = new Rectangle(0, 0, 0, 0);
        public Rectangle GetWindowRectangle() => WindowRectangle;
        public IList<XYZ> GetZoomCorners() => new List<XYZ> { ZoomCorner1 ?? XYZ.Zero, ZoomCorner2 ?? XYZ.Zero };
    }
}
