// Stand-in for Autodesk RevitAPIUI (host program, not served by any registry): UI event arguments.
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;

namespace Autodesk.Revit.UI.Events
{
    public partial class IdlingEventArgs : RevitAPISingleEventArgs { }

    public partial class RevitAPISingleEventArgs : RevitAPIEventArgs { }

    public enum ViewActivatedEventStatus { }

    public partial class ViewActivatedEventArgs : RevitAPIPostEventArgs
    {
        public ViewActivatedEventArgs(Document document, View previousActiveView, View currentActiveView)
        {
            Document = document; PreviousActiveView = previousActiveView; CurrentActiveView = currentActiveView;
        }
        public Document Document { get; }
        public View PreviousActiveView { get; }
        public View CurrentActiveView { get; }
    }

    public partial class ViewActivatingEventArgs : RevitAPIPreEventArgs
    {
        public ViewActivatingEventArgs(Document document, View currentActiveView, View newActiveView)
        {
            Document = document; CurrentActiveView = currentActiveView; NewActiveView = newActiveView;
        }
        public Document Document { get; }
        public View CurrentActiveView { get; }
        public View NewActiveView { get; }
    }

    public partial class DialogBoxShowingEventArgs : RevitAPIPreEventArgs
    {
        public DialogBoxShowingEventArgs(string dialogId, string message = null) { DialogId = dialogId; Message = message ?? string.Empty; }
        public string DialogId { get; }
        public string Message { get; }
        public int OverriddenResult { get; private set; } = -1;
        /// <summary>
        /// This stub only stores the code and always returns true; Revit dismisses the dialog with
        /// that result.
        /// </summary>
        public bool OverrideResult(int resultCode) { OverriddenResult = resultCode; return true; }
    }

    public partial class TaskDialogShowingEventArgs : DialogBoxShowingEventArgs
    {
        public TaskDialogShowingEventArgs(string dialogId, string message) : base(dialogId, message) { }
    }

    public partial class MessageBoxShowingEventArgs : DialogBoxShowingEventArgs
    {
        public MessageBoxShowingEventArgs(string dialogId, string message, int dialogType) : base(dialogId, message) { DialogType = dialogType; }
        public int DialogType { get; }
    }

    public partial class SelectionChangedEventArgs : RevitAPIPostEventArgs
    {
        private readonly Document _document;
        private readonly ICollection<ElementId> _ids;
        public SelectionChangedEventArgs(Document document, ICollection<ElementId> ids) { _document = document; _ids = ids; }
        public Document GetDocument() => _document;
        public ISet<ElementId> GetSelectedElements() => new HashSet<ElementId>(_ids);
    }


    public partial class RibbonItemEventArgs : EventArgs
    {
        public RibbonItemEventArgs() { Application = UIApplication.Session; }
        public UIApplication Application { get; set; }
    }
}
