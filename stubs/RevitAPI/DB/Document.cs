// Stand-in for Autodesk RevitAPI (host program, not served by any registry): the document.
// A document keeps its elements in memory; transactions start, commit and roll back a change count.
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.ApplicationServices;

namespace Autodesk.Revit.DB
{
    public partial class Document : IDisposable
    {
        private readonly Dictionary<long, Element> _elements = new Dictionary<long, Element>();
        private long _nextId = 100000;

        public Document() { }
        public Document(Application application, string title) { Application = application; Title = title; application?.AddDocument(this); }

        public Application Application { get; set; }
        public string Title { get; set; } = "Project1";
        public string PathName { get; set; } = string.Empty;
        public bool IsFamilyDocument { get; set; }
        public bool IsLinked { get; set; }
        public bool IsReadOnly { get; set; }
        public bool IsWorkshared { get; set; }
        public bool IsDetached { get; set; }
        public bool IsModelInCloud { get; set; }
        public bool IsValidObject { get; set; } = true;
        public bool IsModified { get; set; }
        public bool IsModifiable => ActiveTransaction != null;
        public Settings Settings { get; } = new Settings();
        public View ActiveView { get; set; }
        public Family OwnerFamily { get; set; }
        public ProjectInfo ProjectInformation { get; set; }
        public Transaction ActiveTransaction { get; internal set; }

        /// <summary>Ids of elements added, changed or deleted since the last commit; raised as DocumentChanged on commit.</summary>
        internal HashSet<ElementId> Added { get; } = new HashSet<ElementId>();
        internal HashSet<ElementId> Modified { get; } = new HashSet<ElementId>();
        internal HashSet<ElementId> Deleted { get; } = new HashSet<ElementId>();

        public Element GetElement(ElementId id) => id != null && _elements.TryGetValue(id.Value, out var e) ? e : null;
        public Element GetElement(string uniqueId) => _elements.Values.FirstOrDefault(e => e.UniqueId == uniqueId);
        public Element GetElement(Reference reference) => reference == null ? null : GetElement(reference.ElementId);

        /// <summary>All elements, in id order (what collectors filter).</summary>
        public IEnumerable<Element> AllElements => _elements.Values.OrderBy(e => e.Id.Value);

        /// <summary>Stand-in only: adds an element (what creation methods do inside Revit).</summary>
        public T AddElement<T>(T element) where T : Element
        {
            if (element.Document == this && _elements.ContainsKey(element.Id.Value)) return element;
            element.Document = this;
            if (element.Id == ElementId.InvalidElementId || _elements.ContainsKey(element.Id.Value)) element.Id = new ElementId(_nextId++);
            else _nextId = Math.Max(_nextId, element.Id.Value + 1);
            _elements[element.Id.Value] = element;
            NoteEditor(element.Id, true);
            if (ActiveTransaction != null) Added.Add(element.Id);
            return element;
        }

        /// <summary>Deletes the element with what depends on it: elements owned by a deleted view and elements whose
        /// stand-in DeletedWithId names it. Rollback restores them.</summary>
        public ICollection<ElementId> Delete(ElementId id)
        {
            RequireTransaction();
            var removed = new List<ElementId>();
            if (id != null && _elements.TryGetValue(id.Value, out var element))
            {
                _elements.Remove(id.Value); removed.Add(id); Deleted.Add(id);
                if (!Added.Contains(id)) DeletedElements[id.Value] = element;
                foreach (var dependent in _elements.Values.Where(e => e.OwnerViewId == id || e.DeletedWithId == id).Select(e => e.Id).ToList())
                    removed.AddRange(Delete(dependent));
            }
            return removed;
        }

        /// <summary>Elements deleted in the running transaction (restored on rollback).</summary>
        internal Dictionary<long, Element> DeletedElements { get; } = new Dictionary<long, Element>();
        internal void RestoreDeleted() { foreach (var e in DeletedElements.Values) _elements[e.Id.Value] = e; DeletedElements.Clear(); }

        /// <summary>Stand-in only: how to undo document state changed in the running transaction (run backwards on rollback).</summary>
        internal List<Action> UndoActions { get; } = new List<Action>();

        public ICollection<ElementId> Delete(ICollection<ElementId> ids) => ids.ToList().SelectMany(Delete).ToList();

        /// <summary>
        /// Does nothing in this stub, whereas Revit regenerates the model here so that geometry and
        /// values depending on changes in the running transaction are brought up to date.
        /// </summary>
        public void Regenerate() { }

        internal void ForgetElement(ElementId id) { _elements.Remove(id.Value); }

        public bool Close() => Close(false);
        /// <summary>
        /// The saveModified argument is ignored and nothing is written. This stub only marks the
        /// document invalid and removes it from its application, whereas Revit saves the changes
        /// first when the argument is true.
        /// </summary>
        public bool Close(bool saveModified)
        {
            IsValidObject = false;
            Application?.RemoveDocument(this);
            return true;
        }

        /// <summary>
        /// Only clears IsModified, whereas Revit writes the document to its file.
        /// </summary>
        public void Save() { IsModified = false; }

        internal void RequireTransaction()
        {
            if (ActiveTransaction == null) throw new Exceptions.ModificationOutsideTransactionException("Attempt to modify the model outside of transaction.");
        }

        internal void NoteModified(ElementId id)
        {
            if (id == null) return;
            NoteEditor(id, false);
            if (!Added.Contains(id)) Modified.Add(id);
        }

        public virtual void Dispose() { }
        public override string ToString() => Title;
    }

    public partial class ProjectInfo : Element
    {
        public ProjectInfo() { }
        public string Number { get; set; } = string.Empty;
        public string Address { get; set; } = string.Empty;
    }

    public partial class Family : Element
    {
        public Family() { }
        public Category FamilyCategory { get; set; }
        public bool IsEditable { get; set; } = true;
    }

    public partial class WorksetId : IEquatable<WorksetId>
    {
        public static WorksetId InvalidWorksetId { get; } = new WorksetId(-1);
        public WorksetId(int id) { IntegerValue = id; }
        public int IntegerValue { get; }
        public bool Equals(WorksetId other) => other is not null && other.IntegerValue == IntegerValue;
        public override bool Equals(object obj) => Equals(obj as WorksetId);
        public override int GetHashCode() => IntegerValue;
        public static bool operator ==(WorksetId a, WorksetId b) => a is null ? b is null : a.Equals(b);
        public static bool operator !=(WorksetId a, WorksetId b) => !(a == b);
    }

    public partial class Reference
    {
        public Reference(Element element) { ElementId = element.Id; }
        public ElementId ElementId { get; }
        public XYZ GlobalPoint { get; set; }
    }

    public partial class View : Element
    {
        public View() { }
        public ViewType ViewType { get; set; } = ViewType.FloorPlan;
        public bool IsTemplate { get; set; }
        public XYZ ViewDirection { get; set; } = new XYZ(0, 0, 1);
        public XYZ UpDirection { get; set; } = XYZ.BasisY;
        public XYZ RightDirection { get; set; } = XYZ.BasisX;
        public XYZ Origin { get; set; } = XYZ.Zero;
        public int Scale { get; set; } = 100;
        public ElementId ViewTemplateId { get; set; } = ElementId.InvalidElementId;
        public string Title => Name;
    }

    public partial class View3D : View
    {
        public View3D() { ViewType = ViewType.ThreeD; ViewDirection = new XYZ(-1, 1, -1).Normalize(); }
        public bool IsPerspective { get; set; }
        public bool IsSectionBoxActive { get; set; }
    }

    public partial class ViewSection : View
    {
        public ViewSection() { ViewType = ViewType.Section; }
    }

    public partial class ViewPlan : View
    {
        public ViewPlan() { ViewType = ViewType.FloorPlan; }
    }
}

namespace Autodesk.Revit.Exceptions
{
    public partial class ModificationOutsideTransactionException : InvalidOperationException
    {
        public ModificationOutsideTransactionException() { }
        public ModificationOutsideTransactionException(string message) : base(message) { }
    }
}
