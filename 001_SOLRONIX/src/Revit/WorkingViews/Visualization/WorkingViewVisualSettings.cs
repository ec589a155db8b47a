/*
 * Holds the fixed transparency values and colours for check and selection overrides, and maps a
 * parsing result type to its colour. The transparency constants hold the same 0 and 85 that the
 * selection visualizer uses for shown and faded elements. ConnectorDeviationColor is the
 * WarningColor instance, so a deviation and a warning look alike. Because static readonly fields
 * initialize in declaration order, WarningColor must stay declared above it.
 * SelectedElementLineColor holds the invalid colour value instead of a real colour, so selected
 * elements keep their normal projection lines.
 */
using Autodesk.Revit.DB;
using SOLRONIX.Export.Pcf;

namespace SOLRONIX.Revit.WorkingViews.Visualization
{
    /// <summary>
    /// Stores color values for graphic overrides.
    /// </summary>
    internal static class WorkingViewVisualSettings
    {
        /// <summary>
        /// Transparency for unhidden elements
        /// </summary>
        public const int SelectedElementTransparency = 0;

        /// <summary>
        /// Transparency for hidden elements
        /// </summary>
        public const int HiddenElementTransparency = 85;

        /// <summary>
        /// Element with at least on error due to mapping
        /// </summary>
        public static readonly Color ErrorColor = new Color(255, 128, 128);

        /// <summary>
        /// Element with warning due to mapping
        /// </summary>
        public static readonly Color WarningColor = new Color(255, 255, 128);

        /// <summary>
        /// Element without warningsor errors
        /// </summary>
        public static readonly Color OkayColor = new Color(128, 255, 128);

        /// <summary>
        /// Connector component category EQUIPMENT
        /// </summary>
        public static readonly Color EquipmentColor = new Color(180, 120, 255);

        /// <summary>
        /// Element without connectors
        /// </summary>
        public static readonly Color NoConnectorColor = new Color(160, 160, 160);

        /// <summary>
        /// Default color for elements
        /// </summary>
        public static readonly Color DefaultColor = new Color(255, 255, 255);

        /// <summary>
        /// Color for elements whose connectors deviate from the system connector position
        /// </summary>
        public static readonly Color ConnectorDeviationColor = WarningColor;

        /// <summary>
        /// Projection-line color that makes selected elements clearly visible. An invalid
        /// color tells Revit to use its normal category projection-line color. Giving the
        /// selected color here made only the first selected element follow the renovation
        /// red<->blue toggle, while all later selected elements remained default.
        /// </summary>
        public static readonly Color SelectedElementLineColor = Color.InvalidColorValue;

        /// <summary>
        /// Keeps hidden-mode outlines visible after swapping the renovation phases.
        /// Revit's default surface color can be white on a white model background.
        /// </summary>
        public static readonly Color HiddenElementLineColor = new Color(230, 230, 230);

        /// <summary>
        /// Returns the color for the given parsing error type.
        /// </summary>
        public static Color GetColorFor(PcfBuilder.ParsingErrorType type)
        {
            // Error, Warning and Okay each get their own colour; any other value of the enum falls
            // to DefaultColor.
            switch (type)
            {
                case PcfBuilder.ParsingErrorType.Error: return ErrorColor;
                case PcfBuilder.ParsingErrorType.Warning: return WarningColor;
                case PcfBuilder.ParsingErrorType.Okay: return OkayColor;
                default: return DefaultColor;
            }
        }
    }
}
