/*
 * Data types serialized with Json.NET for edit-history tracking. A snapshot header carries its
 * document identity and a list of per-element records, each with optional point, curve and
 * bounding-box location data. The freeze types pair a frozen element record with its name and
 * child ids. The status type holds the outcome of comparing a frozen element with its current
 * record. One helper derives a rotation angle from a 3x3 orientation matrix.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Newtonsoft.Json;
using telretia.Core.Helper;

namespace telretia.Modules.DocumentEditHistory
{
    /// <summary>
    /// Name and both lists start non-null, so a freeze built in code, or loaded from JSON that
    /// lacks those members, can be enumerated without null checks.
    /// </summary>
    internal sealed class DocumentEditHistoryFreeze
    {
        public int FormatVersion { get; set; }
        public string Id { get; set; }
        public string Name { get; set; } = string.Empty;
        public DateTime CreatedUtc { get; set; }
        public string CreatedBy { get; set; } = string.Empty;
        /// <summary>
        /// Never written to JSON, so it is zero after deserialization until code sets it.
        /// </summary>
        [JsonIgnore]
        public long StorageElementId { get; set; }
        public List<string> RootUniqueIds { get; set; } = new List<string>();
        public List<DocumentEditHistoryFrozenElement> Elements { get; set; } =
            new List<DocumentEditHistoryFrozenElement>();
    }

    internal sealed class DocumentEditHistoryFrozenElement
    {
        public DocumentEditHistoryElementSnapshot Snapshot { get; set; }
        public string Name { get; set; } = string.Empty;
        public List<string> ChildUniqueIds { get; set; } = new List<string>();
    }

    internal sealed class DocumentEditHistoryFreezeElementStatus
    {
        internal DocumentEditHistoryFrozenElement Frozen { get; set; }
        internal DocumentEditHistoryElementSnapshot Current { get; set; }
        internal bool IsDeleted { get; set; }
        internal bool IsChanged { get; set; }
        internal int AddedChildCount { get; set; }
        internal int RemovedChildCount { get; set; }
    }

    internal class DocumentEditHistorySnapshot
    {
        /// <summary>
        /// New snapshots start at this version. When JSON omits SchemaVersion, the loaded object
        /// keeps this default rather than 0, because Json.NET assigns only the members that are
        /// present.
        /// </summary>
        internal const int CurrentSchemaVersion = 10;

        public int SchemaVersion { get; set; } = CurrentSchemaVersion;

        public string SnapshotId { get; set; }

        public DateTime CreatedUtc { get; set; }

        public string CreatedByRevitUserName { get; set; }

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public int? CloudVersion { get; set; }

        public string RevitVersionNumber { get; set; }

        public string AddinVersion { get; set; }

        public DocumentEditHistoryDocumentSnapshot Document { get; set; }

        /// <summary>
        /// Stored apart from Elements, so a header-only load can report the count while Elements is
        /// empty.
        /// </summary>
        public int ElementCount { get; set; }

        public List<DocumentEditHistoryElementSnapshot> Elements { get; set; }
            = new List<DocumentEditHistoryElementSnapshot>();
    }

    internal class DocumentEditHistoryDocumentSnapshot
    {
        public string DocumentTitle { get; set; }

        public string CloudProjectGuid { get; set; }

        public string CloudModelGuid { get; set; }

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string Region { get; set; }

        /// <summary>
        /// Compares CloudModelGuid only, ordinal and case-insensitive: "ABC" matches "abc". A null
        /// or whitespace identity never matches, even when CloudModelGuid is blank too.
        /// </summary>
        internal bool MatchesIdentity(string identity)
        {
            return !string.IsNullOrWhiteSpace(identity)
                   && string.Equals(CloudModelGuid, identity, StringComparison.OrdinalIgnoreCase);
        }
    }

    internal class DocumentEditHistoryElementSnapshot
    {
        public long ElementId { get; set; }

        /// <summary>
        /// The storage code hashes this value to pick the archive bucket that holds the element.
        /// </summary>
        public string UniqueId { get; set; }

        public string VersionGuid { get; set; }

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string GeometryDependencyVersion { get; set; }

        /// <summary>
        /// Not persisted, so it is always false on a freshly deserialized record.
        /// </summary>
        [JsonIgnore]
        public bool HasLocalChanges { get; set; }

        public long CategoryId { get; set; }

        public string CategoryName { get; set; }

        public string BuiltInCategory { get; set; }

        public string LastChangedBy { get; set; }

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string CreatedBy { get; set; }

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string CurrentOwner { get; set; }

        public DocumentEditHistoryLocationSnapshot Location { get; set; }
    }

    internal class DocumentEditHistoryLocationSnapshot
    {
        public string Kind { get; set; }

        public DocumentEditHistoryXyzSnapshot Point { get; set; }

        public DocumentEditHistoryXyzSnapshot CurveStart { get; set; }
        public DocumentEditHistoryXyzSnapshot CurveEnd { get; set; }
        public double CurveLength { get; set; }
        public bool IsCurveBound { get; set; }

        public double? Rotation { get; set; }

        public DocumentEditHistoryBoundingBoxSnapshot BoundingBox { get; set; }

        // Returns the rotation angle in radians, 0..2π.
        internal static double InstanceRotation(double[,] orientationMatrix)
        {
            // Rotation angle from the trace and the skew-symmetric part of the 3x3 rotation matrix
            double trace = orientationMatrix[0, 0] + orientationMatrix[1, 1] + orientationMatrix[2, 2];
            double sa = orientationMatrix[2, 1] - orientationMatrix[1, 2];
            double sb = orientationMatrix[0, 2] - orientationMatrix[2, 0];
            double sc = orientationMatrix[1, 0] - orientationMatrix[0, 1];
            double magnitude = System.Math.Sqrt(sa * sa + sb * sb + sc * sc);
            // For a rotation of θ about Z, sc is 2·sin θ and trace − 1 is 2·cos θ, so Atan2 yields
            // |θ|. Example: 90° about Z gives sc = 2, magnitude 2 and trace − 1 = 0, so the angle
            // is π/2.
            double angle = System.Math.Atan2(magnitude, trace - 1.0);

            // Take the rotation sign from the first non-zero component of (R - R^T), Z first
            int sign = System.Math.Abs(sc) > 1e-9 ? System.Math.Sign(sc)
                     : System.Math.Abs(sb) > 1e-9 ? System.Math.Sign(sb)
                     : System.Math.Abs(sa) > 1e-9 ? System.Math.Sign(sa)
                     : 1;

            // Negative results wrap into 0..2π. For −90° about Z, sc = −2, so the angle is π/2,
            // the sign is −1 and theta is −π/2, which is returned as 3π/2.
            double theta = sign * angle;
            if (theta < 0.0) theta += 2.0 * System.Math.PI;
            // Adding 0.0 turns a negative zero into positive zero; the check above lets −0.0
            // through, since it is not below 0.0.
            return theta + 0.0;
        }
    }

    internal class DocumentEditHistoryBoundingBoxSnapshot
    {
        public DocumentEditHistoryXyzSnapshot Min { get; set; }

        public DocumentEditHistoryXyzSnapshot Max { get; set; }
    }

    internal class DocumentEditHistoryXyzSnapshot
    {
        /// <summary>
        /// Json.NET uses this parameterless constructor when it creates points during
        /// deserialization.
        /// </summary>
        public DocumentEditHistoryXyzSnapshot()
        {
        }

        public DocumentEditHistoryXyzSnapshot(double x, double y, double z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public double X { get; set; }
        public double Y { get; set; }
        public double Z { get; set; }
    }
}
