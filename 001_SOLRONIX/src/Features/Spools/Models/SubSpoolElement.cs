/*
 * A sub-spool row with a name, elements and largest error; it is never multi-selected, and its
 * constructor sets status 0 to load its first icon.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;

namespace SOLRONIX.Features.Spools.Models;

public class SubSpoolElement : SpoolExportItem
{
    #region Properties

    public string Name { get; set; } = "";
    public ElementSet Elements { get; set; } = new ElementSet();
    public double MaxError { get; set; }
    public bool IsMultiSelected => false;

    #endregion

    #region Constructor

    public SubSpoolElement() => ExportStatus = 0;

    #endregion
}
