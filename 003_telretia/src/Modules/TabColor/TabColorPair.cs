/*
 * Holds the colours for one active/inactive tab pair, solid background brushes built from those
 * colours, and the foreground brushes exactly as they were passed in.
 */
namespace telretia.Modules.TabColor;
using System.Windows.Media;

internal class TabColorPair
{
    public Color ActiveColor { get; }
    public Color InactiveColor { get; }
    public Brush ActiveBrush { get; }
    public Brush InactiveBrush { get; }
    public Brush ActiveForegroundBrush { get; }
    public Brush InactiveForegroundBrush { get; }

    public TabColorPair(Color activeColor, Color inactiveColor, Brush activeForegroundBrush, Brush inactiveForegroundBrush)
    {
        this.ActiveColor = activeColor;
        this.InactiveColor = inactiveColor;
        this.ActiveBrush = CreateBrush(activeColor);
        this.InactiveBrush = CreateBrush(inactiveColor);
        this.ActiveForegroundBrush = activeForegroundBrush;
        this.InactiveForegroundBrush = inactiveForegroundBrush;
    }

    /// <summary>
    /// Freezing makes the brush unmodifiable, so one instance can be shared by many tabs and used
    /// from any thread.
    /// </summary>
    private static Brush CreateBrush(Color color)
    {
        SolidColorBrush brush = new(color);
        brush.Freeze();
        return brush;
    }
}
