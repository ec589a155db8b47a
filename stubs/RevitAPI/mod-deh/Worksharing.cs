// Stand-in for Autodesk RevitAPI (host program, not served by any registry): worksets, kept in memory
// by the document, and the worksharing tooltip of elements: the user (Application.Username) who added
// each element and the one who last added or changed it, as the document records them.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public enum WorksetKind { UserWorkset, FamilyWorkset, StandardWorkset, OtherWorkset, ViewWorkset }

    public partial class Workset
    {
        public Workset(WorksetId id, string name, WorksetKind kind) { Id = id; Name = name; Kind = kind; }
        public WorksetId Id { get; }
        public string Name { get; set; }
        public WorksetKind Kind { get; }
    }

    public partial class Document
    {
        internal List<Workset> Worksets { get; } = new List<Workset>();
        private readonly Dictionary<long, (string Creator, string LastChangedBy)> _editors = new Dictionary<long, (string, string)>();

        /// <summary>Records the application's user as the element's last editor, and as its creator when it is added.</summary>
        internal void NoteEditor(ElementId id, bool added)
        {
            var user = Application?.Username ?? string.Empty;
            _editors[id.Value] = (added || !_editors.TryGetValue(id.Value, out var known) ? user : known.Creator, user);
        }

        internal (string Creator, string LastChangedBy) EditorsOf(ElementId elementId) =>
            _editors.TryGetValue(elementId.Value, out var editors) ? editors : (string.Empty, string.Empty);

        /// <summary>Stand-in only: adds a user workset (what Worksharing creation does in Revit).</summary>
        public Workset AddWorkset(string name)
        {
            var workset = new Workset(new WorksetId(Worksets.Count + 1), name, WorksetKind.UserWorkset);
            Worksets.Add(workset);
            return workset;
        }

    }

    public partial class FilteredWorksetCollector : IEnumerable<Workset>
    {
        private IEnumerable<Workset> _worksets;
        public FilteredWorksetCollector(Document document) { _worksets = document.Worksets.ToList(); }
        public FilteredWorksetCollector OfKind(WorksetKind kind) { _worksets = _worksets.Where(w => w.Kind == kind).ToList(); return this; }
        public IList<Workset> ToWorksets() => _worksets.ToList();
        public IEnumerator<Workset> GetEnumerator() => _worksets.GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public partial class WorksharingTooltipInfo : IDisposable
    {
        internal WorksharingTooltipInfo(string creator, string lastChangedBy, string owner) { Creator = creator; LastChangedBy = lastChangedBy; Owner = owner; }
        public string Creator { get; }
        public string LastChangedBy { get; }
        public string Owner { get; }
        public bool IsValidObject => true;
        public void Dispose() { }
    }

    public static partial class WorksharingUtils
    {
        public static WorksharingTooltipInfo GetWorksharingTooltipInfo(Document document, ElementId elementId)
        {
            if (!document.IsWorkshared) throw new Exceptions.ArgumentException("The document is not workshared.");
            var editors = document.EditorsOf(elementId);
            return new WorksharingTooltipInfo(editors.Creator, editors.LastChangedBy, string.Empty);
        }
    }
}
