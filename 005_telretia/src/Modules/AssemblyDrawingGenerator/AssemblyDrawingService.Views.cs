/*
 * The view part of the drawing service: the assembly's 3D view, its sections and its part list are
 * created here, and family reference planes are added to the dimension candidates of a section.
 * Section A looks at a flat (2D) assembly across its thinnest side and at a 3D assembly along its
 * own Y axis; section B, for 3D assemblies only, along its X axis. Of the two opposite sides, the
 * one with more member centres towards the viewer is drawn.
 */
using Autodesk.Revit.DB;
using telretia.Core;
using System;
using System.Collections.Generic;
using System.Linq;

namespace telretia.Modules.AssemblyDrawingGenerator
{
    internal static partial class AssemblyDrawingService
    {
        /// <summary>
        /// Creates the 3D view, section A, section B (3D assemblies only) and the part list of the
        /// assembly, applies the chosen templates and names each view after the assembly. The 3D
        /// view and the sections keep their own scale, which the viewport placement sets.
        /// </summary>
        private static AssemblyViews CreateViews(Document document, AssemblyInstance assembly,
            AssemblyDrawingGeometry geometry, View threeDTemplate, View sectionTemplate, ViewSchedule scheduleTemplate)
        {
            var assemblyName = assembly.AssemblyTypeName;
            var views = new AssemblyViews();

            views.ThreeD = AssemblyViewUtils.Create3DOrthographic(document, assembly.Id);
            ApplyViewTemplate(views.ThreeD, threeDTemplate, true);
            SetViewName(document, views.ThreeD, assemblyName, "AssemblyDrawingGenerator_View3D");

            // For a flat assembly the thinnest local axis is the one to look along; a 3D assembly
            // is shown from the front (local Y) and from the side (local X).
            var size = geometry.Size;
            AssemblyDetailViewOrientation[] sideA;
            if (geometry.IsThreeDimensional || (size.Y <= size.X && size.Y <= size.Z))
                sideA = new[] { AssemblyDetailViewOrientation.ElevationFront, AssemblyDetailViewOrientation.ElevationBack };
            else if (size.X <= size.Z)
                sideA = new[] { AssemblyDetailViewOrientation.ElevationLeft, AssemblyDetailViewOrientation.ElevationRight };
            else
                sideA = new[] { AssemblyDetailViewOrientation.ElevationTop, AssemblyDetailViewOrientation.ElevationBottom };
            views.SectionA = CreateSection(document, assembly, geometry, sideA, sectionTemplate, "AssemblyDrawingGenerator_SectionA");
            if (geometry.IsThreeDimensional)
                views.SectionB = CreateSection(document, assembly, geometry,
                    new[] { AssemblyDetailViewOrientation.ElevationLeft, AssemblyDetailViewOrientation.ElevationRight },
                    sectionTemplate, "AssemblyDrawingGenerator_SectionB");

            // The part list is a multi-category schedule, which is why only a template without a
            // category of its own is accepted.
            views.Schedule = AssemblyViewUtils.CreatePartList(document, assembly.Id);
            ApplyViewTemplate(views.Schedule, scheduleTemplate, false);
            SetViewName(document, views.Schedule, assemblyName, "AssemblyDrawingGenerator_Schedule");
            document.Regenerate();
            Logger.Write($"Assembly drawing views created for '{assemblyName}': 3D {views.ThreeD.Id}, section A {views.SectionA.Id}, section B {views.SectionB?.Id}, schedule {views.Schedule.Id}.",
                LogLevel.Debug);
            return views;
        }

        /// <summary>
        /// Creates the section from the first side; when the opposite side sees more member centres
        /// towards the viewer, that section is created instead and the first one deleted.
        /// </summary>
        private static ViewSection CreateSection(Document document, AssemblyInstance assembly,
            AssemblyDrawingGeometry geometry, AssemblyDetailViewOrientation[] sides, View template, string suffixKey)
        {
            var section = AssemblyViewUtils.CreateDetailSection(document, assembly.Id, sides[0]);
            if (geometry.SideScore(section.ViewDirection.Negate()) > geometry.SideScore(section.ViewDirection))
            {
                var opposite = AssemblyViewUtils.CreateDetailSection(document, assembly.Id, sides[1]);
                document.Delete(section.Id);
                section = opposite;
            }
            ApplyViewTemplate(section, template, true);
            SetViewName(document, section, assembly.AssemblyTypeName, suffixKey);
            FitViewCrop(section, geometry);
            return section;
        }

        /// <summary>
        /// Adds the outer reference planes of each family instance among the parts as candidates.
        /// A plane's position is not known from geometry, so it is measured against a face of the
        /// same part on the same axis; only planes found on the part's outer bounds are kept. They
        /// rank before faces, so a dimension prefers the family's own planes.
        /// </summary>
        private static void ReadFamilyDimensionReferences(Document document, ViewSection view,
            DimensionType dimensionType, List<DimensionPart> parts, double tolerance)
        {
            var planeTypes = new[]
            {
                FamilyInstanceReferenceType.Left, FamilyInstanceReferenceType.Right,
                FamilyInstanceReferenceType.Front, FamilyInstanceReferenceType.Back,
                FamilyInstanceReferenceType.Bottom, FamilyInstanceReferenceType.Top
            };
            foreach (var part in parts)
            {
                if (!(document.GetElement(part.ElementId) is FamilyInstance instance))
                    continue;
                var planes = planeTypes.SelectMany(instance.GetReferences).ToList();
                if (planes.Count == 0)
                    continue;
                var added = new List<DimensionReference>();
                foreach (var horizontal in new[] { true, false })
                {
                    var anchor = part.References.Where(reference => reference.Horizontal == horizontal && reference.Priority == 0)
                        .OrderByDescending(reference => reference.Area).FirstOrDefault();
                    if (anchor == null)
                        continue;
                    var minimum = horizontal ? part.Minimum.X : part.Minimum.Y;
                    var maximum = horizontal ? part.Maximum.X : part.Maximum.Y;
                    foreach (var plane in planes)
                    {
                        // A plane lying on the anchor itself measures no distance and is skipped.
                        if (!TryMeasureFamilyDimensionReference(document, view, dimensionType, plane, anchor, horizontal,
                                tolerance, out var coordinate) ||
                            !IsOuterDimensionStation(coordinate, minimum, maximum, tolerance))
                            continue;
                        added.Add(new DimensionReference
                        {
                            Reference = plane,
                            Horizontal = horizontal,
                            Coordinate = coordinate,
                            Priority = -1
                        });
                    }
                }
                part.References.AddRange(added);
                if (added.Count > 0)
                    Logger.Write($"Assembly drawing family references: view {view.Id}, element {part.ElementId}, {added.Count} verified outer planes.",
                        LogLevel.Debug);
            }
        }
    }
}
