/*
 * Validates a saved graph's JSON and its editable inputs, then reconciles stored input values
 * against that graph. ValidateCore runs the general graph validator, optionally checks the host
 * version, cross-checks the validator's inputs against the graph's node views and nodes, and
 * normalizes each input. Merge overlays saved values onto a copy of the defaults, MergeGraph falls
 * back to a default wherever a merged value no longer normalizes, and RequireValidValues throws
 * unless a supplied list matches the graph's inputs exactly. Normalize is the shared per-input
 * check and may rewrite an input's value or selection in place.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace telretia.Modules.DynamoVault
{
    internal static class PersonalToolGraph
    {
        internal static List<DynamoInputDescriptor> Validate(string json)
        {
            // Also rejects a graph whose version is not allowed for the current host major
            // version.
            return ValidateCore(json, true);
        }

        internal static List<DynamoInputDescriptor> ValidateForManagement(string json)
        {
            // Skips the version check, so graphs saved for other versions still pass the
            // structural and input checks.
            return ValidateCore(json, false);
        }

        internal static string GetDynamoVersion(string json)
        {
            return DynamoGraphValidator.GetDynamoVersion(JObject.Parse(json));
        }

        internal static bool IsCompatibleWithCurrentRevit(string version)
        {
            // An empty allowed list means no restriction and any version passes; otherwise only
            // the major.minor part of the version is compared.
            var allowed = DynamoVaultImportService.GetAllowedDynamoVersionsForCurrentRevitMajor();
            return allowed.Count == 0
                || allowed.Contains(DynamoVaultImportService.GetMajorMinorVersion(version));
        }

        private static List<DynamoInputDescriptor> ValidateCore(string json, bool requireCurrentVersion)
        {
            var validation = new DynamoGraphValidator().Validate(json);
            if (!validation.IsValid)
                throw new PersonalToolException("DynamoVault.Tools.GraphInvalid",
                    string.Join(Environment.NewLine, validation.Errors) + validation.GetUnsupportedNodeReport());

            // The allowed list is used here only to fill the error message.
            var allowed = DynamoVaultImportService.GetAllowedDynamoVersionsForCurrentRevitMajor();
            if (requireCurrentVersion && !IsCompatibleWithCurrentRevit(validation.DynamoVersion))
                throw new PersonalToolException(
                    "DynamoVault.IncompatibleDynamoVersion",
                    validation.DynamoVersion,
                    string.Join(", ", allowed));

            var graph = JObject.Parse(json);
            var nodes = ((JArray)graph["Nodes"]).OfType<JObject>().ToList();
            var inputs = validation.Inputs;
            // Collects the node views flagged IsSetAsInput; with no View or NodeViews array the
            // list is empty, which fails the count check below unless the validator found no
            // inputs.
            var inputIds = (graph["View"]?["NodeViews"] as JArray)?
                .OfType<JObject>()
                .Where(x => x.Value<bool?>("IsSetAsInput") == true)
                .Select(x => x.Value<string>("Id"))
                .ToList() ?? new List<string>();
            // Rejects unless every input is editable, supported and has an id, ids are unique
            // ignoring case, flagged views and inputs match one to one, each id names exactly one
            // node, and every non-selection input's node has an InputValue property; the
            // exactly-one count runs before First, so First cannot throw.
            if (inputs.Any(x => !x.IsEditable || x.Kind == DynamoInputKind.Unsupported || string.IsNullOrWhiteSpace(x.NodeId))
                || inputs.Select(x => x.NodeId).Distinct(StringComparer.OrdinalIgnoreCase).Count() != inputs.Count
                || inputIds.Count != inputs.Count
                || inputIds.Any(id => !inputs.Any(x => string.Equals(x.NodeId, id, StringComparison.OrdinalIgnoreCase)))
                || inputs.Any(input =>
                    nodes.Count(n => string.Equals(n.Value<string>("Id"), input.NodeId, StringComparison.OrdinalIgnoreCase)) != 1
                    || (!DynamoInputValues.IsSelection(input.Kind) && nodes.First(n => string.Equals(n.Value<string>("Id"), input.NodeId, StringComparison.OrdinalIgnoreCase)).Property("InputValue") == null)))
                throw new PersonalToolException("DynamoVault.Tools.UnsupportedInputs");

            // Normalize may rewrite values in place, so the returned descriptors carry canonical
            // values.
            if (inputs.Any(input => !Normalize(input, nodes.First(n => string.Equals(n.Value<string>("Id"), input.NodeId, StringComparison.OrdinalIgnoreCase)))))
                throw new PersonalToolException("DynamoVault.Tools.UnsupportedInputs");

            return inputs;
        }

        internal static List<DynamoInputDescriptor> Merge(
            List<DynamoInputDescriptor> defaults,
            List<DynamoInputDescriptor> saved)
        {
            // Saved entries are rejected if null, without an id, of an undefined kind, a Boolean
            // that does not parse, a Number that does not parse in invariant culture or is NaN or
            // infinite, or if two share an id ignoring case.
            if (saved == null
                || saved.Any(x => x == null
                    || string.IsNullOrWhiteSpace(x.NodeId)
                    || !Enum.IsDefined(typeof(DynamoInputKind), x.Kind)
                    || x.Kind == DynamoInputKind.Boolean && !bool.TryParse(x.Value, out _)
                    || x.Kind == DynamoInputKind.Number
                        && (!double.TryParse(x.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var number) || double.IsNaN(number) || double.IsInfinity(number)))
                || saved.GroupBy(x => x.NodeId, StringComparer.OrdinalIgnoreCase).Any(x => x.Count() > 1))
                throw new PersonalToolException("DynamoVault.Tools.UnsupportedInputs");

            // The JSON round trip gives a deep copy, so CopySelection never changes the defaults
            // list.
            var merged = JsonConvert.DeserializeObject<List<DynamoInputDescriptor>>(JsonConvert.SerializeObject(defaults));
            foreach (var input in merged)
            {
                // A saved value applies only with the same id and the same kind; saved entries for
                // inputs no longer in the graph are ignored, and inputs without one keep their
                // defaults.
                var previous = saved.FirstOrDefault(x => string.Equals(x.NodeId, input.NodeId, StringComparison.OrdinalIgnoreCase)
                    && x.Kind == input.Kind);
                if (previous != null)
                    DynamoInputValues.CopySelection(previous, input);
            }
            return merged;
        }

        internal static List<DynamoInputDescriptor> MergeGraph(string graph, List<DynamoInputDescriptor> saved)
        {
            var defaults = Validate(graph);
            var merged = Merge(defaults, saved);
            var nodes = ((JArray)JObject.Parse(graph)["Nodes"]).OfType<JObject>().ToList();
            foreach (var input in merged)
            {
                // When a merged value no longer normalizes, for example a number now outside the
                // node's range, the default value is restored; the exact id match works because
                // merged was copied from defaults.
                if (!Normalize(input, nodes.First(node => string.Equals(node.Value<string>("Id"), input.NodeId, StringComparison.OrdinalIgnoreCase))))
                    DynamoInputValues.CopySelection(defaults.First(value => value.NodeId == input.NodeId), input);
            }
            return merged;
        }

        internal static void RequireValidValues(string graph, IReadOnlyList<DynamoInputDescriptor> values)
        {
            var expected = Validate(graph);
            var nodes = ((JArray)JObject.Parse(graph)["Nodes"]).OfType<JObject>().ToList();
            // Requires exactly one value per expected input: same count, no duplicate id, each
            // matching an expected input by exact id and kind, and each normalizing; input?.NodeId
            // lets grouping run before the null check.
            if (values == null
                || values.Count != expected.Count
                || values.GroupBy(input => input?.NodeId, StringComparer.OrdinalIgnoreCase).Any(group => group.Count() > 1)
                || values.Any(input => input == null
                    || !expected.Any(original => original.NodeId == input.NodeId && original.Kind == input.Kind)
                    || !Normalize(input, nodes.First(node => string.Equals(node.Value<string>("Id"), input.NodeId, StringComparison.OrdinalIgnoreCase)))))
                throw new PersonalToolException("DynamoVault.Tools.UnsupportedInputs");
        }

        internal static bool Normalize(DynamoInputDescriptor input, JObject node)
        {
            // An empty SelectionId means nothing chosen and is accepted; otherwise the id must be
            // one of the node's custom choices, and Select writes that choice into the input.
            if (input.Kind == DynamoInputKind.CustomSelection)
            {
                if (string.IsNullOrEmpty(input.SelectionId)) return true;
                var choice = DynamoInputValues.CustomChoices(node).FirstOrDefault(x => x.Id == input.SelectionId);
                if (choice == null) return false;
                DynamoInputValues.Select(input, choice);
                return true;
            }
            if (DynamoInputValues.IsSelection(input.Kind)) return true;
            if (input.Kind == DynamoInputKind.Boolean)
                return bool.TryParse(input.Value, out _);
            // Kinds other than Number pass unless Unsupported.
            if (input.Kind != DynamoInputKind.Number) return input.Kind != DynamoInputKind.Unsupported;
            // Current culture is tried first, then invariant; under a comma-decimal culture "1,5"
            // parses as 1.5.
            if (!double.TryParse(input.Value, NumberStyles.Float, CultureInfo.CurrentCulture, out var value)
                && !double.TryParse(input.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out value))
                return false;
            if (double.IsNaN(value) || double.IsInfinity(value)) return false;
            if (string.Equals(node.Value<string>("NumberType"), "Integer", StringComparison.OrdinalIgnoreCase))
            {
                // Integer nodes need a whole value within long range; the upper bound is exclusive
                // because -(double)long.MinValue is exactly 2^63.
                if (value != Math.Truncate(value) || value < long.MinValue || value >= -(double)long.MinValue)
                    return false;
            }
            // Bounds apply only when the token is numeric; with minimum 0 and maximum 10, -1 and
            // 10.5 fail while 10 passes.
            if ((node["MinimumValue"]?.Type == JTokenType.Integer || node["MinimumValue"]?.Type == JTokenType.Float)
                && value < node.Value<double>("MinimumValue")) return false;
            if ((node["MaximumValue"]?.Type == JTokenType.Integer || node["MaximumValue"]?.Type == JTokenType.Float)
                && value > node.Value<double>("MaximumValue")) return false;
            // Stores the round-trip invariant form, so "1,5" read above becomes "1.5".
            input.Value = value.ToString("R", CultureInfo.InvariantCulture);
            return true;
        }
    }
}
