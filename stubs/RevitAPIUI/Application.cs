// Stand-in for Autodesk RevitAPIUI (host program, not served by any registry): UI application,
// documents, selection, commands and external events.
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI.Events;

namespace Autodesk.Revit.UI
{
    public enum Result { Failed = -1, Succeeded = 0, Cancelled = 1 }

    public partial interface IExternalCommand
    {
        Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements);
    }

    public partial interface IExternalApplication
    {
        Result OnStartup(UIControlledApplication application);
        Result OnShutdown(UIControlledApplication application);
    }

    public partial interface IExternalCommandAvailability
    {
        bool IsCommandAvailable(UIApplication applicationData, CategorySet selectedCategories);
    }

    public partial class ExternalCommandData
    {
        public ExternalCommandData(UIApplication application) { Application = application; }
        public UIApplication Application { get; set; }
        public View View => Application?.ActiveUIDocument?.ActiveView;
        public IDictionary<string, string> JournalData { get; set; } = new Dictionary<string, string>();
    }

    public partial class UIControlledApplication
    {
        private readonly Dictionary<string, List<RibbonPanel>> _tabs = new Dictionary<string, List<RibbonPanel>>();
        private readonly List<RibbonPanel> _addinPanels = new List<RibbonPanel>();

        public UIControlledApplication(ControlledApplication controlledApplication) { ControlledApplication = controlledApplication; }

        public ControlledApplication ControlledApplication { get; }
        public AddInId ActiveAddInId { get; set; } = new AddInId(Guid.Empty);
        public IntPtr MainWindowHandle { get; set; } = IntPtr.Zero;

        /// <summary>Stand-in only: the tabs created so far with their panels, in creation order.</summary>
        public IReadOnlyDictionary<string, List<RibbonPanel>> Tabs => _tabs;

        public void CreateRibbonTab(string tabName)
        {
            if (string.IsNullOrEmpty(tabName) || _tabs.ContainsKey(tabName)) throw new Exceptions.ArgumentException("Tab " + tabName + " already exists.");
            _tabs[tabName] = new List<RibbonPanel>();
            RibbonRegistry.AddTab(tabName);
        }

        public RibbonPanel CreateRibbonPanel(string panelName) { var p = new RibbonPanel(panelName); _addinPanels.Add(p); return p; }

        public RibbonPanel CreateRibbonPanel(string tabName, string panelName)
        {
            if (!_tabs.TryGetValue(tabName, out var panels)) throw new Exceptions.ArgumentException("Tab " + tabName + " does not exist.");
            if (panels.Any(p => p.Name == panelName)) throw new Exceptions.ArgumentException("Panel " + panelName + " already exists.");
            var panel = new RibbonPanel(panelName);
            panels.Add(panel);
            RibbonRegistry.AddPanel(tabName, panel);
            return panel;
        }

        public List<RibbonPanel> GetRibbonPanels() => _addinPanels.ToList();
        public List<RibbonPanel> GetRibbonPanels(string tabName) => _tabs.TryGetValue(tabName, out var panels) ? panels.Where(p => RibbonRegistry.IsRegistered(tabName, p)).ToList() : throw new Exceptions.ArgumentException("Tab " + tabName + " does not exist.");

        public event EventHandler<IdlingEventArgs> Idling;
        public event EventHandler<ViewActivatedEventArgs> ViewActivated;
        public event EventHandler<ViewActivatingEventArgs> ViewActivating;
        public event EventHandler<DialogBoxShowingEventArgs> DialogBoxShowing;
        public event EventHandler<SelectionChangedEventArgs> SelectionChanged;

        /// <summary>Stand-in only: raises Idling with the given UI application as sender.</summary>
        public void RaiseIdling(UIApplication sender) => Idling?.Invoke(sender, new IdlingEventArgs());
        public void RaiseSelectionChanged(UIApplication sender, SelectionChangedEventArgs args) => SelectionChanged?.Invoke(sender, args);
    }

    public partial class UIApplication
    {
        public UIApplication(Application application) { Application = application; Session = this; }

        public Application Application { get; }
        public UIDocument ActiveUIDocument { get; set; }
        public IntPtr MainWindowHandle { get; set; } = IntPtr.Zero;
        public AddInId ActiveAddInId { get; set; } = new AddInId(Guid.Empty);
        public bool IsValidObject => true;

        public UIDocument OpenAndActivateDocument(string path)
        {
            var doc = Application.Documents.Cast<Document>().FirstOrDefault(d => string.Equals(d.PathName, path, StringComparison.OrdinalIgnoreCase))
                ?? new Document(Application, System.IO.Path.GetFileNameWithoutExtension(path)) { PathName = path };
            ActiveUIDocument = new UIDocument(doc);
            return ActiveUIDocument;
        }
    }

    public partial class UIDocument
    {
        public UIDocument(Document document) { Document = document; Selection = new Selection.Selection(document); }
        public Document Document { get; }
        public Selection.Selection Selection { get; }
        public View ActiveView { get => Document.ActiveView; set => Document.ActiveView = value; }
        public View ActiveGraphicalView => Document.ActiveView;
        public bool IsValidObject => Document.IsValidObject;
        /// <summary>
        /// This method and the ShowElements overloads below do nothing here, whereas Revit redraws
        /// the view or shows the given elements.
        /// </summary>
        public void RefreshActiveView() { }
        public void ShowElements(ICollection<ElementId> ids) { }
        public void ShowElements(ElementId id) { }
        public void ShowElements(Element element) { }
    }

    public enum ExternalEventRequest { Accepted, Pending, Denied, TimedOut }

    public partial interface IExternalEventHandler
    {
        void Execute(UIApplication app);
        string GetName();
    }

    /// <summary>Stand-in: Raise queues the handler; Revit (here the caller) runs queued handlers through ExecutePending.</summary>
    public partial class ExternalEvent : IDisposable
    {
        private static readonly List<ExternalEvent> Queue = new List<ExternalEvent>();
        private readonly IExternalEventHandler _handler;
        private ExternalEvent(IExternalEventHandler handler) { _handler = handler; }

        public bool IsPending { get { lock (Queue) return Queue.Contains(this); } }
        public static ExternalEvent Create(IExternalEventHandler handler) => new ExternalEvent(handler ?? throw new Exceptions.ArgumentNullException("handler"));
        /// <summary>
        /// This always returns Accepted, even when the event is already queued, whereas Revit
        /// answers Pending in that case.
        /// </summary>
        public ExternalEventRequest Raise() { lock (Queue) { if (!Queue.Contains(this)) Queue.Add(this); } return ExternalEventRequest.Accepted; }
        public void Dispose() { lock (Queue) Queue.Remove(this); }

        /// <summary>Stand-in only: runs every raised handler once, as Revit does at its next idle moment.</summary>
        public static int ExecutePending(UIApplication application)
        {
            List<ExternalEvent> pending;
            lock (Queue) { pending = Queue.ToList(); Queue.Clear(); }
            foreach (var e in pending) e._handler.Execute(application);
            return pending.Count;
        }
    }
}

namespace Autodesk.Revit.UI.Selection
{
    public enum ObjectType { Nothing, Element, PointOnElement, Edge, Face, LinkedElement, Subelement }

    public partial interface ISelectionFilter
    {
        bool AllowElement(Element elem);
        bool AllowReference(Reference reference, XYZ position);
    }

    public partial class Selection
    {
        private readonly Document _document;
        private List<ElementId> _ids = new List<ElementId>();
        public Selection(Document document) { _document = document; }

        /// <summary>Stand-in only: what the user will pick next, consumed by the Pick methods in order.</summary>
        public Queue<Reference> PendingPicks { get; } = new Queue<Reference>();
        public Queue<XYZ> PendingPoints { get; } = new Queue<XYZ>();

        public ICollection<ElementId> GetElementIds() => _ids.ToList();
        public void SetElementIds(ICollection<ElementId> ids) { _ids = ids.ToList(); }

        public Reference PickObject(ObjectType type) => PickObject(type, null, null);
        public Reference PickObject(ObjectType type, string prompt) => PickObject(type, null, prompt);
        public Reference PickObject(ObjectType type, ISelectionFilter filter) => PickObject(type, filter, null);
        /// <summary>
        /// The object type and prompt are ignored and only the filter's AllowElement is consulted,
        /// whereas Revit limits the pick to the given object type and also asks AllowReference for
        /// references.
        /// </summary>
        public Reference PickObject(ObjectType type, ISelectionFilter filter, string prompt)
        {
            while (PendingPicks.Count > 0)
            {
                var r = PendingPicks.Dequeue();
                var e = _document.GetElement(r.ElementId);
                if (filter == null || (e != null && filter.AllowElement(e))) return r;
            }
            throw new Exceptions.OperationCanceledException("The user aborted the pick operation.");
        }

        public IList<Reference> PickObjects(ObjectType type) => PickObjects(type, null, null);
        public IList<Reference> PickObjects(ObjectType type, string prompt) => PickObjects(type, null, prompt);
        public IList<Reference> PickObjects(ObjectType type, ISelectionFilter filter) => PickObjects(type, filter, null);
        public IList<Reference> PickObjects(ObjectType type, ISelectionFilter filter, string prompt)
        {
            var picked = new List<Reference>();
            while (PendingPicks.Count > 0)
            {
                var r = PendingPicks.Dequeue();
                var e = _document.GetElement(r.ElementId);
                if (filter == null || (e != null && filter.AllowElement(e))) picked.Add(r);
            }
            if (picked.Count == 0) throw new Exceptions.OperationCanceledException("The user aborted the pick operation.");
            return picked;
        }

        public XYZ PickPoint() => PickPoint(null);
        /// <summary>
        /// This takes the next queued point with no further check, whereas Revit needs an active
        /// work plane and throws without one.
        /// </summary>
        public XYZ PickPoint(string prompt) => PendingPoints.Count > 0 ? PendingPoints.Dequeue() : throw new Exceptions.OperationCanceledException("The user aborted the pick operation.");
    }
}
