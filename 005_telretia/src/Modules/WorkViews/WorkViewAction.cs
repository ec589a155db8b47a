/*
 * The nine work-view buttons in ribbon order: value n is the button at index n (column*3+row) of
 * RibbonMenu.RegisterWorkViewsPanel, and its name builds the keys "WorkViews_<Name>".
 */
namespace telretia.Modules.WorkViews
{
    internal enum WorkViewAction
    {
        TogglePlane = 0,
        LookFromAbove = 1,
        RotateClockwise = 2,
        LookFromLeft = 3,
        SwitchToSection = 4,
        LookFromRight = 5,
        OpenSettings = 6,
        LookFromBelow = 7,
        RotateCounterclockwise = 8
    }
}
