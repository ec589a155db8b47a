/*
 * Links graph inputs to the open Revit document. Key builds a hashed identifier for a document,
 * and Choices lists categories, views, view family types or sheets as sorted choices tagged with
 * that key. Prepare checks every selection input before a run, resolves each one against the
 * current document and refreshes it through DynamoInputValues.Select. A selection made in one
 * document is rejected in another, because its stored DocumentKey no longer equals Key.
 */
using Autodesk.Revit.DB;
using telretia.Core;
using telretia.Core.Helper.Revit;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Text;

namespace telretia.Modules.DynamoVault
{
    internal static class DynamoInputContext
    {
        /// <summary>
        /// For a saved document the key combines its identifier with its upper-cased path, so one
        /// file yields one key whatever the path casing. An unsaved document, or one with no
        /// identifier, falls back to the process id, the process start time and the document
        /// object's hash code, so that key can only match within the running process. The text is
        /// UTF-8 encoded and passed to PersonalToolStore.Hash.
        /// </summary>
        internal static string Key(Document document)
        {
            var identifier = DocumentIdentifierService.GetOrCreate(document);
            string text;
            if (identifier.HasValue && !string.IsNullOrEmpty(document.PathName))
            {
                text = identifier.Value.ToString("D") + "|" + document.PathName.ToUpperInvariant();
            }
            else
            {
                using (var process = Process.GetCurrentProcess())
                {
                    text = process.Id + "|" + process.StartTime.ToUniversalTime().Ticks + "|" + document.GetHashCode();
                }
            }
            return PersonalToolStore.Hash(Encoding.UTF8.GetBytes(text));
        }

        internal static List<DynamoInputChoice> Choices(Document document, DynamoInputKind kind)
        {
            if (document == null || !document.IsValidObject)
            {
                throw new PersonalToolException("DynamoVault.NoActiveDocument");
            }
            var choices = new List<DynamoInputChoice>();
            if (kind == DynamoInputKind.Category)
            {
                int omitted = 0;
                // Goes through every BuiltInCategory value and skips those the document cannot
                // resolve. Internal and invalid-operation failures are counted for a single
                // warning, while argument failures are skipped without being counted.
                foreach (BuiltInCategory builtIn in Enum.GetValues(typeof(BuiltInCategory)))
                {
                    Category category;
                    try
                    {
                        category = Category.GetCategory(document, builtIn);
                    }
                    catch (Autodesk.Revit.Exceptions.ArgumentException)
                    {
                        continue;
                    }
                    catch (Autodesk.Revit.Exceptions.InternalException)
                    {
                        omitted++;
                        continue;
                    }
                    catch (Autodesk.Revit.Exceptions.InvalidOperationException)
                    {
                        omitted++;
                        continue;
                    }
                    if (category == null) continue;
                    // A subcategory is shown under its parent, so a child B under parent A yields
                    // "A - B".
                    string value = category.Parent == null ? category.Name : category.Parent.Name + " - " + category.Name;
                    // The Id is the enum member name, which a category input keeps as its
                    // selection and writes back to the graph.
                    choices.Add(new DynamoInputChoice { Id = builtIn.ToString(), Name = value, Value = value });
                }
                if (omitted > 0)
                {
                    Logger.Write($"Revit could not resolve {omitted} built-in category identifiers; these entries were omitted from the Dynamo input choices.", LogLevel.Warning, "Choices");
                }
            }
            else
            {
                // Any kind other than Sheet and ViewFamilyType is collected as View elements.
                Type type = kind == DynamoInputKind.Sheet ? typeof(ViewSheet)
                    : kind == DynamoInputKind.ViewFamilyType ? typeof(ViewFamilyType) : typeof(View);
                string key = Key(document);
                using (var collector = new FilteredElementCollector(document).OfClass(type))
                {
                    foreach (var element in collector)
                    {
                        // Views whose names contain '<' are left out of the view choices.
                        if (kind == DynamoInputKind.View && element.Name.Contains('<')) continue;
                        choices.Add(Choice(element, key));
                    }
                }
            }

            // The list is sorted by Value before indices are assigned, so Index is a position in
            // the sorted list, not in the collector's order.
            choices = choices.OrderBy(choice => choice.Value).ToList();
            for (int i = 0; i < choices.Count; i++)
            {
                choices[i].Index = i;
            }
            return choices;
        }

        /// <summary>
        /// Id is the element's UniqueId. With includeElementId, the displayed value is localized
        /// text built from the name and the element id. Sheets are named number first, for example
        /// "A101 - Plan". Index is -1 until Choices numbers the list.
        /// </summary>
        internal static DynamoInputChoice Choice(Element element, string key, bool includeElementId = false)
        {
            return new DynamoInputChoice
            {
                Id = element.UniqueId,
                DocumentKey = key,
                Value = includeElementId ? i18n.GetString("DynamoVault.Input.SelectedElement", element.Name, element.Id.ToLongValue().ToString(CultureInfo.InvariantCulture)) : element.Name,
                Name = element is ViewSheet sheet ? sheet.SheetNumber + " - " + sheet.Name : element.Name,
                Index = -1
            };
        }

        /// <summary>
        /// Throws PersonalToolException at the first selection input that is empty, belongs to
        /// another document or no longer resolves; inputs handled before it keep their refreshed
        /// values.
        /// </summary>
        internal static void Prepare(Document document, IReadOnlyList<DynamoInputDescriptor> inputs)
        {
            var choicesByKind = new Dictionary<DynamoInputKind, List<DynamoInputChoice>>();
            // Computed only when the first document-bound input appears.
            string currentKey = null;
            foreach (var input in inputs.Where(input => DynamoInputValues.IsSelection(input.Kind)))
            {
                if (string.IsNullOrEmpty(input.SelectionId))
                {
                    throw new PersonalToolException("DynamoVault.Input.SelectionRequired", input.Name);
                }
                if (DynamoInputValues.IsDocumentSelection(input.Kind))
                {
                    if (currentKey == null) currentKey = Key(document);
                    if (input.DocumentKey != currentKey)
                    {
                        throw new PersonalToolException("DynamoVault.Input.SelectionOtherDocument", input.Name);
                    }
                }
                // A custom selection lives in the graph itself, so only the checks above apply to
                // it.
                if (input.Kind == DynamoInputKind.CustomSelection) continue;
                if (input.Kind == DynamoInputKind.ModelElement)
                {
                    Element element;
                    try
                    {
                        // Looks the element up by its UniqueId string. An invalid id, a missing
                        // element and a deleted element all end in SelectionMissing.
                        element = document.GetElement(input.SelectionId);
                    }
                    catch (Autodesk.Revit.Exceptions.ArgumentException)
                    {
                        throw new PersonalToolException("DynamoVault.Input.SelectionMissing", input.Name);
                    }
                    if (element == null || !element.IsValidObject)
                    {
                        throw new PersonalToolException("DynamoVault.Input.SelectionMissing", input.Name);
                    }
                    // ModelElement is the lower bound of IsDocumentSelection's range, so
                    // currentKey is already set when the refreshed choice takes it.
                    DynamoInputValues.Select(input, Choice(element, currentKey, true));
                    continue;
                }
                List<DynamoInputChoice> choices;
                // Choices for each kind are built at most once per call, so several view inputs
                // share one collector pass.
                if (!choicesByKind.TryGetValue(input.Kind, out choices))
                {
                    choicesByKind.Add(input.Kind, choices = Choices(document, input.Kind));
                }
                // Matching by Id lets a renamed view or sheet still resolve, and Select then takes
                // up its current name and sorted index.
                var selected = choices.FirstOrDefault(choice => choice.Id == input.SelectionId);
                if (selected == null)
                {
                    throw new PersonalToolException("DynamoVault.Input.SelectionMissing", input.Name);
                }
                DynamoInputValues.Select(input, selected);
            }
        }
    }

    internal sealed class DynamoInputChoice
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string Value { get; set; }
        public string DocumentKey { get; set; }
        public int Index { get; set; }
    }
}
