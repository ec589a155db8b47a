/*
 * Holds the texts, image, tooltip, search text and underlying item for one selectable option, plus
 * flags for whether it can be chosen and removed; IsEnabled starts true and CanRemove starts
 * false.
 */
using System.Windows.Media.Imaging;

namespace SOLRONIX.Features.ElementEditor.Models.Selection;

/// <summary>
/// One option shown by a step of the component selection wizard.
/// </summary>
public sealed class ComponentSelectionChoice
{
    public string Key { get; set; }

    public string PrimaryText { get; set; }

    public string SecondaryText { get; set; }

    public string ToolTip { get; set; }

    public BitmapSource Value { get; set; }

    public object Item { get; set; }

    public string SearchText { get; set; }

    public bool IsEnabled { get; set; } = true;

    public bool CanRemove { get; set; }
}
