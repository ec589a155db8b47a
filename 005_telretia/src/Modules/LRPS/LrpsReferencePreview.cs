/*
 * Shows the volumes of the active reference files in the 3D views of one document. Show builds
 * LrpsPreviewGeometry on a background task; ProcessPendingChanges, on idle, takes finished builds,
 * reports them to the window and refreshes the views. One DirectContext3D server, registered on the
 * first Show and shared by all previews, draws every finished preview of a view's document as
 * coloured, semi-transparent triangles, unless output (print/export) is suppressed for it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.DirectContext3D;
using Autodesk.Revit.DB.ExternalService;
using Autodesk.Revit.UI;
using telretia.Core;
using LrpsStatusMessageKind = telretia.Modules.LRPS.Windows.FileSelectionWindow.LrpsStatusMessageKind;

namespace telretia.Modules.LRPS
{
    internal sealed class LrpsReferencePreview
    {
        /// <summary>
        /// Guards the instance list, the suppression depths and each preview's geometry, because
        /// the server's draw callbacks read them.
        /// </summary>
        private static readonly object Sync = new object();
        private static readonly List<LrpsReferencePreview> Previews = new List<LrpsReferencePreview>();
        private static readonly Dictionary<Document, int> OutputDepths = new Dictionary<Document, int>();
        private static PreviewServer _server;

        /// <summary>
        /// Fill colours by colour index; neighbouring volumes get different indexes.
        /// </summary>
        private static readonly Color[] Palette =
        {
            new Color(0x50, 0x9B, 0xCD),
            new Color(0xE6, 0x8A, 0x3C),
            new Color(0x5C, 0xB8, 0x5C),
            new Color(0xC8, 0x5A, 0x9E),
            new Color(0xD9, 0xC2, 0x3F),
            new Color(0x7E, 0x6C, 0xC9),
            new Color(0x3F, 0xB8, 0xB0),
            new Color(0xC9, 0x4F, 0x4F)
        };

        private readonly Document _document;
        private readonly Action<bool, bool> _setPreviewState;
        /// <summary>
        /// Tells the window that the preview could not be built.
        /// </summary>
        private readonly Action<string> _reportFailure;
        private CancellationTokenSource _buildCancellation;
        private Task<LrpsPreviewGeometry> _buildTask;
        private LrpsPreviewGeometry _geometry;

        internal LrpsReferencePreview(
            Document document,
            Action<bool, bool> setPreviewState,
            Action<string, LrpsStatusMessageKind> appendStatus)
        {
            _document = document;
            _setPreviewState = setPreviewState;
            _reportFailure = message => appendStatus?.Invoke(message, LrpsStatusMessageKind.Error);
        }

        /// <summary>
        /// True from Show until Hide or Close, also while the geometry is still being built.
        /// </summary>
        internal bool IsRequested { get; private set; }

        /// <summary>
        /// Starts building the preview of the given sources. A build still running is cancelled;
        /// the geometry shown so far stays until the new one is finished.
        /// </summary>
        internal void Show(IReadOnlyList<LrpsPreviewSource> sources)
        {
            EnsureServer();
            CancelBuild();

            var cancellation = CancellationTokenSource.CreateLinkedTokenSource(TelretiaRuntime.Cancellation);
            var sourceList = (sources ?? Array.Empty<LrpsPreviewSource>()).ToList();

            lock (Sync)
            {
                IsRequested = true;
                _buildCancellation = cancellation;
                _buildTask = TelretiaRuntime.Track(Task.Run(
                    () => LrpsPreviewGeometry.Build(sourceList, cancellation.Token),
                    cancellation.Token));

                if (!Previews.Contains(this))
                    Previews.Add(this);
            }

            _setPreviewState?.Invoke(true, true);
        }

        internal void Hide()
        {
            Remove();
            _setPreviewState?.Invoke(false, false);
            RefreshViews(null, _document);
        }

        /// <summary>
        /// Like Hide, but the window is gone, so it is not told.
        /// </summary>
        internal void Close()
        {
            Remove();
            RefreshViews(null, _document);
        }

        private void Remove()
        {
            CancelBuild();

            lock (Sync)
            {
                IsRequested = false;
                _geometry = null;
                Previews.Remove(this);
            }
        }

        private void CancelBuild()
        {
            lock (Sync)
            {
                _buildCancellation?.Cancel();
                _buildCancellation = null;
                _buildTask = null;
            }
        }

        /// <summary>
        /// Takes the finished builds: a built geometry replaces the shown one and the views of
        /// its document are refreshed; a failed build ends the preview with an error status.
        /// Previews of closed documents are dropped.
        /// </summary>
        internal static void ProcessPendingChanges(UIApplication application)
        {
            List<LrpsReferencePreview> previews;
            lock (Sync)
                previews = Previews.ToList();

            foreach (var preview in previews)
            {
                if (!preview._document.IsValidObject)
                {
                    preview.Close();
                    continue;
                }

                Task<LrpsPreviewGeometry> task;
                lock (Sync)
                {
                    task = preview._buildTask;
                    if (task == null || !task.IsCompleted)
                        continue;
                    preview._buildTask = null;
                    preview._buildCancellation = null;
                }

                if (task.IsCanceled)
                    continue;

                if (task.IsFaulted)
                {
                    Logger.Write(task.Exception, LogLevel.Error);
                    preview.Remove();
                    preview._setPreviewState?.Invoke(false, false);
                    preview._reportFailure(i18n.GetString("LRPS_FileSelectionWindowStatusFailed"));
                    RefreshViews(application, preview._document);
                    continue;
                }

                var geometry = task.Result;
                lock (Sync)
                    preview._geometry = geometry;

                Logger.Write(
                    $"LRPS preview built. Volumes: {geometry.VolumeCount}; batches: {geometry.Batches.Count}; " +
                    $"skipped volumes: {geometry.SkippedVolumeCount}; skipped triangles: {geometry.SkippedTriangleCount}.");
                preview._setPreviewState?.Invoke(true, false);
                RefreshViews(application, preview._document);
            }
        }

        /// <summary>
        /// Reference-counted like the other previews: while suppressed, the document's previews
        /// are not drawn.
        /// </summary>
        internal static void SetOutputSuppressed(Document document, bool suppressed)
        {
            if (document == null)
                return;

            lock (Sync)
            {
                OutputDepths.TryGetValue(document, out var depth);
                if (suppressed)
                    OutputDepths[document] = depth + 1;
                else if (depth > 1)
                    OutputDepths[document] = depth - 1;
                else
                    OutputDepths.Remove(document);
            }
        }

        internal static void Shutdown()
        {
            List<LrpsReferencePreview> previews;
            lock (Sync)
                previews = Previews.ToList();

            foreach (var preview in previews)
                preview.Remove();

            if (_server != null)
            {
                var service = GetService();
                var activeIds = service.GetActiveServerIds()
                    .Where(id => id != _server.GetServerId()).ToList();
                service.SetActiveServers(activeIds);
                service.RemoveServer(_server.GetServerId());
                _server = null;
            }

            lock (Sync)
            {
                Previews.Clear();
                OutputDepths.Clear();
            }
        }

        private static void RefreshViews(UIApplication application, Document document)
        {
            try
            {
                var uiDocument = application?.ActiveUIDocument ?? Globals.CurrentUIDocument;
                if (uiDocument != null && uiDocument.Document.Equals(document))
                    uiDocument.UpdateAllOpenViews();
            }
            catch (Exception ex)
            {
                Logger.Write(ex, LogLevel.Error);
            }
        }

        /// <summary>
        /// The geometry of every shown preview of the view's document, none while suppressed.
        /// </summary>
        private static List<LrpsPreviewGeometry> GetGeometries(Document document)
        {
            lock (Sync)
            {
                if (document == null || OutputDepths.ContainsKey(document))
                    return new List<LrpsPreviewGeometry>();

                return Previews
                    .Where(preview => preview._geometry != null && preview._document.Equals(document))
                    .Select(preview => preview._geometry)
                    .ToList();
            }
        }

        private static void EnsureServer()
        {
            if (_server != null)
                return;

            var service = GetService();
            var server = new PreviewServer();
            service.AddServer(server);
            try
            {
                var activeIds = service.GetActiveServerIds().ToList();
                activeIds.Add(server.GetServerId());
                service.SetActiveServers(activeIds);
                _server = server;
            }
            catch
            {
                service.RemoveServer(server.GetServerId());
                throw;
            }
        }

        private static MultiServerService GetService() =>
            ExternalServiceRegistry.GetService(BuiltInExternalServices.DirectContext3DService) as MultiServerService ??
            throw new InvalidOperationException("The DirectContext3D service is unavailable.");

        private sealed class PreviewServer : IDirectContext3DServer
        {
            private static readonly Guid Id = new Guid("6F1C2B74-3C5E-4B9A-8E0D-2A7C1D9B4E63");

            public Guid GetServerId() => Id;

            public ExternalServiceId GetServiceId() => BuiltInExternalServices.DirectContext3DService;

            public string GetName() => "LRPS reference preview";

            public string GetDescription() => "LRPS reference preview";

            public string GetVendorId() => Globals.AddinVendorId;

            public string GetApplicationId() => string.Empty;

            public string GetSourceId() => string.Empty;

            public bool UsesHandles() => false;

            public bool UseInTransparentPass(View view) => true;

            public bool CanExecute(View view) =>
                TelretiaRuntime.IsActive && view is View3D view3D && !view3D.IsTemplate && GetGeometries(view.Document).Count > 0;

            public Outline GetBoundingBox(View view)
            {
                var geometries = view == null
                    ? GetAllGeometries()
                    : GetGeometries(view.Document);
                var finite = geometries.Where(geometry => geometry.Minimum.IsFinite && geometry.Maximum.IsFinite).ToList();
                if (finite.Count == 0)
                    return null;

                var margin = new XYZ(1e-6, 1e-6, 1e-6);
                return new Outline(
                    new XYZ(finite.Min(g => g.Minimum.X), finite.Min(g => g.Minimum.Y), finite.Min(g => g.Minimum.Z)) - margin,
                    new XYZ(finite.Max(g => g.Maximum.X), finite.Max(g => g.Maximum.Y), finite.Max(g => g.Maximum.Z)) + margin);
            }

            private static List<LrpsPreviewGeometry> GetAllGeometries()
            {
                lock (Sync)
                {
                    return Previews
                        .Where(preview => preview._geometry != null && !OutputDepths.ContainsKey(preview._document))
                        .Select(preview => preview._geometry)
                        .ToList();
                }
            }

            public void RenderScene(View view, DisplayStyle displayStyle)
            {
                using var operation = TelretiaRuntime.EnterOperation();
                if (operation == null || !DrawContext.IsTransparentPass())
                    return;

                try
                {
                    foreach (var geometry in GetGeometries(view?.Document))
                    {
                        for (int batchIndex = 0; batchIndex < geometry.Batches.Count; batchIndex++)
                        {
                            if (DrawContext.IsInterrupted())
                                return;

                            DrawBatch(geometry.Batches[batchIndex], Palette[geometry.BatchColorIndices[batchIndex] % Palette.Length]);
                        }
                    }
                }
                catch (Exception ex)
                {
                    Logger.Write(ex, LogLevel.Error);
                }
            }

            /// <summary>
            /// One batch: its triangles filled semi-transparent, then its outline edges.
            /// </summary>
            private static void DrawBatch(LrpsPreviewTriangle[] triangles, Color color)
            {
                int vertexCount = triangles.Length * 3;
                int vertexBufferSize = VertexPositionNormal.GetSizeInFloats() * vertexCount;
                int edgeCount = triangles.Sum(triangle =>
                    (triangle.EdgeMask & 1) + ((triangle.EdgeMask >> 1) & 1) + ((triangle.EdgeMask >> 2) & 1));

                using var vertexBuffer = new VertexBuffer(vertexBufferSize);
                using var facetBuffer = new IndexBuffer(IndexTriangle.GetSizeInShortInts() * triangles.Length);
                using var vertexFormat = new VertexFormat(VertexFormatBits.PositionNormal);
                using var fillEffect = new EffectInstance(VertexFormatBits.PositionNormal);
                fillEffect.SetColor(color);
                fillEffect.SetTransparency(0.6);

                vertexBuffer.Map(vertexBufferSize);
                var stream = vertexBuffer.GetVertexStreamPositionNormal();
                foreach (var triangle in triangles)
                {
                    var normal = ToXyz(triangle.Normal);
                    stream.AddVertex(new VertexPositionNormal(ToXyz(triangle.A), normal));
                    stream.AddVertex(new VertexPositionNormal(ToXyz(triangle.B), normal));
                    stream.AddVertex(new VertexPositionNormal(ToXyz(triangle.C), normal));
                }
                vertexBuffer.Unmap();

                facetBuffer.Map(IndexTriangle.GetSizeInShortInts() * triangles.Length);
                var facets = facetBuffer.GetIndexStreamTriangle();
                for (int index = 0; index < triangles.Length; index++)
                    facets.AddTriangle(new IndexTriangle(index * 3, (index * 3) + 1, (index * 3) + 2));
                facetBuffer.Unmap();
                DrawContext.FlushBuffer(
                    vertexBuffer, vertexCount, facetBuffer, IndexTriangle.GetSizeInShortInts() * triangles.Length,
                    vertexFormat, fillEffect, PrimitiveType.TriangleList, 0, triangles.Length);

                if (edgeCount == 0)
                    return;

                using var edgeBuffer = new IndexBuffer(IndexLine.GetSizeInShortInts() * edgeCount);
                using var edgeEffect = new EffectInstance(VertexFormatBits.PositionNormal);
                edgeEffect.SetColor(new Color((byte)(color.Red / 2), (byte)(color.Green / 2), (byte)(color.Blue / 2)));
                edgeEffect.SetTransparency(0.1);

                edgeBuffer.Map(IndexLine.GetSizeInShortInts() * edgeCount);
                var lines = edgeBuffer.GetIndexStreamLine();
                for (int index = 0; index < triangles.Length; index++)
                {
                    int first = index * 3;
                    if ((triangles[index].EdgeMask & 1) != 0) lines.AddLine(new IndexLine(first, first + 1));
                    if ((triangles[index].EdgeMask & 2) != 0) lines.AddLine(new IndexLine(first + 1, first + 2));
                    if ((triangles[index].EdgeMask & 4) != 0) lines.AddLine(new IndexLine(first + 2, first));
                }
                edgeBuffer.Unmap();
                DrawContext.FlushBuffer(
                    vertexBuffer, vertexCount, edgeBuffer, IndexLine.GetSizeInShortInts() * edgeCount,
                    vertexFormat, edgeEffect, PrimitiveType.LineList, 0, edgeCount);
            }

            private static XYZ ToXyz(LrpsPreviewPoint point) => new XYZ(point.X, point.Y, point.Z);
        }
    }
}
