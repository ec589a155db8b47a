/*
 * Reads the current selection and describes a single element for the editor pane.
 */
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using SOLRONIX.Infrastructure.Localization;
using SOLRONIX.Revit.Compatibility;
using UIDocument = Autodesk.Revit.UI.UIDocument;

namespace SOLRONIX.Features.ElementEditor.Revit
{
    internal static class ElementEditorSelectionReader
    {
        /// <summary>
        /// Ids are sorted by hash code, so the same set of elements gives the same list in whatever
        /// order they were picked.
        /// </summary>
        public static List<ElementId> GetSelectedIds(UIDocument uiDocument) =>
            uiDocument.Selection.GetElementIds().OrderBy(delegate(ElementId id) { return id.GetHashCode(); }).ToList();
        /// <summary>
        /// The signature joins those hash codes with commas, so comparing two signatures shows
        /// whether the selection changed.
        /// </summary>
        public static string GetSelectionSignature(IList<ElementId> selectedIds) =>
            string.Join(",", selectedIds.Select(delegate(ElementId id) { return id.GetHashCode(); }));

        public static string GetElementInfo(Document document, Element element)
        {
            var type = document.GetElement(element.GetTypeId()) as ElementType;
            // Each missing piece of information is shown as "-" in the localized text.
            string name = string.IsNullOrWhiteSpace(element.Name) ? "-" : element.Name;
            string category = element.Category?.Name ?? "-";
            string family = type?.FamilyName ?? "-";
            string typeName = type?.Name ?? "-";
            long id = RevitCompatibility.GetElementId(element);
            return LocalizationService.GetString(
                "Pane_CurrentElementInfo",
                name,
                category,
                family,
                typeName,
                id);
        }
    }
}
