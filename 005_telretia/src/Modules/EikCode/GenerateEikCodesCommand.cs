/*
 * Writes an equipment identification code into a shared text parameter on every element whose
 * shared operation flag holds 1, then reports the outcome and lets the user select the affected
 * elements. Execute resolves both shared parameters to GUIDs by name and collects the flagged
 * elements. Inside one transaction, it calls BuildCode and then TryWriteCode for each element.
 * Each element lands in the written or failed list. Incomplete elements, which were written but
 * have empty parts, are a subset of written. Per-part empty counts are tallied in parallel, and
 * ShowResults turns all of this into a summary dialog with selection links.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;

using telretia.Core;
using telretia.Security;

namespace telretia.Modules.EikCode
{
    [Transaction(TransactionMode.Manual)]
    public class GenerateEikCodesCommand : Autodesk.Revit.UI.IExternalCommand
    {
        /// <summary>
        /// Checked once before any work and again for every element inside the transaction.
        /// </summary>
        internal const string RequiredFeatureKey = "rx";
        private const string OperationParameterName = "RB_DAT_Operation_relevant";
        private const string CodeParameterName = "RB_EIK_Code";

        /// <summary>
        /// Array order is the order of the code. Prefix and Suffix are always appended; ValuePrefix
        /// and the value only when the value is non-blank. With every part filled as A, B, C, D, E,
        /// 1, 2, F, 3, 4, L, 5, P, 6 the result is "++A.B.C.D==E1.2=F3.4+L5-P6".
        /// </summary>
        private static readonly (string Parameter, string Prefix, string ValuePrefix, string Suffix)[] CodeParts =
        {
            ("RB_EIK_Plant", "++", "", "."),
            ("RB_EIK_Building", "", "", "."),
            ("RB_EIK_Level", "", "", "."),
            ("RB_EIK_Grid_reference", "", "", "=="),
            ("RB_EIK_Functional_assignment", "", "", ""),
            ("RB_EIK_Functional_assignment_counter", "", "", ""),
            ("RB_EIK_Functional_assignment_subcounter", "", ".", "="),
            ("RB_EIK_Function", "", "", ""),
            ("RB_EIK_Function_counter", "", "", ""),
            ("RB_EIK_Function_subcounter", "", ".", "+"),
            ("RB_EIK_Installation_location", "", "", ""),
            ("RB_EIK_Installation_location_counter", "", "", "-"),
            ("RB_EIK_Product", "", "", ""),
            ("RB_EIK_Product_counter", "", "", "")
        };

        public Autodesk.Revit.UI.Result Execute(
            Autodesk.Revit.UI.ExternalCommandData commandData,
            ref string message,
            Autodesk.Revit.DB.ElementSet elements)
        {
            using IDisposable activity = TelretiaRuntime.EnterOperation();
            // A null activity ends the command without any message.
            if (activity == null)
                return Autodesk.Revit.UI.Result.Cancelled;
            if (!LicenseService.IsFeatureAvailable(RequiredFeatureKey))
                return Autodesk.Revit.UI.Result.Cancelled;

            Autodesk.Revit.UI.UIDocument uiDocument = commandData.Application.ActiveUIDocument;
            Document document = uiDocument?.Document;
            // Family documents are not processed, and neither is the case of no open document.
            if (document == null || document.IsFamilyDocument)
                return Autodesk.Revit.UI.Result.Cancelled;

            try
            {
                using (FilteredElementCollector collector = new FilteredElementCollector(document))
                {
                    // Both parameters are matched by name, ignoring case, against the document's
                    // shared parameter elements.
                    List<SharedParameterElement> sharedParameters = collector
                        .OfClass(typeof(SharedParameterElement))
                        .Cast<SharedParameterElement>()
                        .ToList();
                    List<SharedParameterElement> operationParameters = sharedParameters
                        .Where(parameter => string.Equals(parameter.Name, OperationParameterName, StringComparison.OrdinalIgnoreCase))
                        .ToList();
                    List<SharedParameterElement> codeParameters = sharedParameters
                        .Where(parameter => string.Equals(parameter.Name, CodeParameterName, StringComparison.OrdinalIgnoreCase))
                        .ToList();

                    // Exactly one match is required, so a duplicated name cancels just like a
                    // missing one. When both are wrong, only the operation parameter is named.
                    if (operationParameters.Count != 1 || codeParameters.Count != 1)
                    {
                        string missingName = operationParameters.Count != 1
                            ? OperationParameterName
                            : CodeParameterName;
                        ShowMessage(i18n.GetString("EikCode_MissingParameter", missingName));
                        return Autodesk.Revit.UI.Result.Cancelled;
                    }

                    // From here on, elements are read and written through these GUIDs rather than
                    // by name.
                    Guid operationGuid = operationParameters[0].GuidValue;
                    Guid codeGuid = codeParameters[0].GuidValue;

                    using (FilteredElementCollector elementCollector = new FilteredElementCollector(document))
                    {
                        // There is no category filter, so every non-type element in the document
                        // is tested. The list is fixed before the transaction starts.
                        List<Element> candidates = elementCollector
                            .WhereElementIsNotElementType()
                            .Where(element => IsOperationRelevant(element, operationGuid))
                            .ToList();

                        if (candidates.Count == 0)
                        {
                            ShowMessage(i18n.GetString("EikCode_NoElements", OperationParameterName));
                            return Autodesk.Revit.UI.Result.Cancelled;
                        }

                        // emptyCounts[i] counts the written elements whose CodeParts[i] was empty.
                        List<ElementId> failedIds = new List<ElementId>();
                        List<ElementId> writtenIds = new List<ElementId>();
                        List<ElementId> incompleteIds = new List<ElementId>();
                        int[] emptyCounts = new int[CodeParts.Length];
                        Logger.Write(
                            $"EIK code generation started. Document: '{document.Title}'; candidates: {candidates.Count}.",
                            LogLevel.Info,
                            nameof(Execute));

                        using (Transaction transaction = new Transaction(document, i18n.GetString("EikCode_Title")))
                        {
                            if (transaction.Start() != TransactionStatus.Started)
                                throw new InvalidOperationException("Could not start the EIK code transaction.");

                            try
                            {
                                foreach (Element element in candidates)
                                {
                                    // Losing the feature mid-run throws. The catch below rolls
                                    // back, and Execute returns Cancelled, so no code from this
                                    // run is kept.
                                    if (!LicenseService.IsFeatureAvailable(RequiredFeatureKey))
                                        throw new OperationCanceledException();

                                    // The code is written even when parts are empty. Such elements
                                    // go into both writtenIds and incompleteIds.
                                    string code = BuildCode(element, out List<int> emptyParts);
                                    if (!TryWriteCode(element, codeGuid, code))
                                    {
                                        failedIds.Add(element.Id);
                                    }
                                    else
                                    {
                                        writtenIds.Add(element.Id);
                                        if (emptyParts.Count > 0)
                                        {
                                            incompleteIds.Add(element.Id);
                                            foreach (int index in emptyParts)
                                                emptyCounts[index]++;
                                        }
                                    }
                                }

                                // A commit that does not report Committed is handled like any
                                // other failure.
                                if (transaction.Commit() != TransactionStatus.Committed)
                                    throw new InvalidOperationException("The EIK code transaction was not committed.");
                            }
                            catch
                            {
                                // Rollback runs only while the transaction is still open. The
                                // exception is then rethrown to the outer handlers.
                                if (transaction.GetStatus() == TransactionStatus.Started)
                                    transaction.RollBack();
                                throw;
                            }
                        }

                        // The log entry is raised to Warning as soon as any element is incomplete
                        // or failed.
                        Logger.Write(
                            $"EIK code generation committed. Document: '{document.Title}'; candidates: {candidates.Count}; " +
                            $"written: {writtenIds.Count}; with empty parts: {incompleteIds.Count}; not written: {failedIds.Count}.",
                            failedIds.Count > 0 || incompleteIds.Count > 0 ? LogLevel.Warning : LogLevel.Transaction,
                            nameof(Execute));

                        ShowResults(
                            uiDocument,
                            candidates.Select(element => element.Id).ToList(),
                            failedIds,
                            writtenIds,
                            incompleteIds,
                            emptyCounts);

                        return Autodesk.Revit.UI.Result.Succeeded;
                    }
                }
            }
            catch (OperationCanceledException)
            {
                return Autodesk.Revit.UI.Result.Cancelled;
            }
            catch (Exception ex)
            {
                // Any other exception, including ones escaping TryWriteCode, ends with Failed and
                // a localized message for Revit.
                Logger.Write(ex, LogLevel.Error, nameof(Execute));
                message = i18n.GetString("EikCode_Failed");
                return Autodesk.Revit.UI.Result.Failed;
            }
        }

        /// <summary>
        /// An element is a candidate only when the shared parameter exists, is integer-typed and
        /// holds exactly 1.
        /// </summary>
        private static bool IsOperationRelevant(Element element, Guid operationGuid)
        {
            Parameter parameter = element.get_Parameter(operationGuid);
            return parameter != null &&
                parameter.StorageType == StorageType.Integer &&
                parameter.AsInteger() == 1;
        }

        // Teile ohne Parameter oder ohne Wert werden nicht eingesetzt;
        // unvollständige Bauteile werden trotzdem codiert und zur Prüfung angezeigt.
        private static string BuildCode(Element element, out List<int> emptyParts)
        {
            // Each empty part still contributes its prefix and suffix. Reaching emptyParts does
            // not depend on a GUID.
            System.Text.StringBuilder code = new System.Text.StringBuilder();
            emptyParts = new List<int>();

            for (int index = 0; index < CodeParts.Length; index++)
            {
                (string Parameter, string Prefix, string ValuePrefix, string Suffix) part = CodeParts[index];
                // A part counts as empty if no parameter or several parameters carry the name, if
                // it is not string-typed, or if it is blank. For example, a blank building gives
                // "++A..C.D==…".
                IList<Parameter> parameters = element.GetParameters(part.Parameter);
                string value = parameters.Count == 1 && parameters[0].StorageType == StorageType.String
                    ? parameters[0].AsString()
                    : null;

                code.Append(part.Prefix);
                if (string.IsNullOrWhiteSpace(value))
                    emptyParts.Add(index);
                else
                    code.Append(part.ValuePrefix + value);
                code.Append(part.Suffix);
            }

            return code.ToString();
        }

        private static bool TryWriteCode(Element element, Guid codeGuid, string code)
        {
            // Returns false, leaving the element unchanged, when the parameter is missing, not a
            // string or read-only, or when Set returns false. A Revit InvalidOperationException is
            // logged and also returns false; other exceptions propagate.
            Parameter parameter = element.get_Parameter(codeGuid);
            if (parameter == null ||
                parameter.StorageType != StorageType.String ||
                parameter.IsReadOnly)
            {
                return false;
            }

            try
            {
                return parameter.Set(code);
            }
            catch (Autodesk.Revit.Exceptions.InvalidOperationException ex)
            {
                Logger.Write(ex, LogLevel.Warning, nameof(TryWriteCode));
                return false;
            }
        }

        private static void ShowMessage(string content)
        {
            // Informational dialog with only a Close button, used for the cancel messages and for
            // selection errors.
            new telretiaDialog(
                i18n.GetString("EikCode_Title"),
                "EikCode",
                Autodesk.Revit.UI.TaskDialogIcon.TaskDialogIconInformation)
            {
                MainContent = content,
                CommonButtons = Autodesk.Revit.UI.TaskDialogCommonButtons.Close
            }.ShowDialog();
        }

        private static void ShowResults(
            Autodesk.Revit.UI.UIDocument uiDocument,
            List<ElementId> allIds,
            List<ElementId> failedIds,
            List<ElementId> writtenIds,
            List<ElementId> incompleteIds,
            int[] emptyCounts)
        {
            // The warning icon is used whenever anything needs attention.
            bool attention = incompleteIds.Count > 0 || failedIds.Count > 0;
            telretiaDialog dialog = new telretiaDialog(
                i18n.GetString("EikCode_Title"),
                "EikCode",
                attention ? Autodesk.Revit.UI.TaskDialogIcon.TaskDialogIconWarning : Autodesk.Revit.UI.TaskDialogIcon.TaskDialogIconInformation)
            {
                MainInstruction = i18n.GetString(
                    "EikCode_Summary",
                    allIds.Count,
                    writtenIds.Count,
                    incompleteIds.Count,
                    failedIds.Count),
                CommonButtons = Autodesk.Revit.UI.TaskDialogCommonButtons.Close
            };

            if (incompleteIds.Count > 0)
            {
                // Lists only the parts that were empty at least once, one line each, such as
                // "RB_EIK_Level: 3".
                dialog.MainContent = i18n.GetString("EikCode_EmptyParameters") + Environment.NewLine +
                    string.Join(
                        Environment.NewLine,
                        CodeParts
                            .Select((part, index) => (Parameter: part.Parameter, Count: emptyCounts[index]))
                            .Where(entry => entry.Count > 0)
                            .Select(entry => $"{entry.Parameter}: {entry.Count}"));
                // Selection links are added only for non-empty lists; the link for all candidates
                // is always offered.
                dialog.AddCommandLink(
                    Autodesk.Revit.UI.TaskDialogCommandLinkId.CommandLink2,
                    i18n.GetString("EikCode_SelectIncomplete"));
            }

            if (failedIds.Count > 0)
            {
                dialog.AddCommandLink(
                    Autodesk.Revit.UI.TaskDialogCommandLinkId.CommandLink1,
                    i18n.GetString("EikCode_SelectFailed"));
            }

            if (writtenIds.Count > 0)
            {
                dialog.AddCommandLink(
                    Autodesk.Revit.UI.TaskDialogCommandLinkId.CommandLink3,
                    i18n.GetString("EikCode_SelectWritten"));
            }

            dialog.AddCommandLink(
                Autodesk.Revit.UI.TaskDialogCommandLinkId.CommandLink4,
                i18n.GetString("EikCode_SelectAll"));

            Autodesk.Revit.UI.TaskDialogResult result = dialog.ShowDialog();
            // The link ids match the order in which the lists were passed, not the order shown.
            // Closing the dialog gives null.
            List<ElementId> selection = result switch
            {
                Autodesk.Revit.UI.TaskDialogResult.CommandLink1 => failedIds,
                Autodesk.Revit.UI.TaskDialogResult.CommandLink2 => incompleteIds,
                Autodesk.Revit.UI.TaskDialogResult.CommandLink3 => writtenIds,
                Autodesk.Revit.UI.TaskDialogResult.CommandLink4 => allIds,
                _ => null
            };

            if (selection == null || selection.Count == 0)
                return;

            try
            {
                uiDocument.Selection.SetElementIds(selection);
                // Elements are selected in any view, but the view zooms to them only when it is
                // 3D.
                if (uiDocument.ActiveView is View3D)
                    uiDocument.ShowElements(selection);
            }
            catch (Exception ex)
            {
                // Selection errors are reported but not rethrown, so Execute still returns
                // Succeeded.
                Logger.Write(ex, LogLevel.Warning, nameof(ShowResults));
                ShowMessage(i18n.GetString("EikCode_SelectionFailed"));
            }
        }
    }
}
