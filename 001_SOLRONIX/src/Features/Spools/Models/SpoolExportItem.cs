/*
 * Base class for spool rows shown in a WPF view. It holds the export status text, diagnostic, last
 * output paths, a numeric status and its icon, and raises PropertyChanged when they change. Each
 * setter ignores equal values, and setting ExportStatus also replaces ExportIcon with the bitmap
 * for the new value. Derived rows set ExportStatus in their constructor to get an initial icon.
 */
using System.ComponentModel;
using SOLRONIX.Features.Spools.Icons;
using SOLRONIX.Infrastructure.Localization;

namespace SOLRONIX.Features.Spools.Models;

public abstract class SpoolExportItem : INotifyPropertyChanged
{
    #region Fields

    
    /// <summary>
    /// Both texts are looked up once, when the instance is built, and stay as they are until
    /// reassigned.
    /// </summary>
    private string _exportStatusText = LocalizationService.GetString("Iso_StatusReady");
    private string _exportDiagnostic = LocalizationService.GetString("Iso_NotExported");
    private string _lastPcfPath = string.Empty;
    private string _lastOutputFolder = string.Empty;
    private System.Windows.Media.Imaging.BitmapImage? _exportIcon;
    /// <summary>
    /// Starts at 1 with no icon loaded; an icon appears only after ExportStatus is set to a
    /// different value.
    /// </summary>
    private int _exportStatus = 1;

    #endregion

    /// <summary>
    /// Export outcome message for this row.
    /// </summary>
    public string ExportStatusText
    {
        get => _exportStatusText;
        set
        {
            if (_exportStatusText == value) return;
            _exportStatusText = value;
            OnPropertyChanged(nameof(ExportStatusText));
        }
    }

    /// <summary>
    /// Export diagnostic text for this row.
    /// </summary>
    public string ExportDiagnostic
    {
        get => _exportDiagnostic;
        set
        {
            if (_exportDiagnostic == value) return;
            _exportDiagnostic = value;
            OnPropertyChanged(nameof(ExportDiagnostic));
        }
    }

    /// <summary>
    /// Path of the last PCF export for this row.
    /// </summary>
    public string LastPcfPath
    {
        get => _lastPcfPath;
        set
        {
            if (_lastPcfPath == value) return;
            _lastPcfPath = value;
            OnPropertyChanged(nameof(LastPcfPath));
        }
    }

    /// <summary>
    /// Output folder of the last PCF export for this row.
    /// </summary>
    public string LastOutputFolder
    {
        get => _lastOutputFolder;
        set
        {
            if (_lastOutputFolder == value) return;
            _lastOutputFolder = value;
            OnPropertyChanged(nameof(LastOutputFolder));
        }
    }

    /// <summary>
    /// Stores the current export state.
    /// </summary>
    public int ExportStatus
    {
        get => _exportStatus;
        set
        {
            if (_exportStatus == value)
            {
                return;
            }

            _exportStatus = value;
            OnPropertyChanged(nameof(ExportStatus));
            // The icon is replaced after ExportStatus is raised, and an unknown status yields a
            // null icon.
            ExportIcon = SpoolExportIcons.Load(value);
        }
    }

    /// <summary>
    /// Bitmap for the current ExportStatus.
    /// </summary>
    public System.Windows.Media.Imaging.BitmapImage? ExportIcon
    {
        get => _exportIcon;
        // The private setter keeps the icon tied to ExportStatus; it has no equality check and
        // notifies on every assignment.
        private set
        {
            _exportIcon = value;
            OnPropertyChanged(nameof(ExportIcon));
        }
    }

    #region INotifyPropertyChanged Implementation

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// CallerMemberName fills in the caller's name when none is passed, though the setters here
    /// pass nameof explicitly.
    /// </summary>
    protected void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? propertyName = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

    #endregion
}
