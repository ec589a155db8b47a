using Autodesk.Revit.DB;
using SOLRONIX.Features.ElementEditor.Revit.ElementSelector;
using SOLRONIX.Features.ElementEditor.ViewModels;
using System.Collections.Generic;

namespace SOLRONIX.Features.ElementEditor;

/// <summary>
/// Exposes the functionality of the element editor host to its view models.
/// </summary>
public interface IElementEditorHost
{
    /// <summary>
    /// Requests a catalog for the editor parameters and applies it to the
    /// editor model.
    /// </summary>
    /// <param name="model"> Model of the parameter editor. </param>
    /// <param name="element"> Representative selected Revit element. </param>
    void RequestParameterCatalog(ElementEditorViewModel model, Element element);

    /// <summary>
    /// Picks an element at a given level in the element structure and adds
    /// it to the list of mapped elements.
    /// </summary>
    /// <param name="level"> Position in the element structure. </param>
    void SelectMappingLevel(SelectionLevel level);

    /// <summary>
    /// Distributes the values from the dictionary to the editor model
    /// properties.
    /// </summary>
    void ReadDictionaryToModel(Dictionary<string, string> values);
}
