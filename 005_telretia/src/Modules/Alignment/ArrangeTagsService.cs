/*
 * Arranges the selected tags of a view into one tidy column: left edges on the leftmost tag,
 * ordered top to bottom like the elements they tag (so their leaders do not cross), and stacked
 * without overlap from the top of the highest tag downwards.
 */
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace telretia.Modules.Alignment
{
    internal static class ArrangeTagsService
    {
        /// <summary>Tags of model elements exist in plans, sections, elevations and details.</summary>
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
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>Returns the number of tags moved; other selected elements are ignored.</summary>
        internal static int Arrange(Document document, View view, ICollection<ElementId> ids)
        {
            List<ElementId> tagIds = ids.Where(id => document.GetElement(id) is IndependentTag).ToList();
            List<AlignmentService.Extent> tags = AlignmentService.GetExtents(document, view, tagIds);
            if (tags.Count < 2)
                return 0;

            double left = tags.Min(e => e.MinX);
            double top = tags.Max(e => e.MaxY);
            // Tags whose element cannot be located keep their own height in the order.
            List<AlignmentService.Extent> ordered = tags
                .OrderByDescending(tag => TaggedHeight(document, view, (IndependentTag)document.GetElement(tag.Id)) ?? tag.CenterY)
                .ToList();

            var moves = new Dictionary<ElementId, (double X, double Y)>();
            foreach (AlignmentService.Extent tag in ordered)
            {
                moves[tag.Id] = (left - tag.MinX, top - tag.MaxY);
                top -= tag.MaxY - tag.MinY;
            }
            return AlignmentService.Move(document, view, moves);
        }

        private static double? TaggedHeight(Document document, View view, IndependentTag tag)
        {
            List<AlignmentService.Extent> tagged = AlignmentService.GetExtents(document, view, tag.GetTaggedLocalElementIds());
            return tagged.Count == 0 ? (double?)null : tagged.Average(e => e.CenterY);
        }
    }
}
