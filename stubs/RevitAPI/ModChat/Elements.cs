// Stand-in for Autodesk RevitAPI (host program, not served by any registry): element kinds and
// element members used by the chat, dialog, visibility, alignment and point cloud modules. Values
// are kept in memory; moving an element shifts its stored box, location and tag head.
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
        public void SetPhaseStatusPresentation(ElementOnPhaseStatus status, PhaseStatusPresentation presentation) { _presentation[status] = presentation; }
    }

    public partial class Level : Element
    {
        public Level() { }
        public double Elevation { get; set; }
        public double ProjectElevation { get => Elevation; set => Elevation = value; }
    }

    public partial class IndependentTag : Element
    {
        private readonly List<ElementId> _tagged = new List<ElementId>();
        public IndependentTag() { }
        public XYZ TagHeadPosition { get; set; } = XYZ.Zero;
        public ICollection<ElementId> GetTaggedLocalElementIds() => _tagged.ToList();
        /// <summary>Stand-in only: the element this tag labels.</summary>
        public void AddTaggedElement(ElementId id) { _tagged.Add(id); }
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

    public static partial class ElementTransformUtils
    {
        /// <summary>Moves the element: its location, stored box and tag head shift by the vector.</summary>
        public static void MoveElement(Document document, ElementId elementId, XYZ translation)
        {
            document.RequireTransaction();
            var element = document.GetElement(elementId) ?? throw new Exceptions.ArgumentException("The element does not exist in the document.");
            element.Location?.Move(translation);
            if (element.StoredBoundingBox != null)
            {
                element.StoredBoundingBox.Min = element.StoredBoundingBox.Min + translation;
                element.StoredBoundingBox.Max = element.StoredBoundingBox.Max + translation;
            }
            if (element is IndependentTag tag) tag.TagHeadPosition = tag.TagHeadPosition + translation;
            document.NoteModified(elementId);
        }
    }

    public partial class BoundingBoxXYZ : IDisposable
    {
        public void Dispose() { }
    }

    public partial class FilteredElementCollector
    {
        public FilteredElementCollector OwnedByView(ElementId viewId) => Where(e => e.OwnerViewId == viewId);
    }
}
