/*
 * Supplies the coordinate math, hover crosshair, tooltip placement and text formatting shared by
 * the projection trend charts. NearestIndex turns a mouse x into a row index, and XForIndex and
 * YForValue map an index and a value back to canvas points. DrawCrosshair redraws the hover
 * canvas, and PlaceTip positions the tip element. Callers keep tipOnLeft and lastIndex between
 * mouse moves: PlaceTip picks the tip's side once and reuses it, and Clear resets both so the next
 * hover chooses again.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using RetirementPlanner.Models;

namespace RetirementPlanner.Views;

/// <summary>Shared plot math + the vertical crosshair used by every projection trend chart.</summary>
internal static class ProjectionChartHoverHelper
{
    /// <summary>
    /// Horizontal distance between the anchor x and the nearest edge of the tip.
    /// </summary>
    private const double Gap = 14;
    /// <summary>
    /// Minimum distance the tip keeps from every host edge.
    /// </summary>
    private const double EdgePad = 4;

    /// <summary>Nearest column index to a mouse x along a padded plot strip, or null outside it.</summary>
    public static int? NearestIndex(double mouseX, double left, double plotWidth, int count)
    {
        if (count <= 0 || plotWidth <= 0) return null;
        // Positions up to 8 px outside the strip still snap to the first or last column.
        if (mouseX < left - 8 || mouseX > left + plotWidth + 8) return null;
        if (count == 1) return 0;
        // For example, with 11 columns, plotWidth 500 and the mouse 230 px from left, t is 0.46,
        // which scales to 4.6 and rounds to index 5.
        var t = (mouseX - left) / plotWidth;
        return Math.Clamp((int)Math.Round(Math.Clamp(t, 0, 1) * (count - 1)), 0, count - 1);
    }

    public static double XForIndex(int index, double left, double plotWidth, int count)
        => left + (plotWidth * (count <= 1 ? 0.5 : index / (double)(count - 1)));

    public static double YForValue(decimal value, decimal maxValue, double top, double plotHeight)
    {
        // A non-positive maximum puts every value on the baseline instead of dividing by zero.
        if (maxValue <= 0) return top + plotHeight;
        // Values are clamped into the plot. For example, 50 of a 200 maximum gives t = 0.25 and y
        // = top + 0.75 × plotHeight.
        var t = (double)(value / maxValue);
        return top + plotHeight * (1 - Math.Clamp(t, 0, 1));
    }

    /// <summary>Dashed vertical line + a dot at each series value along it.</summary>
    public static void DrawCrosshair(Canvas hoverCanvas, double x, double top, double plotHeight,
                                     params IEnumerable<(double Y, Color Color)> markers)
    {
        // Removes all children, including the previous crosshair, so the hover canvas must hold
        // only hover visuals.
        hoverCanvas.Children.Clear();
        hoverCanvas.Children.Add(new Line
        {
            X1 = x, Y1 = top, X2 = x, Y2 = top + plotHeight,
            Stroke = new SolidColorBrush(Color.FromArgb(153, 96, 112, 128)),
            StrokeThickness = 1,
            StrokeDashArray = new DoubleCollection { 2, 2 }
        });
        foreach (var (y, color) in markers)
        {
            var dot = new Ellipse
            {
                Width = 8, Height = 8,
                Fill = new SolidColorBrush(color),
                Stroke = Brushes.White,
                StrokeThickness = 1.5
            };
            // Offsetting by half the 8 px size centres each dot on its point.
            Canvas.SetLeft(dot, x - 4);
            Canvas.SetTop(dot, y - 4);
            hoverCanvas.Children.Add(dot);
        }
    }

    public static void Clear(Canvas hoverCanvas, FrameworkElement tip,
                             ref bool? tipOnLeft, ref int? lastIndex)
    {
        hoverCanvas.Children.Clear();
        tip.Visibility = Visibility.Collapsed;
        tipOnLeft = null;
        lastIndex = null;
    }

    /// <summary>Float the tip beside the anchor, flipping sides rather than clipping.</summary>
    public static void PlaceTip(FrameworkElement tip, FrameworkElement host,
                                double anchorX, double mouseY, ref bool? tipOnLeft)
    {
        tip.Visibility = Visibility.Visible;
        // Forces layout so the tip's actual size reflects its current content. The fallbacks below
        // cover a tip that still reports no size.
        tip.UpdateLayout();
        var tipW = tip.ActualWidth > 1 ? tip.ActualWidth : tip.DesiredSize.Width;
        var tipH = tip.ActualHeight > 1 ? tip.ActualHeight : tip.DesiredSize.Height;
        if (tipW <= 1) tipW = 180;
        if (tipH <= 1) tipH = 90;
        var hostW = Math.Max(host.ActualWidth, 1);
        var hostH = Math.Max(host.ActualHeight, 1);

        // The side is chosen only when unset: left when a right-hand tip would pass the host's
        // right padding. For example, with hostW 600, anchorX 500 and tipW 180, the result is -98,
        // so x becomes 306.
        tipOnLeft ??= hostW - EdgePad - (anchorX + Gap) - tipW < 0;
        var x = tipOnLeft.Value ? anchorX - Gap - tipW : anchorX + Gap;
        var y = mouseY - tipH / 2;
        // The chosen position is still clamped inside the host in case the tip doesn't fit on
        // either side.
        x = Math.Max(EdgePad, Math.Min(x, hostW - tipW - EdgePad));
        y = Math.Max(EdgePad, Math.Min(y, hostH - tipH - EdgePad));
        // Margin-based positioning only works when the tip is aligned to the host's top-left.
        tip.HorizontalAlignment = HorizontalAlignment.Left;
        tip.VerticalAlignment = VerticalAlignment.Top;
        tip.Margin = new Thickness(x, y, 0, 0);
    }

    /// <summary>
    /// Always formats as whole US dollars, whatever the machine's culture.
    /// </summary>
    public static string Money(decimal value) => value.ToString("C0", CultureInfo.GetCultureInfo("en-US"));
    public static string MoneyAbs(decimal value) => Money(Math.Abs(value));
    /// <summary>
    /// A missing value shows a dash; otherwise one decimal place with a percent sign.
    /// </summary>
    public static string Pct(decimal? value) => value is { } v
        ? v.ToString("0.0", CultureInfo.InvariantCulture) + "%"
        : "—";
    public static string YearTitle(ProjectionYearRow row) => $"{row.CalendarYear}  ·  Age {row.Age}";
}
