/*
 * Diagnoses spatial reasons an element may not show in a view by comparing its bounding-box
 * corners against a view's crop box, a section's far clip depth, or a plan's view range and plan
 * regions. Each check returns a DiagnosticResult built through Pass, Skip, Hint or Fail, which
 * read localized text under keys prefixed with Dude_. All checks share Corners and one tolerance.
 * Plan regions are gathered on the first CheckViewRange call and cached per instance, so the
 * cached list belongs to whichever plan view was queried first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using telretia.Core;
using telretia.Core.Helper.Revit;

namespace telretia.Modules.DudeWheresMyElement
{
    internal sealed class SpatialVisibilityChecks
    {
        /// <summary>
        /// Slack in model length units on every boundary comparison, so touching or rounding-level
        /// overlaps count as inside.
        /// </summary>
        private const double Tolerance = 1e-6;
        /// <summary>
        /// Null until GetOverlappingRegion first runs, then each plan region's id and its X/Y
        /// extents in model coordinates.
        /// </summary>
        private List<(long id, double minX, double maxX, double minY, double maxY)>? _planRegions;
        /// <summary>
        /// Set together with _planRegions: true when some plan region in the view had no bounding
        /// box, so an overlap could not be ruled out.
        /// </summary>
        private bool _unknownPlanRegion;

        private static DiagnosticResult Pass() => new(DiagnosticState.Pass, i18n.GetString("Dude_NoObstacle"));
        private static DiagnosticResult Skip() => new(DiagnosticState.NotApplicable, i18n.GetString("Dude_NotApplicable"));
        /// <summary>
        /// Unlike the others, Hint formats the arguments into its localized text.
        /// </summary>
        private static DiagnosticResult Hint(string key, params object[] args) => new(DiagnosticState.Hint, i18n.GetString("Dude_" + key, args));
        /// <summary>
        /// A failure carries two texts, the problem and the remedy.
        /// </summary>
        private static DiagnosticResult Fail(string key, string remedy) => new(DiagnosticState.Fail, i18n.GetString("Dude_" + key), i18n.GetString("Dude_" + remedy));

        internal DiagnosticResult CheckCrop(Element element, View view)
        {
            // Schedules and uncropped views have no crop box to test.
            if (view is ViewSchedule || !view.CropBoxActive) return Skip();
            if (view is View3D threeD && threeD.IsPerspective) return Hint("PerspectiveCrop");
            // Annotation-category elements are tested against the annotation crop, not the model
            // crop.
            bool datum = element.Category?.CategoryType == CategoryType.Annotation;
            // A view-specific element owned by another view is not this view's concern.
            if (element.ViewSpecific && element.OwnerViewId != view.Id) return Skip();
            // For annotations the annotation crop matters only outside 3D views and when its
            // parameter reads 1.
            if (datum && (view is View3D || view.get_Parameter(BuiltInParameter.VIEWER_ANNOTATION_CROP_ACTIVE)?.AsInteger() != 1)) return Skip();
            // Annotation elements that are not view-specific get a hint instead of a box test.
            if (datum && !element.ViewSpecific) return Hint("DatumCrop");
            using var cropBox = view.CropBox;
            // View-specific elements are measured in the view; others use their model-wide box.
            using var bounds = element.get_BoundingBox(element.ViewSpecific ? view : null);
            if (cropBox is null || bounds is null) return Hint("NoSpatialBounds");
            double minX = cropBox.Min.X, maxX = cropBox.Max.X, minY = cropBox.Min.Y, maxY = cropBox.Max.Y;
            bool splitOrShape = false;
            // 3D views skip the shape manager and use the plain crop rectangle.
            if (view is not View3D)
            {
                using var shape = view.GetCropRegionShapeManager();
                if (shape is null) return Hint("CropUnknown");
                // With a custom shape or several split regions the rectangle is only an outer
                // bound, so a pass becomes the AdvancedCrop hint below.
                splitOrShape = shape.ShapeSet || shape.NumberOfSplitRegions > 1;
                if (datum)
                {
                    if (!shape.CanHaveAnnotationCrop) return Skip();
                    // Annotation crop offsets are paper distances; multiplying by the view scale
                    // turns them into model distances, e.g. 0.01 at scale 100 widens the box by 1.
                    minX -= shape.LeftAnnotationCropOffset * view.Scale;
                    maxX += shape.RightAnnotationCropOffset * view.Scale;
                    minY -= shape.BottomAnnotationCropOffset * view.Scale;
                    maxY += shape.TopAnnotationCropOffset * view.Scale;
                }
            }
            // Corners go through the crop box's inverse transform so their X/Y compare directly
            // with the crop Min/Max.
            var points = Corners(bounds).Select(cropBox.Transform.Inverse.OfPoint).ToArray();
            double objMinX = points.Min(p => p.X), objMaxX = points.Max(p => p.X), objMinY = points.Min(p => p.Y), objMaxY = points.Max(p => p.Y);
            // Fails only when the element lies wholly outside on one axis, e.g. element X from 10
            // to 12 against crop max X 9.
            if (objMaxX < minX - Tolerance || objMinX > maxX + Tolerance || objMaxY < minY - Tolerance || objMinY > maxY + Tolerance)
                return Fail(datum ? "OutsideAnnotationCrop" : "OutsideCrop", datum ? "AnnotationCropFix" : "CropFix");
            if (splitOrShape) return Hint("AdvancedCrop");
            // Wholly inside passes; a partial overlap only earns a hint.
            bool contained = objMinX >= minX - Tolerance && objMaxX <= maxX + Tolerance && objMinY >= minY - Tolerance && objMaxY <= maxY + Tolerance;
            return contained ? Pass() : Hint(datum ? "AnnotationCropOverlap" : "CropOverlap");
        }

        internal DiagnosticResult CheckViewDepth(Element element, View view)
        {
            // Only sections with model-wide, non-annotation elements have a depth to test.
            if (view is not ViewSection || element.ViewSpecific || element.Category?.CategoryType == CategoryType.Annotation) return Skip();
            using var bounds = element.get_BoundingBox(null);
            if (bounds is null) return Hint("NoSpatialBounds");
            XYZ direction = view.ViewDirection.Normalize();
            // Depth is measured against the view direction from the origin, so positive means into
            // the view; with direction (0,-1,0) and origin at 0, a corner at y=5 has depth 5.
            double[] depths = Corners(bounds).Select(p => -direction.DotProduct(p - view.Origin)).ToArray();
            double minDepth = depths.Min(), maxDepth = depths.Max();
            // The whole box lies in front of the section plane.
            if (maxDepth < -Tolerance) return Fail("BeforeSection", "SectionDepthFix");
            var depthParameter = view.get_Parameter(BuiltInParameter.VIEWER_BOUND_FAR_CLIPPING);
            if (depthParameter is null) return Hint("DepthUnknown");
            // Zero skips the far-offset test; 1 and 2 apply it; any other value is treated as
            // unknown.
            int option = depthParameter.AsInteger();
            if (option is < 0 or > 2) return Hint("DepthUnknown");
            if (option != 0)
            {
                var offsetParameter = view.get_Parameter(BuiltInParameter.VIEWER_BOUND_OFFSET_FAR);
                if (offsetParameter is null) return Hint("DepthUnknown");
                double offset = offsetParameter.AsDouble();
                if (double.IsNaN(offset) || double.IsInfinity(offset) || offset <= 0) return Hint("DepthUnknown");
                // With offset 10, depths 12 to 15 fail while 8 to 12 only give a hint.
                if (minDepth > offset + Tolerance) return Fail("BeyondSection", "SectionDepthFix");
                if (maxDepth > offset + Tolerance) return Hint("DepthOverlap");
            }
            // Inside the far limit, only straddling the section plane remains a hint.
            return minDepth >= -Tolerance ? Pass() : Hint("DepthOverlap");
        }

        internal DiagnosticResult CheckViewRange(Element element, View view)
        {
            if (view is not ViewPlan plan || element.ViewSpecific || element.Category?.CategoryType == CategoryType.Annotation) return Skip();
            using var bounds = element.get_BoundingBox(null);
            if (bounds is null) return Hint("NoSpatialBounds");
            var points = Corners(bounds);
            // Overlap with a plan region is reported before the view range is checked.
            if (GetOverlappingRegion(plan, points) is { } region) return Hint("PlanRegion", region);
            if (_unknownPlanRegion) return Hint("PlanRegionUnknown");
            using var range = plan.GetViewRange();
            if (range is null) return Hint("RangeUnknown");
            // A negative Z view direction means the plan looks upward, so its range runs from the
            // cut plane up toward the depth plane.
            bool below = plan.ViewDirection.Z < 0;
            // The cut plane has no unlimited option; a NaN fallback is rejected just below.
            double? cut = GetPlaneHeight(plan, range, PlanViewPlane.CutPlane, double.NaN);
            double? top = GetPlaneHeight(plan, range, PlanViewPlane.TopClipPlane, double.PositiveInfinity);
            // When looking upward the cut plane is the bottom of the range.
            double? bottom = below ? cut : GetPlaneHeight(plan, range, PlanViewPlane.BottomClipPlane, double.NegativeInfinity);
            double? depth = GetPlaneHeight(plan, range, PlanViewPlane.ViewDepthPlane, below ? double.PositiveInfinity : double.NegativeInfinity);
            if (top is null || bottom is null || cut is null || depth is null || double.IsNaN(cut.Value)) return Hint("RangeUnknown");
            // Plane orders that cannot form a range are reported as unknown rather than tested.
            if ((top < bottom) || (cut < bottom) || (cut > top) || (below ? depth < cut : depth > bottom))
                return Hint("RangeUnknown");
            // E.g. bottom 0, depth -4 and top 10 in a downward plan give a visible band from -4 to
            // 10.
            double viewBottom = below ? cut.Value : Math.Min(bottom.Value, depth.Value);
            double viewTop = below ? Math.Max(top.Value, depth.Value) : top.Value;
            double objectMin = points.Min(p => p.Z), objectMax = points.Max(p => p.Z);
            bool vertical = objectMax < viewBottom - Tolerance || objectMin > viewTop + Tolerance;
            // With an underlay set, an element outside the range may still show as underlay.
            if (vertical && plan.GetUnderlayBaseLevel() != ElementId.InvalidElementId) return Hint("RangeUnderlay");
            // Clipped means beyond the far side in the direction the plan looks.
            bool clipped = below ? objectMin > viewTop + Tolerance : objectMax < viewBottom - Tolerance;
            if (clipped)
            {
                int? depthClip = plan.get_Parameter(BuiltInParameter.VIEW_BACK_CLIPPING)?.AsInteger();
                // Without depth clipping values 1 or 2, elements beyond the range can still be
                // drawn, so only a hint is given.
                if (depthClip is not 1 and not 2) return Hint("RangeDepthNotClipped");
                if (element is FamilyInstance) return Hint("RangeCategoryException");
            }
            if (objectMax < viewBottom - Tolerance)
            {
                long categoryId = element.Category?.Id.ToLongValue() ?? 0;
                // A fixed list of built-in category ids lying within 4 below the bottom plane in a
                // downward plan gets a hint, not a failure; e.g. bottom 0 and top of element at -3
                // gives the hint, at -5 the failure.
                bool exceptionCategory = categoryId is -2000032 or -2000120 or -2000180 or -2001300;
                if (element is FamilyInstance || (!below && exceptionCategory && objectMax >= bottom.Value - 4 - Tolerance)) return Hint("RangeCategoryException");
                return Fail("BelowViewRange", "ViewRangeFix");
            }
            if (objectMin > viewTop + Tolerance) return Fail("AboveViewRange", "ViewRangeFix");
            if (objectMin < viewBottom - Tolerance || objectMax > viewTop + Tolerance) return Hint("RangeOverlap");
            // In downward plans an element wholly between cut plane and top is hinted rather than
            // passed.
            if (!below && objectMin > cut.Value + Tolerance) return Hint("RangeCutPlane");
            return Pass();
        }

        /// <summary>
        /// Returns the id of the first cached region whose X/Y extent overlaps the element's, or
        /// null; Z is ignored.
        /// </summary>
        private long? GetOverlappingRegion(ViewPlan view, XYZ[] points)
        {
            if (_planRegions is null)
            {
                var regions = new List<(long, double, double, double, double)>();
                bool unknown = false;
                using var collector = new FilteredElementCollector(view.Document);
                foreach (var other in collector.OfCategory(BuiltInCategory.OST_PlanRegion).OwnedByView(view.Id).WhereElementIsNotElementType())
                {
                    using var box = other.get_BoundingBox(view);
                    if (box is null) { unknown = true; continue; }
                    var corners = Corners(box);
                    regions.Add((other.Id.ToLongValue(), corners.Min(p => p.X), corners.Max(p => p.X), corners.Min(p => p.Y), corners.Max(p => p.Y)));
                }
                // Both fields are written only on this first call and reused afterwards.
                _unknownPlanRegion = unknown;
                _planRegions = regions;
            }
            double minX = points.Min(p => p.X), maxX = points.Max(p => p.X), minY = points.Min(p => p.Y), maxY = points.Max(p => p.Y);
            foreach (var region in _planRegions)
                if (maxX >= region.minX - Tolerance && minX <= region.maxX + Tolerance && maxY >= region.minY - Tolerance && minY <= region.maxY + Tolerance)
                    return region.id;
            return null;
        }

        /// <summary>
        /// Resolves a view-range plane to level elevation plus offset; Unlimited returns the given
        /// sentinel, and null means the level or value could not be resolved.
        /// </summary>
        private static double? GetPlaneHeight(ViewPlan view, PlanViewRange range, PlanViewPlane plane, double unlimited)
        {
            var id = range.GetLevelId(plane);
            if (id == PlanViewRange.Unlimited) return unlimited;
            // Current means the plan's own level.
            var level = id == PlanViewRange.Current ? view.GenLevel : view.Document.GetElement(id) as Level;
            // LevelAbove and LevelBelow may resolve to no element, so the nearest level by
            // elevation is searched; with levels 0, 3, 6 and current 3, above gives 6 and below
            // gives 0.
            if (level is null && (id == PlanViewRange.LevelAbove || id == PlanViewRange.LevelBelow) && view.GenLevel is not null)
            {
                double current = view.GenLevel.ProjectElevation;
                using var collector = new FilteredElementCollector(view.Document);
                var levels = collector.OfClass(typeof(Level)).Cast<Level>();
                level = id == PlanViewRange.LevelAbove
                    ? levels.Where(l => l.ProjectElevation > current + Tolerance).OrderBy(l => l.ProjectElevation).FirstOrDefault()
                    : levels.Where(l => l.ProjectElevation < current - Tolerance).OrderByDescending(l => l.ProjectElevation).FirstOrDefault();
            }
            if (level is null) return null;
            double value = level.ProjectElevation + range.GetOffset(plane);
            return double.IsNaN(value) || double.IsInfinity(value) ? null : value;
        }

        /// <summary>
        /// Corner index is x*4+y*2+z, e.g. 5 is (Max.X, Min.Y, Max.Z), and the box transform puts
        /// every corner into model coordinates.
        /// </summary>
        private static XYZ[] Corners(BoundingBoxXYZ bounds)
        {
            var points = new XYZ[8];
            for (int x = 0; x < 2; x++)
                for (int y = 0; y < 2; y++)
                    for (int z = 0; z < 2; z++)
                        points[x * 4 + y * 2 + z] = bounds.Transform.OfPoint(new XYZ(x == 0 ? bounds.Min.X : bounds.Max.X, y == 0 ? bounds.Min.Y : bounds.Max.Y, z == 0 ? bounds.Min.Z : bounds.Max.Z));
            return points;
        }
    }

    /// <summary>
    /// Pairs a key with a delegate that evaluates one element in one view, such as one of the Check
    /// methods above.
    /// </summary>
    internal sealed class VisibilityCheck
    {
        internal string Key { get; }
        internal Func<Element, View, DiagnosticResult> Evaluate { get; }

        internal VisibilityCheck(string key, Func<Element, View, DiagnosticResult> evaluate)
        {
            Key = key;
            Evaluate = evaluate;
        }
    }
}
