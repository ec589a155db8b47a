// Stand-in for DynamoCore's Dynamo.Graph.Workspaces (host program, not served by any registry): a
// workspace read from a .dyn file's JSON (nodes, their ports and stored values, connectors, node
// names) that evaluates by handing each node the values on its connected input ports.
using System;
using System.Collections.Generic;
using System.Linq;
using Dynamo.Core;
using Dynamo.Engine;
using Dynamo.Graph.Nodes;
using Dynamo.Graph.Nodes.NodeLoaders;
using Dynamo.Models;
using Dynamo.Scheduler;
using Newtonsoft.Json.Linq;

namespace Dynamo.Graph.Workspaces
{
    public abstract class WorkspaceModel : IDisposable
    {
        private readonly List<NodeModel> _nodes = new List<NodeModel>();

        /// <summary>Input port id to the output port id feeding it.</summary>
        internal Dictionary<string, string> Connections { get; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        internal string Name { get; set; }
        internal string FileName { get; set; }
        public IEnumerable<NodeModel> Nodes => _nodes;

        internal void AddNode(NodeModel node) => _nodes.Add(node);

        /// <summary>
        /// libraryServices, isTestMode, verboseLogging and manager are ignored in this stub,
        /// whereas Dynamo uses the library services and custom node manager to resolve the nodes a
        /// file names; here any ConcreteType that is not a loaded node class becomes a plain node.
        /// </summary>
        public static WorkspaceModel FromJson(
            string json,
            LibraryServices libraryServices,
            EngineController engineController,
            DynamoScheduler scheduler,
            NodeFactory factory,
            bool isTestMode,
            bool verboseLogging,
            CustomNodeManager manager)
        {
            JObject root = JObject.Parse(json);
            var workspace = new HomeWorkspaceModel(engineController, scheduler) { Name = root.Value<string>("Name") };
            JArray views = root["View"]?["NodeViews"] as JArray;
            foreach (JObject item in (root["Nodes"] as JArray ?? new JArray()).OfType<JObject>())
            {
                NodeModel node = factory.Create(item.Value<string>("ConcreteType"));
                string id = item.Value<string>("Id");
                node.GUID = Guid.TryParse(id, out Guid guid) ? guid : Guid.NewGuid();
                node.Name = views?.OfType<JObject>()
                    .FirstOrDefault(view => Guid.TryParse(view.Value<string>("Id"), out Guid viewId) && viewId == node.GUID)
                    ?.Value<string>("Name") ?? string.Empty;
                node.StoredValue = StoredValue(item);
                node.InPorts.AddRange((item["Inputs"] as JArray ?? new JArray()).OfType<JObject>().Select(port => port.Value<string>("Id")));
                node.OutPorts.AddRange((item["Outputs"] as JArray ?? new JArray()).OfType<JObject>().Select(port => port.Value<string>("Id")));
                workspace.AddNode(node);
            }
            foreach (JObject connector in (root["Connectors"] as JArray ?? new JArray()).OfType<JObject>())
            {
                string start = connector.Value<string>("Start");
                string end = connector.Value<string>("End");
                if (!string.IsNullOrEmpty(start) && !string.IsNullOrEmpty(end)) workspace.Connections[end] = start;
            }
            if (Enum.TryParse(root["View"]?["Dynamo"]?.Value<string>("RunType"), out RunType runType))
                workspace.RunSettings.RunType = runType;
            return workspace;
        }

        /// <summary>
        /// InputValue when the node has one; otherwise the selection it stores: the element unique
        /// ids, the selected string or the selected item of a custom list.
        /// </summary>
        private static object StoredValue(JObject node)
        {
            if (node.Property("InputValue") != null) return ToValue(node["InputValue"]);
            if (node["InstanceId"] is JArray ids) return ids.Count == 1 ? ToValue(ids[0]) : ToValue(ids);
            string selected = node.Value<string>("SelectedString");
            if (!string.IsNullOrEmpty(selected)) return selected;
            int index = node["SelectedIndex"]?.Type == JTokenType.Integer ? node.Value<int>("SelectedIndex") : -1;
            if (node["SerializedItems"] is JArray items && index >= 0 && index < items.Count)
                return ToValue(items[index]["Item"]);
            return null;
        }

        private static object ToValue(JToken token)
        {
            if (token == null || token.Type == JTokenType.Null) return null;
            if (token is JArray array) return array.Select(ToValue).ToList();
            if (token is JValue value) return value.Value;
            return token.ToString(Newtonsoft.Json.Formatting.None);
        }

        public virtual void Dispose()
        {
            foreach (NodeModel node in _nodes) node.Dispose();
        }
    }

    public class HomeWorkspaceModel : WorkspaceModel
    {
        public HomeWorkspaceModel(EngineController engineController, DynamoScheduler scheduler)
        {
            EngineController = engineController;
            Scheduler = scheduler;
        }

        internal EngineController EngineController { get; }
        internal DynamoScheduler Scheduler { get; }
        public RunSettings RunSettings { get; } = new RunSettings();

        public event EventHandler<EvaluationCompletedEventArgs> EvaluationCompleted;

        /// <summary>
        /// Schedules one evaluation of every node; the completion event follows it. A disabled run
        /// does nothing.
        /// </summary>
        public void Run()
        {
            if (!RunSettings.RunEnabled) return;
            Scheduler.ScheduleForExecution(() =>
            {
                EvaluationCompletedEventArgs result;
                try
                {
                    if (EngineController == null || EngineController.IsDisposed)
                        throw new ObjectDisposedException(nameof(EngineController));
                    Evaluate();
                    result = new EvaluationCompletedEventArgs(true);
                }
                catch (Exception exception)
                {
                    result = new EvaluationCompletedEventArgs(false, exception);
                }
                EvaluationCompleted?.Invoke(this, result);
            });
        }

        /// <summary>
        /// Unlike Dynamo, which compiles the graph to DesignScript and runs it in its engine, this
        /// stub walks the connectors itself and calls each node's Evaluate in process, so a library
        /// function node only passes on its stored value.
        /// </summary>
        private void Evaluate()
        {
            var outputs = new Dictionary<NodeModel, object>();
            var visiting = new HashSet<NodeModel>();
            foreach (NodeModel node in Nodes) EvaluateNode(node, outputs, visiting);
        }

        private object EvaluateNode(NodeModel node, Dictionary<NodeModel, object> outputs, HashSet<NodeModel> visiting)
        {
            if (outputs.TryGetValue(node, out object done)) return done;
            if (!visiting.Add(node))
            {
                node.State = ElementState.Error;
                node.ToolTipText = "The node is part of a cycle.";
                return null;
            }
            var inputs = new List<object>();
            foreach (string port in node.InPorts)
            {
                NodeModel source = port != null && Connections.TryGetValue(port, out string start)
                    ? Nodes.FirstOrDefault(candidate => candidate.OutPorts.Contains(start, StringComparer.OrdinalIgnoreCase))
                    : null;
                inputs.Add(source == null ? null : EvaluateNode(source, outputs, visiting));
            }
            object value = null;
            if (node.State != ElementState.Error)
            {
                try
                {
                    value = node.Evaluate(inputs);
                    node.State = ElementState.Active;
                }
                catch (Exception exception)
                {
                    node.State = ElementState.Error;
                    node.ToolTipText = exception.Message;
                }
            }
            visiting.Remove(node);
            outputs[node] = value;
            return value;
        }
    }
}
