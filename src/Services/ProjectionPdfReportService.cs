/*
 * Builds a landscape PDF projection report in memory and writes it to disk with no PDF library.
 * Create resolves a household title and the assumption snapshot. BuildPages renders every page as
 * a string of raw PDF content-stream operators: a summary page with input cards, a two-chart page,
 * then the balance, cash-flow and tax tables, each spilling onto continuation pages. WritePdf
 * wraps those strings in catalog, page-tree, font, page and content objects and adds a
 * cross-reference table. The drawing helpers share a running y coordinate measured upward from the
 * bottom-left origin, and all text passes through Safe and Escape before it enters a stream.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using RetirementPlanner.Models;

namespace RetirementPlanner.Services;

/// <summary>
/// Writes a printable projection report as a real PDF without any external dependency.
/// The file is written in one go through <see cref="File.WriteAllBytes"/>.
///
/// Produces a summary page, a chart page (balances and taxes side by side)
/// and paginated year-by-year tables.
/// </summary>
public static class ProjectionPdfReportService
{
    /// <summary>
    /// Every drawing coordinate in this class is an absolute point measured from the bottom-left
    /// corner of a page of this size.
    /// </summary>
    private const double PageWidth = 792;   // 11" landscape
    private const double PageHeight = 612;  // 8.5"
    /// <summary>
    /// Sets the left edge of all content and the inset of the footer rule, so the usable width is
    /// 792 - 2 * 36 = 720, from 36 to 756.
    /// </summary>
    private const double Margin = 36;

    /// <summary>
    /// Only profile and rows are checked for null. A null, empty or whitespace household falls back
    /// to "Retirement Plan". Nothing touches the disk until every page stream has been built, and
    /// WritePdf then overwrites any file already at path.
    /// </summary>
    public static void Create(string path, PlannerProfile profile, IReadOnlyList<ProjectionYearRow> rows, string? householdName = null)
    {
        ArgumentNullException.ThrowIfNull(profile);
        ArgumentNullException.ThrowIfNull(rows);

        var household = string.IsNullOrWhiteSpace(householdName) ? "Retirement Plan" : householdName.Trim();
        var assumptions = ProjectionSnapshotBuilder.BuildAssumptions(profile, rows);
        var pages = BuildPages(household, rows, assumptions);

        WritePdf(path, pages);
    }

    /// <summary>
    /// Page order is fixed: summary, charts, then the three tables. Each footer numbers its page as
    /// pages.Count + 1 because the page is added to the list only after its footer is drawn.
    /// </summary>
    private static List<string> BuildPages(
        string household,
        IReadOnlyList<ProjectionYearRow> rows,
        ProjectionSnapshotAssumptions assumptions)
    {
        var pages = new List<string>();

        // ---------------- Page 1 : summary + input panel ------------------------------
        var summaryPage = NewPage(household, "Projection Report");
        // Content starts at y = 612 - 36 - 76 = 500, below the 77-point title band that NewPage
        // paints from y 535 to the top.
        var y = PageHeight - Margin - 76;
        DrawSectionTitle(summaryPage, ref y, "Summary");
        // The Count == 0 test guards the rows[0] read. Balances use en-US currency format whatever
        // the machine culture, so 250000 becomes "$250,000".
        DrawText(
            summaryPage,
            Margin,
            y,
            10,
            "F1",
            rows.Count == 0 ? "No projection rows available." :
                $"Projected {rows.Count} years starting at age {rows[0].Age}. " +
                $"Taxable {assumptions.TaxableRetirementBalance.ToString("C0", CultureInfo.GetCultureInfo("en-US"))} | " +
                $"Non-taxable {assumptions.NonTaxableRetirementBalance.ToString("C0", CultureInfo.GetCultureInfo("en-US"))} | " +
                $"Growth {assumptions.InterestPercent:0.0}% | Inflation {assumptions.InflationPercent:0.0}%.",
            "0.10 0.14 0.19");
        y -= 22;
        DrawSectionTitle(summaryPage, ref y, "Assumptions & inputs");
        DrawFactCardRows(summaryPage, assumptions.Facts, ref y);
        AddFooter(summaryPage, pages.Count + 1);
        pages.Add(summaryPage.ToString());

        // ---------------- Page 2 : charts side by side ---------------------------------
        var chartsPage = NewPage(household, "Charts");
        y = PageHeight - Margin - 76;
        // The two columns plus the gap fill the 720-point usable width exactly: 352 + 16 + 352, so
        // the left chart spans x 36 to 388 and the right one spans 404 to 756.
        const double columnWidth = 352;
        const double gap = 16;
        DrawText(chartsPage, Margin, y, 12, "F2", "Balances over time", "0.086 0.137 0.227");
        DrawText(chartsPage, Margin + columnWidth + gap, y, 12, "F2", "Taxes over time", "0.086 0.137 0.227");
        y -= 16;
        // Both plots share the vertical range 100 to 470, below the column titles at y 500, so
        // their gridlines line up across the page.
        DrawBalanceChart(chartsPage, rows, assumptions.RetirementAge, assumptions.SocialSecurityStartAge,
            Margin, Margin + columnWidth, 100, 470);
        DrawTaxChart(chartsPage, rows, assumptions.RetirementAge, assumptions.SocialSecurityStartAge,
            Margin + columnWidth + gap, PageWidth - Margin, 100, 470);
        DrawChartLegend(chartsPage, Margin, 78);
        DrawTaxChartLegend(chartsPage, Margin + columnWidth + gap, 78);
        AddFooter(chartsPage, pages.Count + 1);
        pages.Add(chartsPage.ToString());

        // ---------------- Remaining pages : the three year-by-year tables --------------
        AppendBalanceTablePages(pages, household, rows);
        AppendCashFlowTablePages(pages, household, rows);
        AppendTaxTablePages(pages, household, rows);

        return pages;
    }

    /// <summary>
    /// With a 14-point row pitch and a cutoff below y 70, the first page, after the section title
    /// and header, holds rows at y 462 down to 70, which is 29 rows. Each continuation page has no
    /// section title, so its rows run from 482 down to 76, which is 30 rows.
    /// </summary>
    private static void AppendBalanceTablePages(List<string> pages, string household, IReadOnlyList<ProjectionYearRow> rows)
    {
        var page = NewPage(household, "Balances by Year");
        var y = PageHeight - Margin - 76;
        DrawSectionTitle(page, ref y, "Account balances");
        DrawHeader(page, ref y,
            ("Age", 42), ("Year", 70), ("Cal Yr", 108), ("Total Assets", 160),
            ("Trad (t)", 250), ("ROTH Conv", 330), ("ROTH", 410),
            ("Invest (t)", 490), ("RMD", 570));

        foreach (var row in rows)
        {
            // The check runs before a row is drawn, so a new page is opened only when another row
            // is waiting, and no empty page is left after the last row.
            if (y < 70)
            {
                AddFooter(page, pages.Count + 1);
                pages.Add(page.ToString());
                page = NewPage(household, "Balances by Year (continued)");
                y = PageHeight - Margin - 76;
                DrawHeader(page, ref y,
                    ("Age", 42), ("Year", 70), ("Cal Yr", 108), ("Total Assets", 160),
                    ("Trad (t)", 250), ("ROTH Conv", 330), ("ROTH", 410),
                    ("Invest (t)", 490), ("RMD", 570));
            }

            DrawRowBackground(page, y);
            DrawText(page, 42, y, 8, "F1", row.Age.ToString(CultureInfo.InvariantCulture), "0.10 0.14 0.19");
            DrawText(page, 70, y, 8, "F1", row.Year.ToString(CultureInfo.InvariantCulture), "0.10 0.14 0.19");
            DrawText(page, 108, y, 8, "F1", row.CalendarYear.ToString(CultureInfo.InvariantCulture), "0.10 0.14 0.19");
            // Amounts are right-aligned to an edge just left of the next column's header x, so
            // "Total Assets" ends at 240, ahead of "Trad (t)" at 250.
            DrawTextRight(page, 240, y, 8, "F1", Money(row.FinancialAssetsTotal), "0.10 0.14 0.19");
            DrawTextRight(page, 320, y, 8, "F1", Money(row.TaxableBalance), "0.10 0.14 0.19");
            DrawTextRight(page, 400, y, 8, "F1", MoneyOptional(row.RothConversion), "0.10 0.14 0.19");
            DrawTextRight(page, 480, y, 8, "F1", Money(row.NonTaxableBalance), "0.10 0.14 0.19");
            DrawTextRight(page, 560, y, 8, "F1", Money(row.TaxableInvestments), "0.10 0.14 0.19");
            // The RMD multiplier is left-aligned under its header with one decimal, for example
            // 26.5, and left blank when the row has none.
            DrawText(page, 570, y, 8, "F1", row.RmdMultiplier?.ToString("0.0", CultureInfo.InvariantCulture) ?? "", "0.10 0.14 0.19");
            y -= 14;
        }

        AddFooter(page, pages.Count + 1);
        pages.Add(page.ToString());
    }

    /// <summary>
    /// Paginates exactly like the balance table. Optional amounts print blank when null, while Net
    /// Savings is always printed, with negatives in parentheses.
    /// </summary>
    private static void AppendCashFlowTablePages(List<string> pages, string household, IReadOnlyList<ProjectionYearRow> rows)
    {
        var page = NewPage(household, "Cash Flow by Year");
        var y = PageHeight - Margin - 76;
        DrawSectionTitle(page, ref y, "Income, withdrawals, expenses, savings");
        DrawHeader(page, ref y,
            ("Age", 42), ("Cal Yr", 70), ("Trad w/d", 120),
            ("RMD w/d", 190), ("SS w/d", 260), ("ROTH w/d", 330),
            ("Income (t)", 400), ("Expenses", 480), ("Net Savings", 560));

        foreach (var row in rows)
        {
            if (y < 70)
            {
                AddFooter(page, pages.Count + 1);
                pages.Add(page.ToString());
                page = NewPage(household, "Cash Flow by Year (continued)");
                y = PageHeight - Margin - 76;
                DrawHeader(page, ref y,
                    ("Age", 42), ("Cal Yr", 70), ("Trad w/d", 120),
                    ("RMD w/d", 190), ("SS w/d", 260), ("ROTH w/d", 330),
                    ("Income (t)", 400), ("Expenses", 480), ("Net Savings", 560));
            }

            DrawRowBackground(page, y);
            DrawText(page, 42, y, 8, "F1", row.Age.ToString(CultureInfo.InvariantCulture), "0.10 0.14 0.19");
            DrawText(page, 70, y, 8, "F1", row.CalendarYear.ToString(CultureInfo.InvariantCulture), "0.10 0.14 0.19");
            DrawTextRight(page, 180, y, 8, "F1", MoneyOptional(row.ElectiveTaxableWithdrawal), "0.10 0.14 0.19");
            DrawTextRight(page, 250, y, 8, "F1", MoneyOptional(row.RequiredRmdWithdrawal), "0.10 0.14 0.19");
            DrawTextRight(page, 320, y, 8, "F1", MoneyOptional(row.ElectiveSocialSecurityWithdrawal), "0.10 0.14 0.19");
            DrawTextRight(page, 390, y, 8, "F1", MoneyOptional(row.ElectiveNonTaxableWithdrawal), "0.10 0.14 0.19");
            DrawTextRight(page, 470, y, 8, "F1", MoneyOptional(row.TaxableIncome), "0.10 0.14 0.19");
            DrawTextRight(page, 550, y, 8, "F1", MoneyOptional(row.Expenses), "0.10 0.14 0.19");
            DrawTextRight(page, 640, y, 8, "F1", Money(row.NetSavings), "0.10 0.14 0.19");

            y -= 14;
        }

        AddFooter(page, pages.Count + 1);
        pages.Add(page.ToString());
    }

    /// <summary>
    /// Uses the same pagination with eight columns. Rates go through PercentOptional, so 22 shows
    /// as "22.0%", and an absent rate shows nothing.
    /// </summary>
    private static void AppendTaxTablePages(List<string> pages, string household, IReadOnlyList<ProjectionYearRow> rows)
    {
        var page = NewPage(household, "Taxes by Year");
        var y = PageHeight - Margin - 76;
        DrawSectionTitle(page, ref y, "Tax rates and amounts");
        DrawHeader(page, ref y,
            ("Age", 42), ("Cal Yr", 70), ("Tax %", 130), ("Tax [b]", 180),
            ("Tax [$]", 240), ("Federal", 330), ("State", 410), ("Total Tax", 490));

        foreach (var row in rows)
        {
            if (y < 70)
            {
                AddFooter(page, pages.Count + 1);
                pages.Add(page.ToString());
                page = NewPage(household, "Taxes by Year (continued)");
                y = PageHeight - Margin - 76;
                DrawHeader(page, ref y,
                    ("Age", 42), ("Cal Yr", 70), ("Tax %", 130), ("Tax [b]", 180),
                    ("Tax [$]", 240), ("Federal", 330), ("State", 410), ("Total Tax", 490));
            }

            DrawRowBackground(page, y);
            DrawText(page, 42, y, 8, "F1", row.Age.ToString(CultureInfo.InvariantCulture), "0.10 0.14 0.19");
            DrawText(page, 70, y, 8, "F1", row.CalendarYear.ToString(CultureInfo.InvariantCulture), "0.10 0.14 0.19");
            DrawText(page, 130, y, 8, "F1", PercentOptional(row.EffectiveTaxRatePercent), "0.10 0.14 0.19");
            DrawText(page, 180, y, 8, "F1", PercentOptional(row.FederalTaxBracketPercent), "0.10 0.14 0.19");
            DrawTextRight(page, 310, y, 8, "F1", MoneyOptional(row.TaxBracketRemaining), "0.10 0.14 0.19");
            DrawTextRight(page, 400, y, 8, "F1", Money(row.FederalTax), "0.10 0.14 0.19");
            DrawTextRight(page, 480, y, 8, "F1", Money(row.StateTax), "0.10 0.14 0.19");
            DrawTextRight(page, 570, y, 8, "F1", Money(row.TotalTax), "0.10 0.14 0.19");

            y -= 14;
        }

        AddFooter(page, pages.Count + 1);
        pages.Add(page.ToString());
    }

    /// <summary>
    /// Plots three balance series and the milestone lines inside the given box, then labels the x
    /// axis with calendar years and ages beneath the plot.
    /// </summary>
    private static void DrawBalanceChart(
        StringBuilder page,
        IReadOnlyList<ProjectionYearRow> rows,
        int retirementAge,
        int? socialSecurityStartAge,
        double left,
        double right,
        double chartBottom,
        double chartTop)
    {
        if (rows.Count == 0)
        {
            // With no rows, the chart area shows only this note, and no axes are drawn.
            DrawText(page, left, chartTop - 20, 10, "F1", "No data to chart.", "0.36 0.41 0.47");
            return;
        }

        // 28 points on the left are kept for the dollar tick labels. The plot runs to the right
        // edge of the box.
        var chartLeft = left + 28;
        var chartWidth = right - chartLeft;
        var chartHeight = chartTop - chartBottom;
        page.AppendLine("0.90 0.92 0.94 RG");
        page.AppendLine($"{F(chartLeft)} {F(chartBottom)} m {F(right)} {F(chartBottom)} l S");   // x axis
        page.AppendLine($"{F(chartLeft)} {F(chartBottom)} m {F(chartLeft)} {F(chartTop)} l S");   // y axis

        // The scale covers the largest of the three plotted balances in any year, plus 5%
        // headroom. The floor of 1 keeps the divisor positive when every value is zero or
        // negative. For example, a peak of 200,000 gives a top of 210,000 and gridline labels 0,
        // 52.5k, 105k, 157.5k and 210k.
        var maxValue = (double)rows.Max(row => Math.Max(row.FinancialAssetsTotal, Math.Max(row.TaxableBalance, row.NonTaxableBalance)));
        maxValue = Math.Max(1, maxValue * 1.05);

        for (var step = 0; step <= 4; step++)
        {
            var fraction = step / 4.0;
            var gridY = chartBottom + chartHeight * fraction;
            page.AppendLine("0.90 0.92 0.94 RG");
            page.AppendLine($"{F(chartLeft)} {F(gridY)} m {F(right)} {F(gridY)} l S");
            DrawTextRight(page, chartLeft - 2, gridY - 2, 6, "F1", FormatAxisMoney((decimal)(maxValue * fraction)), "0.36 0.41 0.47");
        }

        // Series are stroked in this order, so later lines paint over earlier ones where they
        // overlap.
        DrawPdfSeries(page, rows, chartLeft, chartBottom, chartWidth, chartHeight, maxValue, row => (double)row.FinancialAssetsTotal, "0.18 0.49 0.20", 1.4);
        DrawPdfSeries(page, rows, chartLeft, chartBottom, chartWidth, chartHeight, maxValue, row => (double)row.TaxableBalance, "0.08 0.40 0.75", 1.2);
        DrawPdfSeries(page, rows, chartLeft, chartBottom, chartWidth, chartHeight, maxValue, row => (double)row.NonTaxableBalance, "0.42 0.11 0.60", 1.2);
        DrawPdfMilestone(page, rows, retirementAge, chartLeft, chartBottom, chartWidth, chartHeight, "0.78 0.16 0.16", $"Retirement ({retirementAge})");
        // The Social Security line appears only when a start age is set and some row has that age.
        if (socialSecurityStartAge is { } ss)
        {
            DrawPdfMilestone(page, rows, ss, chartLeft, chartBottom, chartWidth, chartHeight, "0.93 0.42 0.01", $"SS ({ss})");
        }

        // X tick labels: calendar year above, age below, every few years so they don't collide.
        var labelStep = rows.Count <= 10 ? 2 : 5;
        // Up to 10 rows are labelled every second year, more rows every fifth. With 30 rows,
        // indexes 0, 5, ... 25 are labelled and the final year is not.
        for (var index = 0; index < rows.Count; index += labelStep)
        {
            // Uses the same x mapping as DrawPdfSeries, so each label sits under its data point,
            // and a single row is centred.
            var tickX = chartLeft + chartWidth * (rows.Count == 1 ? 0.5 : (double)index / (rows.Count - 1));
            DrawText(page, tickX - 10, chartBottom - 12, 6, "F1", rows[index].CalendarYear.ToString(CultureInfo.InvariantCulture), "0.36 0.41 0.47");
            DrawText(page, tickX - 12, chartBottom - 22, 6, "F1", $"Age {rows[index].Age}", "0.36 0.41 0.47");
        }
    }

    /// <summary>
    /// Draws federal, state and total tax in dollars against a left axis, and the federal bracket
    /// percent against its own right axis, with both sharing the same gridlines.
    /// </summary>
    private static void DrawTaxChart(
        StringBuilder page,
        IReadOnlyList<ProjectionYearRow> rows,
        int retirementAge,
        int? socialSecurityStartAge,
        double left,
        double right,
        double chartBottom,
        double chartTop)
    {
        if (rows.Count == 0)
        {
            // An empty projection leaves this column blank. The no-data note comes only from the
            // balance chart.
            return;
        }

        // The Tax chart sits in the right column, next to the balance chart on the left. Its
        // plot area is inset on the left (room for $ tick labels) and on the right (room for
        // the % tick labels that only this chart needs).
        const double rightAxisMargin = 22;
        var chartLeft = left + 28;
        var chartRight = right - rightAxisMargin;
        var chartWidth = chartRight - chartLeft;
        var chartHeight = chartTop - chartBottom;

        page.AppendLine("0.90 0.92 0.94 RG");
        page.AppendLine($"{F(chartLeft)} {F(chartBottom)} m {F(chartRight)} {F(chartBottom)} l S");   // x axis
        page.AppendLine($"{F(chartLeft)} {F(chartBottom)} m {F(chartLeft)} {F(chartTop)} l S");   // y axis (left: money)

        // The bracket % series uses its own 0-40% scale on the right axis and shares the gridlines.
        var maxValue = (double)rows.Max(row => Math.Max(Math.Abs(row.TotalTax), Math.Max(Math.Abs(row.FederalTax), Math.Abs(row.StateTax))));
        maxValue = Math.Max(1, maxValue * 1.05);
        const double bracketScale = 40;

        for (var step = 0; step <= 4; step++)
        {
            var fraction = step / 4.0;
            var gridY = chartBottom + chartHeight * fraction;
            page.AppendLine("0.90 0.92 0.94 RG");
            page.AppendLine($"{F(chartLeft)} {F(gridY)} m {F(chartRight)} {F(gridY)} l S");
            DrawTextRight(page, chartLeft - 2, gridY - 2, 6, "F1", FormatAxisMoney((decimal)(maxValue * fraction)), "0.36 0.41 0.47");
            // Right axis: % tick for the Tax [b] scale.
            DrawText(page, chartRight + 2, gridY - 2, 6, "F1", $"{bracketScale * fraction:0}%", "0.85 0.65 0.15");
        }

        DrawPdfSeries(page, rows, chartLeft, chartBottom, chartWidth, chartHeight, maxValue, row => (double)Math.Abs(row.FederalTax), "0.78 0.16 0.16", 1.2);                     // Federal
        DrawPdfSeries(page, rows, chartLeft, chartBottom, chartWidth, chartHeight, maxValue, row => (double)Math.Abs(row.StateTax), "0.08 0.40 0.75", 1.1);                       // State
        DrawPdfSeries(page, rows, chartLeft, chartBottom, chartWidth, chartHeight, maxValue, row => (double)Math.Abs(row.TotalTax), "0.27 0.35 0.39", 1.4);                       // Total Tax
        // The bracket series is scaled against 40 instead of the dollar maximum, so a 22% bracket
        // plots at 55% of the plot height. A missing bracket plots at 0, and anything above 40% is
        // pinned to the top.
        DrawPdfSeries(page, rows, chartLeft, chartBottom, chartWidth, chartHeight, bracketScale, row => (double)(row.FederalTaxBracketPercent ?? 0m), "0.85 0.65 0.15", 1.3);  // Tax [b] on rightward scale

        DrawPdfMilestone(page, rows, retirementAge, chartLeft, chartBottom, chartWidth, chartHeight, "0.78 0.16 0.16", $"Retirement ({retirementAge})");
        if (socialSecurityStartAge is { } ss)
        {
            DrawPdfMilestone(page, rows, ss, chartLeft, chartBottom, chartWidth, chartHeight, "0.93 0.42 0.01", $"SS ({ss})");
        }
    }

    /// <summary>
    /// The swatch colours repeat the stroke colours given to the four tax series, and the labels
    /// are spaced by fixed offsets.
    /// </summary>
    private static void DrawTaxChartLegend(StringBuilder page, double x, double y)
    {
        DrawSwatch(page, x, y, "0.78 0.16 0.16", "Federal");
        DrawSwatch(page, x + 70, y, "0.08 0.40 0.75", "State");
        DrawSwatch(page, x + 130, y, "0.27 0.35 0.39", "Total Tax");
        DrawSwatch(page, x + 210, y, "0.85 0.65 0.15", "Tax [b] %");
    }

    /// <summary>
    /// Emits one open path: a move to the first point, a line to each later one, then a single
    /// stroke. Points are spread evenly, so with 31 rows index 15 lands at the horizontal midpoint.
    /// Line width is reset to 1 afterwards because graphics state persists through the rest of the
    /// content stream, and the grid and axes that follow rely on it.
    /// </summary>
    private static void DrawPdfSeries(
        StringBuilder page,
        IReadOnlyList<ProjectionYearRow> rows,
        double left,
        double bottom,
        double width,
        double height,
        double maxValue,
        Func<ProjectionYearRow, double> selector,
        string rgb,
        double thickness)
    {
        page.AppendLine($"{rgb} RG {F(thickness)} w");
        for (var index = 0; index < rows.Count; index++)
        {
            var pointX = left + width * (rows.Count == 1 ? 0.5 : (double)index / (rows.Count - 1));
            var value = selector(rows[index]);
            // Clamping keeps every point inside the plot: negative values sit on the x axis, and
            // values above maxValue sit on the top edge.
            var pointY = bottom + height * (Math.Clamp(value / maxValue, 0, 1));
            page.Append(index == 0 ? F(pointX) + " " + F(pointY) + " m " : F(pointX) + " " + F(pointY) + " l ");
        }
        page.AppendLine("S");
        page.AppendLine("1 w");
    }

    /// <summary>
    /// Marks the first row whose age matches. If no row has that age, nothing is drawn, so an age
    /// outside the projection leaves no line.
    /// </summary>
    private static void DrawPdfMilestone(StringBuilder page, IReadOnlyList<ProjectionYearRow> rows, int age, double left, double bottom, double width, double height, string rgb, string label)
    {
        var index = -1;
        for (var i = 0; i < rows.Count; i++)
        {
            if (rows[i].Age == age)
            {
                index = i;
                break;
            }
        }

        if (index < 0)
        {
            return;
        }

        var markerX = left + width * (rows.Count == 1 ? 0.5 : (double)index / (rows.Count - 1));
        page.AppendLine($"{rgb} RG 0.8 w");
        page.AppendLine($"{F(markerX)} {F(bottom)} m {F(markerX)} {F(bottom + height)} l S");
        page.AppendLine("1 w");
        // The label is bold 8-point text in the line's colour, placed 2 points right of the line
        // and 10 below the plot top.
        DrawText(page, markerX + 2, bottom + height - 10, 8, "F2", label, rgb);
    }

    /// <summary>
    /// The Retirement and Social Security swatches reuse the milestone line colours, so the legend
    /// explains those vertical markers as well as the three series.
    /// </summary>
    private static void DrawChartLegend(StringBuilder page, double x, double y)
    {
        DrawSwatch(page, x, y, "0.18 0.49 0.20", "Total Assets");
        DrawSwatch(page, x + 110, y, "0.08 0.40 0.75", "Trad (t)");
        DrawSwatch(page, x + 200, y, "0.42 0.11 0.60", "ROTH");
        DrawSwatch(page, x + 280, y, "0.78 0.16 0.16", "Retirement");
        DrawSwatch(page, x + 380, y, "0.93 0.42 0.01", "Social Security");
    }

    /// <summary>
    /// Fills a 10 by 3 point bar with the colour set as the non-stroking colour, then writes the
    /// label 14 points to the right.
    /// </summary>
    private static void DrawSwatch(StringBuilder page, double x, double y, string rgb, string label)
    {
        page.AppendLine($"{rgb} rg {F(x)} {F(y)} 10 3 re f");
        DrawText(page, x + 14, y - 1, 8, "F1", label, "0.10 0.14 0.19");
    }

    /// <summary>
    /// Renders the input summary as cards, up to nine per row. A row's card width is
    /// computed from how many cards share that row (capped), and the row is centred.
    /// </summary>
    private static void DrawFactCardRows(StringBuilder page, IReadOnlyList<ProjectionSnapshotFact> facts, ref double y)
    {
        const double rowGap = 6;
        const double usableWidth = PageWidth - (Margin * 2);

        // Up to nine cards per row; anything beyond continues on further rows.
        const int perRow = 9;
        // The groups are the first nine facts, the next nine, and then every remaining fact as one
        // final group. Empty groups are skipped, so y moves only for rows that are drawn.
        foreach (var rowFacts in new[] { facts.Take(perRow).ToList(), facts.Skip(perRow).Take(perRow).ToList(), facts.Skip(perRow * 2).ToList() })
        {
            if (rowFacts.Count == 0)
            {
                continue;
            }

            // Nine cards give (720 - 8 * 6) / 9 = 74.67 points each, filling the row from x 36.
            // Four cards would get 175.5, which is capped to 78, making the row 330 wide, so it
            // starts at 36 + (720 - 330) / 2 = 231.
            var cardWidth = (usableWidth - ((rowFacts.Count - 1) * rowGap)) / Math.Max(1, rowFacts.Count);
            // Cap the card width so a short row does not stretch across the page.
            cardWidth = Math.Min(cardWidth, 78);
            var totalRowWidth = (rowFacts.Count * cardWidth) + ((rowFacts.Count - 1) * rowGap);
            var rowStartX = Margin + Math.Max(0, (usableWidth - totalRowWidth) / 2);

            for (var index = 0; index < rowFacts.Count; index++)
            {
                var fact = rowFacts[index];
                var cardX = rowStartX + (index * (cardWidth + rowGap));
                page.AppendLine("1 1 1 rg");
                // Each card runs from y - 34 to y + 8, and both the white fill and the border use
                // the same rectangle.
                page.AppendLine($"{F(cardX)} {F(y - 42 + 8)} {F(cardWidth)} {F(42)} re f");
                page.AppendLine("0.82 0.85 0.89 RG");
                page.AppendLine($"{F(cardX)} {F(y - 42 + 8)} {F(cardWidth)} {F(42)} re S");
                DrawText(page, cardX + 4, y - 4, 6, "F1", Limit(fact.Label, 16), "0.36 0.41 0.47");
                DrawText(page, cardX + 4, y - 20, 8, "F2", Limit(fact.Value, 14), "0.10 0.14 0.19");
            }

            // Moves down by the 42-point card height plus a 10-point gap.
            y -= 52;
        }
    }

    /// <summary>
    /// Paints a dark band across the full 720-point usable width and writes each label left-aligned
    /// in white bold at its x. Each call uses 18 points of height.
    /// </summary>
    private static void DrawHeader(StringBuilder page, ref double y, params (string Text, double X)[] columns)
    {
        page.AppendLine($"0.086 0.137 0.227 rg {F(Margin)} {F(y - 5)} {F(720)} 16 re f");
        foreach (var (text, x) in columns)
        {
            DrawText(page, x, y, 7, "F2", text, "1 1 1");
        }

        y -= 18;
    }

    /// <summary>
    /// The full-page background is painted first so that everything appended later draws on top of
    /// it. The subtitle date uses the local clock and the current culture's month name, and it
    /// passes through Safe like all other text.
    /// </summary>
    private static StringBuilder NewPage(string household, string title)
    {
        var page = new StringBuilder();
        page.AppendLine($"0.965 0.973 0.984 rg 0 0 {F(PageWidth)} {F(PageHeight)} re f");
        page.AppendLine($"0.086 0.137 0.227 rg 0 535 {F(PageWidth)} 77 re f");
        DrawText(page, Margin, PageHeight - 38, 19, "F2", "RETIREMENT PLANNER", "1 1 1");
        DrawText(page, Margin, PageHeight - 62, 9, "F1", $"{Safe(household)}  |  {Safe(title)}  |  Generated {DateTime.Now:d MMM yyyy}", "0.77 0.82 0.88");
        return page;
    }

    /// <summary>
    /// Draws the title in 13-point bold, then moves y down 20 so the next element clears it.
    /// </summary>
    private static void DrawSectionTitle(StringBuilder page, ref double y, string title)
    {
        DrawText(page, Margin, y, 13, "F2", title, "0.086 0.137 0.227");
        y -= 20;
    }

    private static void DrawRowBackground(StringBuilder page, double y)
    {
        // Bands are 13 points tall on a 14-point row pitch, so a 1-point strip of the grey page
        // background shows between rows and acts as a separator.
        page.AppendLine($"1 1 1 rg {F(Margin)} {F(y - 4)} {F(720)} 13 re f");
    }

    private static void AddFooter(StringBuilder page, int pageNumber)
    {
        // The rule runs from x 36 to 756, the same width as the margins, and sits above the notice
        // and the page number at y 30.
        page.AppendLine("0.82 0.85 0.89 RG 36 47 m 756 47 l S");
        DrawText(page, Margin, 30, 8, "F1", "Private financial information - store this report securely.", "0.36 0.41 0.47");
        DrawTextRight(page, 756, 30, 8, "F1", $"Page {pageNumber}", "0.36 0.41 0.47");
    }

    private static void DrawText(StringBuilder page, double x, double y, double size, string font, string text, string color = "0.10 0.14 0.19")
    {
        // Each call is a self-contained BT/ET block with an absolute Tm position, so text calls do
        // not depend on each other. The rg it sets stays in force, which is why every fill
        // elsewhere sets its own colour first.
        page.AppendLine($"{color} rg BT /{font} {F(size)} Tf 1 0 0 1 {F(x)} {F(y)} Tm ({Escape(text)}) Tj ET");
    }

    private static void DrawTextRight(StringBuilder page, double right, double y, double size, string font, string text, string color = "0.10 0.14 0.19")
    {
        // Text width is estimated as half the font size per character instead of using real font
        // metrics. For example, "12345" at 8 points is taken as 20 wide, so it starts 20 points
        // left of right.
        DrawText(page, right - (text.Length * size * 0.5), y, size, font, text, color);
    }

    private static void WritePdf(string path, IReadOnlyList<string> pageStreams)
    {
        // Objects 1 and 2 are reserved for the catalog and page tree and filled in later. Objects
        // 3 and 4 are the Helvetica and Helvetica-Bold fonts that every page maps to /F1 and /F2.
        var objects = new List<string>
        {
            "", // catalog placeholder
            "", // pages placeholder
            "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica >>",
            "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica-Bold >>"
        };

        var pageObjectNumbers = new List<int>();
        foreach (var stream in pageStreams)
        {
            // Object numbers are 1-based, so the next page object is objects.Count + 1, and its
            // content stream takes the number right after it.
            var pageObject = objects.Count + 1;
            var contentObject = pageObject + 1;
            pageObjectNumbers.Add(pageObject);
            objects.Add($"<< /Type /Page /Parent 2 0 R /MediaBox [0 0 {PageWidth} {PageHeight}] " +
                        $"/Resources << /Font << /F1 3 0 R /F2 4 0 R >> >> /Contents {contentObject} 0 R >>");
            // The stream's byte length can be taken as its ASCII count because all text in it was
            // reduced to printable ASCII by Safe, and the operators and numbers are ASCII. The
            // Latin-1 bytes written later therefore match the declared /Length.
            var streamLength = Encoding.ASCII.GetByteCount(stream);
            objects.Add($"<< /Length {streamLength} >>\nstream\n{stream}endstream");
        }

        // These slots can be filled only now, once every page object number is known for the /Kids
        // array.
        objects[0] = "<< /Type /Catalog /Pages 2 0 R >>";
        objects[1] = $"<< /Type /Pages /Count {pageObjectNumbers.Count} /Kids [{string.Join(" ", pageObjectNumbers.Select(n => $"{n} 0 R"))}] >>";

        using var output = new MemoryStream();
        // The second line of the header is a comment made of high-byte characters. Writing it as
        // Latin-1 stores each character as a single byte, which is the usual way to mark a PDF as
        // binary.
        WriteLatin1(output, "%PDF-1.4\n%âãÏÓ\n");
        // The leading 0 stands in for object 0, the free-list head. Each later entry records the
        // byte position where object index + 1 starts.
        var offsets = new List<long> { 0 };
        for (var index = 0; index < objects.Count; index++)
        {
            offsets.Add(output.Position);
            WriteLatin1(output, $"{index + 1} 0 obj\n{objects[index]}\nendobj\n");
        }

        var xref = output.Position;
        // The table covers object 0 plus every written object, and each entry line is a fixed 20
        // bytes: a 10-digit offset, a 5-digit generation, a type letter and a two-character line
        // end.
        WriteLatin1(output, $"xref\n0 {objects.Count + 1}\n");
        WriteLatin1(output, "0000000000 65535 f \n");
        foreach (var offset in offsets.Skip(1))
        {
            WriteLatin1(output, $"{offset:0000000000} 00000 n \n");
        }

        // The trailer names object 1 as the root, and startxref gives the byte offset where the
        // xref keyword begins.
        WriteLatin1(output, $"trailer\n<< /Size {objects.Count + 1} /Root 1 0 R >>\nstartxref\n{xref}\n%%EOF\n");
        // Creates the target folder if needed, then writes the finished bytes in a single call.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path, output.ToArray());
    }

    private static void WriteLatin1(Stream stream, string value)
    {
        // Latin-1 maps each character to exactly one byte, so the stream positions used as xref
        // offsets equal character counts.
        var bytes = Encoding.Latin1.GetBytes(value);
        stream.Write(bytes);
    }

    private static string Money(decimal value)
    {
        // Rounds to a whole number with no separators or currency sign, and shows negatives in
        // parentheses, so -1234.6 becomes "(1235)".
        var text = Math.Abs(value).ToString("0", CultureInfo.InvariantCulture);
        return value < 0 ? "(" + text + ")" : text;
    }

    private static string MoneyOptional(decimal? value) => value is { } resolved ? Money(resolved) : "";

    /// <summary>
    /// Keeps one decimal and appends a percent sign. Null becomes an empty string so the cell stays
    /// blank.
    /// </summary>
    private static string PercentOptional(decimal? value) => value is { } resolved ? resolved.ToString("0.0", CultureInfo.InvariantCulture) + "%" : "";

    /// <summary>
    /// Short axis label: <c>0.#M</c> at or above a million,
    /// <c>0.#k</c> at or above a thousand, otherwise a plain whole number.
    /// </summary>
    private static string FormatAxisMoney(decimal value)
    {
        // For example, 52,500 becomes "52.5k", 105,000 becomes "105k", and 2,000,000 becomes "2M".
        // Negative values fall through to the plain whole-number form.
        if (value >= 1_000_000)
        {
            return (value / 1_000_000m).ToString("0.#", CultureInfo.InvariantCulture) + "M";
        }

        if (value >= 1_000)
        {
            return (value / 1_000m).ToString("0.#", CultureInfo.InvariantCulture) + "k";
        }

        return value.ToString("0", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Trims a value to fit its card, marking the cut with "...".
    /// </summary>
    private static string Limit(string value, int length)
    {
        // The cut keeps length - 3 characters and adds "...", so the result is exactly length
        // characters long. A 19-character label limited to 16 becomes its first 13 characters plus
        // "...".
        var safe = Safe(value);
        if (safe.Length > length)
        {
            return safe.Substring(0, Math.Max(0, length - 3)) + "...";
        }

        return safe;
    }

    /// <summary>
    /// Null becomes an empty string, and any character outside printable ASCII 32 to 126 becomes
    /// '?', which keeps the text valid for the single-byte Helvetica fonts and the ASCII length
    /// count.
    /// </summary>
    private static string Safe(string value) => new((value ?? string.Empty).Select(character => character is >= (char)32 and <= (char)126 ? character : '?').ToArray());

    /// <summary>
    /// Backslashes are doubled before the parentheses are escaped. In the other order, the
    /// backslashes added in front of the parentheses would be doubled too and the literal string
    /// would break.
    /// </summary>
    private static string Escape(string value) => Safe(value).Replace("\\", "\\\\").Replace("(", "\\(").Replace(")", "\\)");

    /// <summary>
    /// Invariant culture keeps a dot as the decimal mark, which PDF operators require. The format
    /// keeps at most two decimals and drops trailing zeros, so 470.0 becomes "470" and 3.14159
    /// becomes "3.14".
    /// </summary>
    private static string F(double value) => value.ToString("0.##", CultureInfo.InvariantCulture);
}
