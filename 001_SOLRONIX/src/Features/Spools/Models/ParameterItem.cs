/*
 * One spool parameter name and value, editable unless IsEditable is cleared.
 */
namespace SOLRONIX.Features.Spools.Models;

public class ParameterItem
{
    public string Parameter { get; set; } = null!;
    public string Value { get; set; } = null!;
    public bool IsEditable { get; set; } = true;
}
