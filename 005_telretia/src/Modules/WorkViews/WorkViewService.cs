/*
 * Builds and maintains a per-user work section cut tightly around a selection, and fits a 3D
 * view's section box the same way. FitSection measures the selection in an axis-aligned frame,
 * which it takes from the stored section or from the active view. It pads that box, creates and
 * orients a section when none is stored, and hands the eight padded corners to SetSectionBounds.
 * RotateSection turns the section marker about the centre of its current volume, then squares its
 * up direction. It then reapplies the old corners so the cut region stays put. Every move goes
 * through the section's viewer element and is followed by Document.Regenerate, so the next read of
 * ViewDirection, Origin or CropBox sees the change.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using telretia.Core;

namespace telretia.Modules.WorkViews
{
    internal static class WorkViewService
    {
        internal const double SelectionPaddingMillimeters = 100.0;
        internal const double StepMillimeters = 10.0;

        /// <summary>
        /// Returns null when no id is stored or when the stored element is gone, is a template or
        /// is not a section view; FitSection then creates a new section.
        /// </summary>
        internal static ViewSection GetSection(Document document, WorkViewSettings settings)
        {
            if (settings.WorkSectionViewId == null || settings.WorkSectionViewId.Equals(ElementId.InvalidElementId))
            {
                return null;
            }
            var section = document.GetElement(settings.WorkSectionViewId) as ViewSection;
            return section != null && !section.IsTemplate && section.ViewType == ViewType.Section ? section : null;
        }
        internal static ViewSection FitSection(
            Document document,
            View activeView,
            ICollection<ElementId> selection,
            WorkViewSettings settings)
        {
            // look points into the model (the negated ViewDirection) and up is the image's
            // vertical; reusing the existing section's pair keeps its orientation when refitting.
            ViewSection section = GetSection(document, settings);
            XYZ look = section == null
                ? GetInitialLookDirection(activeView)
                : -section.ViewDirection.Normalize();
            XYZ up = section == null
                ? GetInitialUpDirection(activeView, look)
                : section.UpDirection.Normalize();
            Transform frame = CreateFrame(look, up);
            // The selection is measured in this frame so the box's faces line up with the
            // section's image plane and depth.
            BoundingBoxXYZ boundingBox = GetCombinedBoundingBox(document, selection, frame);
            if (boundingBox == null)
            {
                return null;
            }
            // Padding is added on every side; e.g. a selection 400 mm wide with 100 mm expansion
            // gives a half width of 200 + 100 = 300 mm, so 600 mm in all.
            double padding = UnitUtils.ConvertToInternalUnits(
                settings.ExpansionMillimeters,
                UnitTypeId.Millimeters);
            var externalPadding = new XYZ(padding, padding, padding);
            XYZ center = (boundingBox.Min + boundingBox.Max) * 0.5;
            XYZ halfSize = (boundingBox.Max - boundingBox.Min) * 0.5 + externalPadding;
            // The 0.5 mm floor keeps each half size positive, so a flat element with zero padding
            // still yields a box 1 mm thick rather than a degenerate one.
            double minimumHalfSize = UnitUtils.ConvertToInternalUnits(0.5, UnitTypeId.Millimeters);
            halfSize = new XYZ(
                Math.Max(halfSize.X, minimumHalfSize),
                Math.Max(halfSize.Y, minimumHalfSize),
                Math.Max(halfSize.Z, minimumHalfSize));
            boundingBox.Min = center - halfSize;
            boundingBox.Max = center + halfSize;
            // These corners are in model coordinates because GetBoundingBoxCorners applies the
            // frame transform, so they stay valid after the marker is turned below.
            XYZ[] corners = GetBoundingBoxCorners(boundingBox).ToArray();

            if (section == null)
            {
                // The first section view family type found is used; without one, no section can be
                // created.
                var sectionFamily = new FilteredElementCollector(document)
                    .OfClass(typeof(ViewFamilyType))
                    .Cast<ViewFamilyType>()
                    .FirstOrDefault(candidate => candidate.ViewFamily == ViewFamily.Section);
                if (sectionFamily == null)
                {
                    throw new InvalidOperationException("No section view family type is available.");
                }
                section = ViewSection.CreateSection(document, sectionFamily.Id, boundingBox);
                section.Name = GetUniqueViewName(document);
                // The new id is stored at once, so later calls find this section through
                // GetSection.
                settings.WorkSectionViewId = section.Id;
                document.Regenerate();
                // CreateSection may face the opposite way from the requested look; when the dot
                // product is below 0.999, the marker is turned 180 degrees about a line along up
                // through the box centre, reversing the view while keeping up.
                if (((-section.ViewDirection.Normalize()).DotProduct(look)) < 0.999)
                {
                    XYZ cornerCenter = corners
                        .Aggregate(XYZ.Zero, (sum, point) => sum + point) / corners.Length;
                    ElementTransformUtils.RotateElement(
                        document,
                        GetSectionMarker(document, section).Id,
                        Line.CreateUnbound(cornerCenter, up),
                        Math.PI);
                    document.Regenerate();
                }
            }

            // New and reused sections alike are cut here: the cut plane moves to the nearest
            // corner and crop and depth enclose all eight corners.
            SetSectionBounds(document, section, corners);
            settings.PreserveZ = false;
            return section;
        }

        internal static void RotateSection(
            Document document,
            ViewSection section,
            WorkViewAction action)
        {
            // The eight volume corners are captured before turning so the same region can be
            // reapplied afterwards; their average is the pivot, so the section turns in place.
            XYZ[] originalCorners = GetVolumeCorners(section);
            XYZ center = originalCorners
                .Aggregate(XYZ.Zero, (sum, point) => sum + point) / originalCorners.Length;
            (XYZ targetViewDirection, XYZ targetUp) = action switch
            {
                WorkViewAction.LookFromAbove => (section.UpDirection, -section.ViewDirection),
                WorkViewAction.LookFromBelow => (-section.UpDirection, section.ViewDirection),
                WorkViewAction.LookFromLeft => (-section.RightDirection, section.UpDirection),
                WorkViewAction.LookFromRight => (section.RightDirection, section.UpDirection),
                WorkViewAction.RotateClockwise => (section.ViewDirection, section.RightDirection),
                WorkViewAction.RotateCounterclockwise => (section.ViewDirection, -section.RightDirection),
                _ => throw new ArgumentOutOfRangeException(nameof(action))
            };
            // targetViewDirection is the ViewDirection the section must end with and targetUp the up
            // direction it should then show. The marker turns about the axis perpendicular to the
            // old and new viewing directions, or about ViewDirection for a spin. E.g.
            // LookFromAbove makes the old UpDirection the new ViewDirection, turning about
            // RightDirection.
            XYZ axis = action switch
            {
                WorkViewAction.LookFromAbove or WorkViewAction.LookFromBelow => section.RightDirection.Normalize(),
                WorkViewAction.LookFromLeft or WorkViewAction.LookFromRight => section.UpDirection.Normalize(),
                WorkViewAction.RotateClockwise or WorkViewAction.RotateCounterclockwise => section.ViewDirection.Normalize(),
                _ => throw new ArgumentOutOfRangeException(nameof(action))
            };
            // The quarter turn is negative for above, left and clockwise and positive for the
            // other three actions.
            double angle = action is WorkViewAction.LookFromAbove or WorkViewAction.LookFromLeft
                           || action is WorkViewAction.RotateClockwise
                ? -Math.PI / 2.0
                : Math.PI / 2.0;
            ElementId markerId = GetSectionMarker(document, section).Id;
            ElementTransformUtils.RotateElement(document, markerId, Line.CreateUnbound(center, axis), angle);
            document.Regenerate();
            XYZ look = section.ViewDirection.Normalize();
            // A dot product below 0.99999999 means an angle above roughly 0.00014 radians, so the
            // turn is rejected instead of leaving a different view.
            if (look.DotProduct(targetViewDirection.Normalize()) < 0.99999999)
            {
                throw new InvalidOperationException("The work section did not reach the requested viewing direction.");
            }
            // When the turned view faces mostly sideways (|Z| under 0.5), world Z replaces the
            // target up so the image stays upright; spins keep the requested up.
            if (action is not (WorkViewAction.RotateClockwise or WorkViewAction.RotateCounterclockwise)
                && Math.Abs(look.Z) < 0.5)
            {
                targetUp = XYZ.BasisZ;
            }
            // Removing the component along look puts the target up into the image plane before it
            // is compared with the actual up.
            targetUp = (targetUp - look * targetUp.DotProduct(look)).Normalize();
            XYZ currentUp = section.UpDirection.Normalize();
            // correction is the signed angle from the current up to the target about
            // ViewDirection, as atan2 of its sine (look·(up×target)) and cosine (up·target); if up
            // already equals the target, 0 and 1 give 0 and the second turn is skipped.
            double correction = Math.Atan2(
                look.DotProduct(currentUp.CrossProduct(targetUp)),
                currentUp.DotProduct(targetUp));
            if (Math.Abs(correction) > 1e-9)
            {
                ElementTransformUtils.RotateElement(document, markerId, Line.CreateUnbound(center, look), correction);
                document.Regenerate();
            }
            // Reapplying the original corners moves the cut plane and resizes crop and depth in
            // the new orientation, so the section encloses the same eight points as before.
            SetSectionBounds(document, section, originalCorners);
            // Direction and up are checked again after the bounds are reset, since the move and
            // crop change must leave the orientation as it was.
            if (section.ViewDirection.Normalize().DotProduct(targetViewDirection.Normalize()) < 0.99999999
                || section.UpDirection.Normalize().DotProduct(targetUp) < 0.99999999)
            {
                throw new InvalidOperationException(
                    "The work section did not retain the requested image orientation.");
            }
        }

        /// <summary>
        /// Returns the crop rectangle at the cut plane in model coordinates, ordered min-min,
        /// max-min, max-max, min-max in crop X and Y; its depth is the section origin's Z in crop
        /// coordinates, not crop.Min.Z or Max.Z.
        /// </summary>
        internal static XYZ[] GetCutPlaneCorners(ViewSection section)
        {
            BoundingBoxXYZ crop = section.CropBox;
            double cutZ = crop.Transform.Inverse.OfPoint(section.Origin).Z;
            return new[]
            {
                crop.Transform.OfPoint(new XYZ(crop.Min.X, crop.Min.Y, cutZ)),
                crop.Transform.OfPoint(new XYZ(crop.Max.X, crop.Min.Y, cutZ)),
                crop.Transform.OfPoint(new XYZ(crop.Max.X, crop.Max.Y, cutZ)),
                crop.Transform.OfPoint(new XYZ(crop.Min.X, crop.Max.Y, cutZ))
            };
        }

        /// <summary>
        /// Appends the four cut-plane corners shifted into the model by the far offset, giving
        /// eight points: indices 0 to 3 on the cut plane and 4 to 7 at the far end.
        /// </summary>
        internal static XYZ[] GetVolumeCorners(ViewSection section)
        {
            XYZ[] cutPlane = GetCutPlaneCorners(section);
            XYZ offset = -section.ViewDirection.Normalize() * GetDepth(section);
            return cutPlane.Concat(cutPlane.Select(point => point + offset)).ToArray();
        }

        /// <summary>
        /// A missing far offset or one of 1e-9 feet or less throws, so GetVolumeCorners never
        /// builds a flat volume.
        /// </summary>
        private static double GetDepth(ViewSection section)
        {
            double? depth = section.get_Parameter(
                BuiltInParameter.VIEWER_BOUND_OFFSET_FAR)?.AsDouble();
            if (depth is null or <= 1e-9)
            {
                throw new InvalidOperationException("The work section depth is invalid.");
            }
            return depth.Value;
        }

        /// <summary>
        /// Far clipping is switched on first when it reads 0, so the depth set afterwards bounds
        /// the view. A depth already within 1e-9 is left as it is, and every write is read back,
        /// with a mismatch throwing.
        /// </summary>
        private static void SetDepth(ViewSection section, double depth)
        {
            Parameter farClip = section.get_Parameter(BuiltInParameter.VIEWER_BOUND_FAR_CLIPPING);
            if (farClip is null)
            {
                throw new InvalidOperationException(
                    "The work section far clipping parameter is unavailable.");
            }
            if (farClip.AsInteger() == 0)
            {
                if (farClip.IsReadOnly)
                {
                    throw new InvalidOperationException(
                        "The work section far clipping is disabled and read-only.");
                }
                farClip.Set(1);
                if (farClip.AsInteger() == 0)
                {
                    throw new InvalidOperationException(
                        "The work section far clipping could not be enabled.");
                }
            }

            Parameter depthParameter = section.get_Parameter(BuiltInParameter.VIEWER_BOUND_OFFSET_FAR);
            if (depthParameter is null)
            {
                throw new InvalidOperationException("The work section depth parameter is unavailable.");
            }
            if (Math.Abs(depthParameter.AsDouble() - depth) <= 1e-9)
            {
                return;
            }
            if (depthParameter.IsReadOnly)
            {
                throw new InvalidOperationException("The work section depth cannot be updated.");
            }
            depthParameter.Set(depth);
            if (Math.Abs(depthParameter.AsDouble() - depth) > 1e-9)
            {
                throw new InvalidOperationException("The work section depth could not be updated.");
            }
        }

        /// <summary>
        /// Moves the cut plane to the corner nearest along look, sizes the crop rectangle to cover
        /// every corner and sets the depth to reach the farthest. E.g. with the origin at 2 ft
        /// along look and corners spanning 5 to 9 ft, the marker moves 3 ft and the depth becomes 4
        /// ft.
        /// </summary>
        private static void SetSectionBounds(
            Document document,
            ViewSection section,
            XYZ[] corners)
        {
            XYZ look = -section.ViewDirection.Normalize();
            double nearDistance = corners.Min(point => point.DotProduct(look));
            double farDistance = corners.Max(point => point.DotProduct(look));
            double cutOffset = nearDistance - section.Origin.DotProduct(look);
            // The move and regenerate come before CropBox is read, so the crop transform already
            // reflects the new cut plane.
            if (Math.Abs(cutOffset) > 1e-9)
            {
                ElementTransformUtils.MoveElement(
                    document,
                    GetSectionMarker(document, section).Id,
                    look * cutOffset);
                document.Regenerate();
            }

            // Revit preserves a non-rectangular crop shape during a generic crop update;
            // restore an explicit rectangle before replacing the straight crop rectangle.
            using (ViewCropRegionShapeManager cropRegion = section.GetCropRegionShapeManager())
            {
                if (cropRegion.ShapeSet)
                {
                    cropRegion.RemoveCropRegionShape();
                }
            }
            BoundingBoxXYZ crop = section.CropBox;
            // Expressed in the crop box's own coordinates, the corners' minima and maxima give a
            // rectangle in the image plane; the far bound itself is set through SetDepth.
            XYZ[] cropCorners = corners.Select(crop.Transform.Inverse.OfPoint).ToArray();
            crop.Min = new XYZ(
                cropCorners.Min(point => point.X),
                cropCorners.Min(point => point.Y),
                cropCorners.Min(point => point.Z));
            crop.Max = new XYZ(
                cropCorners.Max(point => point.X),
                cropCorners.Max(point => point.Y),
                cropCorners.Max(point => point.Z));
            section.CropBox = crop;
            section.CropBoxActive = true;
            // In FitSection the 0.5 mm floor makes this span at least 1 mm, keeping it above
            // GetDepth's 1e-9 threshold.
            SetDepth(section, farDistance - nearDistance);
            document.Regenerate();
        }

        /// <summary>
        /// Sections are moved and turned through their viewer element, taken as the first non-type
        /// viewer whose name and type id match the section's; the unique name from creation makes
        /// the name match specific, and no match throws.
        /// </summary>
        private static Element GetSectionMarker(Document document, ViewSection section)
        {
            Element found = new FilteredElementCollector(document)
                .OfCategory(BuiltInCategory.OST_Viewers)
                .WhereElementIsNotElementType()
                .FirstOrDefault(element =>
                    string.Equals(element.Name, section.Name, StringComparison.Ordinal)
                    && element.GetTypeId().Equals(section.GetTypeId()));
            return found ?? throw new InvalidOperationException("The work section marker could not be found.");
        }

        /// <summary>
        /// Builds an orthonormal frame with Z along look and Y as up made perpendicular to it; e.g.
        /// look = BasisY and up = BasisZ give X = Z×Y = −BasisX and Y = Y×(−X) = BasisZ. up must
        /// not be parallel to look.
        /// </summary>
        private static Transform CreateFrame(XYZ look, XYZ up)
        {
            var frame = Transform.Identity;
            frame.BasisZ = look.Normalize();
            frame.BasisX = up.CrossProduct(frame.BasisZ).Normalize();
            frame.BasisY = frame.BasisZ.CrossProduct(frame.BasisX).Normalize();
            return frame;
        }

        /// <summary>
        /// Snaps the view's into-model direction to the nearest of six world axes, or BasisY
        /// without a view; on a tie the earlier candidate wins because OrderByDescending keeps list
        /// order. E.g. (0.6, 0.3, −0.74) picks −BasisZ, as 0.74 beats 0.6.
        /// </summary>
        private static XYZ GetInitialLookDirection(View view)
        {
            XYZ direction = view == null ? XYZ.BasisY : -view.ViewDirection.Normalize();
            XYZ[] candidates =
                { XYZ.BasisX, -XYZ.BasisX, XYZ.BasisY, -XYZ.BasisY, XYZ.BasisZ, -XYZ.BasisZ };
            return candidates.OrderByDescending(candidate => candidate.DotProduct(direction)).First();
        }

        /// <summary>
        /// look is one of six axes, so its Z is 0 or ±1: a horizontal look takes world Z as up, a
        /// vertical one the horizontal axis nearest the view's up (BasisY without a view), so up is
        /// never parallel to look.
        /// </summary>
        private static XYZ GetInitialUpDirection(View view, XYZ look)
        {
            if (Math.Abs(look.Z) < 0.99)
            {
                return XYZ.BasisZ;
            }
            XYZ preferred = view?.UpDirection ?? XYZ.BasisY;
            XYZ[] candidates = { XYZ.BasisX, -XYZ.BasisX, XYZ.BasisY, -XYZ.BasisY };
            return candidates.OrderByDescending(candidate => candidate.DotProduct(preferred)).First();
        }

        /// <summary>
        /// Measures the selection in the current section box's own frame so the box keeps its
        /// rotation, pads it by StepMillimeters on every side and turns the box on; returns false
        /// without changing the view when no selected element has a bounding box.
        /// </summary>
        internal static bool FitSelectionBox(
            Document document,
            View3D view,
            ICollection<ElementId> selectedElementIds)
        {
            BoundingBoxXYZ boundingBox = GetCombinedBoundingBox(document, selectedElementIds, view.GetSectionBox().Transform);
            if (boundingBox == null)
            {
                return false;
            }

            double padding = UnitUtils.ConvertToInternalUnits(StepMillimeters, UnitTypeId.Millimeters);
            var externalPadding = new XYZ(padding, padding, padding);
            boundingBox.Min -= externalPadding;
            boundingBox.Max += externalPadding;
            view.IsSectionBoxActive = true;
            view.SetSectionBox(boundingBox);
            return true;
        }

        /// <summary>
        /// Returns a box in coordinateSystem's coordinates that encloses every selected element's
        /// model bounding box, or null when none has one. Assemblies are replaced by their members,
        /// missing ids are skipped and the set drops duplicates. All eight corners of each element
        /// box are carried into the frame, so an element box rotated against the frame is enclosed
        /// loosely.
        /// </summary>
        private static BoundingBoxXYZ GetCombinedBoundingBox(
            Document document,
            ICollection<ElementId> selectedElementIds,
            Transform coordinateSystem)
        {
            Transform inverse = coordinateSystem.Inverse;
            var elementIds = new HashSet<ElementId>();
            foreach (ElementId id in selectedElementIds)
            {
                Element element = document.GetElement(id);
                if (element is AssemblyInstance assembly)
                {
                    elementIds.UnionWith(assembly.GetMemberIds());
                }
                else if (element != null)
                {
                    elementIds.Add(id);
                }
            }

            XYZ minimum = null;
            XYZ maximum = null;
            foreach (ElementId id in elementIds)
            {
                BoundingBoxXYZ box = document.GetElement(id)?.get_BoundingBox(null);
                if (box == null)
                {
                    continue;
                }

                foreach (XYZ corner in GetBoundingBoxCorners(box).Select(inverse.OfPoint))
                {
                    minimum = minimum == null ? corner : new XYZ(
                        Math.Min(minimum.X, corner.X),
                        Math.Min(minimum.Y, corner.Y),
                        Math.Min(minimum.Z, corner.Z));
                    maximum = maximum == null ? corner : new XYZ(
                        Math.Max(maximum.X, corner.X),
                        Math.Max(maximum.Y, corner.Y),
                        Math.Max(maximum.Z, corner.Z));
                }
            }
            return minimum == null ? null : new BoundingBoxXYZ
            {
                Min = minimum,
                Max = maximum,
                Transform = coordinateSystem
            };
        }

        /// <summary>
        /// Yields the eight corners in model coordinates through the box's transform, with x
        /// outermost and z innermost.
        /// </summary>
        private static IEnumerable<XYZ> GetBoundingBoxCorners(BoundingBoxXYZ box)
        {
            foreach (double x in new[] { box.Min.X, box.Max.X })
            {
                foreach (double y in new[] { box.Min.Y, box.Max.Y })
                {
                    foreach (double z in new[] { box.Min.Z, box.Max.Z })
                    {
                        yield return box.Transform.OfPoint(new XYZ(x, y, z));
                    }
                }
            }
        }

        /// <summary>
        /// Uses the localized name, adding the trimmed user name when present; while any view
        /// already has that name in any letter case, it tries the numbered format with 2, 3 and so
        /// on. E.g. if the base name and number 2 are taken, 3 is used.
        /// </summary>
        private static string GetUniqueViewName(Document document)
        {
            string prefix = "WorkViews_SectionName".Translate();
            string username = document.Application.Username?.Trim();
            if (!string.IsNullOrEmpty(username))
            {
                prefix = "WorkViews_UserViewNameFormat".Translate(prefix, username);
            }
            HashSet<string> names = new FilteredElementCollector(document)
                .OfClass(typeof(View))
                .Cast<View>()
                .Select(view => view.Name)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
            string candidate = prefix;
            int index = 2;
            while (names.Contains(candidate))
            {
                candidate = "WorkViews_NumberedViewName".Translate(prefix, index);
                index++;
            }
            return candidate;
        }
    }
}
