/*
 * Builds the display rows for the Tax / RMD tab, either from the calculator's embedded bracket
 * tables or by scraping HTML table rows from a page. Distribution periods are looked up by the
 * age's offset from 72. Reloads return the same row types as the defaults, so the tab can swap one
 * for the other. A failed state reload falls back to embedded rows only for New York; every other
 * failure reaches the caller.
 */
using System.Globalization;
using System.Net;
using System.Net.Http;
using System.Text.RegularExpressions;
using RetirementPlanner.Models;

namespace RetirementPlanner.Services;

/// <summary>Rows read from a state's bracket page, or the embedded New York rows when that page failed.</summary>
public sealed record StateTaxReloadResult(IReadOnlyList<StateTaxBracketRow> Rows, bool UsedFallback, string? FallbackReason);

/// <summary>
/// Reference tables behind the Tax / RMD tab: tax brackets and the IRS Uniform Lifetime Table, and the
/// reload of bracket tables from a web page.
/// </summary>
public static class TaxRmdDataService
{
    /// <summary>IRS Uniform Lifetime Table distribution periods from age 72; the last row covers 120 and over.</summary>
    private static readonly decimal[] UniformLifetimePeriods =
    [
        27.4m, 26.5m, 25.5m, 24.6m, 23.7m, 22.9m, 22.0m, 21.1m, 20.2m, 19.4m,
        18.5m, 17.7m, 16.8m, 16.0m, 15.2m, 14.4m, 13.7m, 12.9m, 12.2m, 11.5m,
        10.8m, 10.1m, 9.5m, 8.9m, 8.4m, 7.8m, 7.3m, 6.8m, 6.4m, 6.0m,
        5.6m, 5.2m, 4.9m, 4.6m, 4.3m, 4.1m, 3.9m, 3.7m, 3.5m, 3.4m,
        3.3m, 3.1m, 3.0m, 2.9m, 2.8m, 2.7m, 2.5m, 2.3m, 2.0m
    ];

    /// <summary>
    /// The array index is the age minus this value: age 80 reads index 8, which is 20.2.
    /// GetRmdPeriod clamps ages past 120 to the last entry.
    /// </summary>
    private const int FirstRmdAge = 72;

    /// <summary>
    /// One client is shared by every reload, and a request taking over 30 seconds fails.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(30) };

    /// <summary>
    /// A fixed culture makes "C0" give a dollar sign and comma grouping with no cents, whatever the
    /// machine's locale.
    /// </summary>
    private static readonly CultureInfo UsCulture = CultureInfo.GetCultureInfo("en-US");

    public static IReadOnlyList<string> UsStates { get; } =
    [
        "Alabama", "Alaska", "Arizona", "Arkansas", "California", "Colorado", "Connecticut", "Delaware",
        "Florida", "Georgia", "Hawaii", "Idaho", "Illinois", "Indiana", "Iowa", "Kansas", "Kentucky",
        "Louisiana", "Maine", "Maryland", "Massachusetts", "Michigan", "Minnesota", "Mississippi",
        "Missouri", "Montana", "Nebraska", "Nevada", "New Hampshire", "New Jersey", "New Mexico",
        "New York", "North Carolina", "North Dakota", "Ohio", "Oklahoma", "Oregon", "Pennsylvania",
        "Rhode Island", "South Carolina", "South Dakota", "Tennessee", "Texas", "Utah", "Vermont",
        "Virginia", "Washington", "West Virginia", "Wisconsin", "Wyoming"
    ];

    /// <summary>The distribution period for an IRA owner's age, or null below 72 when no RMD is due.</summary>
    public static decimal? GetRmdPeriod(int age)
        => age < FirstRmdAge
            ? null
            : UniformLifetimePeriods[Math.Min(age - FirstRmdAge, UniformLifetimePeriods.Length - 1)];

    /// <summary>
    /// The 49 periods become rows for ages 72 through 119, plus a final "120+" row.
    /// </summary>
    public static IReadOnlyList<RmdPeriodRow> CreateIraRmdTable()
        => UniformLifetimePeriods
            .Select((period, index) => new RmdPeriodRow
            {
                Age = index == UniformLifetimePeriods.Length - 1
                    ? $"{FirstRmdAge + index}+"
                    : (FirstRmdAge + index).ToString(CultureInfo.InvariantCulture),
                DistributionPeriodYears = period
            })
            .ToList();

    /// <summary>
    /// There are seven rows, one per federal rate. For single filers, row 0 reads "$0 to $12,400"
    /// and row 6 reads "$640,600 or more".
    /// </summary>
    public static IReadOnlyList<FederalTaxBracketRow> CreateDefault2026TaxBrackets()
        => IncomeTaxCalculator.FederalRates
            .Select((rate, index) => new FederalTaxBracketRow
            {
                TaxRate = Rate(rate),
                SingleFilers = Range(IncomeTaxCalculator.FederalSingle, index),
                MarriedFilingJointly = Range(IncomeTaxCalculator.FederalMarriedJointly, index),
                HeadsOfHousehold = Range(IncomeTaxCalculator.FederalHeadOfHousehold, index)
            })
            .ToList();

    /// <summary>
    /// There are nine rates against eight bounds, so the last New York row is open-ended.
    /// </summary>
    public static IReadOnlyList<StateTaxBracketRow> CreateDefaultNewYorkTaxBrackets()
        => IncomeTaxCalculator.NewYorkRates
            .Select((rate, index) => new StateTaxBracketRow
            {
                TaxRate = Rate(rate),
                SingleFilers = Range(IncomeTaxCalculator.NewYorkSingle, index),
                MarriedFilingJointly = Range(IncomeTaxCalculator.NewYorkMarriedJointly, index)
            })
            .ToList();

    /// <summary>The state's bracket page in the pattern of the New York default; empty for an unknown name.</summary>
    public static string DefaultTaxUrlForState(string state)
    {
        // The input is trimmed and matched case-insensitively, then the slug is built from the
        // canonical name: " new york" gives new-york.
        var match = UsStates.FirstOrDefault(name => string.Equals(name, state?.Trim(), StringComparison.OrdinalIgnoreCase));
        return match is null
            ? string.Empty
            : $"https://ustax.tools/{match.ToLowerInvariant().Replace(' ', '-')}-tax-brackets-2026/";
    }

    public static async Task<IReadOnlyList<FederalTaxBracketRow>> ReloadFederalTaxBracketsAsync(string url)
    {
        // Network and HTTP errors are not caught here, so the caller sees them.
        var html = await Http.GetStringAsync(url).ConfigureAwait(false);
        // A row passes the filter only with at least four cells, so cells[3] always exists.
        var rows = ReadBracketRows(html, rangeCount: 3)
            .Select(cells => new FederalTaxBracketRow
            {
                TaxRate = cells[0],
                SingleFilers = cells[1],
                MarriedFilingJointly = cells[2],
                HeadsOfHousehold = cells[3]
            })
            .ToList();
        return rows.Count > 0
            ? rows
            : throw new InvalidDataException($"No federal tax bracket table (a rate and three income ranges per row) was found at {url}.");
    }

    public static async Task<StateTaxReloadResult> ReloadStateTaxBracketsAsync(string state, string url)
    {
        try
        {
            var html = await Http.GetStringAsync(url).ConfigureAwait(false);
            var rows = ReadBracketRows(html, rangeCount: 2)
                .Select(cells => new StateTaxBracketRow
                {
                    TaxRate = cells[0],
                    SingleFilers = cells[1],
                    MarriedFilingJointly = cells[2]
                })
                .ToList();
            // Throwing inside the try lets the New York filter below turn an empty result into the
            // fallback too.
            return rows.Count > 0
                ? new StateTaxReloadResult(rows, false, null)
                : throw new InvalidDataException($"No {state} tax bracket table (a rate and two income ranges per row) was found at {url}.");
        }
        catch (Exception ex) when (string.Equals(state, "New York", StringComparison.OrdinalIgnoreCase))
        {
            // Only New York has embedded rows. For any other state the exception propagates,
            // including the one for an empty table.
            return new StateTaxReloadResult(
                CreateDefaultNewYorkTaxBrackets(),
                true,
                $"Could not read New York brackets from the URL ({ex.Message}); showing the embedded 2026 New York brackets.");
        }
    }

    /// <summary>Table rows whose cells are a rate followed by the given number of income ranges, as plain text.</summary>
    private static IEnumerable<string[]> ReadBracketRows(string html, int rangeCount)
    {
        // The pattern is non-greedy and single-line, so each <tr> matches up to its nearest </tr>,
        // even across line breaks.
        foreach (Match row in Regex.Matches(html, @"<tr\b[^>]*>(.*?)</tr>", RegexOptions.IgnoreCase | RegexOptions.Singleline))
        {
            // Each header or data cell becomes plain text: inner tags turn into spaces, entities
            // are decoded, and runs of whitespace collapse to one space.
            var cells = Regex.Matches(row.Groups[1].Value, @"<t[dh]\b[^>]*>(.*?)</t[dh]>", RegexOptions.IgnoreCase | RegexOptions.Singleline)
                .Select(cell => Regex.Replace(WebUtility.HtmlDecode(Regex.Replace(cell.Groups[1].Value, "<[^>]+>", " ")), @"\s+", " ").Trim())
                .ToArray();
            // Only data rows are kept. The first cell must be a bare percentage such as "5.85 %"
            // or "10%", and each of the next rangeCount cells must contain a dollar sign, which
            // drops header rows.
            if (cells.Length >= rangeCount + 1
                && Regex.IsMatch(cells[0], @"^\d+(\.\d+)?\s*%$")
                && cells.Skip(1).Take(rangeCount).All(cell => cell.Contains('$')))
            {
                yield return cells;
            }
        }
    }

    /// <summary>
    /// 0.0515 becomes "5.15%" and 0.10 becomes "10%", with trailing zeros dropped.
    /// </summary>
    private static string Rate(decimal rate) => (rate * 100m).ToString("0.##", CultureInfo.InvariantCulture) + "%";

    private static string Range(IncomeTaxCalculator.BracketTable table, int index)
    {
        // A bracket's lower edge is the previous bracket's upper bound. The last index has no
        // upper bound and reads "or more".
        var lower = index == 0 ? 0m : table.UpperBounds[index - 1];
        return index < table.UpperBounds.Length
            ? $"{lower.ToString("C0", UsCulture)} to {table.UpperBounds[index].ToString("C0", UsCulture)}"
            : $"{lower.ToString("C0", UsCulture)} or more";
    }
}
