namespace SOLRONIX.Export.Pcf.Formatting;

/// <summary>
/// Defines the types of connection points on a component.
/// </summary>
internal enum PcfPointType
{
    /// <summary>
    /// One of the ends of a linear component.
    /// </summary>
    EndPoint = 1,

    /// <summary>
    /// A central connection point (e.g. of a tee or a reducer).
    /// </summary>
    CentrePoint,

    /// <summary>
    /// The connection for a diverging pipe branch.
    /// </summary>
    BranchPoint,

    /// <summary>
    /// A custom point outside of the Rohr-2 preferred geometry.
    /// </summary>
    Coordinates
}
