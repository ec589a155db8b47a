// Stand-in for Autodesk RevitAPIUI (host program, not served by any registry): task dialogs and
// dockable panes. A task dialog answers with the result a caller queued, else its default.
using System;
using System.Collections.Generic;

namespace Autodesk.Revit.UI
{
    /// <summary>
    /// Show lets a test choose the answer to a dialog and read back each dialog's text.
    /// </summary>
    [Flags]
    public enum TaskDialogCommonButtons { None = 0, Ok = 1, Yes = 2, No = 4, Cancel = 8, Retry = 16, Close = 32 }
    public enum TaskDialogResult { None = 0, Ok = 1, Cancel = 2, Retry = 4, Yes = 6, No = 7, Close = 8, CommandLink1 = 1001, CommandLink2 = 1002, CommandLink3 = 1003, CommandLink4 = 1004 }
    public enum TaskDialogCommandLinkId { CommandLink1 = 1001, CommandLink2 = 1002, CommandLink3 = 1003, CommandLink4 = 1004 }
    public enum TaskDialogIcon { TaskDialogIconNone, TaskDialogIconWarning, TaskDialogIconError, TaskDialogIconInformation, TaskDialogIconShield }
    public enum TaskDialogResponseType { }

    public partial class TaskDialog
    {
        /// <summary>Stand-in only: answers the next dialogs shown, in order; the text of each shown dialog is kept.</summary>
        public static Queue<TaskDialogResult> PendingAnswers { get; } = new Queue<TaskDialogResult>();
        public static List<string> Shown { get; } = new List<string>();

        public TaskDialog(string title) { Title = title; }
        public string Title { get; set; }
        public string MainInstruction { get; set; }
        public string MainContent { get; set; }
        public string ExpandedContent { get; set; }
        public string FooterText { get; set; }
        public string VerificationText { get; set; }
        public TaskDialogIcon MainIcon { get; set; }
        public TaskDialogCommonButtons CommonButtons { get; set; }
        public TaskDialogResult DefaultButton { get; set; }
        public bool AllowCancellation { get; set; } = true;
        private readonly Dictionary<TaskDialogCommandLinkId, string> _links = new Dictionary<TaskDialogCommandLinkId, string>();
        public void AddCommandLink(TaskDialogCommandLinkId id, string mainContent) => _links[id] = mainContent;
        /// <summary>
        /// The supporting content is dropped in this stub, unlike Revit, which shows it beneath the
        /// link's main text.
        /// </summary>
        public void AddCommandLink(TaskDialogCommandLinkId id, string mainContent, string supportingContent) => _links[id] = mainContent;

        /// <summary>
        /// Nothing is displayed, unlike Revit, which shows a modal window and returns the user's
        /// choice; with no queued answer and no default, Ok comes back when Ok is among the buttons
        /// or no buttons were set, else Close.
        /// </summary>
        public TaskDialogResult Show()
        {
            Shown.Add((Title + ": " + MainInstruction + " " + MainContent).Trim());
            if (PendingAnswers.Count > 0) return PendingAnswers.Dequeue();
            if (DefaultButton != TaskDialogResult.None) return DefaultButton;
            return (CommonButtons & TaskDialogCommonButtons.Ok) != 0 || CommonButtons == TaskDialogCommonButtons.None ? TaskDialogResult.Ok : TaskDialogResult.Close;
        }

        public static TaskDialogResult Show(string title, string mainInstruction) => new TaskDialog(title) { MainInstruction = mainInstruction }.Show();
        public static TaskDialogResult Show(string title, string mainInstruction, TaskDialogCommonButtons buttons) => new TaskDialog(title) { MainInstruction = mainInstruction, CommonButtons = buttons }.Show();
        public static TaskDialogResult Show(string title, string mainInstruction, TaskDialogCommonButtons buttons, TaskDialogResult defaultButton) => new TaskDialog(title) { MainInstruction = mainInstruction, CommonButtons = buttons, DefaultButton = defaultButton }.Show();
    }

    public partial class DockablePaneId
    {
        public DockablePaneId(Guid guid) { Guid = guid; }
        public Guid Guid { get; }
    }

    public enum DockPosition { Top = 56, Bottom = 57, Left = 58, Right = 59, Floating = 60, Tabbed = 61 }

    public partial class DockablePaneState
    {
        public DockPosition DockPosition { get; set; } = DockPosition.Tabbed;
        public int MinimumWidth { get; set; }
    }

    public partial class DockablePaneProviderData
    {
        private object _frameworkElement; // object, so the class loads where WPF is absent (Mono)
        public System.Windows.FrameworkElement FrameworkElement { get => (System.Windows.FrameworkElement)_frameworkElement; set => _frameworkElement = value; }
        public DockablePaneState InitialState { get; set; } = new DockablePaneState();
        public bool VisibleByDefault { get; set; } = true;
    }

    public partial interface IDockablePaneProvider
    {
        void SetupDockablePane(DockablePaneProviderData data);
    }

    public partial class DockablePane
    {
        internal DockablePane(DockablePaneId id) { Id = id; }
        private bool _shown;
        public DockablePaneId Id { get; }
        public bool IsValidObject => true;
        public bool IsShown() => _shown;
        /// <summary>
        /// Show and Hide only set the flag that IsShown reads; Revit opens or closes the pane's
        /// window.
        /// </summary>
        public void Show() { _shown = true; }
        public void Hide() { _shown = false; }
        public static bool PaneExists(DockablePaneId id) => UIControlledApplication.Panes.ContainsKey(id.Guid);
    }

    public partial class UIControlledApplication
    {
        internal static readonly Dictionary<Guid, (string Title, IDockablePaneProvider Provider, DockablePane Pane)> Panes = new Dictionary<Guid, (string, IDockablePaneProvider, DockablePane)>();

        public void RegisterDockablePane(DockablePaneId id, string title, IDockablePaneProvider provider)
        {
            if (Panes.ContainsKey(id.Guid)) throw new Exceptions.ArgumentException("A dockable pane with this id is already registered.");
            Panes[id.Guid] = (title, provider, new DockablePane(id));
        }
    }

    public partial class UIApplication
    {
        public DockablePane GetDockablePane(DockablePaneId id) =>
            UIControlledApplication.Panes.TryGetValue(id.Guid, out var pane) ? pane.Pane : throw new Exceptions.InvalidObjectException("The dockable pane is not registered.");
        public void RegisterDockablePane(DockablePaneId id, string title, IDockablePaneProvider provider) => new UIControlledApplication(null).RegisterDockablePane(id, title, provider);
    }
}
