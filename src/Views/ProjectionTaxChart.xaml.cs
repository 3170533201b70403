/*
 * Draws a WPF line chart of yearly taxes from projection rows. Federal, state and total tax share
 * a money axis on the left, and the federal bracket percentage uses a fixed 0–40% axis on the
 * right. Any change to Rows, to the bound collection's contents, to a milestone age or to the
 * canvas size calls Redraw, which clears the canvas and rebuilds everything. Redraw also stores
 * the sorted rows, the plot rectangle and the money maximum in fields, so the mouse handlers can
 * map the pointer to the nearest year and draw a crosshair and tooltip without redoing the layout.
 * At most one collection-change subscription is held at a time, and it is dropped on unload or
 * when Rows is replaced.
 */
using System;
using System.Collections.Specialized;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Collections.Generic;
using System.Linq;
using RetirementPlanner.Models;
using System.Globalization;

namespace RetirementPlanner.Views;

public partial class ProjectionTaxChart : UserControl
{
    /// <summary>
    /// Replacing the Rows value goes through OnRowsChanged, which moves the collection subscription
    /// to the new value and redraws; edits inside an observable collection arrive through
    /// OnRowsCollectionChanged instead.
    /// </summary>
    public static readonly DependencyProperty RowsProperty =
        DependencyProperty.Register(
            nameof(Rows),
            typeof(IEnumerable<ProjectionYearRow>),
            typeof(ProjectionTaxChart),
            new PropertyMetadata(null, OnRowsChanged));

    /// <summary>
    /// Every milestone age property shares OnMilestoneChanged, which does nothing but trigger a
    /// full redraw.
    /// </summary>
    public static readonly DependencyProperty RetirementAgeProperty =
        DependencyProperty.Register(
            nameof(RetirementAge),
            typeof(int?),
            typeof(ProjectionTaxChart),
            new PropertyMetadata(null, OnMilestoneChanged));

    public static readonly DependencyProperty SocialSecurityStartAgeProperty =
        DependencyProperty.Register(
            nameof(SocialSecurityStartAge),
            typeof(int?),
            typeof(ProjectionTaxChart),
            new PropertyMetadata(null, OnMilestoneChanged));

    /// <summary>
    /// Spouse ages come in pairs that are set independently: the Axis value is handed to
    /// ProjectionChartMilestones.DrawPair alongside the rows, while the Label value is used only to
    /// build the marker text.
    /// </summary>
    public static readonly DependencyProperty SpouseRetirementAxisAgeProperty =
        DependencyProperty.Register(
            nameof(SpouseRetirementAxisAge),
            typeof(int?),
            typeof(ProjectionTaxChart),
            new PropertyMetadata(null, OnMilestoneChanged));

    public static readonly DependencyProperty SpouseRetirementLabelAgeProperty =
        DependencyProperty.Register(
            nameof(SpouseRetirementLabelAge),
            typeof(int?),
            typeof(ProjectionTaxChart),
            new PropertyMetadata(null, OnMilestoneChanged));

    public static readonly DependencyProperty SpouseSocialSecurityAxisAgeProperty =
        DependencyProperty.Register(
            nameof(SpouseSocialSecurityAxisAge),
            typeof(int?),
            typeof(ProjectionTaxChart),
            new PropertyMetadata(null, OnMilestoneChanged));

    public static readonly DependencyProperty SpouseSocialSecurityLabelAgeProperty =
        DependencyProperty.Register(
            nameof(SpouseSocialSecurityLabelAge),
            typeof(int?),
            typeof(ProjectionTaxChart),
            new PropertyMetadata(null, OnMilestoneChanged));

    /// <summary>
    /// Top of the right-hand percent axis, giving labels 0, 10, 20, 30 and 40%; DrawSeries pins
    /// bracket values above 40 to the top edge.
    /// </summary>
    private const decimal PlotMaxBracket = 40m;

    /// <summary>
    /// Kept so the handler can be removed before another collection is attached or when the control
    /// unloads, which prevents duplicate handlers and double redraws.
    /// </summary>
    private INotifyCollectionChanged? _rowsCollection;
    /// <summary>
    /// Year-sorted snapshot from the last Redraw; hover indexes into it, so its order must match
    /// the order in which the series points were drawn.
    /// </summary>
    private List<ProjectionYearRow> _plotRows = new();
    /// <summary>
    /// These four fields are written only when Redraw gets past its early return; until then
    /// _plotWidth stays 0, which OnHoverMouseMove treats as nothing drawn.
    /// </summary>
    private double _plotLeft;
    private double _plotTop;
    private double _plotWidth;
    private double _plotHeight;
    /// <summary>
    /// Starts at 1, the same floor that Redraw applies to the money maximum.
    /// </summary>
    private decimal _plotMaxTax = 1m;
    /// <summary>
    /// Passed by ref to the hover helper; _hoverLastIndex lets a move within the same year only
    /// slide the tooltip vertically.
    /// </summary>
    private bool? _hoverTipOnLeft;
    private int? _hoverLastIndex;

    public ProjectionTaxChart()
    {
        InitializeComponent();
        Loaded += OnLoaded;
        Unloaded += OnUnloaded;
    }

    /// <summary>
    /// Handles reloading after OnUnloaded detached the collection: the Rows value has not changed,
    /// so OnRowsChanged will not fire. The null check avoids a second subscription when
    /// OnRowsChanged has already attached one.
    /// </summary>
    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        if (_rowsCollection == null && Rows is INotifyCollectionChanged collection)
        {
            _rowsCollection = collection;
            collection.CollectionChanged += OnRowsCollectionChanged;
            Redraw();
        }
    }

    private void OnUnloaded(object sender, RoutedEventArgs e) => DetachRowsCollection();

    public IEnumerable<ProjectionYearRow>? Rows
    {
        get => (IEnumerable<ProjectionYearRow>?)GetValue(RowsProperty);
        set => SetValue(RowsProperty, value);
    }

    public int? RetirementAge
    {
        get => (int?)GetValue(RetirementAgeProperty);
        set => SetValue(RetirementAgeProperty, value);
    }

    public int? SocialSecurityStartAge
    {
        get => (int?)GetValue(SocialSecurityStartAgeProperty);
        set => SetValue(SocialSecurityStartAgeProperty, value);
    }

    public int? SpouseRetirementAxisAge
    {
        get => (int?)GetValue(SpouseRetirementAxisAgeProperty);
        set => SetValue(SpouseRetirementAxisAgeProperty, value);
    }

    public int? SpouseRetirementLabelAge
    {
        get => (int?)GetValue(SpouseRetirementLabelAgeProperty);
        set => SetValue(SpouseRetirementLabelAgeProperty, value);
    }

    public int? SpouseSocialSecurityAxisAge
    {
        get => (int?)GetValue(SpouseSocialSecurityAxisAgeProperty);
        set => SetValue(SpouseSocialSecurityAxisAgeProperty, value);
    }

    public int? SpouseSocialSecurityLabelAge
    {
        get => (int?)GetValue(SpouseSocialSecurityLabelAgeProperty);
        set => SetValue(SpouseSocialSecurityLabelAgeProperty, value);
    }

    /// <summary>
    /// The old subscription is always removed first. A Rows value that is not observable, such as
    /// an array, is drawn once and is redrawn only by the other triggers.
    /// </summary>
    private static void OnRowsChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var chart = (ProjectionTaxChart)d;
        chart.DetachRowsCollection();
        if (e.NewValue is INotifyCollectionChanged incc)
        {
            chart._rowsCollection = incc;
            incc.CollectionChanged += chart.OnRowsCollectionChanged;
        }
        chart.Redraw();
    }

    private static void OnMilestoneChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        => ((ProjectionTaxChart)d).Redraw();

    private void OnRowsCollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
        => Redraw();

    /// <summary>
    /// The layout is computed from the canvas's ActualWidth and ActualHeight, so a size change
    /// needs a full redraw.
    /// </summary>
    private void OnPlotCanvasSizeChanged(object sender, SizeChangedEventArgs e)
        => Redraw();

    /// <summary>
    /// Safe to call repeatedly; it returns at once when nothing is attached.
    /// </summary>
    private void DetachRowsCollection()
    {
        if (_rowsCollection == null) return;
        _rowsCollection.CollectionChanged -= OnRowsCollectionChanged;
        _rowsCollection = null;
    }

    private void Redraw()
    {
        // Clearing comes before the early return below, so too little data or space leaves an
        // empty chart and no stale crosshair or tooltip.
        PlotCanvas.Children.Clear();
        ProjectionChartHoverHelper.Clear(HoverCanvas, HoverTip, ref _hoverTipOnLeft, ref _hoverLastIndex);
        // A null Rows value becomes an empty list, and sorting by Year fixes the left-to-right
        // order for the labels, the series and the hover lookup.
        var rows = Rows?.OrderBy(row => row.Year).ToList() ?? new List<ProjectionYearRow>();
        _plotRows = rows;
        if (rows.Count == 0 || PlotCanvas.ActualWidth < 40 || PlotCanvas.ActualHeight < 40) return;

        // Margins reserve room for the money labels on the left, the percent labels on the right
        // and the two-line year/age labels below; Math.Max keeps the plot at least 10 px in each
        // direction.
        const double left = 52;
        const double right = 42;
        const double top = 10;
        const double bottom = 36;
        var plotWidth = Math.Max(10, PlotCanvas.ActualWidth - left - right);
        var plotHeight = Math.Max(10, PlotCanvas.ActualHeight - top - bottom);

        _plotLeft = left;
        _plotTop = top;
        _plotWidth = plotWidth;
        _plotHeight = plotHeight;

        // Absolute values let negative amounts still set the scale. The 5% headroom keeps the
        // highest line below the top border, and the floor of 1 covers all-zero data. For example,
        // a largest tax of 40,000 gives maxTax 42,000.
        var maxTax = rows.Max(row => Math.Max(Math.Abs(row.TotalTax), Math.Max(Math.Abs(row.FederalTax), Math.Abs(row.StateTax))));
        maxTax = Math.Max(1m, maxTax * 1.05m);
        _plotMaxTax = maxTax;

        // Canvas children render in the order they are added, so axes, labels and milestones go
        // first and the series lines are drawn over them.
        DrawAxes(left, top, plotWidth, plotHeight);
        DrawMoneyYLabels(left, top, plotHeight, maxTax);
        DrawPercentYLabels(left + plotWidth, top, plotHeight, PlotMaxBracket);
        DrawXLabels(rows, left, top, plotWidth, plotHeight);
        ProjectionChartMilestones.DrawPair(
            PlotCanvas, rows, left, top, plotWidth, plotHeight,
            RetirementAge, RetirementAge.HasValue ? $"Retire ({RetirementAge.Value})" : null,
            SpouseRetirementAxisAge, SpouseRetirementLabelAge.HasValue ? $"Retire S ({SpouseRetirementLabelAge.Value})" : null,
            Color.FromRgb(198, 40, 40), placeLeft: true);
        ProjectionChartMilestones.DrawPair(
            PlotCanvas, rows, left, top, plotWidth, plotHeight,
            SocialSecurityStartAge, SocialSecurityStartAge.HasValue ? $"SS ({SocialSecurityStartAge.Value})" : null,
            SpouseSocialSecurityAxisAge, SpouseSocialSecurityLabelAge.HasValue ? $"SS S ({SpouseSocialSecurityLabelAge.Value})" : null,
            Color.FromRgb(239, 108, 0), placeLeft: false);

        // The three money series share maxTax, while the bracket series is scaled to
        // PlotMaxBracket so it reads against the right axis; a null bracket is plotted as 0.
        DrawSeries(rows, left, top, plotWidth, plotHeight, maxTax, row => Math.Abs(row.FederalTax), Color.FromRgb(198, 40, 40), 1.8);
        DrawSeries(rows, left, top, plotWidth, plotHeight, maxTax, row => Math.Abs(row.StateTax), Color.FromRgb(21, 101, 192), 1.6);
        DrawSeries(rows, left, top, plotWidth, plotHeight, maxTax, row => Math.Abs(row.TotalTax), Color.FromRgb(69, 90, 100), 2.0);
        DrawSeries(rows, left, top, plotWidth, plotHeight, PlotMaxBracket, row => row.FederalTaxBracketPercent ?? 0m, Color.FromRgb(249, 168, 37), 1.8);
    }

    private void OnHoverMouseMove(object sender, System.Windows.Input.MouseEventArgs e)
    {
        // Covers an empty series and a chart that has never completed a draw.
        if (_plotRows.Count == 0 || _plotWidth <= 0)
        {
            ProjectionChartHoverHelper.Clear(HoverCanvas, HoverTip, ref _hoverTipOnLeft, ref _hoverLastIndex);
            return;
        }

        var position = e.GetPosition(HoverCanvas);
        var nearest = ProjectionChartHoverHelper.NearestIndex(position.X, _plotLeft, _plotWidth, _plotRows.Count);
        if (nearest == null)
        {
            ProjectionChartHoverHelper.Clear(HoverCanvas, HoverTip, ref _hoverTipOnLeft, ref _hoverLastIndex);
            return;
        }

        var row = _plotRows[nearest.Value];
        var xPixel = ProjectionChartHoverHelper.XForIndex(nearest.Value, _plotLeft, _plotWidth, _plotRows.Count);

        // The pointer is still over the same year, so only the tooltip's top is adjusted. Height
        // falls back to 90 before the tip has been measured. The top is clamped to stay 4 px
        // inside PlotHost: with a host 300 high and a tip 90 high, pointer y 20 gives 4 and
        // pointer y 290 gives 206.
        if (_hoverLastIndex == nearest && HoverTip.Visibility == Visibility.Visible)
        {
            var tipHeight = HoverTip.ActualHeight > 1 ? HoverTip.ActualHeight : 90;
            var tipTop = Math.Max(4, Math.Min(position.Y - tipHeight / 2, Math.Max(4, PlotHost.ActualHeight - tipHeight - 4)));
            HoverTip.Margin = new Thickness(HoverTip.Margin.Left, tipTop, 0, 0);
            return;
        }

        // A new year is recorded before drawing, so later moves over it take the cheaper path
        // above. The colors repeat the values used for the series in Redraw, so crosshair dots
        // match their lines.
        _hoverLastIndex = nearest;
        var federalColor = Color.FromRgb(198, 40, 40);
        var stateColor = Color.FromRgb(21, 101, 192);
        var totalColor = Color.FromRgb(69, 90, 100);
        var bracketColor = Color.FromRgb(249, 168, 37);

        // Each dot uses the same maximum as its series in Redraw: _plotMaxTax for the money
        // amounts and PlotMaxBracket for the bracket.
        ProjectionChartHoverHelper.DrawCrosshair(HoverCanvas, xPixel, _plotTop, _plotHeight,
            (ProjectionChartHoverHelper.YForValue(Math.Abs(row.FederalTax), _plotMaxTax, _plotTop, _plotHeight), federalColor),
            (ProjectionChartHoverHelper.YForValue(Math.Abs(row.StateTax), _plotMaxTax, _plotTop, _plotHeight), stateColor),
            (ProjectionChartHoverHelper.YForValue(Math.Abs(row.TotalTax), _plotMaxTax, _plotTop, _plotHeight), totalColor),
            (ProjectionChartHoverHelper.YForValue(row.FederalTaxBracketPercent ?? 0m, PlotMaxBracket, _plotTop, _plotHeight), bracketColor));

        HoverTipTitle.Text = ProjectionChartHoverHelper.YearTitle(row);
        var body = new System.Text.StringBuilder();
        body.AppendLine($"Federal  {ProjectionChartHoverHelper.MoneyAbs(row.FederalTax)}");
        body.AppendLine($"State  {ProjectionChartHoverHelper.MoneyAbs(row.StateTax)}");
        body.AppendLine($"Total Tax  {ProjectionChartHoverHelper.MoneyAbs(row.TotalTax)}");
        body.Append($"Tax [b] %  {ProjectionChartHoverHelper.Pct(row.FederalTaxBracketPercent)}");
        HoverTipBody.Text = body.ToString();
        ProjectionChartHoverHelper.PlaceTip(HoverTip, PlotHost, xPixel, position.Y, ref _hoverTipOnLeft);
    }

    private void OnHoverMouseLeave(object sender, System.Windows.Input.MouseEventArgs e)
        => ProjectionChartHoverHelper.Clear(HoverCanvas, HoverTip, ref _hoverTipOnLeft, ref _hoverLastIndex);

    /// <summary>
    /// Draws the left, right and bottom borders, then four gridlines at quarter heights; i = 4
    /// gives the top edge. With top 10 and height 200, the gridlines fall at y = 160, 110, 60 and
    /// 10.
    /// </summary>
    private void DrawAxes(double left, double top, double plotWidth, double plotHeight)
    {
        var brush = new SolidColorBrush(Color.FromRgb(144, 164, 174));
        PlotCanvas.Children.Add(new Line { X1 = left, Y1 = top, X2 = left, Y2 = top + plotHeight, Stroke = brush, StrokeThickness = 1 });
        PlotCanvas.Children.Add(new Line { X1 = left + plotWidth, Y1 = top, X2 = left + plotWidth, Y2 = top + plotHeight, Stroke = brush, StrokeThickness = 1 });
        PlotCanvas.Children.Add(new Line { X1 = left, Y1 = top + plotHeight, X2 = left + plotWidth, Y2 = top + plotHeight, Stroke = brush, StrokeThickness = 1 });
        for (var i = 1; i <= 4; i++)
        {
            var y = top + plotHeight * (1 - i / 4.0);
            PlotCanvas.Children.Add(new Line
            {
                X1 = left,
                Y1 = y,
                X2 = left + plotWidth,
                Y2 = y,
                Stroke = new SolidColorBrush(Color.FromRgb(224, 224, 224)),
                StrokeThickness = 1
            });
        }
    }

    /// <summary>
    /// Places five labels from 0 to maxValue at the gridline heights, right-aligned 6 px left of
    /// the axis and centered vertically. Measuring first supplies DesiredSize, because labels are
    /// placed before layout runs. With maxValue 42,000 the labels read 0, 10.5k, 21k, 31.5k and
    /// 42k.
    /// </summary>
    private void DrawMoneyYLabels(double left, double top, double plotHeight, decimal maxValue)
    {
        for (var i = 0; i <= 4; i++)
        {
            var ratio = i / 4.0;
            var value = maxValue * (decimal)ratio;
            var y = top + plotHeight * (1 - ratio);
            var label = new TextBlock
            {
                Text = FormatAxisMoney(value),
                FontSize = 10,
                Foreground = new SolidColorBrush(Color.FromRgb(96, 112, 128))
            };
            label.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            Canvas.SetLeft(label, left - label.DesiredSize.Width - 6);
            Canvas.SetTop(label, y - label.DesiredSize.Height / 2);
            PlotCanvas.Children.Add(label);
        }
    }

    /// <summary>
    /// Mirrors the money labels on the right axis, placed 4 px right of the border and written as
    /// whole percents.
    /// </summary>
    private void DrawPercentYLabels(double right, double top, double plotHeight, decimal maxPercent)
    {
        for (var i = 0; i <= 4; i++)
        {
            var ratio = i / 4.0;
            var pct = maxPercent * (decimal)ratio;
            var y = top + plotHeight * (1 - ratio);
            var label = new TextBlock
            {
                Text = pct.ToString("0", CultureInfo.InvariantCulture) + "%",
                FontSize = 10,
                Foreground = new SolidColorBrush(Color.FromRgb(249, 168, 37))
            };
            label.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            Canvas.SetLeft(label, right + 4);
            Canvas.SetTop(label, y - label.DesiredSize.Height / 2);
            PlotCanvas.Children.Add(label);
        }
    }

    /// <summary>
    /// Thins the labels as the row count grows: every row up to 12, every 2nd up to 24, every 3rd
    /// up to 40, then every 5th. With 30 rows, indices 0, 3, … 27 are labelled and the last row,
    /// 29, is not. The x formula matches DrawSeries, so each label sits under its point, and a
    /// single row is centered.
    /// </summary>
    private void DrawXLabels(IReadOnlyList<ProjectionYearRow> rows, double left, double top, double plotWidth, double plotHeight)
    {
        var count = rows.Count;
        var step = count <= 12 ? 1 : count <= 24 ? 2 : count <= 40 ? 3 : 5;
        for (var i = 0; i < count; i += step)
        {
            var row = rows[i];
            var x = left + plotWidth * (count == 1 ? 0.5 : i / (double)(count - 1));
            var label = new TextBlock
            {
                TextAlignment = TextAlignment.Center,
                FontSize = 9,
                Foreground = new SolidColorBrush(Color.FromRgb(96, 112, 128))
            };
            label.Inlines.Add(new System.Windows.Documents.Run(row.CalendarYear.ToString(CultureInfo.InvariantCulture)));
            label.Inlines.Add(new System.Windows.Documents.LineBreak());
            label.Inlines.Add(new System.Windows.Documents.Run($"Age {row.Age}"));
            label.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            Canvas.SetLeft(label, x - label.DesiredSize.Width / 2);
            Canvas.SetTop(label, top + plotHeight + 4);
            PlotCanvas.Children.Add(label);
        }
    }

    /// <summary>
    /// Points are spaced evenly by row index, not by year value, so gaps between years are not
    /// shown in proportion. The ratio is clamped to [0,1], which pins values above maxValue to the
    /// top and negative values to the bottom edge. With top 10, height 200 and a value of 10,500
    /// against a max of 21,000, the ratio is 0.5 and y is 110. Both callers pass a maxValue of at
    /// least 1, so the division always has a non-zero divisor.
    /// </summary>
    private void DrawSeries(
        IReadOnlyList<ProjectionYearRow> rows,
        double left,
        double top,
        double plotWidth,
        double plotHeight,
        decimal maxValue,
        Func<ProjectionYearRow, decimal> selector,
        Color color,
        double thickness)
    {
        var points = new PointCollection();
        for (var i = 0; i < rows.Count; i++)
        {
            var x = left + plotWidth * (rows.Count == 1 ? 0.5 : i / (double)(rows.Count - 1));
            var ratio = (double)(selector(rows[i]) / maxValue);
            var y = top + plotHeight * (1 - Math.Clamp(ratio, 0, 1));
            points.Add(new Point(x, y));
        }

        PlotCanvas.Children.Add(new Polyline
        {
            Points = points,
            Stroke = new SolidColorBrush(color),
            StrokeThickness = thickness,
            StrokeLineJoin = PenLineJoin.Round
        });
    }

    /// <summary>
    /// Uses one decimal place for millions and thousands and whole numbers below 1,000; for
    /// example, 2,500,000 gives "2.5M", 42,000 gives "42k" and 950 gives "950". The axis values
    /// passed here are never negative.
    /// </summary>
    private static string FormatAxisMoney(decimal value)
    {
        if (value >= 1_000_000m)
            return (value / 1_000_000m).ToString("0.#", CultureInfo.InvariantCulture) + "M";
        if (value >= 1_000m)
            return (value / 1_000m).ToString("0.#", CultureInfo.InvariantCulture) + "k";
        return value.ToString("0", CultureInfo.InvariantCulture);
    }
}
