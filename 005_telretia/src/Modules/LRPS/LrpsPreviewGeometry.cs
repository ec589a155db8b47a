/*
 * Turns volume faces from one or more sources into world-space preview triangles grouped by
 * colour. Build runs BuildSource for each source in parallel; each run transforms triangles with
 * the source's 12-value matrix, computes unit normals, marks outline edges and tracks per-volume
 * boxes. The pieces are then merged in source order, and AssignColors gives nearby volumes
 * different colours. Finally all triangles are regrouped into per-colour arrays of at most 10,000,
 * with Batches and BatchColorIndices matching entry for entry. Cancellation is checked throughout
 * and surfaces as OperationCanceledException.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;

namespace telretia.Modules.LRPS;

internal sealed class LrpsPreviewSource
{
    internal string FileName { get; set; }
    internal CoordinateSystemOption CoordinateSystem { get; set; }
    /// <summary>
    /// At least 12 values are read: axis columns at 0-2, 3-5 and 6-8, then the translation at 9-11.
    /// </summary>
    internal double[] Transform { get; set; }
    /// <summary>
    /// A null list is treated as empty.
    /// </summary>
    internal IReadOnlyList<VolumeElementInfo> Volumes { get; set; }
}

internal readonly struct LrpsPreviewPoint : IEquatable<LrpsPreviewPoint>
{
    internal readonly double X;
    internal readonly double Y;
    internal readonly double Z;
    internal LrpsPreviewPoint(double x, double y, double z) { X = x; Y = y; Z = z; }
    internal bool IsFinite => IsFiniteValue(X) && IsFiniteValue(Y) && IsFiniteValue(Z);
    internal static bool IsFiniteValue(double value) => !double.IsNaN(value) && !double.IsInfinity(value);
    /// <summary>
    /// Exact comparison, used to match shared vertices between triangles. Positions differing in
    /// the last bit count as different points, so their edges do not pair up.
    /// </summary>
    public bool Equals(LrpsPreviewPoint other) => X == other.X && Y == other.Y && Z == other.Z;
    public override bool Equals(object obj) => obj is LrpsPreviewPoint other && Equals(other);
    public override int GetHashCode() => (X.GetHashCode() * 397 ^ Y.GetHashCode()) * 397 ^ Z.GetHashCode();
}

internal readonly struct LrpsPreviewTriangle
{
    internal readonly LrpsPreviewPoint A, B, C, Normal;
    /// <summary>
    /// Bit 1 marks edge A-B, bit 2 edge B-C and bit 4 edge C-A as outline edges to draw.
    /// </summary>
    internal readonly byte EdgeMask;
    /// <summary>
    /// Index of the volume within its own source; Build adds the offset of earlier sources when
    /// looking up the colour.
    /// </summary>
    internal readonly int VolumeIndex;
    internal LrpsPreviewTriangle(LrpsPreviewPoint a, LrpsPreviewPoint b, LrpsPreviewPoint c, LrpsPreviewPoint normal, byte edgeMask = 0, int volumeIndex = 0)
    { A = a; B = b; C = c; Normal = normal; EdgeMask = edgeMask; VolumeIndex = volumeIndex; }
}

internal sealed class LrpsPreviewGeometry
{
    internal const int TrianglesPerBatch = 10_000;
    /// <summary>
    /// Neighbour distance in model feet: 1/0.3048, about 3.281.
    /// </summary>
    private const double ColorNeighbourDistance = 1.0 / 0.3048;
    private sealed class PreviewVolume
    {
        /// <summary>
        /// Starts at positive and negative infinity so the first Include sets both corners to that
        /// point.
        /// </summary>
        internal LrpsPreviewPoint Minimum = new LrpsPreviewPoint(double.PositiveInfinity, double.PositiveInfinity, double.PositiveInfinity);
        internal LrpsPreviewPoint Maximum = new LrpsPreviewPoint(double.NegativeInfinity, double.NegativeInfinity, double.NegativeInfinity);
        internal int ColorIndex;
        internal void Include(LrpsPreviewPoint point)
        {
            Minimum = new LrpsPreviewPoint(Math.Min(Minimum.X, point.X), Math.Min(Minimum.Y, point.Y), Math.Min(Minimum.Z, point.Z));
            Maximum = new LrpsPreviewPoint(Math.Max(Maximum.X, point.X), Math.Max(Maximum.Y, point.Y), Math.Max(Maximum.Z, point.Z));
        }
    }
    private readonly List<PreviewVolume> _volumes = new List<PreviewVolume>();
    internal List<LrpsPreviewTriangle[]> Batches { get; } = new();
    internal List<int> BatchColorIndices { get; } = new();
    internal int VolumeCount { get; private set; }
    internal int SkippedVolumeCount { get; private set; }
    internal int SkippedTriangleCount { get; private set; }
    internal LrpsPreviewPoint Minimum { get; private set; } = new LrpsPreviewPoint(double.PositiveInfinity, double.PositiveInfinity, double.PositiveInfinity);
    internal LrpsPreviewPoint Maximum { get; private set; } = new LrpsPreviewPoint(double.NegativeInfinity, double.NegativeInfinity, double.NegativeInfinity);

    internal static LrpsPreviewGeometry Build(IReadOnlyList<LrpsPreviewSource> sources, CancellationToken cancellation)
    {
        LrpsPreviewGeometry[] pieces = new LrpsPreviewGeometry[sources.Count];
        // Results are stored by source index, so the merge below does not depend on which thread
        // finishes first. Between one and four threads run.
        Parallel.For(0, sources.Count, new ParallelOptions { CancellationToken = cancellation, MaxDegreeOfParallelism = Math.Max(1, Math.Min(Environment.ProcessorCount, 4)) }, index => pieces[index] = BuildSource(sources[index], cancellation));
        LrpsPreviewGeometry geometry = new LrpsPreviewGeometry();
        foreach (LrpsPreviewGeometry piece in pieces)
        {
            cancellation.ThrowIfCancellationRequested();
            geometry._volumes.AddRange(piece._volumes);
            geometry.VolumeCount += piece.VolumeCount;
            geometry.SkippedVolumeCount += piece.SkippedVolumeCount;
            geometry.SkippedTriangleCount += piece.SkippedTriangleCount;
            // A piece without batches still holds infinite start bounds, which would spoil the
            // overall box if included.
            if (piece.Batches.Count > 0) { geometry.Include(piece.Minimum); geometry.Include(piece.Maximum); }
        }
        geometry.AssignColors(cancellation);
        Dictionary<int, List<LrpsPreviewTriangle>> colorBatches = new Dictionary<int, List<LrpsPreviewTriangle>>();
        // Volumes were appended in piece order above, so an offset that grows by each piece's
        // VolumeCount maps a local index to the merged list. If piece 0 has 3 volumes, VolumeIndex
        // 1 in piece 1 is volume 4.
        int volumeOffset = 0;
        foreach (LrpsPreviewGeometry piece in pieces)
        {
            foreach (LrpsPreviewTriangle[] batch in piece.Batches)
                foreach (LrpsPreviewTriangle triangle in batch)
                {
                    cancellation.ThrowIfCancellationRequested();
                    int colorIndex = geometry._volumes[volumeOffset + triangle.VolumeIndex].ColorIndex;
                    if (!colorBatches.TryGetValue(colorIndex, out List<LrpsPreviewTriangle> bucket)) colorBatches.Add(colorIndex, bucket = new List<LrpsPreviewTriangle>());
                    bucket.Add(triangle);
                    // A bucket is emitted as soon as it reaches 10,000 triangles and is reused
                    // after being copied, so full batches come out in encounter order.
                    if (bucket.Count == TrianglesPerBatch) { geometry.Batches.Add(bucket.ToArray()); geometry.BatchColorIndices.Add(colorIndex); bucket.Clear(); }
                }
            volumeOffset += piece.VolumeCount;
        }
        // Remainders follow in ascending colour order; a bucket that was just flushed is empty and
        // skipped.
        foreach (int colorIndex in colorBatches.Keys.OrderBy(index => index))
        {
            cancellation.ThrowIfCancellationRequested();
            if (colorBatches[colorIndex].Count > 0) { geometry.Batches.Add(colorBatches[colorIndex].ToArray()); geometry.BatchColorIndices.Add(colorIndex); }
        }
        return geometry;
    }

    /// <summary>Assigns each volume the smallest colour absent among volumes within one metre.</summary>
    private void AssignColors(CancellationToken cancellation)
    {
        List<PreviewVolume> processed = new List<PreviewVolume>();
        HashSet<int> unavailable = new HashSet<int>();
        // Sweeps along X in a fully specified order, so the same input always gets the same
        // colours.
        foreach (PreviewVolume volume in _volumes.OrderBy(item => item.Minimum.X).ThenBy(item => item.Minimum.Y).ThenBy(item => item.Minimum.Z).ThenBy(item => item.Maximum.X).ThenBy(item => item.Maximum.Y).ThenBy(item => item.Maximum.Z))
        {
            cancellation.ThrowIfCancellationRequested();
            // Volumes arrive in ascending Minimum.X, so one whose Maximum.X lies more than the
            // distance behind the current Minimum.X can never be near a later volume and is
            // dropped.
            processed.RemoveAll(item => item.Maximum.X < volume.Minimum.X - ColorNeighbourDistance);
            unavailable.Clear();
            foreach (PreviewVolume other in processed)
            {
                cancellation.ThrowIfCancellationRequested();
                // The gap per axis is zero when the ranges overlap, otherwise the space between
                // them. Their squared sum is the squared distance between the boxes.
                double dx = Math.Max(0, Math.Max(volume.Minimum.X - other.Maximum.X, other.Minimum.X - volume.Maximum.X));
                double dy = Math.Max(0, Math.Max(volume.Minimum.Y - other.Maximum.Y, other.Minimum.Y - volume.Maximum.Y));
                double dz = Math.Max(0, Math.Max(volume.Minimum.Z - other.Maximum.Z, other.Minimum.Z - volume.Maximum.Z));
                if (dx * dx + dy * dy + dz * dz <= ColorNeighbourDistance * ColorNeighbourDistance) unavailable.Add(other.ColorIndex);
            }
            // Greedy pick. If A has colour 0 and B overlaps A, B gets 1, while C, more than about
            // 3.281 feet from both, gets 0 again.
            int colorIndex = 0;
            while (unavailable.Contains(colorIndex)) colorIndex++;
            volume.ColorIndex = colorIndex;
            processed.Add(volume);
        }
    }

    private static LrpsPreviewGeometry BuildSource(LrpsPreviewSource source, CancellationToken cancellation)
    {
        LrpsPreviewGeometry geometry = new();
        List<LrpsPreviewTriangle> triangles = new(TrianglesPerBatch);
        foreach (VolumeElementInfo volume in source.Volumes ?? Array.Empty<VolumeElementInfo>())
        {
            cancellation.ThrowIfCancellationRequested();
            PreviewVolume previewVolume = new PreviewVolume();
            bool hasVisibleTriangle = false;
            // Shared by all faces of this volume, so an edge bounding two faces is drawn once.
            HashSet<(LrpsPreviewPoint, LrpsPreviewPoint)> drawnEdges = new HashSet<(LrpsPreviewPoint, LrpsPreviewPoint)>();
            foreach (FaceWrapper face in volume?.Faces ?? Enumerable.Empty<FaceWrapper>())
            {
                List<LrpsPreviewTriangle> faceTriangles = new List<LrpsPreviewTriangle>();
                // Counts each edge per face. An edge used by one triangle is a face border, while
                // an inner diagonal used by two is hidden, so a quad split into two triangles
                // shows only its four sides.
                Dictionary<(LrpsPreviewPoint, LrpsPreviewPoint), int> edgeCounts = new Dictionary<(LrpsPreviewPoint, LrpsPreviewPoint), int>();
                void CountEdge(LrpsPreviewPoint a, LrpsPreviewPoint b)
                {
                    (LrpsPreviewPoint, LrpsPreviewPoint) key = GetEdgeKey(a, b);
                    edgeCounts.TryGetValue(key, out int count);
                    edgeCounts[key] = count + 1;
                }
                bool IncludeEdge(LrpsPreviewPoint a, LrpsPreviewPoint b)
                {
                    (LrpsPreviewPoint, LrpsPreviewPoint) key = GetEdgeKey(a, b);
                    // The && keeps drawnEdges.Add from running for inner edges, and Add returns
                    // false for an edge already drawn by an earlier face.
                    return edgeCounts[key] == 1 && drawnEdges.Add(key);
                }
                foreach (TriangleWrapper triangle in face?.Triangles ?? Enumerable.Empty<TriangleWrapper>())
                {
                    cancellation.ThrowIfCancellationRequested();
                    if (!TryTransformTriangle(triangle, source.Transform, out LrpsPreviewTriangle transformed))
                    {
                        geometry.SkippedTriangleCount++;
                        continue;
                    }
                    faceTriangles.Add(transformed); CountEdge(transformed.A, transformed.B); CountEdge(transformed.B, transformed.C); CountEdge(transformed.C, transformed.A);
                }
                foreach (LrpsPreviewTriangle triangle in faceTriangles)
                {
                    cancellation.ThrowIfCancellationRequested();
                    byte edgeMask = (byte)((IncludeEdge(triangle.A, triangle.B) ? 1 : 0) | (IncludeEdge(triangle.B, triangle.C) ? 2 : 0) | (IncludeEdge(triangle.C, triangle.A) ? 4 : 0));
                    hasVisibleTriangle = true;
                    // The volume index passed is the current VolumeCount. This equals the volume's
                    // future position in _volumes, because the count grows only when a volume is
                    // kept and a skipped volume adds no triangles.
                    triangles.Add(new LrpsPreviewTriangle(
                        triangle.A,
                        triangle.B,
                        triangle.C,
                        triangle.Normal,
                        edgeMask,
                        geometry.VolumeCount));
                    previewVolume.Include(triangle.A); previewVolume.Include(triangle.B); previewVolume.Include(triangle.C);
                    geometry.Include(triangle.A); geometry.Include(triangle.B); geometry.Include(triangle.C);
                    if (triangles.Count == TrianglesPerBatch)
                    {
                        geometry.Batches.Add(triangles.ToArray());
                        triangles.Clear();
                    }
                }
            }
            if (hasVisibleTriangle)
            {
                geometry._volumes.Add(previewVolume);
                geometry.VolumeCount++;
            }
            else geometry.SkippedVolumeCount++;
        }
        // These batches only stage triangles for Build, which regroups them by colour.
        if (triangles.Count > 0) geometry.Batches.Add(triangles.ToArray());
        return geometry;
    }

    /// <summary>
    /// Orders the two ends by X, then Y, then Z, so A-B and B-A give the same key.
    /// </summary>
    private static (LrpsPreviewPoint, LrpsPreviewPoint) GetEdgeKey(LrpsPreviewPoint a, LrpsPreviewPoint b)
    {
        int comparison = a.X.CompareTo(b.X);
        if (comparison == 0) comparison = a.Y.CompareTo(b.Y);
        if (comparison == 0) comparison = a.Z.CompareTo(b.Z);
        return comparison <= 0 ? (a, b) : (b, a);
    }

    private static bool TryTransformTriangle(TriangleWrapper triangle, double[] transform, out LrpsPreviewTriangle result)
    {
        if (triangle?.A is null || triangle.B is null || triangle.C is null)
        {
            result = default;
            return false;
        }

        LrpsPreviewPoint a = TransformPoint(triangle.A, transform);
        LrpsPreviewPoint b = TransformPoint(triangle.B, transform);
        LrpsPreviewPoint c = TransformPoint(triangle.C, transform);
        if (!a.IsFinite || !b.IsFinite || !c.IsFinite)
        {
            result = default;
            return false;
        }
        // The normal is (B-A)×(C-A) scaled to unit length and follows the vertex winding. For
        // A(0,0,0), B(1,0,0), C(0,1,0) it is (0,0,1).
        double ux = b.X - a.X, uy = b.Y - a.Y, uz = b.Z - a.Z;
        double vx = c.X - a.X, vy = c.Y - a.Y, vz = c.Z - a.Z;
        double nx = uy * vz - uz * vy, ny = uz * vx - ux * vz, nz = ux * vy - uy * vx;
        double length = Math.Sqrt(nx * nx + ny * ny + nz * nz);
        // The cross product's length is twice the triangle's area, so collinear or overflowing
        // triangles are rejected and counted as skipped.
        if (!LrpsPreviewPoint.IsFiniteValue(length) || length <= 1e-9)
        {
            result = default;
            return false;
        }
        result = new LrpsPreviewTriangle(a, b, c, new LrpsPreviewPoint(nx / length, ny / length, nz / length));
        return true;
    }

    /// <summary>
    /// For the matrix 1,0,0,0,1,0,0,0,1,10,20,30 the point (1,2,3) maps to (11,22,33).
    /// </summary>
    private static LrpsPreviewPoint TransformPoint(XYZWrapper point, double[] matrix)
    {
        return new LrpsPreviewPoint(
            matrix[0] * point.X + matrix[3] * point.Y + matrix[6] * point.Z + matrix[9],
            matrix[1] * point.X + matrix[4] * point.Y + matrix[7] * point.Z + matrix[10],
            matrix[2] * point.X + matrix[5] * point.Y + matrix[8] * point.Z + matrix[11]);
    }

    /// <summary>
    /// Grows the overall box; Build reads it only from pieces that produced triangles.
    /// </summary>
    private void Include(LrpsPreviewPoint point)
    {
        Minimum = new LrpsPreviewPoint(Math.Min(Minimum.X, point.X), Math.Min(Minimum.Y, point.Y), Math.Min(Minimum.Z, point.Z));
        Maximum = new LrpsPreviewPoint(Math.Max(Maximum.X, point.X), Math.Max(Maximum.Y, point.Y), Math.Max(Maximum.Z, point.Z));
    }
}
