/*
 * Holds one start page row, which is a local file or folder, a cloud model or a cloud folder.
 * These kinds are told apart by the prefix of Key or by a non-empty ModelGuid. Json.NET stores the
 * settable properties, and the JsonIgnore members are recomputed from them on each read.
 */
using Newtonsoft.Json;

using System;
using System.IO;
using System.Windows;

namespace telretia.Modules.StartPage
{
   internal sealed class StartPageEntry
   {
      internal const int VersionPending = -1;
      internal const string FilePrefix = "file:";
      private const string FolderPrefix = "folder:";
      private const string CloudFolderPrefix = "cloudfolder:";

      public string Key { get; set; }
      public string Name { get; set; }
      public string Location { get; set; }
      public string Path { get; set; }
      public string Region { get; set; }
      public Guid ProjectGuid { get; set; }
      public Guid ModelGuid { get; set; }
      public int RevitVersion { get; set; }
      public bool? Workshared { get; set; }
      public string CentralPath { get; set; }
      public string Worksharing { get; set; }
      public DateTime? Created { get; set; }
      public DateTime? Modified { get; set; }
      public long Size { get; set; }
      public string Owner { get; set; }
      public string ModifiedBy { get; set; }
      public DateTime? Published { get; set; }
      public string PublishedBy { get; set; }
      public int CloudVersion { get; set; }
      public string ProjectId { get; set; }
      public string ProjectName { get; set; }
      public string ItemId { get; set; }
      public string FolderId { get; set; }
      public string FolderPath { get; set; }
      public string WebUrl { get; set; }
      public string Color { get; set; }
      public int Row { get; set; }

      [JsonIgnore] internal bool IsCloud => ModelGuid != Guid.Empty;
      /// <summary>
      /// True only for a central file (a local copy names its central, not itself) whose
      /// CentralPath is set and, after StartPagePaths.Mapped on both paths, differs from Path,
      /// ignoring case.
      /// </summary>
      [JsonIgnore] internal bool IsCentralMoved => string.Equals(Worksharing, "Central", StringComparison.OrdinalIgnoreCase) && !string.IsNullOrEmpty(CentralPath) && !string.Equals(StartPagePaths.Mapped(CentralPath), StartPagePaths.Mapped(Path), StringComparison.OrdinalIgnoreCase);
      [JsonIgnore] internal bool IsFolder => (Key?.StartsWith(FolderPrefix, StringComparison.Ordinal) ?? false) || IsCloudFolder;
      [JsonIgnore] internal bool IsCloudFolder => Key?.StartsWith(CloudFolderPrefix, StringComparison.Ordinal) ?? false;

      /// <summary>
      /// Takes the extension from Name, or from Path when Name is null; any other extension, or
      /// none, counts as a project.
      /// </summary>
      [JsonIgnore]
      internal StartPageFileKind Kind => System.IO.Path.GetExtension(Name ?? Path ?? string.Empty).ToLowerInvariant() switch
      {
         ".rfa" => StartPageFileKind.Family,
         ".rte" => StartPageFileKind.Template,
         ".rft" => StartPageFileKind.FamilyTemplate,
         _ => StartPageFileKind.Project
      };

      /// <summary>
      /// With a current version of 24, a RevitVersion of 23 is Older, 25 is Newer, and 0 or
      /// VersionPending is Unknown.
      /// </summary>
      [JsonIgnore]
      internal StartPageVersionState VersionState =>
          RevitVersion <= 0 ? StartPageVersionState.Unknown :
          RevitVersion == StartPageStore.CurrentVersion ? StartPageVersionState.Current :
          RevitVersion < StartPageStore.CurrentVersion ? StartPageVersionState.Older :
          StartPageVersionState.Newer;

      /// <summary>
      /// File and folder keys are upper-cased, so paths that differ only in case give the same key;
      /// cloud keys use the hyphenated GUID form.
      /// </summary>
      internal static string FileKey(string path) => FilePrefix + path.ToUpperInvariant();
      internal static string CloudKey(Guid modelGuid) => "cloud:" + modelGuid.ToString("D");
      internal static string FolderKey(string path) => FolderPrefix + path.ToUpperInvariant();
      internal static string CloudFolderKey(string projectId, string folderPath) => CloudFolderPrefix + projectId + "/" + folderPath;

      /// <summary>
      /// A local folder matches by its path plus a backslash, so C:\A contains C:\A\b.rvt but not
      /// C:\AB\c.rvt. A cloud folder needs the same ProjectId. A null FolderPath then matches any
      /// resolved folder path, and otherwise paths must start with FolderPath plus a slash.
      /// </summary>
      internal bool Contains(StartPageEntry entry)
      {
         if (!IsCloudFolder)
            return entry.Path?.StartsWith(Path.TrimEnd('\\') + "\\", StringComparison.OrdinalIgnoreCase) ?? false;
         return entry.ProjectId == ProjectId && (FolderPath == null
            ? entry.FolderPath != null
            : entry.FolderPath?.StartsWith(FolderPath + "/", StringComparison.Ordinal) ?? false);
      }
   }
}
