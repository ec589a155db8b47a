// Stand-in for Autodesk RevitAPI (host program, not served by any registry): failures, units,
// element copy/move, materials, imports and shared parameter elements as the assembly modules use them.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public enum FailureSeverity { None, Warning, Error, DocumentCorruption }

    public partial class FailureDefinitionId
    {
        public FailureDefinitionId(Guid guid) { Guid = guid; }
        public Guid Guid { get; }
        public override bool Equals(object obj) => obj is FailureDefinitionId other && other.Guid == Guid;
        public override int GetHashCode() => Guid.GetHashCode();
    }

    public static partial class BuiltInFailures
    {
        public static partial class AssemblyFailures
        {
            public static FailureDefinitionId SomeElementsPreventAssemblyTypeChange { get; } = new FailureDefinitionId(new Guid("8d3e0f3a-52d4-4bd5-9c0f-3a1f7d2f6a01"));
        }

        public static partial class GeneralFailures
        {
            public static FailureDefinitionId DuplicateValue { get; } = new FailureDefinitionId(new Guid("8d3e0f3a-52d4-4bd5-9c0f-3a1f7d2f6a02"));
        }
    }

    public partial class FailureMessage
    {
        public FailureMessage(FailureDefinitionId id) { Id = id; }
        public FailureDefinitionId Id { get; }
        public FailureSeverity Severity { get; set; } = FailureSeverity.Warning;
        public string Description { get; set; } = string.Empty;
        public ICollection<ElementId> FailingElementIds { get; set; } = new List<ElementId>();
        public ICollection<ElementId> AdditionalElementIds { get; set; } = new List<ElementId>();
    }

    public partial class FailureMessageAccessor
    {
        internal FailureMessageAccessor(FailureMessage message) { Message = message; }
        internal FailureMessage Message { get; }
        public FailureSeverity GetSeverity() => Message.Severity;
        public FailureDefinitionId GetFailureDefinitionId() => Message.Id;
        public string GetDescriptionText() => Message.Description;
        public ICollection<ElementId> GetFailingElementIds() => Message.FailingElementIds.ToList();
        public ICollection<ElementId> GetAdditionalElementIds() => Message.AdditionalElementIds.ToList();
    }

    public partial class FailuresAccessor
    {
        private readonly List<FailureMessageAccessor> _messages = new List<FailureMessageAccessor>();
        /// <summary>Stand-in only: a failure posted in the transaction being processed.</summary>
        public void AddMessage(FailureMessage message) => _messages.Add(new FailureMessageAccessor(message));
        public IList<FailureMessageAccessor> GetFailureMessages() => _messages.ToList();
        public void DeleteWarning(FailureMessageAccessor failure)
        {
            if (failure.GetSeverity() != FailureSeverity.Warning) throw new Exceptions.ArgumentException("Only warnings can be deleted.");
            _messages.Remove(failure);
        }
    }

    public static partial class SpecTypeId
    {
        public static ForgeTypeId Length { get; } = new ForgeTypeId("autodesk.spec.aec:length-2.0.0");
        public static ForgeTypeId Number { get; } = new ForgeTypeId("autodesk.spec:number-2.0.0");
    }

    public partial class CopyPasteOptions : IDisposable
    {
        public void Dispose() { }
    }

    /// <summary>Copies elements by cloning them (with their assembly members) and moves them by the transform; moving shifts placement points.</summary>
    public static partial class ElementTransformUtils
    {
        public static ICollection<ElementId> CopyElements(Document sourceDocument, ICollection<ElementId> elementsToCopy, Document destinationDocument, Transform transform, CopyPasteOptions options)
        {
            destinationDocument.RequireTransaction();
            var result = new List<ElementId>();
            foreach (var id in elementsToCopy)
            {
                var source = sourceDocument.GetElement(id);
                if (source == null) continue;
                var copy = source.CloneForCopy(transform);
                destinationDocument.AddElement(copy);
                result.Add(copy.Id);
                if (source is AssemblyInstance assembly)
                {
                    var members = CopyElements(sourceDocument, assembly.GetMemberIds(), destinationDocument, transform, options);
                    ((AssemblyInstance)copy).AddMemberIds(members);
                    result.AddRange(members);
                }
            }
            return result;
        }

        /// <summary>Copies view-owned elements from one view to another (sheet to sheet).</summary>
        public static ICollection<ElementId> CopyElements(View sourceView, ICollection<ElementId> elementsToCopy, View destinationView, Transform additionalTransform, CopyPasteOptions options)
        {
            var ids = CopyElements(sourceView.Document, elementsToCopy, destinationView.Document, additionalTransform ?? Transform.Identity, options);
            foreach (var id in ids) destinationView.Document.GetElement(id).OwnerViewId = destinationView.Id;
            return ids;
        }

        public static void MoveElement(Document document, ElementId elementId, XYZ translation)
        {
            document.RequireTransaction();
            var element = document.GetElement(elementId);
            // An id with no element is skipped silently here, unlike Revit, which throws an
            // ArgumentException for an element that is not in the document.
            element?.MoveBy(Transform.CreateTranslation(translation));
            document.NoteModified(elementId);
        }
    }

    public partial class Element
    {
        /// <summary>Stand-in only: a copy with a new identity, placed by the transform.</summary>
        internal Element CloneForCopy(Transform transform)
        {
            var copy = (Element)MemberwiseClone();
            copy.Id = ElementId.InvalidElementId;
            copy.UniqueId = Guid.NewGuid().ToString();
            copy.Document = null;
            copy._parameters = _parameters.Select(p => p.CopyFor(copy)).ToList();
            copy.AssemblyInstanceId = ElementId.InvalidElementId;
            copy.MoveBy(transform);
            if (copy is AssemblyInstance assembly) assembly._memberIds = new List<ElementId>();
            if (copy is FamilyInstance instance) { instance._subComponentIds = new List<ElementId>(); instance.SuperComponent = null; }
            return copy;
        }

        internal void MoveBy(Transform transform)
        {
            switch (this)
            {
                case AssemblyInstance assembly: assembly.Transform = transform.Multiply(assembly.Transform); break;
                case FamilyInstance instance: instance.Transform = transform.Multiply(instance.Transform); break;
                case Viewport viewport: viewport.SetBoxCenter(transform.OfPoint(viewport.BoxCenter)); break;
                case ScheduleSheetInstance schedule: schedule.Point = transform.OfPoint(schedule.Point); break;
                case IndependentTag tag: tag.TagHeadPosition = transform.OfPoint(tag.TagHeadPosition); break;
                default: ApplyTransform(transform); break;
            }
            if (Location is LocationPoint point) Location = new LocationPoint(transform.OfPoint(point.Point)) { Rotation = point.Rotation };
            MoveStoredBox(transform);
        }
    }

    public partial class Parameter
    {
        internal Parameter CopyFor(Element element) => new Parameter(element, Definition, StorageType, IsReadOnly) { IsShared = IsShared, GUID = GUID, _value = _value };
    }

    public partial class SubTransaction
    {
        public TransactionStatus GetStatus() => _status;
    }

    public partial class FilteredElementCollector
    {
        public FilteredElementCollector OwnedByView(ElementId viewId) => Where(e => e.OwnerViewId == viewId);
    }

    public partial class Material
    {
        public Material() { Category = new Category("Materials", BuiltInCategory.OST_Materials); }
        /// <summary>
        /// This stub accepts any name, unlike Revit, which throws an ArgumentException when the
        /// name is already used by another material.
        /// </summary>
        public static ElementId Create(Document document, string name)
        {
            document.RequireTransaction();
            return document.AddElement(new Material { Name = name }).Id;
        }
    }

    public partial class ImportInstance
    {
        public bool IsLinked { get; set; }
    }

    public partial class SharedParameterElement
    {
        public SharedParameterElement() { }
        public Guid GuidValue { get; set; }
        public static SharedParameterElement Lookup(Document document, Guid guid) => document.AllElements.OfType<SharedParameterElement>().FirstOrDefault(e => e.GuidValue == guid);
    }
}

namespace Autodesk.Revit.DB
{
    public partial class Element
    {
        /// <summary>Stand-in only: who holds this element in a workshared model.</summary>
        public CheckoutStatus CheckoutStatus { get; set; } = CheckoutStatus.NotOwned;
    }

    public static partial class WorksharingUtils
    {
        /// <summary>
        /// The status is read from a settable property of the element here, not worked out from the
        /// central model's ownership as in Revit.
        /// </summary>
        public static CheckoutStatus GetCheckoutStatus(Document document, ElementId elementId) =>
            document.GetElement(elementId)?.CheckoutStatus ?? CheckoutStatus.NotOwned;
    }
}
