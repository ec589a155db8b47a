// Stand-in for Autodesk RevitAPI (host program, not served by any registry): the application
// objects. Events can be raised by a caller (a test or the start example) through the Raise methods.
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;

namespace Autodesk.Revit.ApplicationServices
{
    public enum LanguageType { Unknown = -1, English_USA = 0, German = 1, Spanish, French, Italian, Dutch, Chinese_Simplified, Chinese_Traditional, Japanese, Korean, Russian, Czech, Polish, Hungarian, Brazilian_Portuguese, English_GB }
    public enum ProductType { Unknown, Revit, MEP, Architecture, Structure, LT }

    public partial class Application : IDisposable
    {
        private readonly List<Document> _documents = new List<Document>();

        /// <summary>
        /// These version values are settable here with fixed defaults, and
        /// ControlledApplication.VersionNumber can write through to them; in Revit they are
        /// read-only and report the running product.
        /// </summary>
        public string VersionNumber { get; set; } = "2024";
        public string VersionName { get; set; } = "Autodesk Revit 2024";
        public string VersionBuild { get; set; } = "24.0.0.0";
        public string SubVersionNumber { get; set; } = "2024.0";
        public ProductType Product { get; set; } = ProductType.Revit;
        public LanguageType Language { get; set; } = LanguageType.English_USA;
        public string Username { get; set; } = Environment.UserName;
        public string LoginUserId { get; set; } = string.Empty;
        public string SharedParametersFilename { get; set; } = string.Empty;
        public AddInId ActiveAddInId { get; set; }
        /// <summary>
        /// Always true in this stub; in Revit, IsValidObject turns false once the object has been
        /// invalidated.
        /// </summary>
        public bool IsValidObject => true;

        public DocumentSet Documents { get { var set = new DocumentSet(); foreach (var d in _documents) set.Insert(d); return set; } }
        internal void AddDocument(Document document) { if (!_documents.Contains(document)) _documents.Add(document); }
        internal void RemoveDocument(Document document) { _documents.Remove(document); }

        public event EventHandler<DocumentChangedEventArgs> DocumentChanged;
        public event EventHandler<DocumentOpenedEventArgs> DocumentOpened;
        public event EventHandler<DocumentClosingEventArgs> DocumentClosing;
        public event EventHandler<DocumentCreatedEventArgs> DocumentCreated;
        public event EventHandler<DocumentSavingEventArgs> DocumentSaving;
        public event EventHandler<DocumentSavedEventArgs> DocumentSaved;

        internal void RaiseDocumentChanged(DocumentChangedEventArgs args)
        {
            DocumentChanged?.Invoke(this, args);
            Controlled?.RaiseDocumentChanged(args);
        }

        /// <summary>Stand-in only: the controlled application that shares this application's documents.</summary>
        public ControlledApplication Controlled { get; set; }

        public void Dispose() { }
    }

    public partial class ControlledApplication
    {
        public ControlledApplication() { }
        /// <summary>
        /// Revit offers no public constructor for ControlledApplication. Here one can be made
        /// directly, and when given an application it sets itself as that application's Controlled,
        /// so a changed document reaches both.
        /// </summary>
        public ControlledApplication(Application application) { Application = application; if (application != null) application.Controlled = this; }

        /// <summary>Stand-in only: the application behind this controlled application.</summary>
        public Application Application { get; }
        public string VersionNumber { get => Application?.VersionNumber ?? _version; set { if (Application != null) Application.VersionNumber = value; else _version = value; } }
        private string _version = "2024";
        public string VersionName => Application?.VersionName ?? "Autodesk Revit " + VersionNumber;
        public string VersionBuild => Application?.VersionBuild ?? "24.0.0.0";
        public string SubVersionNumber => Application?.SubVersionNumber ?? VersionNumber;
        public ProductType Product => Application?.Product ?? ProductType.Revit;
        public LanguageType Language => Application?.Language ?? LanguageType.English_USA;

        public event EventHandler<ApplicationInitializedEventArgs> ApplicationInitialized;
        public event EventHandler<DocumentChangedEventArgs> DocumentChanged;
        public event EventHandler<DocumentOpeningEventArgs> DocumentOpening;
        public event EventHandler<DocumentOpenedEventArgs> DocumentOpened;
        public event EventHandler<DocumentClosingEventArgs> DocumentClosing;
        public event EventHandler<DocumentCreatedEventArgs> DocumentCreated;
        public event EventHandler<DocumentSavingEventArgs> DocumentSaving;
        public event EventHandler<DocumentSavedEventArgs> DocumentSaved;
        public event EventHandler<DocumentSavingAsEventArgs> DocumentSavingAs;
        public event EventHandler<DocumentSavedAsEventArgs> DocumentSavedAs;
        public event EventHandler<DocumentSynchronizingWithCentralEventArgs> DocumentSynchronizingWithCentral;
        public event EventHandler<DocumentSynchronizedWithCentralEventArgs> DocumentSynchronizedWithCentral;
        public event EventHandler<DocumentReloadingLatestEventArgs> DocumentReloadingLatest;
        public event EventHandler<DocumentReloadedLatestEventArgs> DocumentReloadedLatest;
        public event EventHandler<DocumentPrintingEventArgs> DocumentPrinting;
        public event EventHandler<DocumentPrintedEventArgs> DocumentPrinted;
        public event EventHandler<FileExportingEventArgs> FileExporting;
        public event EventHandler<FileExportedEventArgs> FileExported;
        public event EventHandler<FailuresProcessingEventArgs> FailuresProcessing;

        internal void RaiseDocumentChanged(DocumentChangedEventArgs args) => DocumentChanged?.Invoke(this, args);
        public void RaiseApplicationInitialized() => ApplicationInitialized?.Invoke(this, new ApplicationInitializedEventArgs());
    }

    public partial class DocumentSet : System.Collections.IEnumerable
    {
        private readonly List<Document> _items = new List<Document>();
        public int Size => _items.Count;
        public bool IsEmpty => _items.Count == 0;
        /// <summary>
        /// Insert returns nothing here and adds the same document again on each call; Revit's
        /// DocumentSet.Insert returns a bool telling whether the document was inserted.
        /// </summary>
        public void Insert(Document document) => _items.Add(document);
        public System.Collections.IEnumerator GetEnumerator() => _items.GetEnumerator();
    }
}

namespace Autodesk.Revit.DB
{
    public partial class AddInId
    {
        public AddInId(Guid guid) { Guid = guid; }
        public Guid Guid { get; }
        public Guid GetGUID() => Guid;
    }
}
