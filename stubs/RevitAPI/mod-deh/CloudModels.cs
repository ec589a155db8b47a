// Stand-in for Autodesk RevitAPI (host program, not served by any registry): cloud model paths and
// the download of a saved cloud version. The "cloud" keeps, per model and version, a file a caller
// gives it; a download copies that file to the path asked for.
using System;
using System.Collections.Generic;
using System.IO;

namespace Autodesk.Revit.DB
{
    public partial class ModelPath
    {
        private readonly Guid _projectGuid;
        private readonly Guid _modelGuid;

        internal ModelPath(string region, Guid projectGuid, Guid modelGuid)
        {
            Region = region; _projectGuid = projectGuid; _modelGuid = modelGuid; CloudPath = true;
        }

        public bool CloudPath { get; }
        public string Region { get; }
        public bool Empty => false;
        public Guid GetProjectGUID() => _projectGuid;
        public Guid GetModelGUID() => _modelGuid;
    }

    public static partial class ModelPathUtils
    {
        public static ModelPath ConvertCloudGUIDsToCloudPath(string region, Guid projectGuid, Guid modelGuid) => new ModelPath(region, projectGuid, modelGuid);
    }

    public partial class Document
    {
        private ModelPath _cloudModelPath;

        /// <summary>Stand-in only: places the document in the cloud under this path.</summary>
        public void SetCloudModelPath(ModelPath path) { _cloudModelPath = path; IsModelInCloud = path != null; }

        public ModelPath GetCloudModelPath()
        {
            if (_cloudModelPath == null) throw new Exceptions.InvalidOperationException("The document is not a cloud model.");
            return _cloudModelPath;
        }
    }
}

namespace Autodesk.Revit
{
    public enum RelatedFileType { CloudSharedLocal, CloudLocal }

    /// <summary>Internal in Revit; the add-in reaches CreateFileFromCloudVersion by reflection.</summary>
    public static class RelatedFileUtils
    {
        private static readonly Dictionary<(Guid, int), string> CloudVersions = new Dictionary<(Guid, int), string>();

        /// <summary>Stand-in only: the file the cloud holds for this version of the model.</summary>
        public static void AddCloudVersion(DB.ModelPath cloudPath, int version, string file)
        {
            lock (CloudVersions) CloudVersions[(cloudPath.GetModelGUID(), version)] = file;
        }

        internal static void CreateFileFromCloudVersion(DB.ModelPath cloudPath, int version, string filePath, RelatedFileType fileType)
        {
            string source;
            lock (CloudVersions)
                if (!CloudVersions.TryGetValue((cloudPath.GetModelGUID(), version), out source))
                    throw new Exceptions.InvalidOperationException(string.Format("Version {0} of the cloud model is not available.", version));
            File.Copy(source, filePath, true);
        }
    }
}
