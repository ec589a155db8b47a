/*
 * Builds the diagnosis tree for the window: one node per selected element that still exists, each
 * holding one check node per VisibilityCheck with that check's state, detail and remedy for the
 * view. A check that throws is shown as Error with the exception message, so one failing check
 * never hides the others. Element nodes start expanded when something blocks them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using telretia.Core;

namespace telretia.Modules.DudeWheresMyElement
{
    internal static class VisibilityDiagnosis
    {
        internal static List<DiagnosticNode> Build(Document document, View view, IEnumerable<ElementId> ids)
        {
            IReadOnlyList<VisibilityCheck> checks = VisibilityChecks.Create();
            var nodes = new List<DiagnosticNode>();
            foreach (ElementId id in ids)
            {
                Element element = document.GetElement(id);
                if (element == null)
                    continue;

                var node = new DiagnosticNode
                {
                    Title = Describe(element),
                    ElementId = id.Value,
                    State = DiagnosticState.Pass
                };
                foreach (VisibilityCheck check in checks)
                    node.Checks.Add(Run(check, element, view));
                node.IsExpanded = node.SummaryState == DiagnosticState.Fail || node.SummaryState == DiagnosticState.Error;
                nodes.Add(node);
            }
            return nodes;
        }

        private static DiagnosticNode Run(VisibilityCheck check, Element element, View view)
        {
            var node = new DiagnosticNode { Title = check.Key, ElementId = element.Id.Value };
            try
            {
                DiagnosticResult result = check.Evaluate(element, view);
                node.State = result.State;
                node.Detail = result.Detail;
                node.Remedy = result.Remedy;
            }
            catch (Exception ex)
            {
                Logger.Write("Visibility check " + check.Key + " failed for element " + element.Id + ".", LogLevel.Warning);
                Logger.Write(ex, LogLevel.Warning);
                node.State = DiagnosticState.Error;
                node.Detail = ex.Message;
            }
            return node;
        }

        /// <summary>"Category: Name [id]", leaving out the parts that are blank.</summary>
        private static string Describe(Element element)
        {
            string category = element.Category?.Name;
            string name = element.Name;
            string text = string.IsNullOrWhiteSpace(category) ? name : string.IsNullOrWhiteSpace(name) ? category : category + ": " + name;
            return (string.IsNullOrWhiteSpace(text) ? string.Empty : text + " ") + "[" + element.Id.Value + "]";
        }
    }
}
