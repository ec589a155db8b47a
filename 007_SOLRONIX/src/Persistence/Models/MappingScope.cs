namespace SOLRONIX.Persistence.Models;

/// <summary>
/// Specifies the persistence scope of an element connection mapping entry.
/// </summary>
/// <remarks>
/// This setting defines whether a mapping entry is valid at family, type, or
/// instance level.
/// </remarks>
public enum MappingScope
{
    /// <summary>
    /// The mapping entry is valid for a complete Revit family.
    /// </summary>
    Family,

    /// <summary>
    /// The mapping entry is valid for a Revit type.
    /// </summary>
    Type,

    /// <summary>
    /// The mapping entry is valid only for a single element instance.
    /// </summary>
    Element
}
