/*
 * Reads and edits component mappings with three levels of precedence: an element's own entry wins
 * over its type's entry, which wins over its family's. Reading takes data from DocumentDataCache
 * and returns a copy, so callers can change the result freely. Editing clones the incoming values
 * and then works inside a DocumentDataUpdater.Update callback. There it writes the entry for the
 * chosen scope, removes overrides below that scope, skips entries equal to what would be inherited
 * anyway, and finally removes keys of deleted elements.
 */
using Autodesk.Revit.DB;
using SOLRONIX.Infrastructure.Logging;
using SOLRONIX.Persistence.Caching;
using SOLRONIX.Persistence.Models;
using SOLRONIX.Persistence.Revit;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SOLRONIX.Persistence.Mappings
{
    internal static class ElementMappingStore
    {
        /// <summary>
        /// A null element, or one without a document, gives an empty mapping rather than null.
        /// </summary>
        internal static Dictionary<string, string> GetEffectiveElementMapping(Element element)
        {
            using (PerformanceLog.MeasureDetail("Read effective component mapping total"))
            {
                if (element == null || element.Document == null)
                {
                    return new Dictionary<string, string>();
                }

                SOLRONIXDocumentData data = DocumentDataCache.GetData(element.Document);
                using (PerformanceLog.MeasureDetail("Mapping: element/type/family priority and copy"))
                {
                    return GetEffectiveElementMapping(element, data);
                }
            }
        }

        internal static bool ApplyElementMapping(Element rootElement, MappingScope scope, IDictionary<string, string> values)
        {
            if (rootElement == null || rootElement.Document == null)
            {
                return false;
            }

            Document doc = rootElement.Document;
            // The values are cloned before the callback, so later changes to the caller's
            // dictionary cannot reach the stored data; blank keys are dropped and null values
            // become empty strings.
            Dictionary<string, string> mapping = MappingValues.CloneMapping(values);
            Logger.Write($"Applying component mapping. Scope={scope}, Values={mapping.Count}.");

            // Returns the result of DocumentDataUpdater.Update. The scope methods throw inside
            // this callback when the element does not fit the chosen scope.
            return DocumentDataUpdater.Update(doc, data =>
            {
                switch (scope)
                {
                    case MappingScope.Family:
                        ApplyFamilyMapping(doc, rootElement, mapping, data);
                        break;
                    case MappingScope.Type:
                        ApplyTypeMapping(doc, rootElement, mapping, data);
                        break;
                    case MappingScope.Element:
                        ApplyInstanceMapping(rootElement, mapping, data);
                        break;
                    default:
                        throw new InvalidOperationException("Unsupported mapping scope.");
                }

                // Runs after every scope, so entries for elements deleted since the last edit are
                // dropped in the same update.
                DocumentElementReferences.RemoveMissingReferences(doc, data);
            }, "SOLRONIX - Update Mapping", false);
        }

        /// <summary>
        /// Only a FamilyInstance can set a family mapping. Type entries for every symbol of the
        /// family and element entries for its instances are removed first, so the family mapping
        /// takes effect everywhere. An empty mapping deletes the family entry instead of storing an
        /// empty one.
        /// </summary>
        private static void ApplyFamilyMapping(Document doc, Element rootElement, Dictionary<string, string> mapping, SOLRONIXDocumentData data)
        {
            FamilyInstance? familyInstance = rootElement as FamilyInstance;
            Family? family = familyInstance?.Symbol?.Family;
            if (family == null)
            {
                throw new InvalidOperationException("Family mapping requires a family instance.");
            }

            string familyUniqueId = family.UniqueId;
            RemoveTypeMappingsForFamily(doc, family, data);
            RemoveElementMappingsForFamily(doc, familyUniqueId, data);

            if (mapping.Count == 0)
            {
                data.Mappings.Families.Remove(familyUniqueId);
            }
            else
            {
                data.Mappings.Families[familyUniqueId] = mapping;
            }

            Logger.Write("Family mapping applied; subordinate overrides removed.", LogLevel.Debug);
        }

        /// <summary>
        /// Element entries of the same type are cleared, and the type entry is stored only when it
        /// differs from the family mapping. With a family mapping of {A=1}, setting the type to
        /// {A=1} removes the type entry, while setting it to {} stores an empty override that hides
        /// the family values.
        /// </summary>
        private static void ApplyTypeMapping(Document doc, Element rootElement, Dictionary<string, string> mapping, SOLRONIXDocumentData data)
        {
            ElementType? elementType = DocumentElementReferences.GetElementType(rootElement);
            if (elementType == null)
            {
                throw new InvalidOperationException("Could not resolve the element type.");
            }

            string typeUniqueId = elementType.UniqueId;
            RemoveElementMappingsForType(doc, elementType.Id, data);

            Dictionary<string, string> inheritedMapping = GetFamilyMapping(rootElement, data);
            if (MappingValues.MappingsEqual(mapping, inheritedMapping))
            {
                data.Mappings.Types.Remove(typeUniqueId);
            }
            else
            {
                data.Mappings.Types[typeUniqueId] = mapping;
            }

            Logger.Write("Type mapping applied; element overrides removed.", LogLevel.Debug);
        }

        /// <summary>
        /// Stores an entry only when it differs from the type or family mapping the element would
        /// inherit. For example, under a type mapping of {A=2}, setting the element to {A=2}
        /// deletes the element's own entry.
        /// </summary>
        private static void ApplyInstanceMapping(Element rootElement, Dictionary<string, string> mapping, SOLRONIXDocumentData data)
        {
            Dictionary<string, string> inheritedMapping = GetInheritedMappingForElement(rootElement, data);
            if (MappingValues.MappingsEqual(mapping, inheritedMapping))
            {
                data.Mappings.Elements.Remove(rootElement.UniqueId);
            }
            else
            {
                data.Mappings.Elements[rootElement.UniqueId] = mapping;
            }

            Logger.Write("Element mapping applied.", LogLevel.Debug);
        }

        /// <summary>
        /// Checks element, then type, then family entries and copies the first one found, so an
        /// empty stored entry at a higher level still wins.
        /// </summary>
        private static Dictionary<string, string> GetEffectiveElementMapping(
            Element element, SOLRONIXDocumentData data)
        {
            if (data.Mappings.Elements.TryGetValue(element.UniqueId, out Dictionary<string, string>? instanceMapping))
            {
                return MappingValues.CloneMapping(instanceMapping);
            }

            ElementType? elementType = DocumentElementReferences.GetElementType(element);
            if (elementType != null &&
                data.Mappings.Types.TryGetValue(elementType.UniqueId, out Dictionary<string, string>? typeMapping))
            {
                return MappingValues.CloneMapping(typeMapping);
            }

            return GetFamilyMapping(element, data);
        }

        /// <summary>
        /// Same order as the effective lookup but without the element's own entry, which gives what
        /// the element would get if that entry were removed.
        /// </summary>
        private static Dictionary<string, string> GetInheritedMappingForElement(
            Element element, SOLRONIXDocumentData data)
        {
            ElementType? elementType = DocumentElementReferences.GetElementType(element);
            if (elementType != null &&
                data.Mappings.Types.TryGetValue(elementType.UniqueId, out Dictionary<string, string>? typeMapping))
            {
                return MappingValues.CloneMapping(typeMapping);
            }

            return GetFamilyMapping(element, data);
        }

        /// <summary>
        /// Elements that are not family instances, and families without an entry, get a new empty
        /// mapping.
        /// </summary>
        private static Dictionary<string, string> GetFamilyMapping(
            Element element, SOLRONIXDocumentData data)
        {
            FamilyInstance? familyInstance = element as FamilyInstance;
            if (familyInstance?.Symbol?.Family != null &&
                data.Mappings.Families.TryGetValue(
                    familyInstance.Symbol.Family.UniqueId,
                    out Dictionary<string, string>? familyMapping))
            {
                return MappingValues.CloneMapping(familyMapping);
            }

            return new Dictionary<string, string>();
        }

        private static void RemoveTypeMappingsForFamily(
            Document doc, Family family, SOLRONIXDocumentData data)
        {
            // Symbol ids that no longer resolve are skipped.
            foreach (ElementId typeId in family.GetFamilySymbolIds())
            {
                Element? type = doc.GetElement(typeId);
                if (type != null)
                {
                    data.Mappings.Types.Remove(type.UniqueId);
                }
            }
        }

        private static void RemoveElementMappingsForFamily(
            Document doc, string familyUniqueId, SOLRONIXDocumentData data)
        {
            // Keys are copied first because entries are removed inside the loop. Ids that no
            // longer resolve are left to RemoveMissingReferences, which ApplyElementMapping runs
            // afterwards.
            foreach (string elementUniqueId in data.Mappings.Elements.Keys.ToList())
            {
                Element? element = DocumentElementReferences.GetElementByUniqueId(doc, elementUniqueId);
                if (element is FamilyInstance instance &&
                    instance.Symbol?.Family?.UniqueId == familyUniqueId)
                {
                    data.Mappings.Elements.Remove(elementUniqueId);
                }
            }
        }

        private static void RemoveElementMappingsForType(
            Document doc, ElementId typeId, SOLRONIXDocumentData data)
        {
            foreach (string elementUniqueId in data.Mappings.Elements.Keys.ToList())
            {
                Element? element = DocumentElementReferences.GetElementByUniqueId(doc, elementUniqueId);
                // Matches on type id, so any element whose type is this one loses its override,
                // not only family instances.
                if (element != null && element.GetTypeId().Equals(typeId))
                {
                    data.Mappings.Elements.Remove(elementUniqueId);
                }
            }
        }
    }
}
