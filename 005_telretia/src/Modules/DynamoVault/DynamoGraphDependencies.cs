/*
 * Checks a parsed graph file and adds one localized message to result.Errors for every unsupported
 * item, without stopping at the first one. Entries in both dependency collections must be built-in
 * libraries, assembly or built-in references to known libraries, or external references. Each node
 * must come from a known library. Function calls must start with a listed namespace root or be an
 * operator, and Python nodes must use an engine available for the running Revit year.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

using Newtonsoft.Json.Linq;

using telretia.Core;

namespace telretia.Modules.DynamoVault
{
    internal static class DynamoGraphDependencies
    {
        /// <summary>
        /// Compared against both file names without extension and the assembly part of a node type,
        /// ignoring case.
        /// </summary>
        private static readonly HashSet<string> Libraries =
            new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                "DynamoCore", "CoreNodeModels", "DSCoreNodes", "DSRevitNodesUI", "RevitNodes",
                "DSOffice", "ProtoGeometry", "GeometryUI", "PythonNodeModels", "UnitsUI",
                "Watch3DNodeModels", "DynamoUnits", "VMDataBridge", "DynamoServices",
                "DesignScriptBuiltin", "BuiltIn"
            };

        private static readonly string[] FunctionRoots =
        {
            "DSCore.", "DSOffice.", "Revit.", "Autodesk.DesignScript.Geometry.",
            "DesignScript.Builtin.", "Math.", "List.", "String.",
            "Object.", "Dictionary.", "DateTime.", "TimeSpan."
        };

        private static readonly HashSet<string> Operators =
            new HashSet<string>(StringComparer.Ordinal)
            {
                "+", "-", "*", "/", "%", "==", "!=", ">", "<", ">=", "<=",
                "&&", "||", "!", "^", "..", "?:", "[]"
            };

        internal static void Validate(JObject root, DynamoGraphValidationResult result)
        {
            foreach (string collection in new[] { "Dependencies", "NodeLibraryDependencies" })
            {
                // A missing or null collection is accepted. Any other non-array value is an error.
                if (root[collection] == null || root[collection].Type == JTokenType.Null)
                    continue;
                if (!(root[collection] is JArray dependencies))
                {
                    result.Errors.Add(i18n.GetString("DynamoVault.Tools.DependencyUnknown", collection));
                    continue;
                }

                foreach (JToken token in dependencies)
                {
                    if (!(token is JObject entry))
                    {
                        result.Errors.Add(i18n.GetString("DynamoVault.Tools.DependencyUnknown", collection));
                        continue;
                    }

                    // A missing Name falls back to the collection name for messages.
                    string name = entry.Value<string>("Name") ?? collection;
                    string referenceType = entry.Value<string>("ReferenceType");

                    // Paketabhängigkeiten werden abgelehnt; nur die
                    // PythonNet3-Engine unter Revit 2027 wird akzeptiert.
                    if (string.Equals(referenceType, "Package", StringComparison.OrdinalIgnoreCase))
                    {
                        // The name must match "PythonNet3 Engine" exactly, including case.
                        if (!(Globals.RevitVersionNumber == "2027" && name == "PythonNet3 Engine"))
                            result.Errors.Add(i18n.GetString("DynamoVault.Tools.ExternalPackage", name));
                        continue;
                    }

                    if (string.Equals(referenceType, "External", StringComparison.OrdinalIgnoreCase))
                        continue;

                    // A reference name such as "RevitNodes.dll" is reduced to "RevitNodes" and
                    // accepted. A missing or unrecognized ReferenceType always falls through to an
                    // error.
                    if ((string.Equals(referenceType, "Assembly", StringComparison.OrdinalIgnoreCase) ||
                         string.Equals(referenceType, "BuiltIn", StringComparison.OrdinalIgnoreCase)) &&
                        Libraries.Contains(Path.GetFileNameWithoutExtension(name)))
                    {
                        continue;
                    }

                    result.Errors.Add(i18n.GetString("DynamoVault.Tools.DependencyUnknown", name));
                }
            }

            // A missing or non-array Nodes value skips node checks entirely.
            if (!(root["Nodes"] is JArray nodes))
                return;

            foreach (JToken token in nodes)
            {
                if (!(token is JObject node))
                {
                    result.Errors.Add(i18n.GetString("DynamoVault.InvalidGraphData"));
                    continue;
                }

                string concreteType = node.Value<string>("ConcreteType") ?? "";
                string[] typeParts = concreteType.Split(new[] { ',' });
                // "CoreNodeModels.Input.StringInput, CoreNodeModels" yields "CoreNodeModels".
                // Without a comma the assembly is empty, so the error names the whole type.
                string assemblyName = typeParts.Length > 1 ? typeParts[1].Trim() : "";
                // Custom nodes are rejected even though their type comes from a known library.
                if (!Libraries.Contains(assemblyName) || concreteType.StartsWith("Dynamo.Graph.Nodes.CustomNodes.", StringComparison.Ordinal))
                {
                    result.Errors.Add(i18n.GetString(
                        "DynamoVault.Tools.DependencyUnknown",
                        assemblyName.Length == 0 ? concreteType : assemblyName));
                    continue;
                }

                if (concreteType.StartsWith("Dynamo.Graph.Nodes.ZeroTouch.", StringComparison.Ordinal))
                {
                    string signature = node.Value<string>("FunctionSignature") ?? "";
                    // "DSCore.List.Count@var[]" yields "DSCore.List.Count", which passes through
                    // the "DSCore." root. An operator such as "+" passes only as an exact match.
                    string function = signature.Split(new[] { '@' })[0];
                    if (!Operators.Contains(function) && !FunctionRoots.Any(prefix => function.StartsWith(prefix, StringComparison.Ordinal)))
                        result.Errors.Add(i18n.GetString("DynamoVault.Tools.DependencyUnknown", function));
                }

                if (concreteType.StartsWith("PythonNodeModels.Python", StringComparison.Ordinal))
                {
                    // A missing engine is treated as IronPython2.
                    string engine = node.Value<string>("Engine") ?? "IronPython2";
                    // A non-numeric version leaves revitYear at 0, so every engine is rejected.
                    int.TryParse(Globals.RevitVersionNumber, out int revitYear);
                    bool engineAvailable = engine switch
                    {
                        "IronPython2" => revitYear >= 2021 && revitYear <= 2022,
                        "CPython3" => revitYear >= 2022 && revitYear <= 2026,
                        "PythonNet3" => revitYear == 2027,
                        _ => false
                    };
                    if (!engineAvailable)
                        result.Errors.Add(i18n.GetString("DynamoVault.Tools.DependencyUnknown", engine));
                }
            }
        }
    }
}
