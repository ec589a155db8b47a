// Stand-in for Autodesk RevitAPI (host program, not served by any registry): section views and
// their viewer markers, crop region shapes, 3D section boxes and element turns, as the work views
// use them. A section is a frame (Origin, Right/Up/ViewDirection) whose crop box carries the same
// frame; moving or turning its marker moves or turns both.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public partial class Element
    {
        /// <summary>Stand-in only: applies a move or turn to an element kind without a placement of its own (section markers).</summary>
        internal virtual void ApplyTransform(Transform transform) { }
    }

    public partial class View
    {
        private ViewCropRegionShapeManager _cropRegion;
        public ViewCropRegionShapeManager GetCropRegionShapeManager() => _cropRegion ?? (_cropRegion = new ViewCropRegionShapeManager(this));
    }

    public partial class ViewCropRegionShapeManager : IDisposable
    {
        private readonly View _view;
        internal ViewCropRegionShapeManager(View view) { _view = view; }
        public bool ShapeSet { get; set; }
        public void RemoveCropRegionShape() { _view.Document?.RequireTransaction(); ShapeSet = false; }
        public void Dispose() { }
    }

    public partial class ViewSection
    {
        /// <summary>
        /// The box transform gives the section's frame (BasisX right, BasisY up, BasisZ the view
        /// direction); the cut plane lies at the box's Max.Z and the far clip offset spans to Min.Z.
        /// A viewer marker of the same name and type is added beside the view.
        /// </summary>
        public static ViewSection CreateSection(Document document, ElementId viewFamilyTypeId, BoundingBoxXYZ sectionBox)
        {
            document.RequireTransaction();
            Transform frame = sectionBox.Transform;
            var section = new ViewSection
            {
                TypeId = viewFamilyTypeId,
                RightDirection = frame.BasisX.Normalize(),
                UpDirection = frame.BasisY.Normalize(),
                ViewDirection = frame.BasisZ.Normalize(),
                Origin = frame.OfPoint(new XYZ(0, 0, sectionBox.Max.Z)),
                CropBoxActive = true
            };
            section.CropBox = new BoundingBoxXYZ
            {
                Min = new XYZ(sectionBox.Min.X, sectionBox.Min.Y, sectionBox.Min.Z - sectionBox.Max.Z),
                Max = new XYZ(sectionBox.Max.X, sectionBox.Max.Y, 0),
                Transform = new Transform { Origin = section.Origin, BasisX = section.RightDirection, BasisY = section.UpDirection, BasisZ = section.ViewDirection }
            };
            document.AddElement(section);
            section.AddParameter(BuiltInParameter.VIEWER_BOUND_FAR_CLIPPING, StorageType.Integer).Store(1);
            section.AddParameter(BuiltInParameter.VIEWER_BOUND_OFFSET_FAR, StorageType.Double).Store(sectionBox.Max.Z - sectionBox.Min.Z);
            document.AddElement(new SectionViewer(section));
            return section;
        }
    }

    /// <summary>The viewer element of a section: carries its name and type, moving it moves the view.</summary>
    internal sealed class SectionViewer : Element
    {
        private readonly ViewSection _section;
        internal SectionViewer(ViewSection section)
        {
            _section = section;
            Category = new Category("Views", BuiltInCategory.OST_Viewers);
            TypeId = section.TypeId;
        }
        public override string Name { get => _section.Name; set => _section.Name = value; }
        internal override void ApplyTransform(Transform transform)
        {
            _section.Origin = transform.OfPoint(_section.Origin);
            _section.RightDirection = transform.OfVector(_section.RightDirection).Normalize();
            _section.UpDirection = transform.OfVector(_section.UpDirection).Normalize();
            _section.ViewDirection = transform.OfVector(_section.ViewDirection).Normalize();
            var crop = _section.CropBox;
            crop.Transform = new Transform
            {
                Origin = transform.OfPoint(crop.Transform.Origin),
                BasisX = transform.OfVector(crop.Transform.BasisX).Normalize(),
                BasisY = transform.OfVector(crop.Transform.BasisY).Normalize(),
                BasisZ = transform.OfVector(crop.Transform.BasisZ).Normalize()
            };
            _section.CropBox = crop;
            Document?.NoteModified(_section.Id);
        }
    }

    public partial class View3D
    {
        private BoundingBoxXYZ _sectionBox = new BoundingBoxXYZ();
        public BoundingBoxXYZ GetSectionBox() => new BoundingBoxXYZ { Min = _sectionBox.Min, Max = _sectionBox.Max, Transform = new Transform(_sectionBox.Transform) };
        public void SetSectionBox(BoundingBoxXYZ boundingBox)
        {
            Document?.RequireTransaction();
            _sectionBox = new BoundingBoxXYZ { Min = boundingBox.Min, Max = boundingBox.Max, Transform = new Transform(boundingBox.Transform) };
            IsSectionBoxActive = true;
            Document?.NoteModified(Id);
        }
    }

    public static partial class ElementTransformUtils
    {
        public static void RotateElement(Document document, ElementId elementId, Line axis, double angle)
        {
            document.RequireTransaction();
            Element element = document.GetElement(elementId) ?? throw new Exceptions.ArgumentException("The element does not exist in the document.");
            element.MoveBy(Transform.CreateRotationAtPoint(axis.Direction, angle, axis.Origin));
            document.NoteModified(elementId);
        }
    }
}
