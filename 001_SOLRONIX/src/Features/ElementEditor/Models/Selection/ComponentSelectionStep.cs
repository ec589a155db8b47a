/*
 * Carries a step's title, its full and suggested choice lists, and the current search text; both
 * lists stay null until they are assigned.
 */
using System.Collections.Generic;

namespace SOLRONIX.Features.ElementEditor.Models.Selection;

/// <summary>
/// Display and filtering state for one step of the component selection wizard.
/// </summary>
internal sealed class ComponentSelectionStep
{
    public string Title { get; set; }

    public List<ComponentSelectionChoice> Choices { get; set; }

    public List<ComponentSelectionChoice> SuggestedChoices { get; set; }

    public string SearchText { get; set; }
}
