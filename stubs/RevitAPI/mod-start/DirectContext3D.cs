// Stand-in for Autodesk RevitAPI (host program, not served by any registry): the external service
// registry with the DirectContext3D service, and the DirectContext3D buffer types. Buffers keep
// what is written into them; DrawContext draws nothing and only counts flushed buffers.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB.ExternalService
{
    public partial class ExternalServiceId
    {
        public ExternalServiceId(Guid guid) { Guid = guid; }
        public Guid Guid { get; }
        public override bool Equals(object obj) => obj is ExternalServiceId other && other.Guid == Guid;
        public override int GetHashCode() => Guid.GetHashCode();
    }

    public partial interface IExternalServer
    {
        Guid GetServerId();
        ExternalServiceId GetServiceId();
        string GetName();
        string GetDescription();
        string GetVendorId();
    }

    public partial class ExternalService
    {
        internal ExternalService(ExternalServiceId id) { ServiceId = id; }
        public ExternalServiceId ServiceId { get; }
        internal readonly List<IExternalServer> Servers = new List<IExternalServer>();
        public void AddServer(IExternalServer server)
        {
            if (Servers.Any(s => s.GetServerId() == server.GetServerId())) throw new Exceptions.ArgumentException("The server is already registered.");
            Servers.Add(server);
        }
        public void RemoveServer(Guid serverId) { Servers.RemoveAll(s => s.GetServerId() == serverId); }
        public IExternalServer GetServer(Guid serverId) => Servers.FirstOrDefault(s => s.GetServerId() == serverId);
    }

    public partial class MultiServerService : ExternalService
    {
        private List<Guid> _active = new List<Guid>();
        internal MultiServerService(ExternalServiceId id) : base(id) { }
        public IList<Guid> GetActiveServerIds() => _active.ToList();
        public void SetActiveServers(IList<Guid> serverIds)
        {
            if (serverIds.Any(id => Servers.All(s => s.GetServerId() != id))) throw new Exceptions.ArgumentException("A server is not registered.");
            _active = serverIds.Distinct().ToList();
        }
    }

    public static partial class ExternalServiceRegistry
    {
        /// <summary>
        /// Only the DirectContext3D service is registered here, so GetService gives null for any
        /// other service id. Revit's registry holds all its built-in services.
        /// </summary>
        private static readonly Dictionary<Guid, ExternalService> Services = new Dictionary<Guid, ExternalService>
        {
            [BuiltInExternalServices.DirectContext3DService.Guid] = new MultiServerService(BuiltInExternalServices.DirectContext3DService),
        };
        public static ExternalService GetService(ExternalServiceId id) => Services.TryGetValue(id.Guid, out var service) ? service : null;
    }

    public static partial class BuiltInExternalServices
    {
        public static ExternalServiceId DirectContext3DService { get; } = new ExternalServiceId(new Guid("2A9ED4A8-4B29-4B5A-A4B1-5E3A8C3B5B22"));
    }
}

namespace Autodesk.Revit.DB.DirectContext3D
{
    public partial interface IDirectContext3DServer : ExternalService.IExternalServer
    {
        string GetApplicationId();
        string GetSourceId();
        bool UsesHandles();
        bool UseInTransparentPass(View view);
        bool CanExecute(View view);
        Outline GetBoundingBox(View view);
        void RenderScene(View view, DisplayStyle displayStyle);
    }

    [Flags]
    public enum VertexFormatBits { Position = 1, PositionNormal = 3, PositionColored = 5, PositionNormalColored = 7 }
    public enum PrimitiveType { TriangleList = 0, LineList = 1, PointList = 2 }

    public static partial class DrawContext
    {
        /// <summary>
        /// The pass and interruption state are plain flags that callers set. In Revit they reflect
        /// the drawing pass the host is rendering.
        /// </summary>
        public static bool TransparentPass { get; set; }
        public static bool Interrupted { get; set; }
        public static int FlushedBuffers { get; private set; }
        public static bool IsTransparentPass() => TransparentPass;
        public static bool IsInterrupted() => Interrupted;
        /// <summary>
        /// Nothing is drawn and every argument is ignored. Each call only adds one to
        /// FlushedBuffers, which is how a caller can tell that a buffer was flushed.
        /// </summary>
        public static void FlushBuffer(VertexBuffer vertexBuffer, int vertexCount, IndexBuffer indexBuffer, int indexCount,
            VertexFormat vertexFormat, EffectInstance effectInstance, PrimitiveType primitiveType, int start, int primitiveCount)
        {
            FlushedBuffers++;
        }
    }

    public partial class VertexPositionNormal
    {
        public VertexPositionNormal(XYZ position, XYZ normal) { Position = position; Normal = normal; }
        public XYZ Position { get; }
        public XYZ Normal { get; }
        public static int GetSizeInFloats() => 6;
    }

    public partial class IndexTriangle
    {
        public IndexTriangle(int index0, int index1, int index2) { Index0 = index0; Index1 = index1; Index2 = index2; }
        public int Index0 { get; }
        public int Index1 { get; }
        public int Index2 { get; }
        public static int GetSizeInShortInts() => 3;
    }

    public partial class IndexLine
    {
        public IndexLine(int index0, int index1) { Index0 = index0; Index1 = index1; }
        public int Index0 { get; }
        public int Index1 { get; }
        public static int GetSizeInShortInts() => 2;
    }

    public partial class VertexStreamPositionNormal
    {
        internal readonly List<VertexPositionNormal> Vertices = new List<VertexPositionNormal>();
        public void AddVertex(VertexPositionNormal vertex) => Vertices.Add(vertex);
    }

    public partial class IndexStreamTriangle
    {
        internal readonly List<IndexTriangle> Triangles = new List<IndexTriangle>();
        public void AddTriangle(IndexTriangle triangle) => Triangles.Add(triangle);
    }

    public partial class IndexStreamLine
    {
        internal readonly List<IndexLine> Lines = new List<IndexLine>();
        public void AddLine(IndexLine line) => Lines.Add(line);
    }

    public partial class VertexBuffer : IDisposable
    {
        private VertexStreamPositionNormal _stream;
        public VertexBuffer(int sizeInFloats) { SizeInFloats = sizeInFloats; }
        public int SizeInFloats { get; }
        /// <summary>
        /// IsValid is always true here, where Revit reports whether the buffer was allocated. Map
        /// ignores its size argument and only starts a new empty stream, and the getter below makes
        /// a stream even when Map was never called.
        /// </summary>
        public bool IsValid() => true;
        public void Map(int sizeInFloats) { _stream = new VertexStreamPositionNormal(); }
        public void Unmap() { }
        public VertexStreamPositionNormal GetVertexStreamPositionNormal() => _stream ?? (_stream = new VertexStreamPositionNormal());
        public void Dispose() { }
    }

    public partial class IndexBuffer : IDisposable
    {
        private IndexStreamTriangle _triangles;
        private IndexStreamLine _lines;
        public IndexBuffer(int sizeInShortInts) { SizeInShortInts = sizeInShortInts; }
        public int SizeInShortInts { get; }
        public bool IsValid() => true;
        public void Map(int sizeInShortInts) { _triangles = null; _lines = null; }
        public void Unmap() { }
        public IndexStreamTriangle GetIndexStreamTriangle() => _triangles ?? (_triangles = new IndexStreamTriangle());
        public IndexStreamLine GetIndexStreamLine() => _lines ?? (_lines = new IndexStreamLine());
        public void Dispose() { }
    }

    public partial class VertexFormat : IDisposable
    {
        public VertexFormat(VertexFormatBits bits) { Bits = bits; }
        public VertexFormatBits Bits { get; }
        public void Dispose() { }
    }

    public partial class EffectInstance : IDisposable
    {
        public EffectInstance(VertexFormatBits bits) { Bits = bits; }
        public VertexFormatBits Bits { get; }
        public Color Color { get; private set; }
        public double Transparency { get; private set; }
        public void SetColor(Color color) { Color = color; }
        public void SetTransparency(double transparency) { Transparency = transparency; }
        public void Dispose() { }
    }
}
