/*
 * Reads a Dynamo graph's JSON into a DynamoGraphValidationResult: header fields first, then one
 * summary per node, then the inputs the graph exposes. Node views from the "View" section are
 * indexed by Id once, and that index is shared by node naming and input detection, so an input
 * counts only when its view has IsSetAsInput true. Each input's kind comes from its node's
 * ConcreteType when that type is recognised, otherwise from its declared type text, and selection
 * kinds read their current choice back from the node. Fields of the wrong JSON type raise
 * FormatException, which Validate turns into a logged, localized error instead of letting it
 * escape.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using telretia.Core;
using System;
using System.Collections.Generic;
using System.Linq;

namespace telretia.Modules.DynamoVault
{
    internal sealed class DynamoGraphValidator
    {
        /// <summary>
        /// Errors collect on the result instead of stopping the run; the one early exit is a
        /// missing "Nodes" array, which returns before any inputs are read. Only exceptions
        /// accepted by IsDataException are caught, and any other exception type reaches the caller.
        /// </summary>
        public DynamoGraphValidationResult Validate(string dynJson)
        {
            Logger.Write("Validating Dynamo graph JSON.", LogLevel.Info, "Validate");
            var result = new DynamoGraphValidationResult();
            try
            {
                var root = JObject.Parse(dynJson);
                result.GraphId = GetString(root, "Uuid");
                result.Name = GetString(root, "Name");
                result.Description = GetString(root, "Description");
                result.DynamoVersion = GetDynamoVersion(root);

                // A custom node graph is flagged as an error but parsing goes on, so its nodes and
                // inputs are still reported.
                if (root.Value<bool?>("IsCustomNode") == true)
                {
                    result.Errors.Add("Custom node graphs are not supported.");
                }

                DynamoGraphDependencies.Validate(root, result);

                if (!(root["Nodes"] is JArray nodes))
                {
                    result.Errors.Add("The graph contains no node collection.");
                    return result;
                }

                // Built once and handed to both node and input handling, so both see the same view
                // for each Id.
                var nodeViews = GetNodeViews(root);
                foreach (var node in nodes.OfType<JObject>())
                {
                    ValidateNode(node, nodeViews, result);
                }

                ExtractInputs(root, nodeViews, result);
                Logger.Write($"Dynamo graph validation finished. IsValid: {result.IsValid}; Nodes: {result.Nodes.Count}; Inputs: {result.Inputs.Count}; Unsupported nodes: {result.UnsupportedNodes.Count}; Contains Python: {result.ContainsPython}", LogLevel.Info, "Validate");
                return result;
            }
            catch (Exception exception) when (IsDataException(exception))
            {
                LogDataFailure(exception, "Dynamo graph validation");
                // Neither the error nor the log holds the graph text; only the exception details
                // written by LogDataFailure are kept.
                result.Errors.Add(i18n.GetString("DynamoVault.InvalidGraphData"));
                return result;
            }
        }

        /// <summary>
        /// Covers the exceptions that parsing and the typed reads here can raise, including the
        /// FormatException thrown by GetString and GetDynamoVersion.
        /// </summary>
        internal static bool IsDataException(Exception exception) =>
            exception is JsonException || exception is FormatException ||
            exception is InvalidCastException || exception is OverflowException || exception is ArgumentException;

        internal static void LogDataFailure(Exception exception, string operation)
        {
            // Only JsonReaderException carries a line and position, so other exception types are
            // logged without them.
            var position = exception is JsonReaderException reader ? $" Line: {reader.LineNumber}; Position: {reader.LinePosition}." : string.Empty;
            Logger.Write($"{operation} failed. Exception: {exception.GetType().FullName}; HRESULT: 0x{exception.HResult:X8}.{position} Graph contents omitted.", LogLevel.Error, "LogDataFailure");
        }

        private static void ValidateNode(JObject node, Dictionary<string, JObject> nodeViews, DynamoGraphValidationResult result)
        {
            var id = GetString(node, "Id");
            var concreteType = GetString(node, "ConcreteType");
            var nodeType = GetString(node, "NodeType");
            var functionSignature = GetString(node, "FunctionSignature");
            var name = GetNodeViewName(id, nodeViews);
            // This is an ordinal prefix match, so any ConcreteType that begins with this text
            // counts as a Python node and sets ContainsPython for the whole graph.
            var isPython = concreteType.StartsWith("PythonNodeModels.Python", StringComparison.Ordinal);
            if (isPython) result.ContainsPython = true;

            result.Nodes.Add(new DynamoNodeSummary
            {
                NodeId = id,
                Name = name,
                ConcreteType = concreteType,
                NodeType = nodeType,
                FunctionSignature = functionSignature,
                IsPythonNode = isPython
            });
        }

        private static void ExtractInputs(JObject root, Dictionary<string, JObject> nodeViews, DynamoGraphValidationResult result)
        {
            if (!(root["Inputs"] is JArray inputs))
            {
                return;
            }
            // Nodes are indexed by Id without regard to case; nodes with blank Ids are skipped,
            // and when Ids repeat the first node wins.
            var graphNodes = (root["Nodes"] as JArray)?.OfType<JObject>()
                .Where(x => !string.IsNullOrWhiteSpace(GetString(x, "Id")))
                .GroupBy(x => GetString(x, "Id"), StringComparer.OrdinalIgnoreCase)
                .ToDictionary(x => x.Key, x => x.First(), StringComparer.OrdinalIgnoreCase);
            // The null-conditional above yields null when "Nodes" is not an array, and an empty
            // map keeps the later lookups working.
            graphNodes = graphNodes ?? new Dictionary<string, JObject>(StringComparer.OrdinalIgnoreCase);
            foreach (var input in inputs.OfType<JObject>())
            {
                var nodeId = GetString(input, "Id");
                // An entry in "Inputs" is ignored unless its node view exists and has IsSetAsInput
                // true.
                if (!IsSetAsInput(nodeId, nodeViews))
                {
                    continue;
                }

                var type = GetString(input, "Type");
                // inputNode stays null when no node has this Id; the kind then comes only from the
                // "Type" text, and the number branch reads its settings through null-conditional
                // access.
                graphNodes.TryGetValue(nodeId, out var inputNode);
                var kind = MapInputKind(type, inputNode);
                // A JSON null becomes an empty string; a string token gives its raw text, while
                // any other token gives its JSON text.
                var descriptor = new DynamoInputDescriptor
                {
                    NodeId = nodeId,
                    Name = GetString(input, "Name"),
                    Value = input["Value"]?.Type == JTokenType.Null ? string.Empty : input["Value"]?.ToString() ?? string.Empty,
                    Kind = kind,
                    IsEditable = kind != DynamoInputKind.Unsupported
                };
                if (kind == DynamoInputKind.Number)
                {
                    // Slider settings are read from the node and stay null when absent, for
                    // example on a plain number input that has no NumberType.
                    descriptor.NumberType = inputNode?.Value<string>("NumberType");
                    descriptor.MinimumValue = inputNode?.Value<double?>("MinimumValue");
                    descriptor.MaximumValue = inputNode?.Value<double?>("MaximumValue");
                    descriptor.StepValue = inputNode?.Value<double?>("StepValue");
                }
                // MapInputKind returns CustomSelection and Category only from a node's
                // ConcreteType, so inputNode is non-null in these branches.
                if (kind == DynamoInputKind.CustomSelection)
                {
                    var choices = DynamoInputValues.CustomChoices(inputNode);
                    descriptor.SelectionItemsJson = inputNode["SerializedItems"]?.ToString(Formatting.None);
                    // A missing or out-of-range SelectedIndex, such as 5 when there are three
                    // items, selects nothing and clears the descriptor's selection.
                    int selected = inputNode.Value<int?>("SelectedIndex") ?? -1;
                    DynamoInputValues.Select(descriptor, selected >= 0 && selected < choices.Count ? choices[selected] : null);
                }
                else if (kind == DynamoInputKind.Category)
                {
                    // A category input uses the node's SelectedString as both its selection id and
                    // its displayed value.
                    descriptor.SelectionId = inputNode.Value<string>("SelectedString");
                    descriptor.Value = descriptor.SelectionId ?? "";
                }
                else if (DynamoInputValues.IsDocumentSelection(kind))
                {
                    // Inputs tied to the document start blank; their choices come from the open
                    // model, not from the graph file.
                    descriptor.Value = "";
                }
                result.Inputs.Add(descriptor);
            }
        }

        private static Dictionary<string, JObject> GetNodeViews(JObject root)
        {
            // If "View" or "NodeViews" is missing, the map is empty, so every node is unnamed and
            // no input qualifies.
            var views = root["View"]?["NodeViews"] as JArray;
            return views == null
                ? new Dictionary<string, JObject>(StringComparer.OrdinalIgnoreCase)
                : views.OfType<JObject>()
                    .Where(x => !string.IsNullOrWhiteSpace(GetString(x, "Id")))
                    .GroupBy(x => GetString(x, "Id"), StringComparer.OrdinalIgnoreCase)
                    .ToDictionary(x => x.Key, x => x.First(), StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Returns an empty name for a blank Id or for a node that has no view.
        /// </summary>
        private static string GetNodeViewName(string nodeId, Dictionary<string, JObject> nodeViews)
        {
            return string.IsNullOrWhiteSpace(nodeId) || !nodeViews.TryGetValue(nodeId, out var nodeView)
                ? string.Empty
                : GetString(nodeView, "Name");
        }

        private static bool IsSetAsInput(string nodeId, Dictionary<string, JObject> nodeViews)
        {
            return !string.IsNullOrWhiteSpace(nodeId)
                && nodeViews.TryGetValue(nodeId, out var nodeView)
                && nodeView.Value<bool?>("IsSetAsInput") == true;
        }

        /// <summary>
        /// The node's ConcreteType takes priority. The "Type" text is only a fallback, matched
        /// after trimming and without regard to case, so " Integer" maps to Number and "Color" to
        /// Unsupported.
        /// </summary>
        private static DynamoInputKind MapInputKind(string type, JObject inputNode)
        {
            var concreteKind = MapInputKindFromNode(inputNode);
            if (concreteKind != DynamoInputKind.Unsupported)
            {
                return concreteKind;
            }

            if (string.IsNullOrWhiteSpace(type))
            {
                return DynamoInputKind.Unsupported;
            }
            switch (type.Trim().ToLowerInvariant())
            {
                case "string": return DynamoInputKind.String;
                case "number":
                case "double":
                case "integer": return DynamoInputKind.Number;
                case "boolean":
                case "bool": return DynamoInputKind.Boolean;
                case "file":
                case "filepath":
                case "filename": return DynamoInputKind.FilePath;
                case "folder":
                case "directory":
                case "directorypath": return DynamoInputKind.DirectoryPath;
                default: return DynamoInputKind.Unsupported;
            }
        }

        /// <summary>
        /// Compares the full assembly-qualified ConcreteType by exact ordinal match; any other node
        /// type yields Unsupported, so the caller falls back to the declared type.
        /// </summary>
        private static DynamoInputKind MapInputKindFromNode(JObject node)
        {
            if (node == null)
                return DynamoInputKind.Unsupported;
            switch (GetString(node, "ConcreteType"))
            {
                case "CoreNodeModels.Input.Filename, CoreNodeModels": return DynamoInputKind.FilePath;
                case "CoreNodeModels.Input.Directory, CoreNodeModels": return DynamoInputKind.DirectoryPath;
                case "CoreNodeModels.Input.CustomSelection, CoreNodeModels": return DynamoInputKind.CustomSelection;
                case "DSRevitNodesUI.Categories, DSRevitNodesUI": return DynamoInputKind.Category;
                case "Dynamo.Nodes.DSModelElementSelection, DSRevitNodesUI": return DynamoInputKind.ModelElement;
                case "DSRevitNodesUI.ViewFamilyTypes, DSRevitNodesUI": return DynamoInputKind.ViewFamilyType;
                case "DSRevitNodesUI.Views, DSRevitNodesUI": return DynamoInputKind.View;
                case "DSRevitNodesUI.Sheets, DSRevitNodesUI": return DynamoInputKind.Sheet;
                default: return DynamoInputKind.Unsupported;
            }
        }

        /// <summary>
        /// A missing or null "View" gives an empty version, and so does a missing "Dynamo" section.
        /// A View that is not an object throws FormatException, which Validate catches.
        /// </summary>
        internal static string GetDynamoVersion(JObject root)
        {
            var view = root?["View"];
            if (view == null || view.Type == JTokenType.Null)
            {
                return string.Empty;
            }
            if (!(view is JObject))
            {
                throw new FormatException("The Dynamo graph view metadata must be an object.");
            }
            return GetString(view["Dynamo"], "Version");
        }
        /// <summary>
        /// Missing or null tokens and properties read as an empty string. A token that is not an
        /// object, or a property that is not a string, throws FormatException, so a number in a
        /// text field fails the whole validation instead of being converted.
        /// </summary>
        private static string GetString(JToken token, string propertyName)
        {
            if (token == null || token.Type == JTokenType.Null) return string.Empty;
            if (!(token is JObject)) throw new FormatException("The Dynamo graph metadata must be an object.");
            var property = token[propertyName];
            if (property == null || property.Type == JTokenType.Null) return string.Empty;
            if (property.Type != JTokenType.String) throw new FormatException("A Dynamo graph text field has an incompatible value type.");
            return property.Value<string>() ?? string.Empty;
        }
    }
}
