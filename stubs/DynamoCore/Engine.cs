// Stand-in for DynamoCore's Dynamo.Engine (host program, not served by any registry): the engine
// controller only tracks whether it was disposed; the graph is evaluated by the workspace.
using System;

namespace Dynamo.Engine
{
    public class LibraryServices
    {
    }

    public class EngineController : IDisposable
    {
        public EngineController(LibraryServices libraryServices, string geometryFactoryFileName, bool verboseLogging)
        {
            GeometryFactoryFileName = geometryFactoryFileName;
        }

        internal string GeometryFactoryFileName { get; }
        public bool IsDisposed { get; private set; }

        public void Dispose() { IsDisposed = true; }
    }
}

namespace Dynamo.Core
{
    public class CustomNodeManager
    {
    }
}
