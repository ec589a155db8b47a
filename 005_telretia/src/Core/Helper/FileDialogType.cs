/*
 * The file kinds FileDialogHelper offers; each selects a localized filter (FileDialog.Filter.<Name>).
 */
namespace telretia.Core.Helper
{
    internal enum FileDialogType
    {
        AllFiles,
        PcfFile,
        XmlFile,
        JsonFile,
        LrpsFile,
        DynFile,
        RevitProject,
        RevitFamily,
        RevitProjectOrFamily,
        RevitTemplate,
        RevitFamilyTemplate,
        RevitFile,
        CsvFile,
        TextFile,
        ExcelFile,
        PdfFile,
        ImageFile,
        AddinFile,
        DllFile,
        ZipFile,
        HistoryDatabase
    }
}
