using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Autodesk.Revit.DB;
using telretia.Core.Helper;
using telretia.Core.Helper.Revit;

namespace telretia.Core
{
    /// <summary>
    /// Manages telretia-owned shared parameters.
    /// </summary>
    internal static class SharedParameterManager
    {
        private const string SharedParameterGroupName = "TELRETIA_PARAMETERS";
        private const int DefaultParameterGroupId = -5000100;

        internal static bool AddOrUpdateParameter(Document doc, SharedParameterDefinition definition)
        {
            return AddOrUpdateParameters(doc, new[] { definition }) > 0;
        }

        internal static int AddOrUpdateParameters(Document doc, IEnumerable<SharedParameterDefinition> definitions)
        {
            if (doc == null)
                throw new ArgumentNullException("doc");

            var diagnostics = new ParameterDiagnostics();
            var validDefinitions = GetValidDefinitions(definitions, diagnostics);
            if (validDefinitions.Count == 0)
            {
                diagnostics.Write();
                return 0;
            }

            Autodesk.Revit.ApplicationServices.Application app = doc.Application;
            string previousSharedParameterFile = app.SharedParametersFilename;
            string tempPath = CreateTempSharedParameterFilePath();
            Transaction ownedTransaction = null;
            try
            {
                CreateEmptySharedParameterFile(tempPath);
                app.SharedParametersFilename = tempPath;

                DefinitionFile definitionFile = app.OpenSharedParameterFile();
                if (definitionFile == null)
                    throw new InvalidOperationException("Could not open the temporary shared parameter file.");

                DefinitionGroup group = definitionFile.Groups.get_Item(SharedParameterGroupName)
                    ?? definitionFile.Groups.Create(SharedParameterGroupName);

                Dictionary<Guid, ExternalDefinition> externalDefinitions = validDefinitions.ToDictionary(
                    definition => definition.Guid,
                    definition => CreateExternalDefinition(group, definition));

                if (!doc.IsModifiable)
                {
                    ownedTransaction = new Transaction(doc, "Core.SharedParameters.Transaction".Translate());
                    if (ownedTransaction.Start() != TransactionStatus.Started)
                        throw new InvalidOperationException("Shared parameter update transaction could not be started.");
                }

                int addedCount = 0;
                foreach (SharedParameterDefinition definition in validDefinitions)
                {
                    ExternalDefinition externalDefinition = externalDefinitions[definition.Guid];
                    if (AddOrUpdateParameter(doc, definition, externalDefinition, diagnostics))
                        addedCount++;
                }

                if (ownedTransaction != null && ownedTransaction.Commit() != TransactionStatus.Committed)
                    throw new InvalidOperationException("Shared parameter update transaction was not committed.");

                Logger.Write(
                    ownedTransaction == null
                        ? $"Shared parameter changes prepared in the caller's transaction. Changed parameters: {addedCount}; commit is pending."
                        : $"Shared parameter update committed. Changed parameters: {addedCount}",
                    LogLevel.Info);
                return addedCount;
            }
            catch
            {
                if (ownedTransaction != null && ownedTransaction.GetStatus() == TransactionStatus.Started)
                    ownedTransaction.RollBack();
                throw;
            }
            finally
            {
                diagnostics.Write();
                ownedTransaction?.Dispose();
                RestoreSharedParameterFile(app, previousSharedParameterFile);
                TextFileHelper.DeleteFile(tempPath);
            }
        }

        private static bool AddOrUpdateParameter(
            Document doc,
            SharedParameterDefinition targetDefinition,
            ExternalDefinition externalDefinition,
            ParameterDiagnostics diagnostics)
        {
            SharedParameterElement sharedParameterElement = GetSharedParameterElement(doc, targetDefinition.Guid);
            if (sharedParameterElement == null)
                return InsertBinding(doc, externalDefinition, targetDefinition, diagnostics);

            Definition currentDefinition = sharedParameterElement.GetDefinition();
            LogUnsupportedDefinitionChanges(currentDefinition, targetDefinition, diagnostics);

            BindingMap bindings = doc.ParameterBindings;
            ElementBinding currentBinding = bindings[currentDefinition] as ElementBinding;
            if (currentBinding == null)
                return InsertBinding(doc, currentDefinition, targetDefinition, diagnostics);

            bool bindingKindChanged =
                (targetDefinition.IsTypeParameter && currentBinding is InstanceBinding) ||
                (!targetDefinition.IsTypeParameter && currentBinding is TypeBinding);

            CategorySet mergedCategories = CreateMergedCategorySet(
                doc,
                currentBinding.Categories,
                targetDefinition.BuiltInCategoryIds,
                diagnostics,
                out bool categoriesChanged);

            bool groupChanged = !CurrentGroupMatches(currentDefinition, targetDefinition);
            if (!bindingKindChanged && !categoriesChanged && !groupChanged)
                return false;

            if (!HasAnyCategory(mergedCategories))
            {
                diagnostics.Record("Parameters skipped without valid categories", targetDefinition.Guid.ToString("D"));
                return false;
            }

            Binding binding = CreateBinding(doc.Application, targetDefinition.IsTypeParameter, mergedCategories);
            bool reinserted = ReInsertBinding(bindings, currentDefinition, binding, targetDefinition);
            if (reinserted)
                Logger.Write($"Shared parameter binding update staged: {targetDefinition.Guid}", LogLevel.Debug);
            return reinserted;
        }

        private static bool InsertBinding(
            Document doc,
            Definition definition,
            SharedParameterDefinition targetDefinition,
            ParameterDiagnostics diagnostics)
        {
            CategorySet categories = CreateCategorySet(doc, targetDefinition.BuiltInCategoryIds, diagnostics);
            if (!HasAnyCategory(categories))
            {
                diagnostics.Record("Parameters skipped without valid categories", targetDefinition.Guid.ToString("D"));
                return false;
            }

            Binding binding = CreateBinding(doc.Application, targetDefinition.IsTypeParameter, categories);
            bool inserted = InsertBinding(doc.ParameterBindings, definition, binding, targetDefinition);
            if (inserted)
                Logger.Write($"Shared parameter insertion staged: {targetDefinition.Guid}", LogLevel.Debug);
            return inserted;
        }

        private static Binding CreateBinding(
            Autodesk.Revit.ApplicationServices.Application app,
            bool isTypeParameter,
            CategorySet categories)
        {
            return isTypeParameter
                ? app.Create.NewTypeBinding(categories)
                : app.Create.NewInstanceBinding(categories);
        }

        private static ExternalDefinition CreateExternalDefinition(
            DefinitionGroup group,
            SharedParameterDefinition definition)
        {
            Definition existingDefinition = group.Definitions.get_Item(definition.Name);
            if (existingDefinition is ExternalDefinition existingExternalDefinition)
            {
                if (existingExternalDefinition.GUID != definition.Guid)
                    throw new InvalidOperationException("Shared parameter name already exists with a different GUID: " + definition.Name);

                return existingExternalDefinition;
            }

            var creationOptions = CreateCreationOptions(definition);
            var createdExternalDefinition = group.Definitions.Create(creationOptions) as ExternalDefinition;
            if (createdExternalDefinition == null)
                throw new InvalidOperationException("Could not create external definition: " + definition.Name);

            return createdExternalDefinition;
        }

        private static ExternalDefinitionCreationOptions CreateCreationOptions(SharedParameterDefinition definition)
        {
            return new ExternalDefinitionCreationOptions(definition.Name, GetParameterType(definition))
            {
                GUID = definition.Guid,
                Visible = definition.Visible,
                Description = definition.Description ?? string.Empty,
                UserModifiable = definition.UserModifiable,
                HideWhenNoValue = definition.HideWhenNoValue
            };
        }

        private static SharedParameterElement GetSharedParameterElement(Document doc, Guid guid)
        {
            return SharedParameterElement.Lookup(doc, guid);
        }

        private static CategorySet CreateCategorySet(
            Document doc,
            IEnumerable<int> categoryIds,
            ParameterDiagnostics diagnostics)
        {
            CategorySet categorySet = doc.Application.Create.NewCategorySet();
            foreach (int categoryId in categoryIds?.Distinct() ?? Enumerable.Empty<int>())
            {
                Category category = doc.Settings.Categories.get_Item((BuiltInCategory)categoryId);
                if (!CanBindParameterToCategory(category, categoryId, diagnostics))
                    continue;

                if (!ContainsCategory(categorySet, category))
                    categorySet.Insert(category);
            }

            return categorySet;
        }

        private static CategorySet CreateMergedCategorySet(
            Document doc,
            CategorySet currentCategories,
            IEnumerable<int> requiredCategoryIds,
            ParameterDiagnostics diagnostics,
            out bool categoriesChanged)
        {
            CategorySet categorySet = doc.Application.Create.NewCategorySet();
            if (currentCategories != null)
            {
                foreach (Category category in currentCategories)
                {
                    if (category != null && category.AllowsBoundParameters && !ContainsCategory(categorySet, category))
                        categorySet.Insert(category);
                }
            }

            categoriesChanged = false;
            foreach (int categoryId in requiredCategoryIds?.Distinct() ?? Enumerable.Empty<int>())
            {
                Category category = doc.Settings.Categories.get_Item((BuiltInCategory)categoryId);
                if (!CanBindParameterToCategory(category, categoryId, diagnostics))
                    continue;

                if (ContainsCategory(categorySet, category))
                    continue;

                categorySet.Insert(category);
                categoriesChanged = true;
            }

            return categorySet;
        }

        private static bool CanBindParameterToCategory(
            Category category,
            int categoryId,
            ParameterDiagnostics diagnostics)
        {
            if (category == null)
            {
                diagnostics.Record("Missing binding categories", categoryId.ToString());
                return false;
            }

            if (!category.AllowsBoundParameters)
            {
                diagnostics.Record("Categories rejecting bound parameters", categoryId.ToString());
                return false;
            }

            return true;
        }

        private static bool ContainsCategory(CategorySet categories, Category category)
        {
            long categoryId = category.Id.ToLongValue();
            foreach (Category existingCategory in categories)
            {
                if (existingCategory != null && existingCategory.Id.ToLongValue() == categoryId)
                    return true;
            }

            return false;
        }

        private static bool HasAnyCategory(CategorySet categories)
        {
            foreach (Category _ in categories)
                return true;

            return false;
        }

        private static List<SharedParameterDefinition> GetValidDefinitions(
            IEnumerable<SharedParameterDefinition> definitions,
            ParameterDiagnostics diagnostics)
        {
            var validDefinitions = new List<SharedParameterDefinition>();
            foreach (SharedParameterDefinition definition in definitions ?? Enumerable.Empty<SharedParameterDefinition>())
            {
                if (!IsValidDefinition(definition))
                {
                    diagnostics.Record("Invalid parameter definitions", definition?.Guid.ToString("D") ?? "<null>");
                    continue;
                }

                if (validDefinitions.Any(existing => existing.Guid == definition.Guid))
                {
                    diagnostics.Record("Duplicate parameter GUIDs skipped", definition.Guid.ToString("D"));
                    continue;
                }

                if (validDefinitions.Any(existing => string.Equals(existing.Name, definition.Name, StringComparison.OrdinalIgnoreCase)))
                {
                    diagnostics.Record("Duplicate parameter names skipped", definition.Guid.ToString("D"));
                    continue;
                }

                validDefinitions.Add(definition);
            }

            return validDefinitions;
        }

        private static bool IsValidDefinition(SharedParameterDefinition definition)
        {
            return definition != null
                && definition.Guid != Guid.Empty
                && !string.IsNullOrWhiteSpace(definition.Name);
        }

        private static void LogUnsupportedDefinitionChanges(
            Definition currentDefinition,
            SharedParameterDefinition targetDefinition,
            ParameterDiagnostics diagnostics)
        {
            if (!string.Equals(currentDefinition.Name, targetDefinition.Name, StringComparison.Ordinal))
                diagnostics.Record("Existing parameter names retained", targetDefinition.Guid.ToString("D"));

            try
            {
                ForgeTypeId targetParameterType = GetParameterType(targetDefinition);
                if (currentDefinition.GetDataType() != targetParameterType)
                    diagnostics.Record("Existing parameter data types retained", targetDefinition.Guid.ToString("D"));
            }
            catch (Exception exception)
            {
                diagnostics.Record("Parameter data type comparisons failed", targetDefinition.Guid.ToString("D"), exception);
            }
        }

        private static string CreateTempSharedParameterFilePath()
        {
            return System.IO.Path.Combine(
                System.IO.Path.GetTempPath(),
                "telretia_shared_parameters_" + Guid.NewGuid().ToString("N") + ".txt");
        }

        private static void CreateEmptySharedParameterFile(string path)
        {
            var content = new StringBuilder();
            content.AppendLine("# This is a Revit shared parameter file.");
            content.AppendLine("# Do not edit manually.");
            content.AppendLine("*META\tVERSION\tMINVERSION");
            content.AppendLine("META\t2\t1");
            content.AppendLine("*GROUP\tID\tNAME");
            content.AppendLine("*PARAM\tGUID\tNAME\tDATATYPE\tDATACATEGORY\tGROUP\tVISIBLE\tDESCRIPTION\tUSERMODIFIABLE\tHIDEWHENNOVALUE");

            if (!TextFileHelper.WriteFile(path, content.ToString(), true))
                throw new IOException("Could not create temporary shared parameter file: " + path);
        }

        private static void RestoreSharedParameterFile(
            Autodesk.Revit.ApplicationServices.Application app,
            string previousSharedParameterFile)
        {
            try
            {
                app.SharedParametersFilename = previousSharedParameterFile ?? string.Empty;
            }
            catch (Exception exception)
            {
                Logger.Write(exception, LogLevel.Warning);
            }
        }

        private static ForgeTypeId GetParameterType(SharedParameterDefinition definition)
        {
            // A data type id (as LRPS exports it) names the spec directly.
            if (!string.IsNullOrWhiteSpace(definition.DataTypeId))
                return new ForgeTypeId(definition.DataTypeId.Trim());

            if (TryGetParameterType(definition.Datatype, out ForgeTypeId parameterType))
                return parameterType;

            throw new NotSupportedException("Unsupported shared parameter datatype: " + definition.Datatype);
        }

        private static bool TryGetParameterType(string datatype, out ForgeTypeId parameterType)
        {
            switch (NormalizeLegacyName(datatype))
            {
                case "TEXT":
                    parameterType = SpecTypeId.String.Text;
                    return true;
                case "YESNO":
                case "YES_NO":
                case "BOOLEAN":
                    parameterType = SpecTypeId.Boolean.YesNo;
                    return true;
                case "INTEGER":
                    parameterType = SpecTypeId.Int.Integer;
                    return true;
                case "NUMBER":
                    parameterType = SpecTypeId.Number;
                    return true;
                case "LENGTH":
                    parameterType = SpecTypeId.Length;
                    return true;
                case "AREA":
                    parameterType = SpecTypeId.Area;
                    return true;
                case "VOLUME":
                    parameterType = SpecTypeId.Volume;
                    return true;
                case "ANGLE":
                    parameterType = SpecTypeId.Angle;
                    return true;
                case "MATERIAL":
                    parameterType = SpecTypeId.Reference.Material;
                    return true;
                default:
                    parameterType = null;
                    return false;
            }
        }

        private static bool InsertBinding(
            BindingMap map,
            Definition definition,
            Binding binding,
            SharedParameterDefinition targetDefinition)
        {
            return map.Insert(definition, binding, GetParameterGroup(targetDefinition));
        }

        private static bool ReInsertBinding(
            BindingMap map,
            Definition definition,
            Binding binding,
            SharedParameterDefinition targetDefinition)
        {
            return map.ReInsert(definition, binding, GetParameterGroup(targetDefinition));
        }

        private static bool CurrentGroupMatches(
            Definition definition,
            SharedParameterDefinition targetDefinition)
        {
            return definition.GetGroupTypeId() == GetParameterGroup(targetDefinition);
        }

        private static ForgeTypeId GetParameterGroup(SharedParameterDefinition definition)
        {
            // A group type id (as LRPS exports it) names the group directly.
            if (!string.IsNullOrWhiteSpace(definition.ParameterGroupId))
                return new ForgeTypeId(definition.ParameterGroupId.Trim());

            if (definition.BuiltInParameterGroupId == 0)
                return ParameterUtils.GetParameterGroupTypeId((BuiltInParameterGroup)DefaultParameterGroupId);

            return ParameterUtils.GetParameterGroupTypeId((BuiltInParameterGroup)definition.BuiltInParameterGroupId);
        }

        private static string NormalizeLegacyName(string value)
        {
            return (value ?? string.Empty).Trim()
                .Replace(" ", string.Empty)
                .Replace("-", "_")
                .ToUpperInvariant();
        }

        private sealed class ParameterDiagnostics
        {
            private readonly Dictionary<string, int> counts = new Dictionary<string, int>();
            private readonly HashSet<string> affectedIds = new HashSet<string>();
            private Exception firstFailure;
            private string firstFailureContext;

            internal void Record(string operation, string id, Exception exception = null)
            {
                counts.TryGetValue(operation, out int currentCount);
                counts[operation] = currentCount + 1;
                if (affectedIds.Count < 8)
                    affectedIds.Add(id);
                if (firstFailure == null && exception != null)
                {
                    firstFailure = exception;
                    firstFailureContext = operation + "; affected ID: " + id;
                }
            }

            internal void Write()
            {
                if (counts.Count == 0)
                    return;

                Logger.Write(
                    "Shared parameter update restrictions. " +
                    string.Join("; ", counts.Select(item => item.Key + ": " + item.Value)) +
                    ". First affected parameter/category IDs: " + string.Join(", ", affectedIds) +
                    "; first exception step: " + (firstFailureContext ?? "none") + ".",
                    LogLevel.Warning);
                if (firstFailure != null)
                    Logger.Write(firstFailure, LogLevel.Warning);
            }
        }
    }
}
