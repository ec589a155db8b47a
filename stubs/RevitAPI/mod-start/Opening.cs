// Stand-in for Autodesk RevitAPI (host program, not served by any registry): model paths (local
// and cloud), open options with workset configuration and detach, basic file info, worksets of a
// file, local copies and transmission data of links, and link types. What a file "contains"
// (worksharing, worksets, links) is registered by a caller under the file's path.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public enum DetachFromCentralOption { DoNotDetach, DetachAndPreserveWorksets, DetachAndDiscardWorksets, ClearTransmittedSaveAsNewCentral }
    public enum WorksetConfigurationOption { OpenAllWorksets, CloseAllWorksets, OpenLastViewed }
    public enum ExternalFileReferenceType { CADLink, DWFMarkup, Decal, RevitLink, KeynoteTable, AssemblyCodeTable }
    public enum LinkedFileStatus { Invalid, Loaded, NotFound, NotLoaded, InClosedWorkset, LocallyUnloaded, Imported, Unloaded }
    public enum LinkLoadResultType { LinkLoaded, LinkNotFound, LinkNotLoaded, LinkOpenedByOtherUser, SameModelAsHost, ModelTooNew, LinkWasUnloaded }

    public partial class ModelPath
    {
        /// <summary>A local or server path; cloud paths come from ModelPathUtils.ConvertCloudGUIDsToCloudPath.</summary>
        internal ModelPath(string userVisiblePath) { UserVisiblePath = userVisiblePath; }
        internal string UserVisiblePath { get; }
        public override bool Equals(object obj) => obj is ModelPath other && string.Equals(ModelPathUtils.ConvertModelPathToUserVisiblePath(other), ModelPathUtils.ConvertModelPathToUserVisiblePath(this), StringComparison.OrdinalIgnoreCase);
        public override int GetHashCode() => ModelPathUtils.ConvertModelPathToUserVisiblePath(this).ToUpperInvariant().GetHashCode();
    }

    public partial class FilePath : ModelPath
    {
        public FilePath(string path) : base(path) { }
    }

    public static partial class ModelPathUtils
    {
        public static ModelPath ConvertUserVisiblePathToModelPath(string path) => new FilePath(path);
        public static string ConvertModelPathToUserVisiblePath(ModelPath path) =>
            path == null ? string.Empty
            : path.CloudPath ? "Autodesk Docs://" + path.GetProjectGUID().ToString("D") + "/" + path.GetModelGUID().ToString("D")
            : path.UserVisiblePath ?? string.Empty;
    }

    public partial class Document
    {
        public string CentralModelPath { get; set; }
        public ModelPath GetWorksharingCentralModelPath() => IsWorkshared ? ModelPathUtils.ConvertUserVisiblePathToModelPath(CentralModelPath ?? PathName) : null;
    }

    public partial class WorksetConfiguration
    {
        private readonly HashSet<WorksetId> _open = new HashSet<WorksetId>();
        public WorksetConfiguration() : this(WorksetConfigurationOption.OpenAllWorksets) { }
        public WorksetConfiguration(WorksetConfigurationOption option) { Option = option; }
        public WorksetConfigurationOption Option { get; }
        public void Open(IList<WorksetId> worksetIds) { foreach (var id in worksetIds) _open.Add(id); }
        public void Close(IList<WorksetId> worksetIds) { foreach (var id in worksetIds) _open.Remove(id); }
    }

    public partial class OpenOptions
    {
        private WorksetConfiguration _worksets = new WorksetConfiguration();
        public bool Audit { get; set; }
        public DetachFromCentralOption DetachFromCentralOption { get; set; }
        public void SetOpenWorksetsConfiguration(WorksetConfiguration configuration) { _worksets = configuration; }
    }

    /// <summary>What a Revit file on disk holds, as a caller registers it for the stand-in.</summary>
    public partial class StoredModel
    {
        public static Dictionary<string, StoredModel> Files { get; } = new Dictionary<string, StoredModel>(StringComparer.OrdinalIgnoreCase);
        public static StoredModel Find(string path) => path != null && Files.TryGetValue(path, out var model) ? model : null;

        public bool IsWorkshared { get; set; }
        public bool IsCentral { get; set; }
        public string CentralPath { get; set; } = string.Empty;
        public string Format { get; set; } = "2024";
        public List<WorksetPreview> Worksets { get; } = new List<WorksetPreview>();
        public TransmissionData TransmissionData { get; set; }
    }

    public partial class BasicFileInfo : IDisposable
    {
        public bool IsWorkshared { get; private set; }
        public bool IsCentral { get; private set; }
        public string CentralPath { get; private set; }
        public string Format { get; private set; }
        /// <summary>
        /// Revit reads these values from the file itself. Here the file only has to exist; the
        /// values are copied from what a caller registered in StoredModel.Files, so an unregistered
        /// file reports a new StoredModel's defaults: not workshared, not central, empty central
        /// path.
        /// </summary>
        public static BasicFileInfo Extract(string file)
        {
            if (!File.Exists(file)) throw new Exceptions.ArgumentException("The file does not exist.");
            var model = StoredModel.Find(file) ?? new StoredModel();
            return new BasicFileInfo { IsWorkshared = model.IsWorkshared, IsCentral = model.IsCentral, CentralPath = model.CentralPath, Format = model.Format };
        }
        public void Dispose() { }
    }

    public partial class WorksetPreview
    {
        public WorksetPreview(WorksetId id, string name, string owner) { Id = id; Name = name; Owner = owner; }
        public WorksetId Id { get; }
        public string Name { get; }
        public string Owner { get; }
    }

    public static partial class WorksharingUtils
    {
        /// <summary>
        /// The worksets come from the path's registration, not from the file, and a path with no
        /// registration throws.
        /// </summary>
        public static IList<WorksetPreview> GetUserWorksetInfo(ModelPath path) =>
            (StoredModel.Find(ModelPathUtils.ConvertModelPathToUserVisiblePath(path)) ?? throw new Exceptions.ArgumentException("The model is not workshared.")).Worksets.ToList();

        public static void CreateNewLocal(ModelPath sourcePath, ModelPath targetPath)
        {
            var source = ModelPathUtils.ConvertModelPathToUserVisiblePath(sourcePath);
            var target = ModelPathUtils.ConvertModelPathToUserVisiblePath(targetPath);
            var central = StoredModel.Find(source);
            if (central == null || !central.IsCentral) throw new Exceptions.ArgumentException("The source is no central model.");
            // The file is copied as is, and a new registration marks the target as a workshared
            // local of the source with the central's format, worksets and transmission data. The
            // worksets list is copied, but the TransmissionData object is shared.
            File.Copy(source, target, true);
            var local = new StoredModel { IsWorkshared = true, IsCentral = false, CentralPath = source, Format = central.Format, TransmissionData = central.TransmissionData };
            local.Worksets.AddRange(central.Worksets);
            StoredModel.Files[target] = local;
        }
    }

    public partial class ExternalFileReference
    {
        public ExternalFileReference(ExternalFileReferenceType type, ModelPath path, LinkedFileStatus status) { ExternalFileReferenceType = type; Path = path; Status = status; }
        public ExternalFileReferenceType ExternalFileReferenceType { get; }
        internal ModelPath Path { get; }
        internal LinkedFileStatus Status { get; }
        public ModelPath GetAbsolutePath() => Path;
        public ModelPath GetPath() => Path;
        public LinkedFileStatus GetLinkedFileStatus() => Status;
    }

    public partial class TransmissionData
    {
        private readonly Dictionary<ElementId, ExternalFileReference> _references = new Dictionary<ElementId, ExternalFileReference>();
        public void Add(ElementId id, ExternalFileReference reference) => _references[id] = reference;
        public ICollection<ElementId> GetAllExternalFileReferenceIds() => _references.Keys.ToList();
        public ExternalFileReference GetLastSavedReferenceData(ElementId id) => _references[id];
        public static TransmissionData ReadTransmissionData(ModelPath path) =>
            StoredModel.Find(ModelPathUtils.ConvertModelPathToUserVisiblePath(path))?.TransmissionData;
    }

    public static partial class ExternalFileUtils
    {
        public static bool IsExternalFileReference(Document document, ElementId id) => document.GetElement(id) is RevitLinkType type && type.Reference != null;
        public static ExternalFileReference GetExternalFileReference(Document document, ElementId id) =>
            (document.GetElement(id) as RevitLinkType)?.Reference ?? throw new Exceptions.ArgumentException("The element is no external file reference.");
    }

    public partial class LinkLoadResult
    {
        internal LinkLoadResult(LinkLoadResultType result) { LoadResult = result; }
        public LinkLoadResultType LoadResult { get; }
        public static bool IsCodeSuccess(LinkLoadResultType result) => result == LinkLoadResultType.LinkLoaded;
    }

    public partial class RevitLinkType : ElementType
    {
        public ExternalFileReference Reference { get; set; }
        public bool IsNestedLink { get; set; }
        public LinkLoadResult Load()
        {
            // Only the referenced file's existence is tested before Loaded is set. Unlike Revit,
            // nothing of the link is read, and a missing reference or file gives LinkNotFound.
            var found = Reference != null && File.Exists(ModelPathUtils.ConvertModelPathToUserVisiblePath(Reference.GetAbsolutePath()));
            if (found) Loaded = true;
            return new LinkLoadResult(found ? LinkLoadResultType.LinkLoaded : LinkLoadResultType.LinkNotFound);
        }
        /// <summary>
        /// The callback is ignored and only Loaded is cleared. Revit asks the callback what to do
        /// with changed shared coordinates.
        /// </summary>
        public void Unload(ISaveSharedCoordinatesCallback callback) { Loaded = false; }
        public void UnloadLocally(ISaveSharedCoordinatesCallback callback) { Loaded = false; }
    }

    public partial interface ISaveSharedCoordinatesCallback { }
}
