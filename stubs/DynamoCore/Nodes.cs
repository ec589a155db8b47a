// Stand-in for DynamoCore's Dynamo.Graph.Nodes (host program, not served by any registry): a node
// keeps the value its graph file gives it (InputValue, a selection) and passes values along its
// connectors; it computes no library function.
using System;
using System.Collections.Generic;

namespace Dynamo.Graph.Nodes
{
    public enum ElementState { Dead, Active, Warning, PersistentWarning, Error, AstBuildBroken, Info, PersistentInfo }

    public class NodeModel : IDisposable
    {
        public Guid GUID { get; set; }
        public string Name { get; set; }
        public ElementState State { get; set; } = ElementState.Dead;
        public string ToolTipText { get; set; } = string.Empty;

        /// <summary>The value the graph file stores on the node, null when it stores none.</summary>
        internal object StoredValue { get; set; }
        internal List<string> InPorts { get; } = new List<string>();
        internal List<string> OutPorts { get; } = new List<string>();

        /// <summary>Gets the values arriving at the input ports, in port order, and returns the output.</summary>
        protected internal virtual object Evaluate(IList<object> inputs) => StoredValue;

        public virtual void Dispose() { }
    }
}

namespace Dynamo.Graph.Nodes.NodeLoaders
{
    using Dynamo.Graph.Nodes;

    public class NodeFactory
    {
        /// <summary>
        /// Creates the node class a file names by its assembly-qualified ConcreteType when that type
        /// is loaded and is a node; other types are kept as plain nodes.
        /// </summary>
        internal NodeModel Create(string concreteType)
        {
            Type type = string.IsNullOrWhiteSpace(concreteType) ? null : Type.GetType(concreteType, false);
            return type != null && typeof(NodeModel).IsAssignableFrom(type) && !type.IsAbstract
                ? (NodeModel)Activator.CreateInstance(type)
                : new NodeModel();
        }
    }
}
