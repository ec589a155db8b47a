/*
 * One row of the element editor's parameter grid, holding the label, shown value and export value
 * of one mapping field. Only ValueInPcf and the two description texts raise change notifications;
 * edits to the description texts are forwarded to the owning view model.
 */
using SOLRONIX.Features.ElementEditor.Models;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace SOLRONIX.Features.ElementEditor.ViewModels;

public class ParameterEntry : INotifyPropertyChanged
{
    string _valueInPcf;
    string? _longDescription;
    string? _connectionReference;

    /// <summary>
    /// Defaults to true; the view model sets it on rows whose field is optional for some types.
    /// </summary>
    public bool IsNeeded { get; set; } = true;
    public string Parameter { get; set; }
    public string Value { get; set; }

    public string ValueInPcf
    {
        get { return _valueInPcf; }
        set
        {
            if (_valueInPcf == value)
                return;

            _valueInPcf = value;
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// Kategorie der ParameterEntry
    /// </summary>
    public DataGridCellType DataGridCellType { get; set; }

    public bool IsEquipment { get; set; }

    public ElementEditorViewModel? OwnerViewModel { get; set; }

    public string? LongDescription
    {
        get { return _longDescription; }
        set
        {
            if (_longDescription == value)
                return;

            _longDescription = value;
            OnPropertyChanged();
            // Requires OwnerViewModel to be set before any change; the owner then refreshes this
            // same row, and the equality check above ends that round trip.
            OwnerViewModel!.LongDescription = LongDescription;
        }
    }

    public string? ConnectionReference
    {
        get { return _connectionReference; }
        set
        {
            if (_connectionReference == value)
                return;

            _connectionReference = value;
            OnPropertyChanged();
            OwnerViewModel!.ConnectionReference = ConnectionReference;
        }
    }

    /// <summary>
    /// Returns the enum name unless the category is Undefined or LongDescription, and then falls
    /// back on the equipment flag, so the equipment description row edits the connection reference.
    /// </summary>
    public string DataGridCellTypeResolved
    {
        get
        {
            if (DataGridCellType != DataGridCellType.Undefined && DataGridCellType != DataGridCellType.LongDescription)
                return DataGridCellType.ToString();

            return IsEquipment ? "ConnectionReference" : nameof(DataGridCellType.LongDescription);
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
};
