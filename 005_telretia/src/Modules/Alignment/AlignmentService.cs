/*
 * Moves the selected elements of a 2D view so that their extents line up, are spread evenly or no
 * longer overlap. Positions are read from each element's bounding box in the view and measured
 * along the view's right direction (horizontal) and up direction (vertical); elements are moved
 * with ElementTransformUtils, inside one transaction per run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace telretia.Modules.Alignment
{
    internal static class AlignmentService
    {
        /// <summary>
        /// Only non-template views where annotation lies flat on the view plane: plans, sections,
        /// elevations, details, drafting views, legends and sheets.
        /// </summary>
        internal static bool SupportsView(View view)
        {
            if (view == null || view.IsTemplate)
                return false;

            switch (view.ViewType)
            {
                case ViewType.FloorPlan:
                case ViewType.CeilingPlan:
                case ViewType.EngineeringPlan:
                case ViewType.AreaPlan:
                case ViewType.Section:
                case ViewType.Elevation:
                case ViewType.Detail:
                case ViewType.DraftingView:
                case ViewType.Legend:
                case ViewType.DrawingSheet:
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// The extent of one element in view coordinates: along the right direction (X) and the up
        /// direction (Y).
        /// </summary>
        internal sealed class Extent
        {
            internal ElementId Id;
            internal double MinX, MaxX, MinY, MaxY;
            internal double CenterX => (MinX + MaxX) / 2;
            internal double CenterY => (MinY + MaxY) / 2;
        }

        /// <summary>
        /// Reads the extents of the given elements in the view; elements without a bounding box
        /// there are left out.
        /// </summary>
        internal static List<Extent> GetExtents(Document document, View view, IEnumerable<ElementId> ids)
        {
            var result = new List<Extent>();
            foreach (ElementId id in ids)
            {
                Element element = document.GetElement(id);
                BoundingBoxXYZ box = element?.get_BoundingBox(view);
                if (box == null)
                    continue;

                var extent = new Extent { Id = id, MinX = double.MaxValue, MaxX = double.MinValue, MinY = double.MaxValue, MaxY = double.MinValue };
                foreach (XYZ corner in Corners(box))
                {
                    double x = corner.DotProduct(view.RightDirection);
                    double y = corner.DotProduct(view.UpDirection);
                    extent.MinX = Math.Min(extent.MinX, x);
                    extent.MaxX = Math.Max(extent.MaxX, x);
                    extent.MinY = Math.Min(extent.MinY, y);
                    extent.MaxY = Math.Max(extent.MaxY, y);
                }
                result.Add(extent);
            }
            return result;
        }

        /// <summary>
        /// Applies one action to the elements and returns how many were moved. Aligning needs two
        /// elements, distributing three; the caller runs this inside a transaction.
        /// </summary>
        internal static int Apply(Document document, View view, ICollection<ElementId> ids, AlignmentAction action)
        {
            if (action == AlignmentAction.Arrange)
                return ArrangeTagsService.Arrange(document, view, ids);

            List<Extent> extents = GetExtents(document, view, ids);
            if (extents.Count < 2)
                return 0;

            var moves = new Dictionary<ElementId, (double X, double Y)>();
            switch (action)
            {
                case AlignmentAction.Left:
                    AlignTo(extents, moves, extents.Min(e => e.MinX), e => e.MinX, true);
                    break;
                case AlignmentAction.Center:
                    AlignTo(extents, moves, (extents.Min(e => e.MinX) + extents.Max(e => e.MaxX)) / 2, e => e.CenterX, true);
                    break;
                case AlignmentAction.Right:
                    AlignTo(extents, moves, extents.Max(e => e.MaxX), e => e.MaxX, true);
                    break;
                case AlignmentAction.Top:
                    AlignTo(extents, moves, extents.Max(e => e.MaxY), e => e.MaxY, false);
                    break;
                case AlignmentAction.Middle:
                    AlignTo(extents, moves, (extents.Min(e => e.MinY) + extents.Max(e => e.MaxY)) / 2, e => e.CenterY, false);
                    break;
                case AlignmentAction.Bottom:
                    AlignTo(extents, moves, extents.Min(e => e.MinY), e => e.MinY, false);
                    break;
                case AlignmentAction.DistributeHorizontally:
                    Distribute(extents, moves, true);
                    break;
                case AlignmentAction.DistributeVertically:
                    Distribute(extents, moves, false);
                    break;
                case AlignmentAction.UntangleHorizontally:
                    Untangle(extents, moves, true);
                    break;
                case AlignmentAction.UntangleVertically:
                    Untangle(extents, moves, false);
                    break;
            }

            return Move(document, view, moves);
        }

        /// <summary>Moves an element by offsets along the view's right and up directions.</summary>
        internal static int Move(Document document, View view, Dictionary<ElementId, (double X, double Y)> moves)
        {
            int moved = 0;
            foreach (var pair in moves)
            {
                if (Math.Abs(pair.Value.X) < 1e-9 && Math.Abs(pair.Value.Y) < 1e-9)
                    continue;
                XYZ vector = view.RightDirection.Multiply(pair.Value.X).Add(view.UpDirection.Multiply(pair.Value.Y));
                ElementTransformUtils.MoveElement(document, pair.Key, vector);
                moved++;
            }
            return moved;
        }

        private static void AlignTo(List<Extent> extents, Dictionary<ElementId, (double X, double Y)> moves, double target, Func<Extent, double> value, bool horizontal)
        {
            foreach (Extent extent in extents)
            {
                double delta = target - value(extent);
                moves[extent.Id] = horizontal ? (delta, 0d) : (0d, delta);
            }
        }

        /// <summary>
        /// Keeps the first and last element along the axis in place and spaces the others so that
        /// all gaps between neighbours are equal.
        /// </summary>
        private static void Distribute(List<Extent> extents, Dictionary<ElementId, (double X, double Y)> moves, bool horizontal)
        {
            if (extents.Count < 3)
                return;

            Func<Extent, double> min = horizontal ? e => e.MinX : e => e.MinY;
            Func<Extent, double> max = horizontal ? e => e.MaxX : e => e.MaxY;
            // Vertical order runs top to bottom, horizontal left to right.
            List<Extent> ordered = horizontal
                ? extents.OrderBy(e => e.CenterX).ToList()
                : extents.OrderByDescending(e => e.CenterY).ToList();
            double size = ordered.Sum(e => max(e) - min(e));
            if (horizontal)
            {
                double gap = (max(ordered[ordered.Count - 1]) - min(ordered[0]) - size) / (ordered.Count - 1);
                double position = max(ordered[0]) + gap;
                for (int i = 1; i < ordered.Count - 1; i++)
                {
                    moves[ordered[i].Id] = (position - min(ordered[i]), 0d);
                    position += max(ordered[i]) - min(ordered[i]) + gap;
                }
            }
            else
            {
                double gap = (max(ordered[0]) - min(ordered[ordered.Count - 1]) - size) / (ordered.Count - 1);
                double position = min(ordered[0]) - gap;
                for (int i = 1; i < ordered.Count - 1; i++)
                {
                    moves[ordered[i].Id] = (0d, position - max(ordered[i]));
                    position -= max(ordered[i]) - min(ordered[i]) + gap;
                }
            }
        }

        /// <summary>
        /// Pushes overlapping elements apart along one axis, in their current order, so that each
        /// one starts where the previous one ends; the first element stays in place.
        /// </summary>
        private static void Untangle(List<Extent> extents, Dictionary<ElementId, (double X, double Y)> moves, bool horizontal)
        {
            if (horizontal)
            {
                List<Extent> ordered = extents.OrderBy(e => e.CenterX).ToList();
                double edge = ordered[0].MaxX;
                foreach (Extent extent in ordered.Skip(1))
                {
                    double delta = Math.Max(0, edge - extent.MinX);
                    moves[extent.Id] = (delta, 0d);
                    edge = extent.MaxX + delta;
                }
            }
            else
            {
                List<Extent> ordered = extents.OrderByDescending(e => e.CenterY).ToList();
                double edge = ordered[0].MinY;
                foreach (Extent extent in ordered.Skip(1))
                {
                    double delta = Math.Min(0, edge - extent.MaxY);
                    moves[extent.Id] = (0d, delta);
                    edge = extent.MinY + delta;
                }
            }
        }

        private static IEnumerable<XYZ> Corners(BoundingBoxXYZ box)
        {
            for (int x = 0; x < 2; x++)
                for (int y = 0; y < 2; y++)
                    for (int z = 0; z < 2; z++)
                        yield return box.Transform.OfPoint(new XYZ(x == 0 ? box.Min.X : box.Max.X, y == 0 ? box.Min.Y : box.Max.Y, z == 0 ? box.Min.Z : box.Max.Z));
        }
    }
}
