/*
 * The value sets the vault, the personal tools and their windows share. DynamoInputKind's order
 * matters: DynamoInputValues tests ranges, CustomSelection..Sheet being selections and
 * ModelElement..Sheet the selections bound to the open document.
 */
namespace telretia.Modules.DynamoVault
{
    internal enum DynamoInputKind
    {
        Unsupported,
        String,
        Number,
        Boolean,
        FilePath,
        DirectoryPath,
        CustomSelection,
        Category,
        ModelElement,
        ViewFamilyType,
        View,
        Sheet
    }

    /// <summary>
    /// The import service reports a stored graph as Succeeded; the window handler tests Imported,
    /// the same value.
    /// </summary>
    internal enum DynamoVaultImportStatus
    {
        Succeeded,
        Imported = Succeeded,
        InvalidFile,
        ValidationFailed,
        DuplicateContent,
        Cancelled,
        Failed
    }

    internal enum DynamoVaultWindowRequest
    {
        None,
        Refresh,
        Import,
        Delete,
        SaveInputs,
        Run,
        Export
    }

    /// <summary>
    /// The tools window offers None and Dialog (combo index 0 and 1); a run shows Dialog results
    /// in a task dialog. Toast is kept for catalogs that ask for a toast.
    /// </summary>
    internal enum PersonalToolWatchOutput
    {
        None,
        Dialog,
        TaskDialog = Dialog,
        Toast
    }

    internal enum PersonalToolImportChoice
    {
        Update,
        Copy,
        Skip
    }
}
