/*
 * Copies the values of the parameters the current user checked from each assembly instance to its
 * members. The dialog lists the writable parameters that assembly instances carry; a row's key is
 * the shared parameter GUID, "BuiltIn:" plus the built-in parameter, or "Name:" plus the name.
 * SynchronizeAll runs over every assembly in one transaction; with synchronization on, a committed
 * change to an assembly or a member queues that assembly, and ProcessPendingChanges synchronizes
 * the queued assemblies of the active document at idle. Assemblies checked out by another user
 * are skipped, and so is an assembly whose type Revit would change because its members changed;
 * the run counts both. The service's own transaction is named so that it is not queued again.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.UI;
using telretia.Core;
using telretia.Core.Helper.Revit;

namespace telretia.Modules.AssemblyParameterSync
{
    internal static class AssemblyParameterSyncService
    {
        private const string BuiltInKeyPrefix = "BuiltIn:";
        private const string NameKeyPrefix = "Name:";

        /// <summary>
        /// Assembly instance ids queued per document by HandleDocumentChanged.
        /// </summary>
        private static readonly Dictionary<Document, HashSet<long>> Pending = new Dictionary<Document, HashSet<long>>();

        /// <summary>
        /// True while a synchronization writes values, so its own changes are not queued again.
        /// </summary>
        private static bool _synchronizing;

        /// <summary>
        /// One row per writable parameter found on the document's assembly instances, sorted by
        /// name; rows whose key the current user stored are checked.
        /// </summary>
        internal static IReadOnlyList<AssemblyParameterViewModel> CreateParameterViewModels(Document document)
        {
            var selectedKeys = AssemblyParameterSyncStorage.LoadSelectedParameterKeys(document);
            var rows = new Dictionary<string, AssemblyParameterViewModel>(StringComparer.Ordinal);
            foreach (var assembly in GetAssemblies(document))
            {
                foreach (Parameter parameter in assembly.Parameters)
                {
                    if (!IsSynchronizable(parameter))
                        continue;
                    var key = GetParameterKey(parameter);
                    if (rows.ContainsKey(key))
                        continue;
                    var builtIn = GetBuiltInParameter(parameter);
                    rows.Add(key, new AssemblyParameterViewModel
                    {
                        ParameterKey = key,
                        ParameterName = parameter.Definition.Name,
                        ParameterKind = i18n.GetString(parameter.IsShared
                            ? "AssemblyParameterSync_KindShared"
                            : builtIn.HasValue
                                ? "AssemblyParameterSync_KindBuiltIn"
                                : "AssemblyParameterSync_KindProject"),
                        StorageType = parameter.StorageType,
                        IsShared = parameter.IsShared,
                        BuiltInParameter = builtIn,
                        IsChecked = selectedKeys.Contains(key)
                    });
                }
            }

            return rows.Values
                .OrderBy(row => row.ParameterName, StringComparer.CurrentCultureIgnoreCase)
                .ThenBy(row => row.ParameterKey, StringComparer.Ordinal)
                .ToList();
        }

        /// <summary>
        /// Synchronizes every assembly instance of the document with the stored selection.
        /// </summary>
        internal static AssemblyParameterSyncResult SynchronizeAll(Document document)
        {
            var result = new AssemblyParameterSyncResult();
            try
            {
                var keys = AssemblyParameterSyncStorage.LoadSelectedParameterKeys(document);
                Synchronize(document, GetAssemblies(document), keys, result);
            }
            catch (Exception ex)
            {
                result.Failed = true;
                Logger.Write(ex, LogLevel.Error);
            }

            Logger.Write($"Assembly parameter synchronization finished. Assemblies: {result.AssemblyCount}; members: {result.MemberCount}; updated: {result.UpdatedValueCount}; failed: {result.FailedValueCount}; locked: {result.LockedAssemblyCount}; type changes: {result.TypeChangeAssemblyCount}; run failed: {result.Failed}.",
                result.Failed || result.FailedValueCount > 0 ? LogLevel.Warning : LogLevel.Info);
            return result;
        }

        /// <summary>
        /// Queues the assemblies touched by a committed user change: a changed assembly instance
        /// itself, or the assembly a changed element belongs to. Undo and redo are left alone.
        /// </summary>
        internal static void HandleDocumentChanged(DocumentChangedEventArgs e)
        {
            if (e == null || _synchronizing || e.Operation != UndoOperation.TransactionCommitted)
                return;

            var document = e.GetDocument();
            if (document == null || !document.IsValidObject || document.IsFamilyDocument)
                return;

            try
            {
                if (!AssemblyParameterSyncStorage.LoadEnabled(document))
                    return;

                var assemblyIds = new HashSet<long>();
                foreach (var id in e.GetAddedElementIds().Concat(e.GetModifiedElementIds()))
                {
                    var element = document.GetElement(id);
                    if (element is AssemblyInstance)
                        assemblyIds.Add(id.ToLongValue());
                    else if (element != null && !element.AssemblyInstanceId.Equals(ElementId.InvalidElementId))
                        assemblyIds.Add(element.AssemblyInstanceId.ToLongValue());
                }

                if (assemblyIds.Count == 0)
                    return;

                if (!Pending.TryGetValue(document, out var pending))
                    Pending[document] = pending = new HashSet<long>();
                pending.UnionWith(assemblyIds);
                Logger.Write($"Assembly parameter synchronization queued {assemblyIds.Count} assemblies.", LogLevel.Debug);
            }
            catch (Exception ex)
            {
                Pending.Remove(document);
                Logger.Write(ex, LogLevel.Error);
            }
        }

        /// <summary>
        /// Synchronizes the queued assemblies of the active document once no transaction is open.
        /// The queue is taken before the run, so a failed run is not retried.
        /// </summary>
        internal static void ProcessPendingChanges(UIApplication application)
        {
            var document = application?.ActiveUIDocument?.Document;
            if (_synchronizing || document == null || !document.IsValidObject || document.IsReadOnly || document.IsModifiable ||
                !Pending.TryGetValue(document, out var pending))
                return;

            Pending.Remove(document);
            var result = new AssemblyParameterSyncResult();
            try
            {
                if (!AssemblyParameterSyncStorage.LoadEnabled(document))
                    return;

                var keys = AssemblyParameterSyncStorage.LoadSelectedParameterKeys(document);
                var assemblies = pending
                    .Select(id => document.GetElement(id.ToElementIdValue()) as AssemblyInstance)
                    .Where(assembly => assembly != null)
                    .ToList();
                Synchronize(document, assemblies, keys, result);
                Logger.Write($"Assembly parameter automatic synchronization: assemblies {result.AssemblyCount}; updated {result.UpdatedValueCount}; failed {result.FailedValueCount}; locked {result.LockedAssemblyCount}; type changes {result.TypeChangeAssemblyCount}.",
                    result.FailedValueCount > 0 ? LogLevel.Warning : LogLevel.Debug);
            }
            catch (Exception ex)
            {
                Logger.Write(ex, LogLevel.Error);
            }
        }

        internal static void Clear(Document document)
        {
            if (document != null)
                Pending.Remove(document);
        }

        internal static void ClearAll()
        {
            Pending.Clear();
            _synchronizing = false;
        }

        /// <summary>
        /// Writes the selected values of each assembly to its members in one transaction; each
        /// assembly runs in a subtransaction that is rolled back when the assembly's type changed.
        /// Throws when the transaction cannot run or commit; the counts are kept in result.
        /// </summary>
        private static void Synchronize(Document document, IReadOnlyCollection<AssemblyInstance> assemblies,
            HashSet<string> keys, AssemblyParameterSyncResult result)
        {
            if (keys.Count == 0 || assemblies.Count == 0)
                return;
            if (document.IsReadOnly || document.IsModifiable)
                throw new InvalidOperationException("The document cannot be changed now.");

            _synchronizing = true;
            try
            {
                using (var transaction = new Transaction(document, i18n.GetString("AssemblyParameterSync_SyncTransactionName")))
                {
                    if (transaction.Start() != TransactionStatus.Started)
                        throw new InvalidOperationException("The assembly parameter synchronization transaction did not start.");
                    try
                    {
                        foreach (var assembly in assemblies)
                        {
                            if (document.IsWorkshared &&
                                WorksharingUtils.GetCheckoutStatus(document, assembly.Id) == CheckoutStatus.OwnedByOtherUser)
                            {
                                result.LockedAssemblyCount++;
                                continue;
                            }

                            SynchronizeAssembly(document, assembly, keys, result);
                        }

                        if (transaction.Commit() != TransactionStatus.Committed)
                            throw new InvalidOperationException("The assembly parameter synchronization transaction was not committed.");
                    }
                    catch
                    {
                        if (transaction.GetStatus() == TransactionStatus.Started)
                            transaction.RollBack();
                        throw;
                    }
                }
            }
            finally
            {
                _synchronizing = false;
            }
        }

        private static void SynchronizeAssembly(Document document, AssemblyInstance assembly, HashSet<string> keys,
            AssemblyParameterSyncResult result)
        {
            var typeId = assembly.GetTypeId();
            var memberIds = assembly.GetMemberIds();
            int updated = 0, failed = 0;
            using (var subTransaction = new SubTransaction(document))
            {
                subTransaction.Start();
                foreach (var key in keys)
                {
                    var source = FindParameter(assembly, key);
                    if (source == null)
                        continue;
                    foreach (var memberId in memberIds)
                    {
                        var target = document.GetElement(memberId) is Element member ? FindParameter(member, key) : null;
                        // Members without the parameter take no part in it.
                        if (target == null)
                            continue;
                        if (HasSameValue(source, target))
                            continue;
                        if (target.IsReadOnly || target.StorageType != source.StorageType || !CopyValue(source, target))
                            failed++;
                        else
                            updated++;
                    }
                }

                document.Regenerate();
                // Changed members may make Revit give the instance a new assembly type; such an
                // assembly is left as it was.
                if (!(document.GetElement(assembly.Id) is AssemblyInstance after) || !after.GetTypeId().Equals(typeId))
                {
                    subTransaction.RollBack();
                    result.TypeChangeAssemblyCount++;
                    return;
                }

                subTransaction.Commit();
            }

            result.AssemblyCount++;
            result.MemberCount += memberIds.Count;
            result.UpdatedValueCount += updated;
            result.FailedValueCount += failed;
        }

        private static List<AssemblyInstance> GetAssemblies(Document document) =>
            new FilteredElementCollector(document).OfClass(typeof(AssemblyInstance)).Cast<AssemblyInstance>().ToList();

        /// <summary>
        /// The mark is left out because it must stay unique per element.
        /// </summary>
        private static bool IsSynchronizable(Parameter parameter) =>
            parameter?.Definition != null && !parameter.IsReadOnly &&
            parameter.StorageType != StorageType.None &&
            GetBuiltInParameter(parameter) != Autodesk.Revit.DB.BuiltInParameter.ALL_MODEL_MARK;

        private static BuiltInParameter? GetBuiltInParameter(Parameter parameter) =>
            parameter.Definition is InternalDefinition definition && definition.BuiltInParameter != Autodesk.Revit.DB.BuiltInParameter.INVALID
                ? definition.BuiltInParameter
                : (BuiltInParameter?)null;

        private static string GetParameterKey(Parameter parameter)
        {
            if (parameter.IsShared)
                return parameter.GUID.ToString("D");
            var builtIn = GetBuiltInParameter(parameter);
            return builtIn.HasValue
                ? BuiltInKeyPrefix + ((long)builtIn.Value).ToString(CultureInfo.InvariantCulture)
                : NameKeyPrefix + parameter.Definition.Name;
        }

        private static Parameter FindParameter(Element element, string key)
        {
            if (key.StartsWith(BuiltInKeyPrefix, StringComparison.Ordinal))
                return long.TryParse(key.Substring(BuiltInKeyPrefix.Length), NumberStyles.Integer, CultureInfo.InvariantCulture, out var builtIn)
                    ? element.get_Parameter((BuiltInParameter)builtIn)
                    : null;
            if (key.StartsWith(NameKeyPrefix, StringComparison.Ordinal))
                return element.GetParameters(key.Substring(NameKeyPrefix.Length)).FirstOrDefault(parameter => !parameter.IsShared);
            return Guid.TryParse(key, out var guid) ? element.get_Parameter(guid) : null;
        }

        private static bool HasSameValue(Parameter source, Parameter target)
        {
            if (source.StorageType != target.StorageType)
                return false;
            switch (source.StorageType)
            {
                case StorageType.String:
                    return string.Equals(source.AsString() ?? string.Empty, target.AsString() ?? string.Empty, StringComparison.Ordinal);
                case StorageType.Integer:
                    return source.AsInteger() == target.AsInteger();
                case StorageType.Double:
                    return source.AsDouble().Equals(target.AsDouble());
                case StorageType.ElementId:
                    return source.AsElementId().Equals(target.AsElementId());
                default:
                    return true;
            }
        }

        private static bool CopyValue(Parameter source, Parameter target)
        {
            try
            {
                switch (source.StorageType)
                {
                    case StorageType.String:
                        return target.Set(source.AsString() ?? string.Empty);
                    case StorageType.Integer:
                        return target.Set(source.AsInteger());
                    case StorageType.Double:
                        return target.Set(source.AsDouble());
                    case StorageType.ElementId:
                        return target.Set(source.AsElementId());
                    default:
                        return false;
                }
            }
            catch (Autodesk.Revit.Exceptions.ApplicationException ex)
            {
                Logger.Write(ex, LogLevel.Warning);
                return false;
            }
        }
    }
}
