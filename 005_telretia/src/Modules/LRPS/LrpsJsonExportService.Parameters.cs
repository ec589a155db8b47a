/*
 * Discovers which shared and built-in parameters the chosen elements expose, and which categories
 * the selection dialog may offer. It also converts the chosen parameters and categories into
 * definitions. GetParameterReference and GetCategoryReference produce the reference strings that
 * link definitions to per-element values in the JSON. Metadata comes from each parameter's
 * Definition, and external definitions add visibility, description and modifiability.
 * GetParameterValue turns a parameter into a raw JSON value according to its storage type.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using telretia.Core;
using telretia.Core.Helper.Revit;

using Autodesk.Revit.DB;

namespace telretia.Modules.LRPS
{
    static partial class LrpsJsonExportService
    {
        /// <summary>
        /// Enumerates every BuiltInParameter member and skips invalid ids. When several members
        /// share an id value, the first one enumerated wins.
        /// </summary>
        private static Dictionary<long, BuiltInParameter> CreateBuiltInParameterMap()
        {
            var result = new Dictionary<long, BuiltInParameter>();

            foreach (BuiltInParameter bip in Enum.GetValues(typeof(BuiltInParameter)))
            {
                long id = bip.ToElementIdValue();
                if (id.IsInvalidElementIdValue() || result.ContainsKey(id))
                    continue;

                result.Add(id, bip);
            }

            return result;
        }

        /// <summary>
        /// Only top-level categories that pass CanUseCategoryForLrpsExport are offered, all
        /// unchecked. Duplicates by id are collapsed to their first entry, and the result is sorted
        /// by name with the default string comparer.
        /// </summary>
        private static List<CategoryViewModel> GetModelCategories(Document doc)
        {
            var result = new List<CategoryViewModel>();

            if (doc?.Settings?.Categories == null)
                return result;

            foreach (Category category in doc.Settings.Categories)
            {
                if (!CanUseCategoryForLrpsExport(category))
                    continue;

                result.Add(new CategoryViewModel
                {
                    Category = category,
                    CategoryName = category.Name,
                    IsChecked = false
                });
            }

            return result
                .GroupBy(category => category.Category.Id.ToLongValue())
                .Select(group => group.First())
                .OrderBy(category => category.CategoryName)
                .ToList();
        }

        /// <summary>
        /// A category needs a name, a valid id, no parent, the Model type and support for bound
        /// parameters. The two ids listed below skip the type and bound-parameter checks but must
        /// still be top-level.
        /// </summary>
        private static bool CanUseCategoryForLrpsExport(Category category)
        {
            if (category == null)
                return false;

            if (string.IsNullOrWhiteSpace(category.Name))
                return false;

            long id = category.Id.ToLongValue();

            if (id.IsInvalidElementIdValue())
                return false;

            bool isSpecialAllowed = id == -2000267L || id == -2000095L;

            if (category.CategoryType != CategoryType.Model && !isSpecialAllowed)
                return false;

            if (category.Parent != null)
                return false;

            if (!category.AllowsBoundParameters && !isSpecialAllowed)
            {
                Logger.Write("Skipped LRPS export category because it does not allow bound parameters: " + category.Name, LogLevel.Debug);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Guid is forced to empty for non-shared parameters, so only shared definitions carry a
        /// GUID.
        /// </summary>
        private static ParameterDefinition CreateParameterDefinition(ParameterViewModel parameter)
        {
            return new ParameterDefinition
            {
                ParameterReference = GetParameterReference(parameter),
                ParameterName = parameter.ParameterName,
                IsShared = parameter.IsShared,
                Guid = parameter.IsShared ? parameter.Guid : Guid.Empty,
                BuiltInParameter = parameter.BuiltInParameter,
                StorageType = parameter.StorageType,
                DataTypeId = parameter.DataTypeId,
                Datatype = parameter.Datatype,
                ParameterGroupId = parameter.ParameterGroupId,
                BuiltInParameterGroupId = parameter.BuiltInParameterGroupId,
                Visible = parameter.Visible,
                Description = parameter.Description,
                UserModifiable = parameter.UserModifiable,
                HideWhenNoValue = parameter.HideWhenNoValue,
                IsTypeParameter = parameter.IsTypeParameter
            };
        }

        /// <summary>
        /// Data type and group come from any Definition. The visibility, description, modifiability
        /// and hide-when-empty fields are copied only from an ExternalDefinition and otherwise keep
        /// their defaults.
        /// </summary>
        private static void ApplyParameterDefinitionMetadata(ParameterViewModel parameterViewModel, Definition definition)
        {
            if (parameterViewModel == null || definition == null)
                return;

            parameterViewModel.DataTypeId = GetParameterDataTypeId(definition);
            parameterViewModel.Datatype = GetParameterDatatype(definition);
            parameterViewModel.ParameterGroupId = GetParameterGroupId(definition);
            parameterViewModel.BuiltInParameterGroupId = GetBuiltInParameterGroupId(definition);

            if (definition is ExternalDefinition externalDefinition)
            {
                parameterViewModel.Visible = externalDefinition.Visible;
                parameterViewModel.Description = externalDefinition.Description;
                parameterViewModel.UserModifiable = externalDefinition.UserModifiable;
                parameterViewModel.HideWhenNoValue = externalDefinition.HideWhenNoValue;
            }
        }

        /// <summary>
        /// Yields an empty string when the definition or its data type is null.
        /// </summary>
        private static string GetParameterDataTypeId(Definition definition)
        {
            return definition?.GetDataType()?.TypeId ?? string.Empty;
        }

        private static string GetParameterDatatype(Definition definition)
        {
            return string.Empty;
        }

        /// <summary>
        /// GetGroupTypeId can throw ArgumentOutOfRangeException. The exception is logged as a
        /// warning and an empty group id is returned.
        /// </summary>
        private static string GetParameterGroupId(Definition definition)
        {
            if(definition == null)
                return string.Empty;

            try
            {
                return definition.GetGroupTypeId()?.TypeId ?? string.Empty;
            }
            catch (Autodesk.Revit.Exceptions.ArgumentOutOfRangeException ex)
            {
                Logger.Write(ex, LogLevel.Warning);
                return string.Empty;
            }
        }

        private static int GetBuiltInParameterGroupId(Definition definition)
        {
            return 0;
        }

        /// <summary>
        /// The category id is stored both as a reference string and as a raw number.
        /// BuiltInCategory is null when the id matches no enum member.
        /// </summary>
        private static ModelCategoryDefinition CreateModelCategoryDefinition(Category category)
        {
            long id = category.Id.ToLongValue();
            return new ModelCategoryDefinition
            {
                CategoryReference = GetCategoryReference(category),
                CategoryName = category.Name,
                CategoryId = id,
                BuiltInCategory = GetBuiltInCategory(id)
            };
        }

        /// <summary>
        /// Uses the same priority as the value lookup in Export: GUID first, then built-in, then
        /// name. For example, "shared:" is followed by the hyphenated GUID, "builtin:" by the
        /// built-in parameter's element-id value, and "name:" by the display name.
        /// </summary>
        private static string GetParameterReference(ParameterViewModel parameter)
        {
            if (parameter.IsShared && parameter.Guid != Guid.Empty)
                return $"shared:{parameter.Guid:D}";

            if (parameter.BuiltInParameter.HasValue)
                return $"builtin:{parameter.BuiltInParameter.Value.ToElementIdValue()}";

            return $"name:{parameter.ParameterName}";
        }

        private static string GetCategoryReference(Category category)
        {
            return $"category:{category.Id.ToLongValue()}";
        }

        /// <summary>
        /// Adapts to whichever underlying integer type the enum has. With an int enum, an id
        /// outside the int range returns null instead of overflowing the cast. An id that is not a
        /// defined member also returns null.
        /// </summary>
        private static BuiltInCategory? GetBuiltInCategory(long categoryId)
        {
            Type enumType = typeof(BuiltInCategory);
            Type underlyingType = Enum.GetUnderlyingType(enumType);

            object underlyingValue;
            if (underlyingType == typeof(int))
            {
                if (categoryId < int.MinValue || categoryId > int.MaxValue)
                    return null;

                underlyingValue = (int)categoryId;
            }
            else if (underlyingType == typeof(long))
            {
                underlyingValue = categoryId;
            }
            else
            {
                return null;
            }

            if (!Enum.IsDefined(enumType, underlyingValue))
                return null;

            return (BuiltInCategory)Enum.ToObject(enumType, underlyingValue);
        }

        /// <summary>
        /// Walks every parameter binding and keeps internal definitions whose element binding
        /// covers any chosen category. Each binding takes the first element that carries a shared
        /// parameter for it, so the storage type comes from that element. GUIDs already seen are
        /// not added again.
        /// </summary>
        private static List<ParameterViewModel> GetSharedParametersForCategories(List<Element> elements, HashSet<Category> categories, Document doc)
        {
            var sharedParameters = new List<ParameterViewModel>();

            if (elements == null || elements.Count == 0)
                return sharedParameters;

            if (categories == null || categories.Count == 0)
                return sharedParameters;

            if (doc == null)
                return sharedParameters;

            var bindings = doc.ParameterBindings;
            var iterator = bindings.ForwardIterator();
            var categoryIds = new HashSet<ElementId>(categories.Select(c => c.Id));

            var processedGuids = new HashSet<Guid>();

            while (iterator.MoveNext())
            {
                if (!(iterator.Key is InternalDefinition definition)) continue;

                if (!(iterator.Current is ElementBinding binding)) continue;

                bool bindingMatches = false;
                foreach (Category category in binding.Categories)
                {
                    if (categoryIds.Contains(category.Id))
                    {
                        bindingMatches = true;
                        break;
                    }
                }

                if (!bindingMatches) continue;

                foreach (Element element in elements)
                {
                    Parameter param = element.get_Parameter(definition);
                    if (param != null && param.IsShared)
                    {
                        if (processedGuids.Contains(param.GUID))
                            break;

                        ParameterViewModel sharedParameter = new ParameterViewModel
                        {
                            Guid = param.GUID,
                            ParameterName = definition.Name,
                            IsChecked = false,
                            StorageType = param.StorageType,
                            IsShared = true
                        };

                        ApplyParameterDefinitionMetadata(sharedParameter, definition);
                        sharedParameters.Add(sharedParameter);

                        processedGuids.Add(param.GUID);
                        break;
                    }
                }
            }

            return sharedParameters;
        }

        /// <summary>
        /// One representative element per chosen category is kept, namely the first one found. The
        /// scan stops once every category has one. Parameters with no name, no storage, or an id
        /// missing from BuiltInParameterMap are ignored, and each BuiltInParameter is listed only
        /// once across categories.
        /// </summary>
        private static List<ParameterViewModel> GetBuiltInParametersForCategories(List<Element> elements, HashSet<Category> categories)
        {
            var builtInParameters = new List<ParameterViewModel>();

            if (elements == null || elements.Count == 0)
                return builtInParameters;

            if (categories == null || categories.Count == 0)
                return builtInParameters;

            var categoryIds = new HashSet<ElementId>(categories.Select(c => c.Id));
            var representativeElements = new Dictionary<long, Element>();
            var processedParams = new HashSet<BuiltInParameter>();

            foreach (Element element in elements)
            {
                if (element == null || element.Category == null)
                    continue;

                long categoryId = element.Category.Id.ToLongValue();
                if (!categoryIds.Contains(element.Category.Id))
                    continue;

                if (representativeElements.ContainsKey(categoryId))
                    continue;

                representativeElements.Add(categoryId, element);

                if (representativeElements.Count == categoryIds.Count)
                    break;
            }

            foreach (Element element in representativeElements.Values)
            {
                var orderedParams = element.GetOrderedParameters();

                foreach (Parameter param in orderedParams)
                {
                    if (param == null)
                        continue;

                    var definition = param.Definition;
                    if (definition == null || string.IsNullOrWhiteSpace(definition.Name))
                        continue;

                    if (param.StorageType == StorageType.None)
                        continue;

                    long id = param.Id.ToLongValue();
                    if (!BuiltInParameterMap.TryGetValue(id, out var builtInParam)) continue;

                    if (processedParams.Contains(builtInParam))
                        continue;

                    ParameterViewModel builtInParameter = new ParameterViewModel
                    {
                        Guid = Guid.Empty,
                        ParameterName = definition.Name,
                        IsChecked = false,
                        StorageType = param.StorageType,
                        IsShared = false,
                        BuiltInParameter = builtInParam
                    };

                    ApplyParameterDefinitionMetadata(builtInParameter, definition);
                    builtInParameters.Add(builtInParameter);
                    processedParams.Add(builtInParam);
                }
            }

            return builtInParameters;
        }

        /// <summary>
        /// Returns raw stored values. Doubles are in Revit internal units, an ElementId becomes its
        /// long value, and strings may be null. No storage type, or an unknown one, gives null.
        /// </summary>
        private static object GetParameterValue(Parameter param)
        {
            switch (param.StorageType)
            {
                case StorageType.None:
                    return null;

                case StorageType.Integer:
                    return param.AsInteger();

                case StorageType.Double:
                    return param.AsDouble();

                case StorageType.String:
                    return param.AsString();

                case StorageType.ElementId:
                    return param.AsElementId().ToLongValue();

                default:
                    return null;
            }
        }
    }
}
