/*
 * Hides and shows the point clouds of a view. The clouds are the point cloud instances of the
 * document that the view can show (model views only, not templates). Toggling hides every cloud
 * when none is hidden in the view, and otherwise shows the hidden ones again, so two toggles give
 * back the state before the first. The ribbon reads HasHiddenClouds to label its button.
 */
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace telretia.Modules.PointCloudSwitcher
{
    internal static class PointCloudSwitcherService
    {
        /// <summary>
        /// True for a project document whose view can hide elements and whose document holds at
        /// least one point cloud.
        /// </summary>
        internal static bool CanExecute(Document document, View view)
        {
            if (document == null || document.IsFamilyDocument || view == null || view.IsTemplate)
                return false;
            if (view is ViewSchedule || view.ViewType == ViewType.DrawingSheet || view.ViewType == ViewType.Legend
                || view.ViewType == ViewType.DraftingView)
                return false;
            return GetClouds(document).Count > 0;
        }

        /// <summary>True when any point cloud of the document is hidden in the view.</summary>
        internal static bool HasHiddenClouds(Document document, View view)
        {
            if (document == null || view == null)
                return false;
            return GetClouds(document).Any(cloud => cloud.IsHidden(view));
        }

        /// <summary>
        /// Shows the hidden clouds, or hides all clouds when none is hidden; runs inside the
        /// caller's transaction and returns how many clouds changed.
        /// </summary>
        internal static int Toggle(Document document, View view)
        {
            List<PointCloudInstance> clouds = GetClouds(document);
            List<ElementId> hidden = clouds.Where(cloud => cloud.IsHidden(view)).Select(cloud => cloud.Id).ToList();
            if (hidden.Count > 0)
            {
                view.UnhideElements(hidden);
                return hidden.Count;
            }

            List<ElementId> ids = clouds.Where(cloud => cloud.CanBeHidden(view)).Select(cloud => cloud.Id).ToList();
            if (ids.Count > 0)
                view.HideElements(ids);
            return ids.Count;
        }

        private static List<PointCloudInstance> GetClouds(Document document)
        {
            using (var collector = new FilteredElementCollector(document))
            {
                return collector.OfClass(typeof(PointCloudInstance)).Cast<PointCloudInstance>().ToList();
            }
        }
    }
}
