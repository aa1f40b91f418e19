// Soporte para PerformanceMetricBase
namespace NinjaTrader.NinjaScript.PerformanceMetrics
{
    public class PerformanceMetric : PerformanceMetricBase
    {
    }
}

// Soporte para ChartMarkerSize
namespace NinjaTrader.NinjaScript.DrawingTools
{
    /// <summary>
    /// Marker size choices, shown in property grids through the core enum converter named in the
    /// attribute.
    /// </summary>
    [System.ComponentModel.TypeConverterAttribute(typeof(NinjaTrader.Core.CoreEnumConverter))]
    public enum ChartMarkerSize
    {
        ExtraSmall,
        Small,
        Medium,
        Large,
        ExtraLarge
    }
    
    /// <summary>
    /// Five text anchors. The converter is named by a type-name string rather than by typeof.
    /// </summary>
    [System.ComponentModel.TypeConverter("NinjaTrader.Custom.ResourceEnumConverter")]
    public enum TextPosition
    {
        BottomLeft,
        BottomRight,
        Center,
        TopLeft,
        TopRight
    }
    
    /// <summary>
    /// Eight anchors: the four corners plus the four mid-edge positions, with no Center.
    /// </summary>
    [System.ComponentModel.TypeConverter("NinjaTrader.Custom.ResourceEnumConverter")]
    public enum TextPositionFine
    {
        BottomLeft,
        BottomMiddle,
        BottomRight,
        MiddleLeft,
        MiddleRight,
        TopLeft,
        TopMiddle,
        TopRight
    }

    /// <summary>
    /// Two-value selector visible only inside its own assembly.
    /// </summary>
    internal enum RegionHighlightMode
    {
        Time,
        Price
    }
}
