/*
 * Supplementary attribute used for editing, with the same name, description and component type as
 * a catalog definition plus a validator. The private setters mean the values are fixed after
 * construction.
 */
using Newtonsoft.Json;
using SOLRONIX.Features.ElementEditor.Validation;
using System.Reflection;

namespace SOLRONIX.Features.ElementEditor.Models.Attributes;

/// <summary>
/// Supplementary attribute with its own validator.
/// </summary>
[Obfuscation(Exclude = true, ApplyToMembers = true)]
public class SupplementaryAttribute
{
  public string Name { get; private set; }
  public string Description { get; private set; }

  /// <summary>
  /// New validator for each instance.
  /// </summary>
  public CustomValidator Validator { get; private set; }
  public string ComponentType { get; private set; }

  [JsonConstructor]
  public SupplementaryAttribute(string name, string description = null, string componentType = null)
  {
    Name = name;
    Description = description;
    // Each instance makes its own CustomValidator, so no two attributes share one.
    Validator = new CustomValidator();
    ComponentType = componentType;
  }
}
