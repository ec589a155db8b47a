// Stand-in for Autodesk RevitAPI (host program, not served by any registry): transactions.
// Starting makes the document modifiable; commit raises DocumentChanged with what changed.
using System;
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    public partial class Transaction : IDisposable
    {
        private TransactionStatus _status = TransactionStatus.Uninitialized;

        public Transaction(Document document) : this(document, string.Empty) { }
        public Transaction(Document document, string name) { Document = document; Name = name; }

        public Document Document { get; }
        public string Name { get; private set; }
        public bool IsValidObject => true;
        public FailureHandlingOptions FailureHandlingOptions { get; private set; } = new FailureHandlingOptions();

        public TransactionStatus Start() => Start(Name);
        /// <summary>
        /// An empty name is accepted here, unlike Revit, whose Start throws when the transaction
        /// has no name.
        /// </summary>
        public TransactionStatus Start(string name)
        {
            if (Document.ActiveTransaction != null) throw new Exceptions.InvalidOperationException("A transaction is already active in the document.");
            if (Document.IsReadOnly || Document.IsLinked) throw new Exceptions.InvalidOperationException("The document is read-only.");
            Name = name;
            Document.ActiveTransaction = this;
            _status = TransactionStatus.Started;
            return _status;
        }

        public TransactionStatus Commit() => Commit(FailureHandlingOptions);
        /// <summary>
        /// The options argument is ignored and no failures preprocessor runs, unlike Revit, which
        /// handles failures at commit according to these options.
        /// </summary>
        public TransactionStatus Commit(FailureHandlingOptions options)
        {
            if (_status != TransactionStatus.Started) throw new Exceptions.InvalidOperationException("The transaction has not been started.");
            Document.ActiveTransaction = null;
            _status = TransactionStatus.Committed;
            var added = new List<ElementId>(Document.Added); var modified = new List<ElementId>(Document.Modified); var deleted = new List<ElementId>(Document.Deleted);
            Document.Added.Clear(); Document.Modified.Clear(); Document.Deleted.Clear(); Document.DeletedElements.Clear(); Document.UndoActions.Clear();
            if (added.Count + modified.Count + deleted.Count > 0) Document.IsModified = true;
            Document.Application?.RaiseDocumentChanged(new Events.DocumentChangedEventArgs(Document, added, modified, deleted, new[] { Name }));
            return _status;
        }

        public TransactionStatus RollBack() => RollBack(FailureHandlingOptions);
        public TransactionStatus RollBack(FailureHandlingOptions options)
        {
            if (_status != TransactionStatus.Started) throw new Exceptions.InvalidOperationException("The transaction has not been started.");
            Document.ActiveTransaction = null;
            foreach (var id in Document.Added) Document.RemoveAdded(id);
            Document.RestoreDeleted();
            for (var i = Document.UndoActions.Count - 1; i >= 0; i--) Document.UndoActions[i]();
            Document.UndoActions.Clear();
            Document.Added.Clear(); Document.Modified.Clear(); Document.Deleted.Clear();
            _status = TransactionStatus.RolledBack;
            return _status;
        }

        public TransactionStatus GetStatus() => _status;
        public bool HasStarted() => _status == TransactionStatus.Started;
        public string GetName() => Name;
        public void SetName(string name) { Name = name; }
        public FailureHandlingOptions GetFailureHandlingOptions() => FailureHandlingOptions;
        public void SetFailureHandlingOptions(FailureHandlingOptions options) { FailureHandlingOptions = options; }

        public void Dispose()
        {
            if (_status == TransactionStatus.Started) RollBack();
        }
    }

    public partial class SubTransaction : IDisposable
    {
        public SubTransaction(Document document) { Document = document; }
        public Document Document { get; }
        private TransactionStatus _status = TransactionStatus.Uninitialized;
        public TransactionStatus Start() { Document.RequireTransaction(); return _status = TransactionStatus.Started; }
        public TransactionStatus Commit() => _status = TransactionStatus.Committed;
        /// <summary>
        /// Only the status changes, unlike Revit, where rolling back a subtransaction undoes the
        /// changes made since it started.
        /// </summary>
        public TransactionStatus RollBack() => _status = TransactionStatus.RolledBack;
        public bool HasStarted() => _status == TransactionStatus.Started;
        public void Dispose() { }
    }

    public partial class TransactionGroup : IDisposable
    {
        private TransactionStatus _status = TransactionStatus.Uninitialized;
        public TransactionGroup(Document document) : this(document, string.Empty) { }
        public TransactionGroup(Document document, string name) { Document = document; Name = name; }
        public Document Document { get; }
        public string Name { get; }
        public TransactionStatus Start() => _status = TransactionStatus.Started;
        /// <summary>
        /// The name is ignored, and a group here only tracks its status, unlike Revit, where
        /// RollBack undoes the group's transactions and Assimilate merges them into one undo item.
        /// </summary>
        public TransactionStatus Start(string name) => Start();
        public TransactionStatus Commit() => _status = TransactionStatus.Committed;
        public TransactionStatus Assimilate() => _status = TransactionStatus.Committed;
        public TransactionStatus RollBack() => _status = TransactionStatus.RolledBack;
        public bool HasStarted() => _status == TransactionStatus.Started;
        public TransactionStatus GetStatus() => _status;
        public void Dispose() { }
    }

    public partial class FailureHandlingOptions
    {
        public IFailuresPreprocessor Preprocessor { get; private set; }
        public bool ClearAfterRollback { get; private set; }
        public bool DelayedMiniWarnings { get; private set; }
        public FailureHandlingOptions SetFailuresPreprocessor(IFailuresPreprocessor preprocessor) { Preprocessor = preprocessor; return this; }
        public FailureHandlingOptions SetClearAfterRollback(bool value) { ClearAfterRollback = value; return this; }
        /// <summary>
        /// The value is ignored and not stored, unlike Revit, which keeps it as the forced modal
        /// handling option.
        /// </summary>
        public FailureHandlingOptions SetForcedModalHandling(bool value) { return this; }
    }

    public partial interface IFailuresPreprocessor
    {
        FailureProcessingResult PreprocessFailures(FailuresAccessor failuresAccessor);
    }

    public enum FailureProcessingResult { Continue, ProceedWithCommit, ProceedWithRollBack, WaitForUserInput }

    public partial class FailuresAccessor
    {
        public FailuresAccessor(Document document) { Document = document; }
        public Document GetDocument() => Document;
        public Document Document { get; }
    }

    public partial class Document
    {
        internal void RemoveAdded(ElementId id) => ForgetElement(id);
    }
}
