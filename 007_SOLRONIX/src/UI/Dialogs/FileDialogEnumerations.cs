namespace SOLRONIX.UI.Dialogs;

/// <summary>
/// Defines the available filter types for file explorer dialogs, which are
/// used to control the types of files the user can select.
/// </summary>
internal enum FileDialogType
{
    /// <summary>
    /// All file types are selectable.
    /// </summary>
    AllFiles,

    /// <summary>
    /// Isometric files.
    /// </summary>
    PcfFile,

    /// <summary>
    /// XML files.
    /// </summary>
    XmlFile,

    /// <summary>
    /// Plant3D project files.
    /// </summary>
    Plant3DProjectFile,

    /// <summary>
    /// JSON files.
    /// </summary>
    JsonFile
}

/// <summary>
/// The distinct owners of the SOLRONIX file dialogs.
/// </summary>
internal enum FileDialogPurpose
{
    /// <summary>
    /// The Plant3D project picker (ISO exporter).
    /// </summary>
    Plant3DProject,

    /// <summary>
    /// The isometric output folder picker (ISO exporter).
    /// </summary>
    IsoOutputFolder,

    /// <summary>
    /// The PCF export destination and its related file pickers.
    /// </summary>
    PcfExport,

    /// <summary>
    /// Opening a shared cache .xml.
    /// </summary>
    FamilyCacheImport,

    /// <summary>
    /// Saving a shared cache .xml.
    /// </summary>
    FamilyCacheExport
}
