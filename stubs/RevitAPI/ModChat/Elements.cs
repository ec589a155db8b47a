// Stand-in for Autodesk RevitAPI (host program, not served by any registry): element kinds and
// element members used by the chat, dialog, visibility, alignment and point cloud modules. Values
// are kept in memory; moving an element also moves its stored box.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public partial class Element
    {
        /// <summary>Stand-in only: phase the element was created in and demolished in.</summary>
        public ElementId CreatedPhaseId { get; set; } = ElementId.InvalidElementId;
        public ElementId DemolishedPhaseId { get; set; } = ElementId.InvalidElementId;
        public bool CanBeHidden(View view) => view != null && !(view is ViewSchedule) && !(this is View);
        public bool HasPhases() => CreatedPhaseId != ElementId.InvalidElementId;

        /// <summary>
        /// Past when demolished before the phase, Future when created after it, else New/Existing/
        /// Demolished. Phases are ordered by their SequenceNumber.
        /// </summary>
        public ElementOnPhaseStatus GetPhaseStatus(ElementId phaseId)
        {
            if (!HasPhases() || !(Document?.GetElement(phaseId) is Phase phase)) return ElementOnPhaseStatus.None;
            int created = (Document.GetElement(CreatedPhaseId) as Phase)?.SequenceNumber ?? int.MinValue;
            int? demolished = (Document.GetElement(DemolishedPhaseId) as Phase)?.SequenceNumber;
            if (created > phase.SequenceNumber) return ElementOnPhaseStatus.Future;
            if (demolished.HasValue && demolished.Value < phase.SequenceNumber) return ElementOnPhaseStatus.Past;
            if (demolished.HasValue && demolished.Value == phase.SequenceNumber) return ElementOnPhaseStatus.Demolished;
            return created == phase.SequenceNumber ? ElementOnPhaseStatus.New : ElementOnPhaseStatus.Existing;
        }
    }

    public enum ElementOnPhaseStatus { None, Past, Existing, Demolished, New, Future, Temporary }

    public partial class Phase : Element
    {
        public Phase() { }
        /// <summary>Stand-in only: the phase's place in the document's phase order.</summary>
        public int SequenceNumber { get; set; }
    }

    public enum PhaseStatusPresentation { NotPresented, ShowByCategory, ShowOverriden }

    public partial class PhaseFilter : Element
    {
        private readonly Dictionary<ElementOnPhaseStatus, PhaseStatusPresentation> _presentation = new Dictionary<ElementOnPhaseStatus, PhaseStatusPresentation>();
        public PhaseFilter() { }
        public PhaseStatusPresentation GetPhaseStatusPresentation(ElementOnPhaseStatus status) =>
            _presentation.TryGetValue(status, out var value) ? value : PhaseStatusPresentation.ShowByCategory;
    }

    public partial class Level : Element
    {
        public Level() { }
        public double Elevation { get; set; }
        public double ProjectElevation { get => Elevation; set => Elevation = value; }
    }

    public partial class IndependentTag
    {
        public ICollection<ElementId> GetTaggedLocalElementIds() => TaggedReference == null ? new List<ElementId>() : new List<ElementId> { TaggedReference.ElementId };
    }

    public partial class PointCloudInstance : Element
    {
        public PointCloudInstance() { }
    }

    public partial class RevitLinkInstance : Element
    {
        public RevitLinkInstance() { }
    }

    public partial class RevitLinkType
    {
        /// <summary>Stand-in only: whether the linked model is loaded.</summary>
        public bool Loaded { get; set; } = true;
        public static bool IsLoaded(Document document, ElementId typeId) => document?.GetElement(typeId) is RevitLinkType type && type.Loaded;
    }

    public partial class Element
    {
        /// <summary>Stand-in only: a moved element's stored box is the box around its moved corners.</summary>
        internal void MoveStoredBox(Transform transform)
        {
            var box = StoredBoundingBox;
            if (box == null) return;
            var corners = new List<XYZ>();
            for (int i = 0; i < 8; i++)
                corners.Add(transform.OfPoint(new XYZ((i & 4) == 0 ? box.Min.X : box.Max.X, (i & 2) == 0 ? box.Min.Y : box.Max.Y, (i & 1) == 0 ? box.Min.Z : box.Max.Z)));
            StoredBoundingBox = new BoundingBoxXYZ
            {
                Min = new XYZ(corners.Min(c => c.X), corners.Min(c => c.Y), corners.Min(c => c.Z)),
                Max = new XYZ(corners.Max(c => c.X), corners.Max(c => c.Y), corners.Max(c => c.Z)),
                Transform = box.Transform,
                Enabled = box.Enabled
            };
        }
    }
}
