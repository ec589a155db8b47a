// Stand-in for Autodesk RevitAPI (host program, not served by any registry): family instances,
// symbols, the family manager of a family document and its size tables. Size tables are kept as
// the CSV text that was imported; export writes that text back out.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public enum FamilyInstanceReferenceType { CenterLeftRight, CenterFrontBack, CenterElevation, Left, Right, Front, Back, Bottom, Top, StrongReference, WeakReference, NotAReference }

    public partial class FamilyInstance
    {
        internal List<ElementId> _subComponentIds = new List<ElementId>();
        private readonly Dictionary<FamilyInstanceReferenceType, List<Reference>> _references = new Dictionary<FamilyInstanceReferenceType, List<Reference>>();
        public Element SuperComponent { get; set; }
        public ICollection<ElementId> GetSubComponentIds() => _subComponentIds.ToList();
        /// <summary>Stand-in only: nests a shared component inside this instance.</summary>
        public void AddSubComponent(FamilyInstance child) { _subComponentIds.Add(child.Id); child.SuperComponent = this; }
        public IList<Reference> GetReferences(FamilyInstanceReferenceType referenceType) =>
            _references.TryGetValue(referenceType, out var list) ? list.ToList() : new List<Reference>();
        /// <summary>Stand-in only: a reference plane of the family, as the family defines it.</summary>
        public void AddReference(FamilyInstanceReferenceType referenceType, Reference reference)
        {
            if (!_references.TryGetValue(referenceType, out var list)) _references[referenceType] = list = new List<Reference>();
            list.Add(reference);
        }
    }

    public partial class FamilyParameter
    {
        public FamilyParameter(Definition definition, StorageType storageType) { Definition = definition; StorageType = storageType; }
        public Definition Definition { get; }
        public StorageType StorageType { get; }
        public bool IsReadOnly { get; set; }
        public bool IsReporting { get; set; }
        public string Formula { get; set; }
        public ElementId Id { get; set; } = ElementId.InvalidElementId;
    }

    public partial class FamilyType
    {
        internal readonly Dictionary<FamilyParameter, object> Values = new Dictionary<FamilyParameter, object>();
        public FamilyType(string name) { Name = name; }
        public string Name { get; }
        public double? AsDouble(FamilyParameter parameter) => Values.TryGetValue(parameter, out var v) && v is double d ? d : (double?)null;
        public string AsString(FamilyParameter parameter) => Values.TryGetValue(parameter, out var v) ? v as string : null;
        public bool HasValue(FamilyParameter parameter) => Values.ContainsKey(parameter);
    }

    public partial class FamilyParameterSet : System.Collections.IEnumerable
    {
        private readonly List<FamilyParameter> _items;
        internal FamilyParameterSet(List<FamilyParameter> items) { _items = items.ToList(); }
        public int Size => _items.Count;
        public System.Collections.IEnumerator GetEnumerator() => _items.GetEnumerator();
    }

    public partial class FamilyManager
    {
        private readonly Document _document;
        private readonly List<FamilyParameter> _parameters = new List<FamilyParameter>();
        internal FamilyManager(Document document) { _document = document; }
        public FamilyParameterSet Parameters => new FamilyParameterSet(_parameters);
        public FamilyType CurrentType { get; set; }
        /// <summary>Stand-in only: adds a family parameter (what AddParameter does in Revit).</summary>
        public FamilyParameter AddParameter(string name, StorageType storageType)
        {
            var p = new FamilyParameter(new InternalDefinition(name), storageType);
            _parameters.Add(p);
            return p;
        }
        public void Set(FamilyParameter parameter, double value)
        {
            _document.RequireTransaction();
            if (CurrentType == null || parameter.IsReadOnly || parameter.IsReporting || !string.IsNullOrEmpty(parameter.Formula)) throw new Exceptions.InvalidOperationException("The parameter cannot be set.");
            var type = CurrentType;
            var had = type.Values.TryGetValue(parameter, out var previous);
            type.Values[parameter] = value;
            _document.UndoActions.Add(() => { if (had) type.Values[parameter] = previous; else type.Values.Remove(parameter); });
            SetHistory.Add((parameter, value));
        }
        /// <summary>Stand-in only: every value Set wrote, in order.</summary>
        public List<(FamilyParameter Parameter, double Value)> SetHistory { get; } = new List<(FamilyParameter, double)>();
    }

    public partial class Document
    {
        private FamilyManager _familyManager;
        public FamilyManager FamilyManager => IsFamilyDocument ? _familyManager ??= new FamilyManager(this) : null;
        /// <summary>Stand-in only: the size tables of the family, name to CSV text.</summary>
        internal Dictionary<string, string> SizeTables { get; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        internal bool HasSizeTableManager { get; set; }
    }

    public enum FamilySizeTableErrorType { Undefined, InvalidFile, UnsupportedType, ColumnDefinitionsNotFound, DuplicateColumnNames, ImportFileAccessDenied }

    public partial class FamilySizeTableErrorInfo : IDisposable
    {
        public FamilySizeTableErrorType FamilySizeTableErrorType { get; internal set; } = FamilySizeTableErrorType.Undefined;
        public string FilePath { get; internal set; } = string.Empty;
        public string InvalidHeaderText { get; internal set; } = string.Empty;
        public override string ToString() => $"{FamilySizeTableErrorType}: {FilePath} {InvalidHeaderText}".Trim();
        public void Dispose() { }
    }

    public partial class FamilySizeTableManager
    {
        private readonly Document _document;
        private FamilySizeTableManager(Document document) { _document = document; }
        /// <summary>
        /// This is always true in this stub, unlike Revit, where the object stops being valid once
        /// it is disposed or its document is closed.
        /// </summary>
        public bool IsValidObject => true;
        public IList<string> GetAllSizeTableNames() => _document.SizeTables.Keys.OrderBy(k => k, StringComparer.OrdinalIgnoreCase).ToList();

        public static bool CreateFamilySizeTableManager(Document document, ElementId familyId)
        {
            document.RequireTransaction();
            if (!document.IsFamilyDocument || document.OwnerFamily?.Id != familyId) return false;
            if (!document.HasSizeTableManager) document.UndoActions.Add(() => document.HasSizeTableManager = false);
            document.HasSizeTableManager = true;
            return true;
        }

        public static FamilySizeTableManager GetFamilySizeTableManager(Document document, ElementId familyId) =>
            document.HasSizeTableManager && document.OwnerFamily?.Id == familyId ? new FamilySizeTableManager(document) : null;

        public bool ExportSizeTable(string tableName, string filePath)
        {
            if (!_document.SizeTables.TryGetValue(tableName, out var text)) return false;
            File.WriteAllText(filePath, text);
            return true;
        }

        /// <summary>The table takes the file's name; a file without a header row is rejected, as Revit rejects a file without column definitions.</summary>
        public bool ImportSizeTable(Document document, string filePath, FamilySizeTableErrorInfo errorInfo)
        {
            document.RequireTransaction();
            errorInfo.FilePath = filePath;
            string text;
            try { text = File.ReadAllText(filePath); }
            catch (IOException) { errorInfo.FamilySizeTableErrorType = FamilySizeTableErrorType.ImportFileAccessDenied; return false; }
            catch (UnauthorizedAccessException) { errorInfo.FamilySizeTableErrorType = FamilySizeTableErrorType.ImportFileAccessDenied; return false; }
            // This stub only checks that the first line is not blank, unlike Revit, which also
            // checks each column definition in the header and reports errors such as
            // DuplicateColumnNames or UnsupportedType.
            var header = text.Split('\n').FirstOrDefault()?.Trim();
            if (string.IsNullOrEmpty(header))
            {
                errorInfo.FamilySizeTableErrorType = FamilySizeTableErrorType.ColumnDefinitionsNotFound;
                return false;
            }
            var name = Path.GetFileNameWithoutExtension(filePath);
            var had = document.SizeTables.TryGetValue(name, out var previous);
            document.SizeTables[name] = text;
            document.UndoActions.Add(() => { if (had) document.SizeTables[name] = previous; else document.SizeTables.Remove(name); });
            return true;
        }
    }
}
