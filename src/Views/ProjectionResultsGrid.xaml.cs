/*
 * Scales a projection DataGrid's font, row height, column widths and header height from a zoom
 * scale read from the DataContext, and copies selected year rows to the clipboard. Display
 * settings are attached on DataContext change or on load, and zoom property changes re-apply the
 * scale. A copy starts from the Copy command, from Ctrl+C, or on its own once a selection settles:
 * a mouse drag waits for button release, and other selection changes wait for a 200 ms timer. Base
 * column sizes are captured once, and every zoom scales from them, so repeated zooms do not
 * compound. After a copy, a status message goes to the window's MainViewModel.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using RetirementPlanner.Models;
using RetirementPlanner.ViewModels;

namespace RetirementPlanner.Views;

public partial class ProjectionResultsGrid : UserControl
{
    /// <summary>
    /// These are the font size and row height at scale 1.0; BaseRowHeight also serves as the
    /// smallest allowed column width in ApplyZoom.
    /// </summary>
    private const double BaseFontSize = 13.5;
    private const double BaseRowHeight = 24;
    /// <summary>
    /// Set while a left-button drag is changing the selection; the mouse-up handler clears it and
    /// runs the deferred copy.
    /// </summary>
    private bool _copyWhenSelectionFinishes;
    private DispatcherTimer? _selectionCopyTimer;
    private IProjectionDisplaySettings? _displaySettings;
    /// <summary>
    /// These are the unzoomed sizes that every ApplyZoom multiplies, instead of the current,
    /// already scaled widths.
    /// </summary>
    private List<(DataGridColumn Column, double Width, double MinWidth)>? _baseColumnSizes;

    public ProjectionResultsGrid()
    {
        InitializeComponent();
        Loaded += OnLoaded;
        Unloaded += OnUnloaded;
        DataContextChanged += OnDataContextChanged;
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        // Attaches only if OnDataContextChanged has not already done so, which avoids a second
        // subscription to the same settings.
        if (_displaySettings == null && DataContext is IProjectionDisplaySettings settings)
        {
            _displaySettings = settings;
            settings.PropertyChanged += OnDisplaySettingsPropertyChanged;
        }

        CaptureBaseColumnSizes();
        ApplyZoom(CurrentZoomScale());
    }

    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        // Detaching lets the settings object drop this handler; a later Loaded re-attaches from
        // the DataContext.
        DetachDisplaySettings();
    }

    private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        // The old settings are detached before the new ones attach, so a stale object cannot keep
        // re-zooming the grid.
        DetachDisplaySettings();
        if (e.NewValue is IProjectionDisplaySettings settings)
        {
            _displaySettings = settings;
            settings.PropertyChanged += OnDisplaySettingsPropertyChanged;
            ApplyZoom(settings.ZoomScale);
        }
    }

    private void OnDisplaySettingsPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Either property name triggers a refresh, because a settings object may raise just one of
        // them.
        if (e.PropertyName is nameof(IProjectionDisplaySettings.ZoomPercent) or nameof(IProjectionDisplaySettings.ZoomScale))
            ApplyZoom(CurrentZoomScale());
    }

    private void DetachDisplaySettings()
    {
        if (_displaySettings != null)
        {
            _displaySettings.PropertyChanged -= OnDisplaySettingsPropertyChanged;
            _displaySettings = null;
        }
    }

    private void OnCopyCanExecute(object sender, CanExecuteRoutedEventArgs e)
    {
        e.CanExecute = ProjectionGrid.SelectedItems.Count > 0;
        e.Handled = true;
    }

    private void OnCopyExecuted(object sender, ExecutedRoutedEventArgs e)
    {
        CopySelectedRowsAsCsv(notify: true);
        e.Handled = true;
    }

    private void OnProjectionGridPreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Alt is excluded so Ctrl+Alt+C (AltGr) combinations pass through; the key is marked
        // handled only when rows were copied.
        if (e.Key == Key.C &&
            (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control &&
            (Keyboard.Modifiers & ModifierKeys.Alt) == 0 &&
            CopySelectedRowsAsCsv(notify: true))
        {
            e.Handled = true;
        }
    }

    private void OnProjectionGridSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // An empty selection cancels any pending timer or deferred copy.
        if (ProjectionGrid.SelectedItems.Count == 0)
        {
            _copyWhenSelectionFinishes = false;
            StopSelectionCopyTimer();
            return;
        }

        // While dragging, each row change would otherwise start a copy, so the copy waits for
        // button release.
        if (Mouse.LeftButton == MouseButtonState.Pressed)
        {
            _copyWhenSelectionFinishes = true;
            return;
        }

        ScheduleSelectionCopy();
    }

    private void OnProjectionGridPreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        if (_copyWhenSelectionFinishes)
        {
            _copyWhenSelectionFinishes = false;
            // Queued at Input priority so the grid finishes its own release handling before the
            // selection is read.
            Dispatcher.BeginInvoke(new Action(CopySelectionIfAny), DispatcherPriority.Input);
        }
    }

    private void ScheduleSelectionCopy()
    {
        // One timer is reused; stopping and restarting it resets the 200 ms wait, so a burst of
        // keyboard selection changes yields one copy 200 ms after the last. Removing Tick before
        // adding it keeps a single handler.
        _selectionCopyTimer ??= new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(200) };
        _selectionCopyTimer.Stop();
        _selectionCopyTimer.Tick -= OnSelectionCopyTimerTick;
        _selectionCopyTimer.Tick += OnSelectionCopyTimerTick;
        _selectionCopyTimer.Start();
    }

    private void OnSelectionCopyTimerTick(object? sender, EventArgs e)
    {
        StopSelectionCopyTimer();
        // If a drag began during the wait, the copy moves to the mouse-up path instead.
        if (Mouse.LeftButton == MouseButtonState.Pressed)
        {
            _copyWhenSelectionFinishes = true;
            return;
        }

        CopySelectionIfAny();
    }

    private void StopSelectionCopyTimer()
    {
        if (_selectionCopyTimer == null)
            return;

        _selectionCopyTimer.Stop();
        _selectionCopyTimer.Tick -= OnSelectionCopyTimerTick;
    }

    private void CopySelectionIfAny()
    {
        if (ProjectionGrid.SelectedItems.Count > 0)
            CopySelectedRowsAsCsv(notify: true);
    }

    private bool CopySelectedRowsAsCsv(bool notify)
    {
        // Items that are not ProjectionYearRow are dropped, and rows are sorted by Year, so the
        // clipboard order does not depend on the order of clicks.
        var rows = ProjectionGrid.SelectedItems
            .OfType<ProjectionYearRow>()
            .OrderBy(row => row.Year)
            .ToList();
        if (rows.Count == 0)
            return false;

        var csv = BuildCsv(rows);
        var text = BuildDelimited(rows, '\t');

        var data = new DataObject();
        // Tab-delimited text goes in the text formats so a paste into a spreadsheet splits into
        // cells; copy: true keeps the data on the clipboard after the application exits.
        data.SetData(DataFormats.CommaSeparatedValue, csv);
        data.SetData(DataFormats.UnicodeText, text);
        data.SetData(DataFormats.Text, text);
        Clipboard.SetDataObject(data, copy: true);
        if (notify)
            NotifyCopied(rows.Count);
        return true;
    }

    private void NotifyCopied(int rowCount)
    {
        // Does nothing when the window cannot be found or its DataContext is not a MainViewModel.
        if (Window.GetWindow(this)?.DataContext is not MainViewModel vm)
            return;
        vm.SetStatusMessage(rowCount == 1
            ? "Projection copied to clipboard (1 row)."
            : $"Projection copied to clipboard ({rowCount} rows).");
    }

    private void CaptureBaseColumnSizes()
    {
        if (_baseColumnSizes != null)
            return;
        // Only absolute widths are kept as given; star or auto columns use MinWidth as their base,
        // so zooming turns them into fixed pixel widths.
        _baseColumnSizes = ProjectionGrid.Columns
            .Select(column => (
                Column: column,
                Width: column.Width.IsAbsolute ? column.Width.Value : column.MinWidth,
                MinWidth: column.MinWidth))
            .ToList();
    }

    private double CurrentZoomScale()
    {
        // Before settings attach, the DataContext is read directly, and 1.0 is the fallback.
        return _displaySettings?.ZoomScale
            ?? (DataContext as IProjectionDisplaySettings)?.ZoomScale
            ?? 1.0;
    }

    private void ApplyZoom(double scale)
    {
        CaptureBaseColumnSizes();
        if (_baseColumnSizes == null)
            return;

        // For example, a scale of 2.5 clamps to 2.0, giving font 27 and row height 48; at 0.5 a
        // 100-pixel column becomes 50, while a 30-pixel column becomes 15 and is raised to 24.
        scale = Math.Clamp(scale, 0.5, 2.0);
        ProjectionGrid.FontSize = BaseFontSize * scale;
        ProjectionGrid.RowHeight = BaseRowHeight * scale;

        foreach (var item in _baseColumnSizes)
        {
            item.Column.Width = new DataGridLength(Math.Max(BaseRowHeight, item.Width * scale));
            item.Column.MinWidth = Math.Max(BaseRowHeight, item.MinWidth * scale);
        }

        // At scale 0.5 the header would be 14, so it is raised to the floor of 22.
        ProjectionGrid.ColumnHeaderHeight = Math.Max(22, 28 * scale);
    }

    /// <summary>
    /// CSV with header row.
    /// </summary>
    internal static string BuildCsv(IEnumerable<ProjectionYearRow> rows)
    {
        // Cells are quoted only when EscapeCsv finds a character that requires it.
        return BuildDelimited(rows, ',', quoteForCsv: true);
    }

    private static string BuildDelimited(IEnumerable<ProjectionYearRow> rows, char delimiter, bool quoteForCsv = false)
    {
        var sb = new StringBuilder();
        // The header row comes first; CsvHeaders and the values array below both hold 22 entries
        // in the same order, and they must stay in step.
        AppendLine(sb, CsvHeaders, delimiter, quoteForCsv);

        foreach (var row in rows)
        {
            // Null optional fields become empty cells, so columns stay aligned.
            var values = new[]
            {
                FormatInt(row.Age),
                FormatInt(row.Year),
                FormatInt(row.CalendarYear),
                FormatOptionalDecimal(row.RmdMultiplier, "0.0"),
                FormatMoney(row.FinancialAssetsTotal),
                FormatMoney(row.TaxableBalance),
                FormatOptionalMoney(row.RothConversion),
                FormatOptionalMoney(row.ElectiveTaxableWithdrawal),
                FormatOptionalMoney(row.RequiredRmdWithdrawal),
                FormatOptionalMoney(row.ElectiveSocialSecurityWithdrawal),
                FormatMoney(row.NonTaxableBalance),
                FormatOptionalMoney(row.ElectiveNonTaxableWithdrawal),
                FormatMoney(row.TaxableInvestments),
                FormatOptionalMoney(row.TaxableIncome),
                FormatOptionalMoney(row.Expenses),
                FormatMoney(row.TotalTax),
                FormatMoney(row.NetSavings),
                FormatOptionalPercent(row.EffectiveTaxRatePercent),
                FormatOptionalPercent(row.FederalTaxBracketPercent),
                FormatOptionalMoney(row.TaxBracketRemaining),
                FormatMoney(row.FederalTax),
                FormatMoney(row.StateTax)
            };
            AppendLine(sb, values, delimiter, quoteForCsv);
        }

        return sb.ToString();
    }

    private static void AppendLine(StringBuilder sb, IReadOnlyList<string> values, char delimiter, bool quoteForCsv)
    {
        for (var i = 0; i < values.Count; i++)
        {
            if (i > 0)
                sb.Append(delimiter);
            // The tab-delimited form is not escaped.
            sb.Append(quoteForCsv ? EscapeCsv(values[i]) : values[i]);
        }

        // A line break follows every row, including the last.
        sb.AppendLine();
    }

    private static string FormatInt(int value) =>
        value.ToString(CultureInfo.InvariantCulture);

    private static string FormatOptionalDecimal(decimal? value, string format = "0.##") =>
        value?.ToString(format, CultureInfo.InvariantCulture) ?? string.Empty;

    /// <summary>
    /// With invariant culture and no grouping, -1234.5 becomes "($1234.5)" and 1234.567 becomes
    /// "$1234.57", so money values never contain commas.
    /// </summary>
    private static string FormatMoney(decimal value)
    {
        var abs = Math.Abs(value).ToString("0.##", CultureInfo.InvariantCulture);
        return value < 0 ? "($" + abs + ")" : "$" + abs;
    }

    private static string FormatOptionalMoney(decimal? value) =>
        value.HasValue ? FormatMoney(value.Value) : string.Empty;

    /// <summary>
    /// For example, 22.34 becomes "22.3%".
    /// </summary>
    private static string FormatOptionalPercent(decimal? value) =>
        value.HasValue ? value.Value.ToString("0.0", CultureInfo.InvariantCulture) + "%" : string.Empty;

    private static string EscapeCsv(string value)
    {
        // A value holding a quote, comma or line break is wrapped in quotes with inner quotes
        // doubled, so a"b becomes "a""b".
        if (value.Contains('"') || value.Contains(',') || value.Contains('\r') || value.Contains('\n'))
            return "\"" + value.Replace("\"", "\"\"") + "\"";

        return value;
    }

    private static readonly string[] CsvHeaders =
    [
        "Age",
        "Year",
        "Calendar Year",
        "RMD",
        "Total Assets",
        "Trad (t)",
        "ROTH Conv (t)",
        "Trad w/d (t)",
        "RMD w/d (t)",
        "SS w/d (t)",
        "ROTH",
        "ROTH w/d",
        "Invest (t)",
        "Income (t)",
        "Expenses",
        "Total Tax",
        "Net Savings",
        "Tax (%)",
        "Tax [b]",
        "Tax [$]",
        "Federal",
        "State"
    ];
}
