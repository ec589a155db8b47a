/*
 * Immutable end-type placeholder built by Json.NET through the marked constructor, holding a
 * display name, a key and whether gender is supported.
 */
using Newtonsoft.Json;
using System.Reflection;

namespace SOLRONIX.Features.ElementEditor.Models.Catalog
{
  /// <summary>
  /// Placeholder for an end type in SKey names, optionally supporting a gender.
  /// </summary>
  [Obfuscation(Exclude = true, ApplyToMembers = true)]
  public class PlaceholderEndType
  {
    public string Name { get; }
    public string Key { get; }
    /// <summary>
    /// The initializer has no effect because the constructor always assigns this, defaulting
    /// supportsGender to false when the JSON omits it.
    /// </summary>
    public bool SupportsGender { get; } = false;

    /// <summary>
    /// Placeholder for dynamic end type insertion in SKey names.
    /// </summary>
    [JsonConstructor]
    public PlaceholderEndType(string name, string key, bool supportsGender = false)
    {
      Name = name;
      Key = key;
      SupportsGender = supportsGender;
    }

    public override string ToString()
    {
      return Name + ", Key: " + Key;
    }
  }
}
