/*
 * The start page's small enumerations: how an entry is opened, how its Revit version relates to
 * the running one, and which kind of Revit file it is (from the extension).
 */
namespace telretia.Modules.StartPage
{
    internal enum StartPageOpenMode
    {
        Default,
        SelectLinks,
        WithoutLinks,
        Audit,
        Detached,
        AllWorksets,
        EditableWorksets,
        LastViewedWorksets,
        SelectWorksets,
        /// <summary>The menu's name for choosing the worksets; the host opens it as SelectWorksets.</summary>
        SpecifyWorksets = SelectWorksets
    }

    internal enum StartPageVersionState
    {
        Unknown,
        Current,
        Older,
        Newer
    }

    internal enum StartPageFileKind
    {
        Project,
        Family,
        Template,
        FamilyTemplate
    }
}
