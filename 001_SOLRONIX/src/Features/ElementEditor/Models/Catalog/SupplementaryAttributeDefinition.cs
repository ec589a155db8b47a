/*
 * Immutable raw supplementary attribute definition read by Json.NET, where description and
 * component type stay null when absent. It carries no validator, unlike SupplementaryAttribute.
 */
using Newtonsoft.Json;
using SOLRONIX.Infrastructure.Logging;
using System.ComponentModel;
using System.Reflection;

namespace SOLRONIX.Features.ElementEditor.Models.Catalog;

/// <summary>
/// Raw supplementary attribute definition with its name and component type.
/// </summary>
[Obfuscation(Exclude = true, ApplyToMembers = true)]
public class SupplementaryAttributeDefinition
{
  public string Name { get; }
  public string Description { get; }
  /// <summary>
  /// ComponentCatalog keeps these definitions in its SupplementaryAttributes array.
  /// </summary>
  public string ComponentType { get; }

  [JsonConstructor]
  public SupplementaryAttributeDefinition(string name, string description = null, string componentType = null)
  {
    Name = name;
    Description = description;
    ComponentType = componentType;
  }
}
