/*
 * Builds a landscape PDF report of household assets and liabilities by writing raw PDF syntax,
 * with no PDF library. Create picks the household name, BuildPages draws each page as a
 * StringBuilder of PDF content-stream operators (filled rectangles, text and a pie chart), and
 * WritePdf wraps those page strings in a small object graph: catalog, page tree, two Helvetica
 * fonts and a cross-reference table. Layout uses a y cursor that counts down from the top of the
 * page. When a row would land too low, the page gets a footer, is stored, and a new page starts
 * with the table header drawn again.
 */
using System.Globalization;
using System.IO;
using System.Text;
using RetirementPlanner.ViewModels;

namespace RetirementPlanner.Services;

public static class FinancialPdfReportService
{
    /// <summary>
    /// Units are PDF points (1/72 inch), so 792 × 612 is an 11 × 8.5 inch landscape page. The
    /// origin is at the bottom-left corner, so a larger y is higher on the page.
    /// </summary>
    private const double PageWidth = 792;
    private const double PageHeight = 612;
    private const double Margin = 42;

    /// <summary>
    /// Rgb holds three space-separated values from 0 to 1. It is placed directly before the rg
    /// (fill colour) operator.
    /// </summary>
    private sealed record PieSlice(string Label, decimal Amount, string Rgb);

    public static void Create(
        string path,
        AssetsSectionViewModel assets,
        LiabilitiesSectionViewModel liabilities,
        string? householdName = null)
    {
        // A blank or whitespace-only override falls back to the view model's name; any other
        // override is trimmed.
        var household = string.IsNullOrWhiteSpace(householdName)
            ? assets.HouseholdName
            : householdName.Trim();

        var pages = BuildPages(assets, liabilities, household);

        WritePdf(path, pages);
    }

    private static List<string> BuildPages(
        AssetsSectionViewModel assets,
        LiabilitiesSectionViewModel liabilities,
        string household)
    {
        // Finished pages are kept as content-stream text, while page is the StringBuilder still
        // being drawn.
        var pages = new List<string>();
        var page = NewPage(household, "Assets & Liabilities Summary");

        // Summary
        var totalAssets = assets.TotalAssets;
        var totalLiabilities = liabilities.TotalLiabilities;
        var netWorth = totalAssets - totalLiabilities;

        DrawText(page, Margin, 494, 10, "F2", "NET WORTH", "0.36 0.41 0.47");
        // Net worth is green when zero or positive and red when negative, formatted as currency in
        // the current culture.
        DrawText(
            page,
            Margin,
            462,
            26,
            "F2",
            netWorth.ToString("C2"),
            netWorth >= 0 ? "0.06 0.48 0.42" : "0.75 0.22 0.28");

        DrawText(page, Margin, 430, 10, "F1", $"Total assets {totalAssets:C2}", "0.06 0.48 0.42");
        DrawText(
            page,
            Margin,
            412,
            10,
            "F1",
            $"  Financial {assets.FinancialAssetsTotal:C2}   |   Physical {assets.PhysicalAssetsTotal:C2}",
            "0.36 0.41 0.47");

        DrawText(page, Margin, 390, 10, "F1", $"Total liabilities {totalLiabilities:C2}", "0.75 0.22 0.28");

        // Pie chart: financial / physical / liabilities.
        var slices = BuildSlices(assets, liabilities);
        // The chart sits in the upper right of the summary area, and its legend is placed below
        // it.
        DrawPieChart(page, cx: 560, cy: 430, radius: 78, slices);
        DrawLegend(page, 470, 330, slices);

        // y is the baseline of the next line. Every helper that takes ref y moves it down by the
        // height it used.
        double y = 300;
        DrawSectionTitle(page, ref y, "Financial assets");

        DrawFinancialHeader(page, ref y);

        foreach (var item in assets.FinancialAssets.Where(a => a.HasContent))
        {
            // A row with baseline 76 has its background reaching down to 69, which keeps it above
            // the footer rule at 47 and the footer text at 30.
            if (y < 76)
            {
                // The page number is Count + 1 because the current page has not been added to the
                // list yet.
                AddFooter(page, pages.Count + 1);
                pages.Add(page.ToString());
                page = NewPage(household, "Financial Assets (continued)");
                // A restarted page begins at 500, just below the dark title band that starts at
                // 535.
                y = 500;
                DrawFinancialHeader(page, ref y);
            }

            DrawRowBackground(page, y);
            DrawText(page, 48, y, 8, "F1", Limit(item.AssetType, 23), "0.10 0.14 0.19");
            DrawTextRight(page, 260, y, 8, "F1", item.Value.GetValueOrDefault().ToString("C0"), "0.10 0.14 0.19");
            DrawText(page, 275, y, 8, "F1", item.IsTaxable ? "Yes" : "No", "0.10 0.14 0.19");
            DrawText(page, 326, y, 8, "F1", item.ValueAsOfDate?.ToString("MM/dd/yyyy") ?? "", "0.10 0.14 0.19");
            DrawText(page, 414, y, 8, "F1", Limit(item.Institution, 22), "0.10 0.14 0.19");
            DrawText(page, 560, y, 8, "F1", Limit(item.Notes, 34), "0.10 0.14 0.19");
            // The row pitch is 23 points while each background is 22 tall, leaving a 1-point gap
            // between rows.
            y -= 23;
        }

        if (!assets.FinancialAssets.Any(a => a.HasContent))
        {
            DrawText(page, Margin, y, 9, "F1", "No financial assets entered.", "0.36 0.41 0.47");
            y -= 20;
        }

        // After a 16-point gap, a section that would start below 150 moves to a new page so its
        // title and header are not stranded. For example, y = 140 moves to a new page and y = 160
        // stays.
        y -= 16;
        if (y < 150)
        {
            AddFooter(page, pages.Count + 1);
            pages.Add(page.ToString());
            page = NewPage(household, "Physical Assets");
            y = 500;
        }

        DrawSectionTitle(page, ref y, "Physical assets");
        DrawPhysicalHeader(page, ref y);

        foreach (var item in assets.PhysicalAssets.Where(a => a.HasContent))
        {
            if (y < 76)
            {
                AddFooter(page, pages.Count + 1);
                pages.Add(page.ToString());
                page = NewPage(household, "Physical Assets (continued)");
                y = 500;
                DrawPhysicalHeader(page, ref y);
            }

            DrawRowBackground(page, y);
            DrawText(page, 48, y, 8, "F1", Limit(item.AssetType, 20), "0.10 0.14 0.19");
            DrawText(page, 165, y, 8, "F1", Limit(item.Description, 29), "0.10 0.14 0.19");
            DrawTextRight(page, 430, y, 8, "F1", item.EstimatedValue.GetValueOrDefault().ToString("C0"), "0.10 0.14 0.19");
            DrawText(page, 450, y, 8, "F1", item.ValueAsOfDate?.ToString("MM/dd/yyyy") ?? "", "0.10 0.14 0.19");
            DrawText(page, 550, y, 8, "F1", Limit(item.Notes, 36), "0.10 0.14 0.19");
            y -= 23;
        }

        if (!assets.PhysicalAssets.Any(a => a.HasContent))
        {
            DrawText(page, Margin, y, 9, "F1", "No physical assets entered.", "0.36 0.41 0.47");
            y -= 20;
        }

        y -= 16;
        if (y < 150)
        {
            AddFooter(page, pages.Count + 1);
            pages.Add(page.ToString());
            page = NewPage(household, "Liabilities");
            y = 500;
        }

        DrawSectionTitle(page, ref y, "Liabilities");
        DrawLiabilityHeader(page, ref y);

        foreach (var item in liabilities.Liabilities.Where(l => l.HasContent))
        {
            if (y < 76)
            {
                AddFooter(page, pages.Count + 1);
                pages.Add(page.ToString());
                page = NewPage(household, "Liabilities (continued)");
                y = 500;
                DrawLiabilityHeader(page, ref y);
            }

            DrawRowBackground(page, y);
            DrawText(page, 48, y, 8, "F1", Limit(item.LiabilityType, 22), "0.10 0.14 0.19");
            DrawTextRight(
                page,
                250,
                y,
                8,
                "F1",
                item.InterestRate is { } rate ? rate.ToString("0.000") + "%" : "",
                "0.10 0.14 0.19");
            DrawTextRight(page, 370, y, 8, "F1", item.BalanceAmount.GetValueOrDefault().ToString("C0"), "0.10 0.14 0.19");
            DrawText(page, 390, y, 8, "F1", item.BalanceDate?.ToString("MM/dd/yyyy") ?? "", "0.10 0.14 0.19");
            DrawText(page, 490, y, 8, "F1", item.EstimatedPayoffDate?.ToString("MM/dd/yyyy") ?? "", "0.10 0.14 0.19");
            DrawTextRight(
                page,
                720,
                y,
                8,
                "F1",
                item.DurationYears is { } years ? years.ToString("0.##") : "",
                "0.10 0.14 0.19");
            y -= 23;
        }

        if (!liabilities.Liabilities.Any(l => l.HasContent))
        {
            DrawText(page, Margin, y, 9, "F1", "No liabilities entered.", "0.36 0.41 0.47");
        }

        // The last page is always added, so the list holds at least one page.
        AddFooter(page, pages.Count + 1);
        pages.Add(page.ToString());

        return pages;
    }

    private static List<PieSlice> BuildSlices(
        AssetsSectionViewModel assets,
        LiabilitiesSectionViewModel liabilities)
    {
        // Only positive totals become slices. Liabilities share the circle with both asset groups,
        // so each slice shows its share of assets plus liabilities, not of net worth.
        var slices = new List<PieSlice>();

        if (assets.FinancialAssetsTotal > 0)
            slices.Add(new("Financial assets", assets.FinancialAssetsTotal, "0.13 0.55 0.85"));

        if (assets.PhysicalAssetsTotal > 0)
            slices.Add(new("Physical assets", assets.PhysicalAssetsTotal, "0.06 0.55 0.45"));

        if (liabilities.TotalLiabilities > 0)
            slices.Add(new("Liabilities", liabilities.TotalLiabilities, "0.82 0.28 0.35"));

        // When all three totals are zero or negative, a single grey slice of 1 fills the whole
        // circle, so the chart and legend are never empty.
        if (slices.Count == 0)
            slices.Add(new("No data", 1m, "0.75 0.78 0.82"));

        return slices;
    }

    private static void DrawPieChart(
        StringBuilder page,
        double cx,
        double cy,
        double radius,
        IReadOnlyList<PieSlice> slices)
    {
        var total = slices.Sum(slice => (double)slice.Amount);
        if (total <= 0)
            return;

        // PDF y increases upward. Negative sweep draws clockwise.
        var startDegrees = 90d;

        foreach (var slice in slices)
        {
            var sweepDegrees = -360d * ((double)slice.Amount / total);
            // A slice under 0.01° is skipped without drawing anything.
            if (Math.Abs(sweepDegrees) < 0.01)
                continue;

            DrawPieSlice(page, cx, cy, radius, startDegrees, sweepDegrees, slice.Rgb);
            startDegrees += sweepDegrees;
        }
    }

    private static void DrawPieSlice(
        StringBuilder page,
        double cx,
        double cy,
        double radius,
        double startDegrees,
        double sweepDegrees,
        string rgb)
    {
        // Each slice is a closed path: move to the centre, draw a line to the rim at the start
        // angle, add the arcs, then "h f" closes back to the centre and fills.
        page.AppendLine($"{rgb} rg");
        page.AppendLine($"{F(cx)} {F(cy)} m");

        var startRadians = DegreesToRadians(startDegrees);
        page.AppendLine(
            $"{F(cx + radius * Math.Cos(startRadians))} {F(cy + radius * Math.Sin(startRadians))} l");

        // PDF cubic curves cannot reliably handle one >90-degree arc. Break
        // the sector into multiple <=90-degree arcs so larger legend slices
        // and clockwise negative sweeps always fill the correct sector.
        var remainingSweep = sweepDegrees;
        var arcStart = startDegrees;

        while (Math.Abs(remainingSweep) > 0.001)
        {
            // A sweep of -270 becomes three -90 arcs, and -100 becomes -90 followed by -10.
            var arcSweep = Math.Abs(remainingSweep) > 90
                ? 90 * Math.Sign(remainingSweep)
                : remainingSweep;

            AppendArc(page, cx, cy, radius, arcStart, arcSweep);

            arcStart += arcSweep;
            remainingSweep -= arcSweep;
        }

        page.AppendLine("h f");
    }

    private static void AppendArc(
        StringBuilder page,
        double cx,
        double cy,
        double radius,
        double startDegrees,
        double sweepDegrees)
    {
        var start = DegreesToRadians(startDegrees);
        var end = DegreesToRadians(startDegrees + sweepDegrees);
        var sweep = DegreesToRadians(sweepDegrees);
        // Each Bezier control handle lies along the circle's tangent, with length kappa·r where
        // kappa = 4/3·tan(θ/4); for a 90° arc that is about 0.5523. A negative sweep makes kappa
        // negative, which flips the handles to point clockwise.
        var kappa = 4.0 / 3.0 * Math.Tan(sweep / 4.0);

        var x0 = cx + radius * Math.Cos(start);
        var y0 = cy + radius * Math.Sin(start);
        var x1 = cx + radius * Math.Cos(end);
        var y1 = cy + radius * Math.Sin(end);

        var c1x = x0 - kappa * radius * Math.Sin(start);
        var c1y = y0 + kappa * radius * Math.Cos(start);
        var c2x = x1 + kappa * radius * Math.Sin(end);
        var c2y = y1 - kappa * radius * Math.Cos(end);

        // The "c" operator takes two control points and an endpoint. Its start is the current
        // point, left on the rim by the previous line or arc.
        page.AppendLine($"{F(c1x)} {F(c1y)} {F(c2x)} {F(c2y)} {F(x1)} {F(y1)} c");
    }

    private static void DrawLegend(
        StringBuilder page,
        double x,
        double y,
        IReadOnlyList<PieSlice> slices)
    {
        // The heading sits 18 points above the first colour swatch.
        DrawText(page, x, y + 18, 9, "F2", "Composition", "0.086 0.137 0.227");

        var legendY = y;
        foreach (var slice in slices)
        {
            // Each legend entry is a 10 × 10 filled swatch in the slice colour, with entries
            // spaced 16 points apart.
            page.AppendLine($"{slice.Rgb} rg {F(x)} {F(legendY)} 10 10 re f");
            DrawText(
                page,
                x + 16,
                legendY + 1,
                8,
                "F1",
                $"{Limit(slice.Label, 18)}  {slice.Amount:C0}",
                "0.10 0.14 0.19");
            legendY -= 16;
        }
    }

    private static StringBuilder NewPage(string household, string title)
    {
        var page = new StringBuilder();
        // The full-page light background is painted first so everything drawn later covers it. The
        // dark band from y 535 to 612 holds the title.
        page.AppendLine($"0.965 0.973 0.984 rg 0 0 {F(PageWidth)} {F(PageHeight)} re f");
        page.AppendLine($"0.086 0.137 0.227 rg 0 535 {F(PageWidth)} 77 re f");
        DrawText(page, Margin, 574, 19, "F2", "RETIREMENT PLANNER", "1 1 1");
        DrawText(
            page,
            Margin,
            550,
            9,
            "F1",
            $"{Safe(household)}  |  {Safe(title)}  |  Generated {DateTime.Now:d MMM yyyy}",
            "0.77 0.82 0.88");

        return page;
    }

    private static void DrawSectionTitle(StringBuilder page, ref double y, string title)
    {
        DrawText(page, Margin, y, 14, "F2", title, "0.086 0.137 0.227");
        y -= 25;
    }

    private static void DrawFinancialHeader(StringBuilder page, ref double y)
    {
        // The band runs 708 wide, from the margin at 42 to 750, which matches the footer rule. It
        // starts 6 points below the baseline.
        page.AppendLine($"0.086 0.137 0.227 rg {F(Margin)} {F(y - 6)} 708 21 re f");
        DrawText(page, 48, y, 8, "F2", "ASSET TYPE", "1 1 1");
        DrawText(page, 210, y, 8, "F2", "VALUE", "1 1 1");
        DrawText(page, 275, y, 8, "F2", "TAXABLE", "1 1 1");
        DrawText(page, 326, y, 8, "F2", "VALUE AS OF", "1 1 1");
        DrawText(page, 414, y, 8, "F2", "INSTITUTION", "1 1 1");
        DrawText(page, 560, y, 8, "F2", "NOTES", "1 1 1");
        y -= 26;
    }

    private static void DrawPhysicalHeader(StringBuilder page, ref double y)
    {
        page.AppendLine($"0.086 0.137 0.227 rg {F(Margin)} {F(y - 6)} 708 21 re f");
        DrawText(page, 48, y, 8, "F2", "TYPE", "1 1 1");
        DrawText(page, 165, y, 8, "F2", "DESCRIPTION", "1 1 1");
        DrawText(page, 350, y, 8, "F2", "VALUE", "1 1 1");
        DrawText(page, 450, y, 8, "F2", "VALUE AS OF", "1 1 1");
        DrawText(page, 550, y, 8, "F2", "NOTES", "1 1 1");
        y -= 26;
    }

    private static void DrawLiabilityHeader(StringBuilder page, ref double y)
    {
        page.AppendLine($"0.086 0.137 0.227 rg {F(Margin)} {F(y - 6)} 708 21 re f");
        DrawText(page, 48, y, 8, "F2", "TYPE", "1 1 1");
        DrawText(page, 190, y, 8, "F2", "RATE", "1 1 1");
        DrawText(page, 300, y, 8, "F2", "BALANCE", "1 1 1");
        DrawText(page, 390, y, 8, "F2", "BAL. DATE", "1 1 1");
        DrawText(page, 490, y, 8, "F2", "PAYOFF", "1 1 1");
        DrawText(page, 640, y, 8, "F2", "DURATION (YRS)", "1 1 1");
        y -= 26;
    }

    private static void DrawRowBackground(StringBuilder page, double y)
    {
        page.AppendLine($"1 1 1 rg {F(Margin)} {F(y - 7)} 708 22 re f");
    }

    private static void AddFooter(StringBuilder page, int pageNumber)
    {
        // Here RG sets the stroke colour and S strokes a line from x 42 to 750 at y 47.
        page.AppendLine("0.82 0.85 0.89 RG 42 47 m 750 47 l S");
        DrawText(
            page,
            Margin,
            30,
            8,
            "F1",
            "Private financial information - store this report securely.",
            "0.36 0.41 0.47");
        DrawTextRight(page, 750, 30, 8, "F1", $"Page {pageNumber}", "0.36 0.41 0.47");
    }

    private static void DrawText(
        StringBuilder page,
        double x,
        double y,
        double size,
        string font,
        string text,
        string color = "0.10 0.14 0.19")
    {
        // Tm moves the text origin to (x, y). F1 and F2 are resource names that WritePdf maps to
        // Helvetica and Helvetica-Bold.
        page.AppendLine(
            $"{color} rg BT /{font} {F(size)} Tf 1 0 0 1 {F(x)} {F(y)} Tm ({Escape(text)}) Tj ET");
    }

    private static void DrawTextRight(
        StringBuilder page,
        double right,
        double y,
        double size,
        string font,
        string text,
        string color = "0.10 0.14 0.19")
    {
        // Width is estimated as half the font size per character. For example, "$1,234" at 8
        // points starts 24 points left of right. The length is counted before escaping.
        DrawText(page, right - text.Length * size * 0.5, y, size, font, text, color);
    }

    private static void WritePdf(string path, IReadOnlyList<string> pageStreams)
    {
        // The first two entries are placeholders, because the catalog and page tree need the page
        // ids. Object number = index + 1, so the fonts are objects 3 and 4.
        var objects = new List<string>
        {
            "",
            "",
            "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica >>",
            "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica-Bold >>"
        };

        var pageIds = new List<int>();
        foreach (var stream in pageStreams)
        {
            // Each page takes two consecutive object numbers, the page dictionary and then its
            // content stream: the first page uses 5 and 6, the second 7 and 8.
            var pageId = objects.Count + 1;
            var contentId = pageId + 1;
            pageIds.Add(pageId);
            objects.Add(
                $"<< /Type /Page /Parent 2 0 R /MediaBox [0 0 {PageWidth} {PageHeight}] " +
                $"/Resources << /Font << /F1 3 0 R /F2 4 0 R >> >> /Contents {contentId} 0 R >>");

            // The stream text holds only ASCII, because all drawn text passes through Safe. So the
            // ASCII byte count equals the number of bytes later written as Latin-1.
            var length = Encoding.ASCII.GetByteCount(stream);
            objects.Add($"<< /Length {length} >>\nstream\n{stream}endstream");
        }

        objects[0] = "<< /Type /Catalog /Pages 2 0 R >>";
        objects[1] =
            $"<< /Type /Pages /Count {pageIds.Count} /Kids [{string.Join(" ", pageIds.Select(n => $"{n} 0 R"))}] >>";

        using var output = new MemoryStream();
        // The second header line holds four high-byte characters, which Latin-1 writes as one byte
        // each.
        WriteLatin1(output, "%PDF-1.4\n%âãÏÓ\n");

        // offsets[0] stands for free object 0 and is skipped when the table is written; real
        // offsets start with object 1.
        var offsets = new List<long> { 0 };
        for (var i = 0; i < objects.Count; i++)
        {
            offsets.Add(output.Position);
            WriteLatin1(output, $"{i + 1} 0 obj\n{objects[i]}\nendobj\n");
        }

        var xref = output.Position;
        WriteLatin1(output, $"xref\n0 {objects.Count + 1}\n");
        // Each xref entry is exactly 20 bytes, including the trailing space and newline. Object 0
        // heads the free list with generation 65535.
        WriteLatin1(output, "0000000000 65535 f \n");
        foreach (var offset in offsets.Skip(1))
            WriteLatin1(output, $"{offset:0000000000} 00000 n \n");

        // The trailer gives the object count plus one and points Root at the catalog, object 1.
        WriteLatin1(output, $"trailer\n<< /Size {objects.Count + 1} /Root 1 0 R >>\nstartxref\n{xref}\n%%EOF\n");

        // The parent directory is created if missing, and the whole file is written in one call,
        // replacing any existing file.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path, output.ToArray());
    }

    private static void WriteLatin1(Stream stream, string value)
    {
        var bytes = Encoding.Latin1.GetBytes(value);
        stream.Write(bytes);
    }

    private static string Limit(string? value, int length)
    {
        var safe = Safe(value);
        // With limit 23, a 28-character value keeps its first 20 characters plus "...". Math.Max
        // keeps the slice non-negative when the limit is below 3.
        return safe.Length <= length ? safe : safe[..Math.Max(0, length - 3)] + "...";
    }

    private static string Safe(string? value)
    {
        // Null becomes an empty string, and every character outside space through tilde, including
        // tabs and newlines, becomes '?'.
        return new string((value ?? string.Empty)
            .Select(character => character is >= ' ' and <= '~' ? character : '?')
            .ToArray());
    }

    private static string Escape(string? value)
    {
        // Backslashes are escaped first so the backslashes added for parentheses are not doubled.
        return Safe(value)
            .Replace("\\", "\\\\")
            .Replace("(", "\\(")
            .Replace(")", "\\)");
    }

    /// <summary>
    /// Invariant culture keeps '.' as the decimal separator in PDF numbers. At most two decimals
    /// are kept: 77.123 gives "77.12" and 42 gives "42".
    /// </summary>
    private static string F(double value) =>
        value.ToString("0.##", CultureInfo.InvariantCulture);

    private static double DegreesToRadians(double degrees) =>
        degrees * Math.PI / 180d;
}
