using System.Collections.Generic;
using Autodesk.Revit.DB;
using static SOLRONIX.Features.ElementEditor.Revit.ElementSelector;
using SOLRONIX.Features.ElementEditor.ViewModels;

namespace SOLRONIX.Features.ElementEditor;

/// <summary>
/// Provides host actions required by the Element Editor feature logic.
/// </summary>
public interface IElementEditorHost
{
    /// <summary>
    /// Requests richer parameter lists from the installer-owned catalog.
    /// </summary>
    /// <param name="model">UI model that will receive parameter names.</param>
    /// <param name="element">Selected Revit element.</param>
    void RequestParameterCatalog(ElementEditorViewModel model, Element element);

    /// <summary>
    /// Selects a mapping target in the Revit family selector.
    /// </summary>
    /// <param name="level">Target hierarchy level.</param>
    void SelectMappingLevel(SelectionLevel level);

    /// <summary>
    /// Applies checker values through the installer-owned pane writer.
    /// </summary>
    /// <param name="values">Editable values from the checker.</param>
    void ReadDictionaryToModel(Dictionary<string, string> values);
}
