/*
 * Draws a line chart of projected balances by year for three series (total financial assets,
 * taxable, non-taxable), with retirement and Social Security milestone markers and a hover
 * crosshair with a tooltip. Redraw rebuilds everything on PlotCanvas from Rows sorted by Year. It
 * runs whenever Rows is replaced, the bound collection raises CollectionChanged, a milestone age
 * changes, or the canvas is resized. Redraw also saves the plot geometry, the scaled maximum and
 * the sorted rows in fields. The mouse handlers read those fields to map the pointer to a row and
 * draw on HoverCanvas without rebuilding the chart. The collection subscription is made when Rows
 * is set or the control loads, and removed when Rows changes or the control unloads.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using RetirementPlanner.Models;

namespace RetirementPlanner.Views;

public partial class ProjectionBalanceChart : UserControl
{
    /// <summary>
    /// Left gutter reserved for the Y-axis money labels, which are right-aligned 6 px left of the
    /// plot edge.
    /// </summary>
    private const double AxisLeftPadding = 58;
    /// <summary>
    /// Room under the plot for the two-line X labels (calendar year, then age), which start 4 px
    /// below the axis.
    /// </summary>
    private const double BottomAxisPadding = 36;

    public ProjectionBalanceChart()
    {
        InitializeComponent();
        // Unloaded drops the collection subscription, because the event handler would otherwise
        // keep a reference to this control. Loaded restores it if Rows is still an observable
        // collection.
        Loaded += OnLoaded;
        Unloaded += OnUnloaded;
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        // The null check stops a second subscription when OnRowsChanged has already attached one,
        // or when Loaded fires again without an unload in between.
        if (_rowsCollection == null && Rows is INotifyCollectionChanged collection)
        {
            _rowsCollection = collection;
            collection.CollectionChanged += OnRowsCollectionChanged;
            Redraw();
        }
    }

    private void OnUnloaded(object sender, RoutedEventArgs e) => DetachRowsCollection();

    /// <summary>
    /// Any enumerable is accepted, but only a source implementing INotifyCollectionChanged gives
    /// live redraws. Other sources are redrawn only when the property itself is replaced.
    /// </summary>
    public static readonly DependencyProperty RowsProperty = DependencyProperty.Register(
        nameof(Rows),
        typeof(IEnumerable<ProjectionYearRow>),
        typeof(ProjectionBalanceChart),
        new PropertyMetadata(null, OnRowsChanged));

    public IEnumerable<ProjectionYearRow>? Rows
    {
        get => (IEnumerable<ProjectionYearRow>?)GetValue(RowsProperty);
        set => SetValue(RowsProperty, value);
    }

    /// <summary>
    /// Every milestone property shares OnMilestoneChanged, so any change to one of them triggers a
    /// full Redraw.
    /// </summary>
    public static readonly DependencyProperty RetirementAgeProperty = DependencyProperty.Register(
        nameof(RetirementAge),
        typeof(int?),
        typeof(ProjectionBalanceChart),
        new PropertyMetadata(null, OnMilestoneChanged));

    public int? RetirementAge
    {
        get => (int?)GetValue(RetirementAgeProperty);
        set => SetValue(RetirementAgeProperty, value);
    }

    public static readonly DependencyProperty SocialSecurityStartAgeProperty = DependencyProperty.Register(
        nameof(SocialSecurityStartAge),
        typeof(int?),
        typeof(ProjectionBalanceChart),
        new PropertyMetadata(null, OnMilestoneChanged));

    public int? SocialSecurityStartAge
    {
        get => (int?)GetValue(SocialSecurityStartAgeProperty);
        set => SetValue(SocialSecurityStartAgeProperty, value);
    }

    /// <summary>
    /// The Axis age is passed to DrawPair together with the rows as the marker position. The
    /// matching Label age (next property) only supplies the number shown in the marker text.
    /// </summary>
    public static readonly DependencyProperty SpouseRetirementAxisAgeProperty = DependencyProperty.Register(
        nameof(SpouseRetirementAxisAge),
        typeof(int?),
        typeof(ProjectionBalanceChart),
        new PropertyMetadata(null, OnMilestoneChanged));

    public int? SpouseRetirementAxisAge
    {
        get => (int?)GetValue(SpouseRetirementAxisAgeProperty);
        set => SetValue(SpouseRetirementAxisAgeProperty, value);
    }

    public static readonly DependencyProperty SpouseRetirementLabelAgeProperty = DependencyProperty.Register(
        nameof(SpouseRetirementLabelAge),
        typeof(int?),
        typeof(ProjectionBalanceChart),
        new PropertyMetadata(null, OnMilestoneChanged));

    public int? SpouseRetirementLabelAge
    {
        get => (int?)GetValue(SpouseRetirementLabelAgeProperty);
        set => SetValue(SpouseRetirementLabelAgeProperty, value);
    }

    public static readonly DependencyProperty SpouseSocialSecurityAxisAgeProperty = DependencyProperty.Register(
        nameof(SpouseSocialSecurityAxisAge),
        typeof(int?),
        typeof(ProjectionBalanceChart),
        new PropertyMetadata(null, OnMilestoneChanged));

    public int? SpouseSocialSecurityAxisAge
    {
        get => (int?)GetValue(SpouseSocialSecurityAxisAgeProperty);
        set => SetValue(SpouseSocialSecurityAxisAgeProperty, value);
    }

    public static readonly DependencyProperty SpouseSocialSecurityLabelAgeProperty = DependencyProperty.Register(
        nameof(SpouseSocialSecurityLabelAge),
        typeof(int?),
        typeof(ProjectionBalanceChart),
        new PropertyMetadata(null, OnMilestoneChanged));

    public int? SpouseSocialSecurityLabelAge
    {
        get => (int?)GetValue(SpouseSocialSecurityLabelAgeProperty);
        set => SetValue(SpouseSocialSecurityLabelAgeProperty, value);
    }

    /// <summary>
    /// The collection currently subscribed to, kept so the exact same instance can be unsubscribed
    /// later.
    /// </summary>
    private INotifyCollectionChanged? _rowsCollection;
    /// <summary>
    /// Plot rectangle from the last successful Redraw, read by the hover handlers to convert
    /// between pointer X and row index.
    /// </summary>
    private double _plotLeft;
    private double _plotTop;
    private double _plotWidth;
    private double _plotHeight;
    /// <summary>
    /// Hover state owned by this control but updated by ProjectionChartHoverHelper through ref
    /// parameters.
    /// </summary>
    private bool? _hoverTipOnLeft;
    private int? _hoverLastIndex;
    /// <summary>
    /// Rows in the same sorted order Redraw plotted them, so a hover index refers to the same row
    /// as the drawn point.
    /// </summary>
    private List<ProjectionYearRow> _plotRows = new List<ProjectionYearRow>();
    /// <summary>
    /// Starts at 1 rather than 0, so scaling by it never divides by zero even before the first
    /// draw.
    /// </summary>
    private decimal _plotMaxValue = 1m;

    /// <summary>
    /// The old collection is detached before the new one is attached, so replacing Rows leaves no
    /// stale handler. Redraw runs even when the new value is null, which clears the chart.
    /// </summary>
    private static void OnRowsChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var chart = (ProjectionBalanceChart)d;
        chart.DetachRowsCollection();
        if (e.NewValue is INotifyCollectionChanged collection)
        {
            chart._rowsCollection = collection;
            collection.CollectionChanged += chart.OnRowsCollectionChanged;
        }

        chart.Redraw();
    }

    private static void OnMilestoneChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        ((ProjectionBalanceChart)d).Redraw();
    }

    private void OnRowsCollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        Redraw();
    }

    /// <summary>
    /// Redraw depends on ActualWidth and ActualHeight, which are 0 before the first layout. This
    /// resize handler is what produces the first real drawing.
    /// </summary>
    private void OnPlotCanvasSizeChanged(object? sender, SizeChangedEventArgs e)
    {
        Redraw();
    }

    /// <summary>
    /// Safe to call repeatedly; it returns early once nothing is subscribed.
    /// </summary>
    private void DetachRowsCollection()
    {
        if (_rowsCollection == null)
        {
            return;
        }

        _rowsCollection.CollectionChanged -= OnRowsCollectionChanged;
        _rowsCollection = null;
    }

    private void Redraw()
    {
        // The hover layer is cleared too, since its crosshair was positioned using the old
        // geometry.
        PlotCanvas.Children.Clear();
        ProjectionChartHoverHelper.Clear(HoverCanvas, HoverTip, ref _hoverTipOnLeft, ref _hoverLastIndex);
        // The sorted copy fixes the drawing order. X positions come from list index, not the Year
        // value, so any gaps between years are still spaced evenly.
        var rows = Rows?.OrderBy(row => row.Year).ToList() ?? new List<ProjectionYearRow>();
        _plotRows = rows;
        // _plotRows is already updated at this point, so on an empty or tiny canvas the hover
        // handler sees no rows and does nothing.
        if (rows.Count == 0 || PlotCanvas.ActualWidth < 40 || PlotCanvas.ActualHeight < 40)
        {
            return;
        }

        double left = AxisLeftPadding;
        double top = 10;
        // 12 px is kept free on the right; the 10 px minimum keeps the plot dimensions positive on
        // cramped canvases.
        double plotWidth = Math.Max(10, PlotCanvas.ActualWidth - left - 12);
        double plotHeight = Math.Max(10, PlotCanvas.ActualHeight - top - BottomAxisPadding);

        _plotLeft = left;
        _plotTop = top;
        _plotWidth = plotWidth;
        _plotHeight = plotHeight;

        // The scale covers the largest value across all three series, plus 5% headroom. For
        // example, a peak of 200,000 gives a top of 210,000. The floor of 1 handles all-zero or
        // negative data.
        decimal maxValue = rows.Max(row => Math.Max(row.FinancialAssetsTotal, Math.Max(row.TaxableBalance, row.NonTaxableBalance)));
        maxValue = Math.Max(1m, maxValue * 1.05m);
        _plotMaxValue = maxValue;

        // Order matters because later Canvas children paint on top: grid and labels first, then
        // milestone markers, then the series lines over them.
        DrawAxes(left, top, plotWidth, plotHeight);
        DrawYLabels(left, top, plotHeight, maxValue);
        DrawXLabels(rows, left, top, plotWidth, plotHeight);

        var retireColor = Color.FromRgb(0xC6, 0x28, 0x28);
        var socialSecurityColor = Color.FromRgb(0xEF, 0x6C, 0x00);
        // A label is built only when its age has a value; a null label is passed through to
        // DrawPair alongside the possibly null age.
        string? retireLabel = RetirementAge.HasValue ? $"Retire ({RetirementAge.Value})" : null;
        string? spouseRetireLabel = SpouseRetirementLabelAge is { } spouseRetireAge
            ? $"Retire S ({spouseRetireAge})"
            : null;
        // The retirement pair and the Social Security pair use different colors and opposite
        // placeLeft values.
        ProjectionChartMilestones.DrawPair(
            PlotCanvas,
            rows,
            left,
            top,
            plotWidth,
            plotHeight,
            RetirementAge,
            retireLabel,
            SpouseRetirementAxisAge,
            spouseRetireLabel,
            retireColor,
            placeLeft: true);

        string? ssLabel = SocialSecurityStartAge is { } ssAge
            ? $"SS ({ssAge})"
            : null;
        string? spouseSSLabel = SpouseSocialSecurityLabelAge is { } spouseSsAge
            ? $"SS S ({spouseSsAge})"
            : null;
        ProjectionChartMilestones.DrawPair(
            PlotCanvas,
            rows,
            left,
            top,
            plotWidth,
            plotHeight,
            SocialSecurityStartAge,
            ssLabel,
            SpouseSocialSecurityAxisAge,
            spouseSSLabel,
            socialSecurityColor,
            placeLeft: false);

        // These colors must stay identical to the ones in OnHoverMouseMove, so the crosshair dots
        // match their lines.
        var totalColor = Color.FromRgb(0x2E, 0x7D, 0x32);
        var taxableColor = Color.FromRgb(0x15, 0x65, 0xC0);
        var rothColor = Color.FromRgb(0x6A, 0x1B, 0x9A);

        // The total is drawn last of the three calls' inputs list first and thicker (2.2 versus
        // 1.8); the non-taxable line, added last, paints on top.
        DrawSeries(rows, left, top, plotWidth, plotHeight, maxValue, row => row.FinancialAssetsTotal, totalColor, 2.2);
        DrawSeries(rows, left, top, plotWidth, plotHeight, maxValue, row => row.TaxableBalance, taxableColor, 1.8);
        DrawSeries(rows, left, top, plotWidth, plotHeight, maxValue, row => row.NonTaxableBalance, rothColor, 1.8);
    }

    private void OnHoverMouseMove(object sender, MouseEventArgs e)
    {
        if (_plotRows.Count == 0 || _plotWidth <= 0)
        {
            ProjectionChartHoverHelper.Clear(HoverCanvas, HoverTip, ref _hoverTipOnLeft, ref _hoverLastIndex);
            return;
        }

        var pos = e.GetPosition(HoverCanvas);
        // A null index means the pointer does not map to any row, and the hover display is
        // removed.
        int? index = ProjectionChartHoverHelper.NearestIndex(pos.X, _plotLeft, _plotWidth, _plotRows.Count);
        if (index == null)
        {
            ProjectionChartHoverHelper.Clear(HoverCanvas, HoverTip, ref _hoverTipOnLeft, ref _hoverLastIndex);
            return;
        }

        var row = _plotRows[index.Value];
        double x = ProjectionChartHoverHelper.XForIndex(index.Value, _plotLeft, _plotWidth, _plotRows.Count);

        // While the pointer stays on the same row, only the tooltip's vertical position is
        // updated; the crosshair and text are left as they are. Before the tip has been measured,
        // 90 px is assumed as its height. The top is clamped between 4 and the host height minus
        // the tip height minus 4. With a host of 300 and a tip of 90, pointer Y 20 gives 4, and
        // pointer Y 290 gives 206.
        if (_hoverLastIndex == index && HoverTip.Visibility == Visibility.Visible)
        {
            double tipHeight = HoverTip.ActualHeight > 1 ? HoverTip.ActualHeight : 90;
            double tipTop = Math.Max(4, Math.Min(pos.Y - tipHeight / 2, Math.Max(4, PlotHost.ActualHeight - tipHeight - 4)));
            HoverTip.Margin = new Thickness(HoverTip.Margin.Left, tipTop, 0, 0);
            return;
        }

        // The index is recorded before drawing, so the next move over the same row takes the cheap
        // path above.
        _hoverLastIndex = index;

        var totalColor = Color.FromRgb(0x2E, 0x7D, 0x32);
        var taxableColor = Color.FromRgb(0x15, 0x65, 0xC0);
        var rothColor = Color.FromRgb(0x6A, 0x1B, 0x9A);

        // Each dot's Y comes from the same _plotMaxValue and plot rectangle that Redraw used, so
        // the dots land on the drawn lines.
        ProjectionChartHoverHelper.DrawCrosshair(
            HoverCanvas,
            x,
            _plotTop,
            _plotHeight,
            new[]
            {
                (ProjectionChartHoverHelper.YForValue(row.FinancialAssetsTotal, _plotMaxValue, _plotTop, _plotHeight), totalColor),
                (ProjectionChartHoverHelper.YForValue(row.TaxableBalance, _plotMaxValue, _plotTop, _plotHeight), taxableColor),
                (ProjectionChartHoverHelper.YForValue(row.NonTaxableBalance, _plotMaxValue, _plotTop, _plotHeight), rothColor)
            });

        HoverTipTitle.Text = ProjectionChartHoverHelper.YearTitle(row);
        var body = new StringBuilder();
        body.AppendLine($"Total Assets  {ProjectionChartHoverHelper.Money(row.FinancialAssetsTotal)}");
        body.AppendLine($"Trad (t)  {ProjectionChartHoverHelper.Money(row.TaxableBalance)}");
        body.Append($"ROTH  {ProjectionChartHoverHelper.Money(row.NonTaxableBalance)}");
        HoverTipBody.Text = body.ToString();

        // The tip's horizontal side is remembered in _hoverTipOnLeft across calls through the ref
        // parameter.
        ProjectionChartHoverHelper.PlaceTip(HoverTip, PlotHost, x, pos.Y, ref _hoverTipOnLeft);
    }

    private void OnHoverMouseLeave(object sender, MouseEventArgs e)
    {
        ProjectionChartHoverHelper.Clear(HoverCanvas, HoverTip, ref _hoverTipOnLeft, ref _hoverLastIndex);
    }

    private void DrawAxes(double left, double top, double plotWidth, double plotHeight)
    {
        var axisBrush = new SolidColorBrush(Color.FromRgb(0x90, 0xA4, 0xAE));
        PlotCanvas.Children.Add(new Line
        {
            X1 = left,
            Y1 = top,
            X2 = left,
            Y2 = top + plotHeight,
            Stroke = axisBrush,
            StrokeThickness = 1
        });
        PlotCanvas.Children.Add(new Line
        {
            X1 = left,
            Y1 = top + plotHeight,
            X2 = left + plotWidth,
            Y2 = top + plotHeight,
            Stroke = axisBrush,
            StrokeThickness = 1
        });

        // Gridlines at 1/4, 2/4, 3/4 and the full height line up with the Y labels that
        // DrawYLabels places at the same fractions.
        for (int i = 1; i <= 4; i++)
        {
            double y = top + plotHeight * (1 - i / 4.0);
            PlotCanvas.Children.Add(new Line
            {
                X1 = left,
                Y1 = y,
                X2 = left + plotWidth,
                Y2 = y,
                Stroke = new SolidColorBrush(Color.FromRgb(0xE0, 0xE0, 0xE0)),
                StrokeThickness = 1
            });
        }
    }

    /// <summary>
    /// Five labels run from 0 to maxValue in quarters. With a maxValue of 210,000 they read 0,
    /// 52.5k, 105k, 157.5k and 210k. Each label is measured first so it can be right-aligned
    /// against the axis and centered on its gridline.
    /// </summary>
    private void DrawYLabels(double left, double top, double plotHeight, decimal maxValue)
    {
        for (int i = 0; i <= 4; i++)
        {
            double fraction = i / 4.0;
            decimal value = maxValue * (decimal)fraction;
            double y = top + plotHeight * (1 - fraction);

            var label = new TextBlock
            {
                Text = FormatAxisMoney(value),
                FontSize = 10,
                Foreground = new SolidColorBrush(Color.FromRgb(0x60, 0x70, 0x80))
            };
            label.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            Canvas.SetLeft(label, left - label.DesiredSize.Width - 6);
            Canvas.SetTop(label, y - label.DesiredSize.Height / 2);
            PlotCanvas.Children.Add(label);
        }
    }

    private void DrawXLabels(IReadOnlyList<ProjectionYearRow> rows, double left, double top, double plotWidth, double plotHeight)
    {
        int n = rows.Count;
        // Labels thin out as the row count grows. For example, 30 rows use step 3, labeling
        // indices 0, 3 and so on up to 27, so the last row is not guaranteed a label.
        int step = n <= 12 ? 1 : n <= 24 ? 2 : n <= 40 ? 3 : 5;
        for (int i = 0; i < n; i += step)
        {
            var row = rows[i];
            // Same X formula as DrawSeries, so labels sit under their points. A single row is
            // centered at half the plot width.
            double x = left + plotWidth * (n == 1 ? 0.5 : (double)i / (n - 1));
            var label = new TextBlock
            {
                TextAlignment = TextAlignment.Center,
                FontSize = 9,
                Foreground = new SolidColorBrush(Color.FromRgb(0x60, 0x70, 0x80))
            };
            label.Inlines.Add(new Run(row.CalendarYear.ToString(CultureInfo.InvariantCulture)));
            label.Inlines.Add(new LineBreak());
            label.Inlines.Add(new Run($"Age {row.Age}"));
            label.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            Canvas.SetLeft(label, x - label.DesiredSize.Width / 2);
            Canvas.SetTop(label, top + plotHeight + 4);
            PlotCanvas.Children.Add(label);
        }
    }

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
        if (rows.Count == 0)
        {
            return;
        }

        // One Polyline per series; the points follow row order, which is why Redraw sorts the rows
        // first.
        var points = new PointCollection();
        for (int i = 0; i < rows.Count; i++)
        {
            double x = left + plotWidth * (rows.Count == 1 ? 0.5 : (double)i / (rows.Count - 1));
            // The value is divided as a decimal and then converted. Clamping keeps negative values
            // on the bottom axis and values above the scale on the top edge.
            double fraction = (double)(selector(rows[i]) / maxValue);
            double y = top + plotHeight * (1 - Math.Clamp(fraction, 0, 1));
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
    /// Compacts axis values: 1,200,000 becomes "1.2M", 52,500 becomes "52.5k" and 999 becomes
    /// "999". The "0.#" format keeps at most one decimal place.
    /// </summary>
    private static string FormatAxisMoney(decimal value)
    {
        if (value >= 1_000_000m)
        {
            return (value / 1_000_000m).ToString("0.#", CultureInfo.InvariantCulture) + "M";
        }

        if (value >= 1_000m)
        {
            return (value / 1_000m).ToString("0.#", CultureInfo.InvariantCulture) + "k";
        }

        return value.ToString("0", CultureInfo.InvariantCulture);
    }
}
