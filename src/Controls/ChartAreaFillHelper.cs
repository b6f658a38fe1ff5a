/*
 * Builds a translucent area-fill brush from a chart line's brush or color, keeping its RGB and
 * replacing alpha with a fixed value.
 */
using System.Windows.Media;
using WelneLia.Helpers;

namespace WelneLia.Controls;

internal static class ChartAreaFillHelper
{
    /// <summary>
    /// 51 of 255 gives about 20% opacity.
    /// </summary>
    private const byte FillAlpha = 51;

    public static Brush CreateFromLineBrush(Brush lineBrush)
    {
        return CreateFromColor(ExtractColor(lineBrush));
    }

    public static Brush CreateFromColor(Color lineColor)
    {
        var areaBrush = new SolidColorBrush(Color.FromArgb(FillAlpha, lineColor.R, lineColor.G, lineColor.B));
        // Freezing makes the brush immutable, so it can be shared and used across threads.
        areaBrush.Freeze();
        return areaBrush;
    }

    public static Color ExtractColor(Brush brush)
    {
        if (brush is SolidColorBrush solidBrush)
            return solidBrush.Color;

        if (brush is LinearGradientBrush gradientBrush && gradientBrush.GradientStops.Count > 0)
            return gradientBrush.GradientStops[gradientBrush.GradientStops.Count - 1].Color;

        // Null or other brush types use the theme lookup with this default.
        return ThemeColors.GetColor("ChartAreaFillBrush", Color.FromRgb(91, 154, 255));
    }

    public static void ConfigureAreaGeometry(StreamGeometry geometry)
    {
        geometry.FillRule = FillRule.Nonzero;
    }
}
