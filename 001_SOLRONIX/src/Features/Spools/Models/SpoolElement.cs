/*
 * Represents one piping system as an exportable spool, holding its elements, split points,
 * sub-spools, parameters and largest error, and raising change notification only for
 * multi-selection.
 */
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;

namespace SOLRONIX.Features.Spools.Models;

public class SpoolElement : SpoolExportItem
{
    private bool _isMultiSelected;
    
    #region Properties

    public string Name { get; set; } = "";
    public PipingSystem PipingSystem { get; set; } = null!;
    public ElementSet Elements { get; set; } = new ElementSet();
    public double MaxError { get; set; }
    public List<SubSpoolElement> SubSpools { get; set; } = new List<SubSpoolElement>();
    public List<ParameterItem> Parameters { get; set; } = new List<ParameterItem>();
    public ElementSet SplitPoints { get; set; } = new ElementSet();

    public bool IsMultiSelected
    {
        get => _isMultiSelected;
        set
        {
            // Equal values are skipped so bound views are not notified without a change.
            if (_isMultiSelected == value) return;
            _isMultiSelected = value;
            OnPropertyChanged(nameof(IsMultiSelected));
        }
    }

    #endregion

    #region Constructor

    /// <summary>
    /// Initializes a new instance for the given piping system.
    /// </summary>
    internal SpoolElement(PipingSystem system)
    {
        Name = system.Name;
        PipingSystem = system;
        // Setting 0 differs from the base default of 1, so the base setter runs and loads the
        // status 0 icon; without this line ExportIcon would stay null.
        ExportStatus = 0;
    }

    #endregion
}
