/*
 * Dialog purposes and file type choices used when the add-in opens, saves or picks folders.
 */
using System.Windows;
using Microsoft.Win32;
using SOLRONIX.Infrastructure.Logging;

namespace SOLRONIX.UI.Dialogs;

internal enum FileDialogPurpose
{
    Plant3DProject,
    IsoOutputFolder,
    PcfExport,
    FamilyCacheImport,
    FamilyCacheExport
}

internal enum FileDialogType
{
    AllFiles,
    PcfFile,
    XmlFile,
    Plant3DProjectFile,
    JsonFile
}
