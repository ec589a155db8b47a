// Stand-in for Autodesk RevitAPI (host program, not served by any registry): view settings read by
// the visibility diagnosis: hidden categories, filters, worksets, temporary hide, crop box, section
// box, view range and schedule definition. Each setting is a value kept in memory.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public partial class View
    {
        private readonly Dictionary<int, WorksetVisibility> _worksetVisibility = new Dictionary<int, WorksetVisibility>();

        /// <summary>Stand-in only: ids hidden by the temporary hide/isolate mode.</summary>
        public HashSet<ElementId> TemporaryHiddenElementIds { get; } = new HashSet<ElementId>();


        public bool AreGraphicsOverridesAllowed() => !(this is ViewSchedule) && ViewType != ViewType.DrawingSheet;

        public bool IsTemporaryHideIsolateActive() => TemporaryHiddenElementIds.Count > 0;
        public void HideElementsTemporary(ICollection<ElementId> ids) { foreach (var id in ids) TemporaryHiddenElementIds.Add(id); }

        public WorksetVisibility GetWorksetVisibility(WorksetId worksetId) =>
            _worksetVisibility.TryGetValue(worksetId.IntegerValue, out var value) ? value : WorksetVisibility.UseGlobalSetting;
        public void SetWorksetVisibility(WorksetId worksetId, WorksetVisibility visibility) { _worksetVisibility[worksetId.IntegerValue] = visibility; }

        /// <summary>Stand-in only: the crop region shape settings of this view.</summary>
        public ViewCropRegionShapeManager CropRegionShape { get; } = new ViewCropRegionShapeManager();
        /// <summary>
        /// The same manager instance comes back on every call, and its Dispose is empty, so it
        /// stays usable after a caller disposes it. A manager from Revit is no longer valid once
        /// disposed.
        /// </summary>
        public ViewCropRegionShapeManager GetCropRegionShapeManager() => CropRegionShape;
    }

    public partial class ViewCropRegionShapeManager : IDisposable
    {
        public bool ShapeSet { get; set; }
        public int NumberOfSplitRegions { get; set; } = 1;
        public bool CanHaveAnnotationCrop { get; set; } = true;
        public double LeftAnnotationCropOffset { get; set; }
        public double RightAnnotationCropOffset { get; set; }
        public double TopAnnotationCropOffset { get; set; }
        public double BottomAnnotationCropOffset { get; set; }
        public void Dispose() { }
    }

    public partial class View3D
    {
        private BoundingBoxXYZ _sectionBox = new BoundingBoxXYZ();
        public BoundingBoxXYZ GetSectionBox() => _sectionBox;
        public void SetSectionBox(BoundingBoxXYZ box) { _sectionBox = box; IsSectionBoxActive = true; }
    }

    public enum PlanViewPlane { TopClipPlane, CutPlane, BottomClipPlane, UnderlayBottom, ViewDepthPlane }

    public partial class PlanViewRange : IDisposable
    {
        public static ElementId Current { get; } = new ElementId(-2L);
        public static ElementId LevelAbove { get; } = new ElementId(-3L);
        public static ElementId LevelBelow { get; } = new ElementId(-4L);
        public static ElementId Unlimited { get; } = new ElementId(-5L);

        private readonly Dictionary<PlanViewPlane, (ElementId Level, double Offset)> _planes = new Dictionary<PlanViewPlane, (ElementId, double)>();
        public ElementId GetLevelId(PlanViewPlane plane) => _planes.TryGetValue(plane, out var value) ? value.Level : Current;
        public double GetOffset(PlanViewPlane plane) => _planes.TryGetValue(plane, out var value) ? value.Offset : 0;
        public void SetOffset(PlanViewPlane plane, double offset) { _planes[plane] = (GetLevelId(plane), offset); }
        public void Dispose() { }
    }

    public partial class ViewPlan
    {
        private PlanViewRange _viewRange = new PlanViewRange();
        public Level GenLevel { get; set; }
        /// <summary>Stand-in only: the underlay base level id.</summary>
        public ElementId UnderlayBaseLevelId { get; set; } = ElementId.InvalidElementId;
        public PlanViewRange GetViewRange() => _viewRange;
        public ElementId GetUnderlayBaseLevel() => UnderlayBaseLevelId;
    }

    public partial class ScheduleDefinition
    {
        /// <summary>Stand-in only: the number of schedule filters.</summary>
        public int FilterCount { get; set; }
        public int GetFilterCount() => FilterCount;
    }

    public partial class SelectionFilterElement : FilterElement
    {
        private List<ElementId> _ids = new List<ElementId>();
        /// <summary>
        /// This public constructor makes the filter without a document or a name. In Revit the
        /// element is created through SelectionFilterElement.Create inside a transaction.
        /// </summary>
        public SelectionFilterElement() { }
        public ICollection<ElementId> GetElementIds() => _ids.ToList();
        public void SetElementIds(ICollection<ElementId> ids) { _ids = ids.ToList(); }
    }

    public enum WorksetVisibility { Visible, Hidden, UseGlobalSetting }

    public partial class Workset
    {
        public bool IsOpen { get; set; } = true;
        /// <summary>Stand-in only: the document default visibility of this workset.</summary>
        public bool IsVisibleByDefault { get; set; } = true;
    }

    public partial class WorksetTable
    {
        private readonly Document _document;
        internal WorksetTable(Document document) { _document = document; }
        public Workset GetWorkset(WorksetId id) => _document.Worksets.FirstOrDefault(w => w.Id == id);
    }

    public partial class Document
    {
        public WorksetTable GetWorksetTable() => new WorksetTable(this);
    }

    public partial class WorksetDefaultVisibilitySettings : Element
    {
        private WorksetDefaultVisibilitySettings() { }
        public static WorksetDefaultVisibilitySettings GetWorksetDefaultVisibilitySettings(Document document) =>
            new WorksetDefaultVisibilitySettings { Document = document };
        public bool IsWorksetVisible(WorksetId worksetId) => Document?.GetWorksetTable().GetWorkset(worksetId)?.IsVisibleByDefault ?? true;
        public void SetWorksetVisibility(WorksetId worksetId, bool visible)
        {
            var workset = Document?.GetWorksetTable().GetWorkset(worksetId);
            if (workset != null) workset.IsVisibleByDefault = visible;
        }
    }
}
