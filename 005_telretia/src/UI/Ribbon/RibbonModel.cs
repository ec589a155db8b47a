/*
 * The description of the add-in's ribbon that RibbonMenu builds from and updates on every state
 * change: panels, push buttons and split buttons, each with the documents it is visible and
 * enabled in, optional conditions, a worksharing requirement and a licence requirement.
 */
using System;
using System.Windows.Media;

namespace telretia.UI.Ribbon
{
    /// <summary>
    /// The kind of document that is current; an entry's scope lists the kinds it allows, and
    /// every bit of the current kind must be allowed.
    /// </summary>
    [Flags]
    internal enum RibbonDocumentScope
    {
        None = 0,
        NoDocument = 1,
        FamilyDocument = 2,
        ProjectDocument = 4,
        AnyDocument = FamilyDocument | ProjectDocument,
        Any = NoDocument | AnyDocument
    }

    internal enum RibbonWorksharingRequirement
    {
        None,
        WorksharedDocument,
        CloudWorksharedDocument
    }

    internal enum RibbonLicenseRequirement
    {
        None,
        ActiveLicense,
        LicensedFeature
    }

    /// <summary>What happens to an entry whose licence requirement is not met.</summary>
    internal enum RibbonUnavailableBehavior
    {
        Disable,
        Hide
    }

    /// <summary>The visibility and enabling rules shared by panels and items.</summary>
    internal abstract class RibbonAccessInfo
    {
        internal RibbonDocumentScope VisibleInDocuments { get; set; } = RibbonDocumentScope.Any;
        internal RibbonDocumentScope EnabledInDocuments { get; set; } = RibbonDocumentScope.Any;
        /// <summary>Null means no condition; only an explicit false hides the entry.</summary>
        internal Func<bool> VisibleCondition { get; set; }
        internal Func<bool> EnabledCondition { get; set; }
        internal RibbonWorksharingRequirement VisibleWorksharingRequirement { get; set; }
        internal RibbonLicenseRequirement LicenseRequirement { get; set; }
        internal string RequiredFeatureKey { get; set; }
        internal RibbonUnavailableBehavior UnavailableBehavior { get; set; }
    }

    internal sealed class RibbonPanelInfo : RibbonAccessInfo
    {
        internal string PanelName { get; set; }
        internal Autodesk.Revit.UI.RibbonPanel Panel { get; set; }
        /// <summary>The AdWindows counterpart of Panel; null when it was not found.</summary>
        internal Autodesk.Windows.RibbonPanel NativePanel { get; set; }
        internal Brush LightHeaderBrush { get; set; }
        internal Brush LightPanelBrush { get; set; }
        internal Brush DarkHeaderBrush { get; set; }
        internal Brush DarkPanelBrush { get; set; }
    }

    /// <summary>An entry whose Visible and Enabled flags RibbonMenu rewrites through Item.</summary>
    internal abstract class RibbonItemInfo : RibbonAccessInfo
    {
        internal Autodesk.Revit.UI.RibbonItem Item { get; set; }
    }

    internal sealed class PushButtonInfo : RibbonItemInfo
    {
        internal string ButtonName { get; set; }
        internal string ButtonText { get; set; }
        internal string ButtonClass { get; set; }
        internal string ButtonTooltip { get; set; }
        internal string ButtonLongDescription { get; set; }
        internal string AvailabilityClassName { get; set; }
        internal string IconKey { get; set; }
        internal Autodesk.Revit.UI.PushButtonData PushButtonData { get; set; }
        internal Autodesk.Revit.UI.PushButton Button { get; set; }
    }

    internal sealed class SplitButtonInfo : RibbonItemInfo
    {
        internal string SplitButtonName { get; set; }
        internal string SplitButtonText { get; set; }
        internal string ButtonTooltip { get; set; }
        internal string ButtonLongDescription { get; set; }
        internal bool IsSynchronizedWithCurrentItem { get; set; } = true;
        internal Autodesk.Revit.UI.SplitButtonData SplitButtonData { get; set; }
        internal Autodesk.Revit.UI.SplitButton SplitButton { get; set; }
    }
}
