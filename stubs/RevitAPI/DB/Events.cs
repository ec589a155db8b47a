// Stand-in for Autodesk RevitAPI (host program, not served by any registry): event arguments.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB.Events
{
    public enum RevitAPIEventStatus { Cancelled = -1, Succeeded = 0, Failed = 1 }

    public partial class RevitAPIEventArgs : EventArgs
    {
        /// <summary>
        /// Always true in this stub, unlike Revit, where it turns false once the event arguments
        /// are no longer valid.
        /// </summary>
        public bool IsValidObject => true;
    }

    public partial class RevitAPIPreEventArgs : RevitAPIEventArgs
    {
        /// <summary>
        /// Settable and true by default here, unlike Revit, where it is read-only and Revit sets it
        /// for each event.
        /// </summary>
        public bool Cancellable { get; set; } = true;
        public bool IsCancelled() => _cancelled;
        /// <summary>
        /// Sets the flag even when Cancellable is false, unlike Revit, which throws an
        /// InvalidOperationException when an event that cannot be cancelled is cancelled.
        /// </summary>
        public void Cancel() { _cancelled = true; }
        private bool _cancelled;
    }

    public partial class RevitAPIPostEventArgs : RevitAPIEventArgs
    {
        /// <summary>
        /// Settable here and Succeeded unless a caller changes it, unlike Revit, where it is
        /// read-only and reports how the operation ended.
        /// </summary>
        public RevitAPIEventStatus Status { get; set; } = RevitAPIEventStatus.Succeeded;
    }

    public partial class ApplicationInitializedEventArgs : RevitAPIEventArgs { }

    public partial class DocumentChangedEventArgs : RevitAPIEventArgs
    {
        private readonly ICollection<ElementId> _added, _modified, _deleted;
        private readonly IList<string> _names;
        public DocumentChangedEventArgs(Document document, ICollection<ElementId> added, ICollection<ElementId> modified, ICollection<ElementId> deleted, IList<string> transactionNames)
        {
            _document = document; _added = added; _modified = modified; _deleted = deleted; _names = transactionNames;
        }
        private readonly Document _document;
        public Document GetDocument() => _document;
        public ICollection<ElementId> GetAddedElementIds() => _added.ToList();
        public ICollection<ElementId> GetModifiedElementIds() => _modified.ToList();
        public ICollection<ElementId> GetDeletedElementIds() => _deleted.ToList();
        public ICollection<ElementId> GetAddedElementIds(ElementFilter filter) => _added.Where(id => filter.PassesFilter(_document, id)).ToList();
        public ICollection<ElementId> GetModifiedElementIds(ElementFilter filter) => _modified.Where(id => filter.PassesFilter(_document, id)).ToList();
        public IList<string> GetTransactionNames() => _names.ToList();
        public UndoOperation Operation { get; set; } = UndoOperation.TransactionCommitted;
    }

    public enum UndoOperation { TransactionCommitted, TransactionUndone, TransactionRedone, TransactionGroupRolledBack }

    public partial class DocumentEventArgs : RevitAPIEventArgs
    {
        public DocumentEventArgs(Document document) { Document = document; }
        public Document Document { get; }
    }

    public partial class DocumentOpeningEventArgs : RevitAPIPreEventArgs
    {
        public DocumentOpeningEventArgs(string pathName) { PathName = pathName; }
        public string PathName { get; }
        public DocumentType DocumentType { get; set; } = DocumentType.Project;
    }

    public enum DocumentType { Project, Family, Template, IFC, BuildingComponent, Other }

    public partial class DocumentOpenedEventArgs : RevitAPIPostEventArgs
    {
        public DocumentOpenedEventArgs(Document document) { Document = document; }
        public Document Document { get; }
    }

    public partial class DocumentClosingEventArgs : RevitAPIPreEventArgs
    {
        public DocumentClosingEventArgs(Document document) { Document = document; }
        public Document Document { get; }
        /// <summary>
        /// Here the hash code of the Document object, or 0 when there is none, unlike Revit, where
        /// it is the id of the document being closed.
        /// </summary>
        public int DocumentId => Document?.GetHashCode() ?? 0;
    }

    public partial class DocumentCreatedEventArgs : RevitAPIPostEventArgs
    {
        public DocumentCreatedEventArgs(Document document) { Document = document; }
        public Document Document { get; }
    }

    public partial class DocumentSavingEventArgs : RevitAPIPreEventArgs
    {
        public DocumentSavingEventArgs(Document document) { Document = document; }
        public Document Document { get; }
    }

    public partial class DocumentSavedEventArgs : RevitAPIPostEventArgs
    {
        public DocumentSavedEventArgs(Document document) { Document = document; }
        public Document Document { get; }
    }

    public partial class DocumentSavingAsEventArgs : RevitAPIPreEventArgs
    {
        public DocumentSavingAsEventArgs(Document document, string pathName) { Document = document; PathName = pathName; }
        public Document Document { get; }
        public string PathName { get; }
    }

    public partial class DocumentSavedAsEventArgs : RevitAPIPostEventArgs
    {
        public DocumentSavedAsEventArgs(Document document, string pathName) { Document = document; PathName = pathName; }
        public Document Document { get; }
        public string PathName { get; }
    }

    public partial class DocumentSynchronizingWithCentralEventArgs : RevitAPIPreEventArgs
    {
        public DocumentSynchronizingWithCentralEventArgs(Document document) { Document = document; }
        public Document Document { get; }
    }

    public partial class DocumentSynchronizedWithCentralEventArgs : RevitAPIPostEventArgs
    {
        public DocumentSynchronizedWithCentralEventArgs(Document document) { Document = document; }
        public Document Document { get; }
    }

    public partial class DocumentReloadingLatestEventArgs : RevitAPIPreEventArgs
    {
        public DocumentReloadingLatestEventArgs(Document document) { Document = document; }
        public Document Document { get; }
    }

    public partial class DocumentReloadedLatestEventArgs : RevitAPIPostEventArgs
    {
        public DocumentReloadedLatestEventArgs(Document document) { Document = document; }
        public Document Document { get; }
    }

    public partial class DocumentPrintingEventArgs : RevitAPIPreEventArgs
    {
        public DocumentPrintingEventArgs(Document document) { Document = document; }
        public Document Document { get; }
    }

    public partial class DocumentPrintedEventArgs : RevitAPIPostEventArgs
    {
        public DocumentPrintedEventArgs(Document document) { Document = document; }
        public Document Document { get; }
    }

    public partial class FileExportingEventArgs : RevitAPIPreEventArgs
    {
        public FileExportingEventArgs(Document document, string path) { Document = document; Path = path; }
        public Document Document { get; }
        public string Path { get; }
        public string Format { get; set; } = string.Empty;
    }

    public partial class FileExportedEventArgs : RevitAPIPostEventArgs
    {
        public FileExportedEventArgs(Document document, string path) { Document = document; Path = path; }
        public Document Document { get; }
        public string Path { get; }
        public string Format { get; set; } = string.Empty;
    }

    public partial class FailuresProcessingEventArgs : RevitAPIPreEventArgs
    {
        public FailuresProcessingEventArgs(FailuresAccessor accessor) { _accessor = accessor; }
        private readonly FailuresAccessor _accessor;
        public FailuresAccessor GetFailuresAccessor() => _accessor;
        public FailureProcessingResult ProcessingResult { get; private set; } = FailureProcessingResult.Continue;
        public void SetProcessingResult(FailureProcessingResult result) { ProcessingResult = result; }
        public FailureProcessingResult GetProcessingResult() => ProcessingResult;
    }
}
