/*
 * Draws dashed vertical milestone lines with stacked captions onto a chart canvas, placed at the
 * row whose age matches each milestone. DrawPair keeps only the primary and spouse milestones that
 * have a caption and an age present in the rows. It then decides whether they collapse onto one
 * shared line or need a line per age, and passes each line to DrawLineWithCallouts.
 * DrawLineWithCallouts positions each line by the row's index, not by the age value.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using RetirementPlanner.Models;

namespace RetirementPlanner.Views;

/// <summary>Dashed milestone lines with captions on the trend charts.</summary>
internal static class ProjectionChartMilestones
{
    public readonly record struct Callout(string Caption, Color Color, bool PlaceLeft);

    /// <summary>
    /// Draws the primary/spouse milestone pair for one chart. Milestones at the same age share
    /// one line carrying both captions; only genuinely different ages get separate lines.
    /// </summary>
    public static void DrawPair(Canvas canvas, IReadOnlyList<ProjectionYearRow> rows,
                                double left, double top, double plotWidth, double plotHeight,
                                int? primaryAxisAge, string primaryCaption,
                                int? spouseAxisAge, string spouseCaption,
                                Color color, bool placeLeft)
    {
        var entries = new List<(int Age, string Caption)>();
        // A milestone is dropped when its caption is blank or its age matches no row, since
        // without a row it has no x position.
        if (primaryAxisAge is { } pAge && !string.IsNullOrWhiteSpace(primaryCaption)
            && rows.Any(r => r.Age == pAge))
            entries.Add((pAge, primaryCaption));
        // The spouse entry is skipped only when it repeats the primary's age and caption exactly;
        // the same caption at a different age is still kept.
        if (spouseAxisAge is { } sAge && !string.IsNullOrWhiteSpace(spouseCaption)
            && rows.Any(r => r.Age == sAge)
            && entries.All(e => e.Age != sAge || e.Caption != spouseCaption))
            entries.Add((sAge, spouseCaption));
        if (entries.Count == 0) return;

        // Two adjacent ages merge onto one line when both captions name the same milestone age.
        // For example, primary 69 "Retire (69)" and spouse 70 "Spouse retires (69)" are one year
        // apart and share "(69)", so one line carries both.
        var ages = entries.Select(e => e.Age).Distinct().OrderBy(a => a).ToList();
        // A single age, or two adjacent ages whose captions name the same milestone age,
        // draw as one line carrying every caption.
        if (ages.Count == 1 || (ages.Count == 2 && ages[1] - ages[0] <= 1 && CaptionsShareMilestoneAge(entries)))
        {
            // The shared line sits at the primary's age when that entry survived filtering,
            // otherwise at the lowest age.
            int lineAge = primaryAxisAge is { } p && entries.Any(e => e.Age == p) ? p : ages[0];
            DrawLineWithCallouts(canvas, rows, left, top, plotWidth, plotHeight, lineAge,
                                 entries.Select(e => e.Caption).Distinct().ToList(), color, placeLeft);
            return;
        }

        // Each distinct age gets its own line, each with its own caption list.
        foreach (var group in entries.GroupBy(e => e.Age))
            DrawLineWithCallouts(canvas, rows, left, top, plotWidth, plotHeight,
                                 group.Key, group.Select(e => e.Caption).Distinct().ToList(),
                                 color, placeLeft);
    }

    /// <summary>True when every caption ends in the same parenthesised age ("… (69)").</summary>
    private static bool CaptionsShareMilestoneAge(List<(int Age, string Caption)> entries)
    {
        var ages = new HashSet<int>();
        foreach (var (_, caption) in entries)
        {
            // Only the last parentheses are read. In "Retire (69)", open is 7 and close is 10, so
            // the span is 2 characters, "69".
            var open = caption.LastIndexOf('(');
            var close = caption.LastIndexOf(')');
            // Any caption without a closing parenthesis after its opening one, or without an
            // integer inside, makes the whole check false.
            if (open < 0 || close <= open) return false;
            if (!int.TryParse(caption.AsSpan(open + 1, close - open - 1), out var age)) return false;
            ages.Add(age);
        }
        return ages.Count == 1;
    }

    private static void DrawLineWithCallouts(Canvas canvas, IReadOnlyList<ProjectionYearRow> rows,
                                             double left, double top, double plotWidth, double plotHeight,
                                             int axisAge, IReadOnlyList<string> captions,
                                             Color color, bool placeLeft)
    {
        var index = rows.ToList().FindIndex(r => r.Age == axisAge);
        if (index < 0 || captions.Count == 0) return;

        // Rows are spaced evenly across the plot width, and a single row is centred. For example,
        // with 31 rows and index 10, x is left plus a third of plotWidth.
        var x = left + plotWidth * (rows.Count == 1 ? 0.5 : index / (double)(rows.Count - 1));
        var brush = new SolidColorBrush(color);
        canvas.Children.Add(new Line
        {
            X1 = x, Y1 = top, X2 = x, Y2 = top + plotHeight,
            Stroke = brush,
            StrokeThickness = 1.4,
            StrokeDashArray = new DoubleCollection { 4, 3 }
        });

        for (var i = 0; i < captions.Count; i++)
        {
            var label = new TextBlock
            {
                Text = captions[i],
                FontSize = 10,
                FontWeight = FontWeights.SemiBold,
                Foreground = brush
            };
            // Measuring with unbounded space gives the label's natural width, which is needed
            // before it can be positioned.
            label.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            // Left-placed captions end 4 px before the line but never start left of the plot.
            // Right-placed captions start 4 px after it but are pulled back so they don't overrun
            // the plot's right edge.
            var labelLeft = placeLeft
                ? Math.Max(left, x - label.DesiredSize.Width - 4)
                : Math.Min(x + 4, left + plotWidth - label.DesiredSize.Width);
            Canvas.SetLeft(label, labelLeft);
            // Multiple captions stack downward 13 px apart from the plot top.
            Canvas.SetTop(label, top + i * 13);
            canvas.Children.Add(label);
        }
    }
}
