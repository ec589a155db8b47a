/*
 * What one button of the alignment panel does to the selected elements of the active view. The
 * ribbon builds the button name and its string keys from the value name ("Alignment_" + name).
 */
namespace telretia.Modules.Alignment
{
    public enum AlignmentAction
    {
        Left,
        Center,
        Right,
        Top,
        Middle,
        Bottom,
        DistributeHorizontally,
        DistributeVertically,
        Arrange,
        UntangleHorizontally,
        UntangleVertically
    }
}
