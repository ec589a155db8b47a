/*
 * Keeps per-document preview state in three collections guarded by one lock: a key in Planes means
 * the preview is on, and its value stays null until corners are computed; DirtyDocuments queues
 * documents to recompute or redraw; OutputDepths counts nested suppressions. Toggle, Invalidate
 * and SetOutputSuppressed only change that state and queue documents. ProcessPendingChanges later
 * rebuilds the corners from stored work-view settings and refreshes the active document's views.
 * The nested PlaneServer reads the same state under the lock on each draw callback, so a document
 * is drawn only while it is enabled, not suppressed and has corners.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.DirectContext3D;
using Autodesk.Revit.DB.ExternalService;
using Autodesk.Revit.UI;
using telretia.Core;

namespace telretia.Modules.WorkViews;

// Registers one persistent DirectContext3D external server. The server draws every
// enabled work-view plane semi-transparently in Revit 3D views. Document changes are
// queued and recomputed in ProcessPendingChanges.
internal static class WorkViewPreview
{
  /// <summary>
  /// Guards all three collections, because the server callbacks read them while the static methods
  /// change them.
  /// </summary>
  private static readonly object Sync = new object();
  /// <summary>
  /// A key here means the preview is enabled for that document; a null value means nothing to draw
  /// yet, no section, or a failed recompute.
  /// </summary>
  private static readonly Dictionary<Document, XYZ[]> Planes = new();
  private static readonly HashSet<Document> DirtyDocuments = new();
  /// <summary>
  /// A key is present only while the suppression depth is at least 1, so the server treats presence
  /// alone as suppressed.
  /// </summary>
  private static readonly Dictionary<Document, int> OutputDepths = new();
  /// <summary>
  /// Set only after the server has been both added and activated, so a failed activation leaves it
  /// null and the next Toggle tries again.
  /// </summary>
  private static PlaneServer? _server;

  internal static bool IsEnabled(Document document)
  {
    lock (Sync)
      return document is not null && Planes.ContainsKey(document);
  }

  internal static void Toggle(Document document)
  {
    // The server is registered once, on the first toggle of any document, and is shared by all
    // documents.
    if (_server is null)
    {
      var service = GetService();
      var server = new PlaneServer();
      service.AddServer(server);
      try
      {
        // The new id is added to the ids already active, so other DirectContext3D servers stay
        // active.
        var activeIds = service.GetActiveServerIds().ToList();
        activeIds.Add(server.GetServerId());
        service.SetActiveServers(activeIds);
        _server = server;
      }
      catch
      {
        // Undoes AddServer so a failed activation leaves no inactive server registered with the
        // service.
        service.RemoveServer(server.GetServerId());
        throw;
      }
    }

    lock (Sync)
    {
      // Remove reports whether the key was there: an enabled document is switched off, otherwise
      // it is added with null corners.
      if (!Planes.Remove(document))
        Planes.Add(document, null);
      // Queued in both directions: on enable the corners get computed, and on disable the pass
      // still refreshes the active document's views.
      DirtyDocuments.Add(document);
    }
  }

  internal static void Invalidate(Document document)
  {
    // Documents without the preview are not queued, and a null document is ignored.
    lock (Sync)
      if (document is not null && Planes.ContainsKey(document))
        DirtyDocuments.Add(document);
  }

  // Reference-counted: while suppressed, the document's plane is not drawn.
  internal static void SetOutputSuppressed(Document? document, bool suppressed)
  {
    if (document is null)
      return;

    var refreshActiveDocument = false;
    lock (Sync)
    {
      // A missing entry leaves depth at 0.
      OutputDepths.TryGetValue(document, out var depth);
      // Example: two suppressions raise the depth to 2; the first release lowers it to 1; the
      // second removes the entry and drawing resumes. An extra release at depth 0 only removes a
      // missing entry.
      if (suppressed)
        OutputDepths[document] = depth + 1;
      else if (depth > 1)
        OutputDepths[document] = depth - 1;
      else
        OutputDepths.Remove(document);
      // Only the first suppression of an enabled document redraws right away, so the plane
      // vanishes before the edit; nested calls and releases wait for the queued pass.
      refreshActiveDocument = suppressed && depth == 0 && Planes.ContainsKey(document);
      if (Planes.ContainsKey(document))
        DirtyDocuments.Add(document);
    }

    if (!refreshActiveDocument)
      return;
    try
    {
      if (Globals.CurrentUIDocument is { } uiDocument && uiDocument.Document.Equals(document))
        uiDocument.UpdateAllOpenViews();
    }
    catch (Exception ex)
    {
      Logger.Write(ex, LogLevel.Error);
    }
  }

  internal static void ProcessPendingChanges(UIApplication? application)
  {
    Document[] changedDocuments;
    lock (Sync)
    {
      // Taking a snapshot and clearing under the lock lets the slow recompute and view refresh run
      // without the lock, and changes queued meanwhile wait for the next call.
      changedDocuments = DirtyDocuments.ToArray();
      DirtyDocuments.Clear();
    }

    foreach (var document in changedDocuments)
    {
      // A closed document can't be read, so all its state is dropped.
      if (!document.IsValidObject)
      {
        Clear(document);
        continue;
      }

      try
      {
        // A document disabled by Toggle skips the recompute but still gets its views refreshed
        // below.
        if (IsEnabled(document))
        {
          var section = WorkViewService.GetSection(
            document, WorkViewStorage.Load(document));
          // A null section stores null corners, so CanExecute is false and nothing is drawn.
          var vertices = section is null
            ? null
            : WorkViewService.GetVolumeCorners(section);
          lock (Sync)
            Planes[document] = vertices;
        }

        // Only the active document's views are refreshed, and nothing is refreshed when no
        // application is passed.
        if (application?.ActiveUIDocument is { } activeDocument &&
            activeDocument.Document.Equals(document))
          activeDocument.UpdateAllOpenViews();
      }
      catch (Exception ex)
      {
        // Nulls the corners only if the document is still enabled, so stale geometry is not drawn
        // and a disabled document is not re-added.
        lock (Sync)
          if (Planes.ContainsKey(document))
            Planes[document] = null;
        Logger.Write(ex, LogLevel.Error);
      }
    }
  }

  internal static void Clear(Document document)
  {
    lock (Sync)
    {
      Planes.Remove(document);
      DirtyDocuments.Remove(document);
      OutputDepths.Remove(document);
    }
  }

  internal static void Shutdown()
  {
    // The server is deactivated first and then removed, and the field is reset so a later Toggle
    // registers a fresh one.
    if (_server is not null)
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
      Planes.Clear();
      DirtyDocuments.Clear();
      OutputDepths.Clear();
    }
  }

  /// <summary>
  /// Throws rather than returning null when the service can't be cast to MultiServerService.
  /// </summary>
  private static MultiServerService GetService() =>
    ExternalServiceRegistry.GetService(
      BuiltInExternalServices.DirectContext3DService) as MultiServerService ??
    throw new InvalidOperationException(
      "The DirectContext3D service is unavailable.");

  private sealed class PlaneServer : IDirectContext3DServer
  {
    /// <summary>
    /// Fixed id, so the server is found under the same id in GetActiveServerIds and RemoveServer.
    /// </summary>
    private static readonly Guid Id =
      new("A53C3AA3-C402-421A-953E-486C50D7C5E6");

    public Guid GetServerId() => Id;

    public ExternalServiceId GetServiceId() =>
      BuiltInExternalServices.DirectContext3DService;

    public string GetName() => "WorkViews_PanelName".Translate();

    public string GetDescription() => "WorkViews_TogglePlaneTooltip".Translate();

    public string GetVendorId() => Globals.AddinVendorId;

    public string GetApplicationId() => string.Empty;

    public string GetSourceId() => string.Empty;

    public bool UsesHandles() => false;

    /// <summary>
    /// Returning true lets RenderScene run in the transparent pass, the only pass in which it
    /// draws.
    /// </summary>
    public bool UseInTransparentPass(View view) => true;

    /// <summary>
    /// Template views and views of other types are skipped, as is any document whose corners are
    /// missing, null or suppressed.
    /// </summary>
    public bool CanExecute(View view) =>
      TelretiaRuntime.IsActive && view is View3D { IsTemplate: false } && GetVertices(view) is not null;

    private static XYZ[]? GetVertices(View? view)
    {
      lock (Sync)
        return view is not null &&
          !OutputDepths.ContainsKey(view.Document) &&
          Planes.TryGetValue(view.Document, out var vertices) ? vertices : null;
    }

    public Outline? GetBoundingBox(View view)
    {
      XYZ[] vertices;
      lock (Sync)
        vertices = view is null
          ? Planes.Where(pair => pair.Value is not null &&
              !OutputDepths.ContainsKey(pair.Key))
              .SelectMany(pair => pair.Value!)
              .ToArray()
          : GetVertices(view);
      if (vertices is null || vertices.Length == 0)
        return null;
      // Pads each side by 1e-6 so the box keeps a nonzero size even when all corners share a
      // coordinate.
      var margin = new XYZ(1e-6, 1e-6, 1e-6);
      return new Outline(
        new XYZ(vertices.Min(point => point.X), vertices.Min(point => point.Y),
          vertices.Min(point => point.Z)) - margin,
        new XYZ(vertices.Max(point => point.X), vertices.Max(point => point.Y),
          vertices.Max(point => point.Z)) + margin);
    }

    public void RenderScene(View view, DisplayStyle displayStyle)
    {
      using var operation = TelretiaRuntime.EnterOperation();
      // A null operation means nothing is drawn; only the transparent pass draws.
      if (operation is null || !DrawContext.IsTransparentPass())
        return;
      var source = GetVertices(view);
      if (source is null || DrawContext.IsInterrupted())
        return;

      try
      {
        // Append a small arrow at the centre of the first edge, pointing along the second axis.
        var xAxis = source[1] - source[0];
        var yAxis = source[3] - source[0];
        var center = (source[0] + source[1]) * .5;
        // Example: a 10 × 4 face gives an arrow length of 0.48, a base from the centre ∓0.48 along
        // the first edge, and a tip 0.72 along the second axis.
        var arrowLength = Math.Min(xAxis.GetLength(), yAxis.GetLength()) * .12;
        var vertices = source.Concat(new[]
        {
          center - xAxis.Normalize() * arrowLength,
          center + xAxis.Normalize() * arrowLength,
          center + yAxis.Normalize() * arrowLength * 1.5
        }).ToArray();
        var vertexCount = vertices.Length;
        var vertexBufferSize = VertexPositionNormal.GetSizeInFloats() * vertexCount;
        // One normal, taken from the first face, is shared by every vertex.
        var normal = (source[1] - source[0]).CrossProduct(source[3] - source[0]).Normalize();
        var fillColor = new Color(0x37, 0x78, 0xA5);
        var edgeColor = new Color(0x19, 0x41, 0x5F);
        using var vertexBuffer = new VertexBuffer(vertexBufferSize);
        using var facetBuffer = new IndexBuffer(
          IndexTriangle.GetSizeInShortInts() * 2 * 2);
        using var edgeBuffer = new IndexBuffer(
          IndexLine.GetSizeInShortInts() * 3);
        using var cornerBuffer = new IndexBuffer(
          IndexLine.GetSizeInShortInts() * 4 * 2);
        using var outlineBuffer = new IndexBuffer(
          IndexLine.GetSizeInShortInts() * 4);
        using var vertexFormat = new VertexFormat(VertexFormatBits.PositionNormal);
        using var fillEffect = new EffectInstance(VertexFormatBits.PositionNormal);
        using var edgeEffect = new EffectInstance(VertexFormatBits.PositionNormal);
        using var cornerEffect = new EffectInstance(VertexFormatBits.PositionNormal);
        using var outlineEffect = new EffectInstance(VertexFormatBits.PositionNormal);
        fillEffect.SetColor(new Color(0x50, 0x9B, 0xCD));
        fillEffect.SetTransparency(.75);
        edgeEffect.SetColor(fillColor);
        edgeEffect.SetTransparency(.15);
        cornerEffect.SetColor(fillColor);
        cornerEffect.SetTransparency(.4);
        outlineEffect.SetColor(edgeColor);
        outlineEffect.SetTransparency(0);

        vertexBuffer.Map(vertexBufferSize);
        var stream = vertexBuffer.GetVertexStreamPositionNormal();
        foreach (var vertex in vertices)
          stream.AddVertex(new VertexPositionNormal(vertex, normal));
        vertexBuffer.Unmap();

        facetBuffer.Map(IndexTriangle.GetSizeInShortInts() * 2 * 2);
        var triangles = facetBuffer.GetIndexStreamTriangle();
        // Each triangle is added in both windings so the first face shows from either side: four
        // triangles, twelve indices.
        triangles.AddTriangle(new IndexTriangle(0, 1, 2));
        triangles.AddTriangle(new IndexTriangle(0, 2, 3));
        triangles.AddTriangle(new IndexTriangle(2, 1, 0));
        triangles.AddTriangle(new IndexTriangle(3, 2, 0));
        facetBuffer.Unmap();
        DrawContext.FlushBuffer(
          vertexBuffer, vertexCount, facetBuffer, 12, vertexFormat, fillEffect,
          PrimitiveType.TriangleList, 0, 4);

        edgeBuffer.Map(IndexLine.GetSizeInShortInts() * 3);
        var lines = edgeBuffer.GetIndexStreamLine();
        // Draws edges 1–2, 2–3 and 3–0; edge 0–1 is drawn opaque with the arrow.
        for (var index = 1; index < 4; index++)
          lines.AddLine(new IndexLine(index, (index + 1) % 4));
        edgeBuffer.Unmap();
        DrawContext.FlushBuffer(
          vertexBuffer, vertexCount, edgeBuffer,
          3 * IndexLine.GetSizeInShortInts(), vertexFormat, edgeEffect,
          PrimitiveType.LineList, 0, 3);

        cornerBuffer.Map(IndexLine.GetSizeInShortInts() * 8);
        var crossLines = cornerBuffer.GetIndexStreamLine();
        for (var index = 0; index < 4; index++)
        {
          // For each corner this adds one edge of the opposite face and one line joining it to the
          // matching first-face corner, eight lines in all.
          crossLines.AddLine(new IndexLine(4 + index, 4 + (index + 1) % 4));
          crossLines.AddLine(new IndexLine(index, 4 + index));
        }
        cornerBuffer.Unmap();
        DrawContext.FlushBuffer(
          vertexBuffer, vertexCount, cornerBuffer,
          8 * IndexLine.GetSizeInShortInts(), vertexFormat, cornerEffect,
          PrimitiveType.LineList, 0, 8);

        outlineBuffer.Map(IndexLine.GetSizeInShortInts() * 4);
        var arrow = outlineBuffer.GetIndexStreamLine();
        // The first edge, then the arrow triangle's outline.
        arrow.AddLine(new IndexLine(0, 1));
        arrow.AddLine(new IndexLine(8, 9));
        arrow.AddLine(new IndexLine(9, 10));
        arrow.AddLine(new IndexLine(10, 8));
        outlineBuffer.Unmap();
        DrawContext.FlushBuffer(
          vertexBuffer, vertexCount, outlineBuffer,
          IndexLine.GetSizeInShortInts() * 4, vertexFormat, outlineEffect,
          PrimitiveType.LineList, 0, 4);
      }
      catch (Exception ex)
      {
        // Drawing errors are logged so no exception leaves the render callback.
        Logger.Write(ex, LogLevel.Error);
      }
    }
  }
}
