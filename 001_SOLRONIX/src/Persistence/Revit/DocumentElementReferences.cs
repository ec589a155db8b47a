/*
 * Resolves the string keys stored in the document data, which are element UniqueIds, back to model
 * elements, and removes every entry whose element no longer resolves. Lookups never throw. A null
 * document, a blank id or a failing lookup all give null, and that null is what marks an entry as
 * missing.
 */
using Autodesk.Revit.DB;
using SOLRONIX.Persistence.Models;
using System.Collections.Generic;
using System.Linq;

namespace SOLRONIX.Persistence.Revit
{
    internal static class DocumentElementReferences
    {
        /// <summary>
        /// Returns null when the element has no document or no valid type id, or when the element
        /// at that id is not an ElementType.
        /// </summary>
        internal static ElementType? GetElementType(Element element)
        {
            if (element == null || element.Document == null)
            {
                return null;
            }

            ElementId typeId = element.GetTypeId();
            if (typeId == null || typeId == ElementId.InvalidElementId)
            {
                return null;
            }

            return element.Document.GetElement(typeId) as ElementType;
        }

        /// <summary>
        /// Drops mapping and spool entries whose referenced elements no longer exist
        /// in the document (e.g. after the user deletes a pipe or family instance).
        /// </summary>
        internal static void RemoveMissingReferences(Document doc, SOLRONIXDocumentData data)
        {
            RemoveMissingKeys(doc, data.Mappings.Families);
            RemoveMissingKeys(doc, data.Mappings.Types);
            RemoveMissingKeys(doc, data.Mappings.Elements);
            RemoveMissingKeys(doc, data.Spools);
            // The working view id is cleared by the same test; a blank id is left untouched.
            if (!string.IsNullOrWhiteSpace(data.WorkingViewUniqueId) &&
                GetElementByUniqueId(doc, data.WorkingViewUniqueId!) == null)
            {
                data.WorkingViewUniqueId = null;
            }
        }

        private static void RemoveMissingKeys<TValue>(
            Document doc, Dictionary<string, TValue> values)
        {
            // The keys are copied to a list first, because removing from a Dictionary while
            // enumerating its keys throws.
            foreach (string uniqueId in values.Keys.ToList())
            {
                if (GetElementByUniqueId(doc, uniqueId) == null)
                {
                    values.Remove(uniqueId);
                }
            }
        }

        internal static Element? GetElementByUniqueId(Document doc, string uniqueId)
        {
            if (doc == null || string.IsNullOrWhiteSpace(uniqueId))
            {
                return null;
            }

            try
            {
                return doc.GetElement(uniqueId);
            }
            catch (System.Exception)
            {
                // Element doesn't exist in the document
                return null;
            }
        }
    }
}
