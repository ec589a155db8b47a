/*
 * Holds the shared rules for input values: which kinds count as selections, which value goes into
 * the graph, how slider numbers snap to steps, and how custom items and chosen entries move
 * between descriptors and graph nodes. Select and ApplySelection work in opposite directions:
 * Select fills a descriptor from a choice, and ApplySelection writes the descriptor back into a
 * node.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace telretia.Modules.DynamoVault
{
    internal static class DynamoInputValues
    {
        /// <summary>
        /// These are range checks on DynamoInputKind, so the enum's declaration order decides which
        /// kinds qualify.
        /// </summary>
        internal static bool IsSelection(DynamoInputKind kind)
        {
            return kind >= DynamoInputKind.CustomSelection && kind <= DynamoInputKind.Sheet;
        }

        internal static bool IsDocumentSelection(DynamoInputKind kind)
        {
            return kind >= DynamoInputKind.ModelElement && kind <= DynamoInputKind.Sheet;
        }

        /// <summary>
        /// Element and category inputs write their identifier, a UniqueId or a category enum name,
        /// instead of the displayed text.
        /// </summary>
        internal static string GraphValue(DynamoInputDescriptor input)
        {
            return input.Kind == DynamoInputKind.ModelElement || input.Kind == DynamoInputKind.Category
                ? input.SelectionId ?? ""
                : input.Value ?? "";
        }

        /// <summary>
        /// A value at either end is returned unchanged. Any other value snaps to the nearest step
        /// counted from the minimum, in decimal arithmetic, and is then clamped to the range. For
        /// value 2.37, minimum 0 and step 0.5 there are 4.74 steps, which rounds to 5 and gives
        /// "2.5". A step of zero or less, or a number that cannot convert to decimal, falls back to
        /// 15 significant digits.
        /// </summary>
        internal static string FormatSliderValue(double value, double minimum, double maximum, double step)
        {
            if (value == minimum || value == maximum)
                return value.ToString("R", CultureInfo.InvariantCulture);
            try
            {
                decimal decimalStep = (decimal)step;
                if (decimalStep > 0)
                {
                    decimal decimalMinimum = (decimal)minimum;
                    decimal steps = decimal.Round(((decimal)value - decimalMinimum) / decimalStep, 0, MidpointRounding.AwayFromZero);
                    decimal result = decimalMinimum + steps * decimalStep;
                    if ((double)result < minimum) return minimum.ToString("R", CultureInfo.InvariantCulture);
                    if ((double)result > maximum) return maximum.ToString("R", CultureInfo.InvariantCulture);
                    return result.ToString("G29", CultureInfo.InvariantCulture);
                }
            }
            catch (OverflowException)
            {
            }
            return value.ToString("G15", CultureInfo.InvariantCulture);
        }

        internal static List<DynamoInputChoice> CustomChoices(JObject node)
        {
            if (!(node["SerializedItems"] is JArray items))
                return new List<DynamoInputChoice>();
            // Items are checked all or nothing: a single item that is not an object, lacks a
            // string Name or lacks an Item property rejects the whole list.
            if (items.Any(token =>
                {
                    var item = token as JObject;
                    var name = item?["Name"];
                    return item == null || name == null || name.Type != JTokenType.String || item.Property("Item") == null;
                }))
                throw new FormatException("The custom Dynamo selection contains invalid items.");
            // After the check every item is an object, so each index equals the item's position in
            // the array. The Id is the item's compact JSON, so a choice is known by its content;
            // identical items share an Id, and lookups find the first.
            return items.OfType<JObject>()
                .Select((item, index) => new DynamoInputChoice
                {
                    Id = item.ToString(Newtonsoft.Json.Formatting.None),
                    Name = item.Value<string>("Name") ?? "",
                    Value = item.Value<string>("Name") ?? "",
                    Index = index
                }).ToList();
        }

        /// <summary>
        /// A null choice clears the selection, leaving index -1 and an empty value.
        /// </summary>
        internal static void Select(DynamoInputDescriptor input, DynamoInputChoice choice)
        {
            input.SelectionId = choice?.Id;
            input.DocumentKey = choice?.DocumentKey;
            input.SelectedIndex = choice?.Index ?? -1;
            input.Value = choice?.Value ?? "";
        }

        internal static void CopySelection(DynamoInputDescriptor source, DynamoInputDescriptor target)
        {
            target.Value = source.Value;
            target.SelectionId = source.SelectionId;
            target.DocumentKey = source.DocumentKey;
            target.SelectedIndex = source.SelectedIndex;
        }

        internal static void ApplySelection(JObject node, DynamoInputDescriptor input)
        {
            // A custom selection is matched again against the node's current items, so the index
            // written below follows the item even if the list was reordered; if the item is gone,
            // InvalidDataException is thrown.
            if (input.Kind == DynamoInputKind.CustomSelection && !string.IsNullOrEmpty(input.SelectionId))
            {
                var choice = CustomChoices(node).FirstOrDefault(item => item.Id == input.SelectionId);
                if (choice == null)
                {
                    throw new InvalidDataException("The selected custom Dynamo item is no longer available.");
                }
                Select(input, choice);
            }
            if (input.Kind == DynamoInputKind.ModelElement)
            {
                // An element input stores at most one UniqueId; an empty selection writes an empty
                // array, and no other field changes.
                node["InstanceId"] = string.IsNullOrEmpty(input.SelectionId)
                    ? (JToken)new JArray()
                    : new JArray(input.SelectionId);
                return;
            }
            // Removing the property first makes the assignment below add SelectedString after
            // SelectedIndex in the node's property order. Selections other than categories write
            // an empty string.
            node.Remove("SelectedString");
            node["SelectedIndex"] = input.SelectedIndex;
            node["SelectedString"] = input.Kind == DynamoInputKind.Category ? input.SelectionId ?? "" : "";
        }
    }
}
