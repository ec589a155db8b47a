/*
 * Finds, for every reference file and every element point, the exported volume that holds the
 * point. Each file is prepared once: its volume triangles are copied into flat arrays and its
 * octree (the stored one, or one built from the volume boxes) narrows the candidates for a point.
 * A point lies in a volume when a ray from it crosses the volume's triangles an odd number of
 * times. Prepared files are cached per ReferenceData object, so the automatic apply reuses them.
 * Points are matched in parallel; the lowest matching volume index wins.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;

namespace telretia.Modules.LRPS
{
    /// <summary>
    /// Match prepares each reference file in turn, reusing the cached PreparedReference when its
    /// volume count still agrees and otherwise building a new one and storing it against that
    /// ReferenceData object. It then matches each file's points in parallel through FindVolume.
    /// FindVolume gathers candidate volume indexes from the octree and skips any that cannot beat
    /// the current best. It then tests the point against the volume's box, with a small tolerance,
    /// before running the ray-crossing test. Worker threads update the shared LrpsMatchingProgress
    /// with interlocked adds, and the result carries counts and timings for both phases.
    /// </summary>
    internal readonly struct LrpsSpatialPoint
    {
        internal readonly double X;
        internal readonly double Y;
        internal readonly double Z;

        internal LrpsSpatialPoint(double x, double y, double z)
        {
            X = x;
            Y = y;
            Z = z;
        }
    }

    /// <summary>
    /// Progress of one matching run: prepared volumes and matched file-point pairs, read from
    /// another thread through Fraction.
    /// </summary>
    internal sealed class LrpsMatchingProgress
    {
        /// <summary>
        /// Totals are fixed at construction; a negative total is clamped to zero, which makes that
        /// phase count as finished in Fraction.
        /// </summary>
        private readonly long _totalVolumes;
        private readonly long _totalPairs;
        /// <summary>
        /// Written by worker threads through Interlocked.Add and read through Interlocked.Read, so
        /// a 64-bit count is never read half-updated.
        /// </summary>
        private long _preparedVolumes;
        private long _matchedPairs;

        internal LrpsMatchingProgress(long totalVolumes, long totalPairs)
        {
            _totalVolumes = Math.Max(totalVolumes, 0);
            _totalPairs = Math.Max(totalPairs, 0);
        }

        internal void AddPreparedVolumes(long count) => Interlocked.Add(ref _preparedVolumes, count);

        internal void AddMatchedPairs(long count) => Interlocked.Add(ref _matchedPairs, count);

        /// <summary>
        /// Preparation counts for a tenth and matching for the rest; 0 to 1.
        /// </summary>
        internal double Fraction
        {
            get
            {
                // A zero total counts as complete, and each ratio is capped at 1 so extra adds
                // cannot push the fraction past 1. Example: 50 of 100 volumes prepared and 0 of
                // 1000 pairs matched gives 0.5 × 0.1 + 0 × 0.9 = 0.05.
                double prepared = _totalVolumes == 0 ? 1 : Math.Min(1.0, (double)Interlocked.Read(ref _preparedVolumes) / _totalVolumes);
                double matched = _totalPairs == 0 ? 1 : Math.Min(1.0, (double)Interlocked.Read(ref _matchedPairs) / _totalPairs);
                return (prepared * 0.1) + (matched * 0.9);
            }
        }
    }

    /// <summary>
    /// Filled by Match; apart from VolumeIndexes every member is a statistic of the one run.
    /// </summary>
    internal sealed class LrpsSpatialMatchResult
    {
        /// <summary>
        /// Indexed by file, then by point; -1 when the point lies in no volume of that file.
        /// </summary>
        internal int[][] VolumeIndexes { get; set; }
        /// <summary>
        /// Maximum degree of parallelism used for every file, derived from the first file's point
        /// count only.
        /// </summary>
        internal int WorkerCount { get; set; }
        internal long TriangleCount { get; set; }
        /// <summary>
        /// Number of files whose prepared geometry came from the cache instead of being rebuilt.
        /// </summary>
        internal int CacheHits { get; set; }
        internal long SkippedTriangles { get; set; }
        internal double PreparationSeconds { get; set; }
        internal double MatchingSeconds { get; set; }
    }

    internal static class LrpsSpatialMatcher
    {
        /// <summary>
        /// Epsilon rejects rays nearly parallel to a triangle and hits at or just behind the point;
        /// BoundsTolerance widens every box test so a point lying on a box face still passes.
        /// </summary>
        private const double Epsilon = 1e-12;
        private const double BoundsTolerance = 1e-9;

        /// <summary>
        /// A fixed ray direction that no axis-aligned face or edge runs along, so a ray seldom
        /// grazes an edge of a box-shaped volume.
        /// </summary>
        private static readonly double RayX = 0.8741572761215377;
        private static readonly double RayY = 0.3885143449429057;
        private static readonly double RayZ = 0.2913857587071793;

        /// <summary>
        /// ConditionalWeakTable compares keys by object identity and does not keep them alive, so
        /// an entry lasts only as long as its ReferenceData and two equal but distinct objects
        /// never share an entry.
        /// </summary>
        private static readonly ConditionalWeakTable<ReferenceData, PreparedReference> Cache =
            new ConditionalWeakTable<ReferenceData, PreparedReference>();

        /// <summary>
        /// points needs one array per reference file, aligned by index with referenceDataList;
        /// progress may be null. Cancellation throws OperationCanceledException from preparation or
        /// from Parallel.For, and no partial result is returned.
        /// </summary>
        internal static LrpsSpatialMatchResult Match(
            IReadOnlyList<ReferenceData> referenceDataList,
            LrpsSpatialPoint[][] points,
            LrpsMatchingProgress progress,
            CancellationToken cancellation)
        {
            // The processor count is capped by the first file's point count and kept at least 1: 8
            // processors and 3 points give 3, and no files give 1. Later files use this count
            // whatever their size.
            var result = new LrpsSpatialMatchResult
            {
                VolumeIndexes = new int[referenceDataList.Count][],
                WorkerCount = Math.Max(1, Math.Min(Environment.ProcessorCount, Math.Max(points.FirstOrDefault()?.Length ?? 0, 1)))
            };

            var stopwatch = Stopwatch.StartNew();
            var prepared = new PreparedReference[referenceDataList.Count];

            for (int index = 0; index < referenceDataList.Count; index++)
            {
                cancellation.ThrowIfCancellationRequested();
                var referenceData = referenceDataList[index];

                // The volume count is the only change this check notices; any other edit to the
                // same object keeps the cached geometry.
                if (Cache.TryGetValue(referenceData, out var cached) && cached.VolumeCount == (referenceData.VolumeElementInfo?.Count ?? 0))
                {
                    result.CacheHits++;
                    prepared[index] = cached;
                }
                else
                {
                    prepared[index] = PreparedReference.Create(referenceData, cancellation);
                    // Remove comes first because ConditionalWeakTable.Add throws when the key is
                    // already present, as it is when a cached entry failed the count check.
                    Cache.Remove(referenceData);
                    Cache.Add(referenceData, prepared[index]);
                }

                // Cached files still report their volumes so the preparation share of the progress
                // reaches its total.
                progress?.AddPreparedVolumes(prepared[index].VolumeCount);
                result.TriangleCount += prepared[index].TriangleCount;
                result.SkippedTriangles += prepared[index].SkippedTriangles;
            }

            result.PreparationSeconds = stopwatch.Elapsed.TotalSeconds;
            stopwatch.Restart();

            var options = new ParallelOptions
            {
                CancellationToken = cancellation,
                MaxDegreeOfParallelism = result.WorkerCount
            };

            for (int fileIndex = 0; fileIndex < prepared.Length; fileIndex++)
            {
                var reference = prepared[fileIndex];
                var filePoints = points[fileIndex];
                // Each iteration writes only its own slot, so the array needs no lock and the
                // order in which points finish does not change the result.
                var indexes = new int[filePoints.Length];

                Parallel.For(0, filePoints.Length, options, pointIndex =>
                {
                    indexes[pointIndex] = reference.FindVolume(filePoints[pointIndex]);
                    progress?.AddMatchedPairs(1);
                });

                result.VolumeIndexes[fileIndex] = indexes;
            }

            result.MatchingSeconds = stopwatch.Elapsed.TotalSeconds;
            return result;
        }

        /// <summary>
        /// Flattened geometry of one reference file, built once by Create and only read afterwards,
        /// which lets FindVolume run on many threads at once.
        /// </summary>
        private sealed class PreparedReference
        {
            /// <summary>
            /// One array per volume, nine doubles per triangle: A, B and C, each as X, Y, Z.
            /// </summary>
            private double[][] _triangles;
            /// <summary>
            /// One box per volume as min X, Y, Z then max X, Y, Z, or null when the volume has no
            /// stored box and no usable triangle.
            /// </summary>
            private double[][] _bounds;
            private LrpsOctreeInfo _octree;

            internal int VolumeCount { get; private set; }
            internal long TriangleCount { get; private set; }
            internal long SkippedTriangles { get; private set; }

            internal static PreparedReference Create(ReferenceData referenceData, CancellationToken cancellation)
            {
                // A missing list gives an empty file. A null volume or a face without triangles
                // adds no triangles but keeps its slot, so volume indexes stay aligned with
                // VolumeElementInfo.
                var volumes = referenceData.VolumeElementInfo ?? new List<VolumeElementInfo>();
                var prepared = new PreparedReference
                {
                    VolumeCount = volumes.Count,
                    _triangles = new double[volumes.Count][],
                    _bounds = new double[volumes.Count][]
                };

                for (int volumeIndex = 0; volumeIndex < volumes.Count; volumeIndex++)
                {
                    cancellation.ThrowIfCancellationRequested();
                    var volume = volumes[volumeIndex];
                    var coordinates = new List<double>();

                    foreach (var triangle in (volume?.Faces ?? new List<FaceWrapper>())
                        .Where(face => face?.Triangles != null)
                        .SelectMany(face => face.Triangles))
                    {
                        // Triangles with a missing or non-finite vertex are counted in
                        // SkippedTriangles and left out of both the crossing test and the fallback
                        // box.
                        if (!IsUsable(triangle))
                        {
                            prepared.SkippedTriangles++;
                            continue;
                        }

                        coordinates.AddRange(new[]
                        {
                            triangle.A.X, triangle.A.Y, triangle.A.Z,
                            triangle.B.X, triangle.B.Y, triangle.B.Z,
                            triangle.C.X, triangle.C.Y, triangle.C.Z
                        });
                        prepared.TriangleCount++;
                    }

                    prepared._triangles[volumeIndex] = coordinates.ToArray();
                    prepared._bounds[volumeIndex] = GetBounds(volume, prepared._triangles[volumeIndex]);
                }

                // A stored octree is used as it is; one is built from the volumes only when the
                // file carries none.
                prepared._octree = referenceData.Octree ?? LrpsOctreeBuilder.Build(volumes);
                return prepared;
            }

            /// <summary>
            /// Returns the lowest index of a volume holding the point, or -1.
            /// </summary>
            internal int FindVolume(LrpsSpatialPoint point)
            {
                // Candidates arrive in octree order and may repeat; keeping the smallest match
                // makes the answer independent of that order.
                int best = -1;

                foreach (int volumeIndex in GetCandidates(point))
                {
                    // Indexes outside the volume list are ignored. Once a match exists only a
                    // lower index can change the answer, so higher ones skip the tests. Example:
                    // with best 4, candidate 7 is skipped and candidate 2 is tested.
                    if (volumeIndex < 0 || volumeIndex >= VolumeCount || (best >= 0 && volumeIndex >= best))
                        continue;

                    var bounds = _bounds[volumeIndex];
                    // A volume without a box is never matched; the cheap box test spares the
                    // triangle loop for most candidates.
                    if (bounds == null || !Contains(bounds, point))
                        continue;

                    if (IsInside(_triangles[volumeIndex], point))
                        best = volumeIndex;
                }

                return best;
            }

            private IEnumerable<int> GetCandidates(LrpsSpatialPoint point)
            {
                // Without octree nodes every volume is a candidate, in ascending order.
                var nodes = _octree?.Nodes;
                if (nodes == null || nodes.Count == 0)
                {
                    for (int index = 0; index < VolumeCount; index++)
                        yield return index;
                    yield break;
                }

                // Depth-first walk from the root: a node whose box misses the point is dropped
                // with its whole subtree, and the volumes of every node passed are yielded, not
                // only those of leaves.
                var stack = new Stack<int>();
                stack.Push(_octree.RootNodeIndex);

                while (stack.Count > 0)
                {
                    int nodeIndex = stack.Pop();
                    // Child or root indexes outside the node list are ignored rather than failing
                    // the match.
                    if (nodeIndex < 0 || nodeIndex >= nodes.Count)
                        continue;

                    var node = nodes[nodeIndex];
                    // Node boxes are taken as stored, min then max, without the per-axis
                    // reordering GetBounds applies to volume boxes.
                    if (node?.BoundingBoxMin == null || node.BoundingBoxMax == null ||
                        !Contains(new[]
                        {
                            node.BoundingBoxMin.X, node.BoundingBoxMin.Y, node.BoundingBoxMin.Z,
                            node.BoundingBoxMax.X, node.BoundingBoxMax.Y, node.BoundingBoxMax.Z
                        }, point))
                    {
                        continue;
                    }

                    foreach (int volumeIndex in node.VolumeElementInfoIndices ?? new List<int>())
                        yield return volumeIndex;

                    foreach (int childIndex in node.ChildNodeIndices ?? new List<int>())
                        stack.Push(childIndex);
                }
            }

            private static bool IsUsable(TriangleWrapper triangle)
            {
                return triangle?.A != null && triangle.B != null && triangle.C != null &&
                    IsFinite(triangle.A) && IsFinite(triangle.B) && IsFinite(triangle.C);
            }

            private static bool IsFinite(XYZWrapper point)
            {
                return !double.IsNaN(point.X) && !double.IsInfinity(point.X) &&
                    !double.IsNaN(point.Y) && !double.IsInfinity(point.Y) &&
                    !double.IsNaN(point.Z) && !double.IsInfinity(point.Z);
            }

            /// <summary>
            /// The stored box when it is there, else the box around the triangles; null when the
            /// volume has neither.
            /// </summary>
            private static double[] GetBounds(VolumeElementInfo volume, double[] triangles)
            {
                // Taking Min and Max per axis accepts corners stored in either order.
                if (volume?.BoundingBoxMin != null && volume.BoundingBoxMax != null)
                {
                    return new[]
                    {
                        Math.Min(volume.BoundingBoxMin.X, volume.BoundingBoxMax.X),
                        Math.Min(volume.BoundingBoxMin.Y, volume.BoundingBoxMax.Y),
                        Math.Min(volume.BoundingBoxMin.Z, volume.BoundingBoxMax.Z),
                        Math.Max(volume.BoundingBoxMin.X, volume.BoundingBoxMax.X),
                        Math.Max(volume.BoundingBoxMin.Y, volume.BoundingBoxMax.Y),
                        Math.Max(volume.BoundingBoxMin.Z, volume.BoundingBoxMax.Z)
                    };
                }

                if (triangles.Length == 0)
                    return null;

                var bounds = new[]
                {
                    double.PositiveInfinity, double.PositiveInfinity, double.PositiveInfinity,
                    double.NegativeInfinity, double.NegativeInfinity, double.NegativeInfinity
                };

                // The step of 3 walks vertices rather than triangles, so every corner of every
                // triangle widens the box.
                for (int index = 0; index < triangles.Length; index += 3)
                {
                    for (int axis = 0; axis < 3; axis++)
                    {
                        bounds[axis] = Math.Min(bounds[axis], triangles[index + axis]);
                        bounds[axis + 3] = Math.Max(bounds[axis + 3], triangles[index + axis]);
                    }
                }

                return bounds;
            }

            /// <summary>
            /// bounds holds six values, min X, Y, Z then max X, Y, Z; the tolerance lets points on
            /// a face, or within 1e-9 of it, pass.
            /// </summary>
            private static bool Contains(double[] bounds, LrpsSpatialPoint point)
            {
                return point.X >= bounds[0] - BoundsTolerance && point.X <= bounds[3] + BoundsTolerance &&
                    point.Y >= bounds[1] - BoundsTolerance && point.Y <= bounds[4] + BoundsTolerance &&
                    point.Z >= bounds[2] - BoundsTolerance && point.Z <= bounds[5] + BoundsTolerance;
            }

            /// <summary>
            /// Counts the triangles a ray from the point crosses (Möller–Trumbore); odd means
            /// inside.
            /// </summary>
            private static bool IsInside(double[] triangles, LrpsSpatialPoint point)
            {
                int crossings = 0;

                // The condition stops at the last whole triangle, so trailing values short of nine
                // are ignored; an empty array gives no crossings and so outside.
                for (int index = 0; index + 8 < triangles.Length; index += 9)
                {
                    double e1x = triangles[index + 3] - triangles[index];
                    double e1y = triangles[index + 4] - triangles[index + 1];
                    double e1z = triangles[index + 5] - triangles[index + 2];
                    double e2x = triangles[index + 6] - triangles[index];
                    double e2y = triangles[index + 7] - triangles[index + 1];
                    double e2z = triangles[index + 8] - triangles[index + 2];

                    // p is the ray direction crossed with edge 2. Its dot product with edge 1 is
                    // near zero when the ray runs along the triangle's plane, and such triangles
                    // are skipped.
                    double px = (RayY * e2z) - (RayZ * e2y);
                    double py = (RayZ * e2x) - (RayX * e2z);
                    double pz = (RayX * e2y) - (RayY * e2x);
                    double determinant = (e1x * px) + (e1y * py) + (e1z * pz);
                    if (Math.Abs(determinant) < Epsilon)
                        continue;

                    double inverse = 1.0 / determinant;
                    double tx = point.X - triangles[index];
                    double ty = point.Y - triangles[index + 1];
                    double tz = point.Z - triangles[index + 2];
                    // u and v are the barycentric coordinates of the hit, which lies in the
                    // triangle only when u ≥ 0, v ≥ 0 and u + v ≤ 1.
                    double u = ((tx * px) + (ty * py) + (tz * pz)) * inverse;
                    if (u < 0 || u > 1)
                        continue;

                    double qx = (ty * e1z) - (tz * e1y);
                    double qy = (tz * e1x) - (tx * e1z);
                    double qz = (tx * e1y) - (ty * e1x);
                    double v = ((RayX * qx) + (RayY * qy) + (RayZ * qz)) * inverse;
                    if (v < 0 || u + v > 1)
                        continue;

                    // distance is how far along the ray the hit lies; only hits strictly ahead of
                    // the point count, so a triangle passing through the point adds nothing.
                    double distance = ((e2x * qx) + (e2y * qy) + (e2z * qz)) * inverse;
                    if (distance > Epsilon)
                        crossings++;
                }

                // A ray from a point inside a closed volume leaves it once more than it enters, so
                // the count is odd; from outside it enters and leaves in pairs.
                return (crossings & 1) == 1;
            }
        }
    }
}
