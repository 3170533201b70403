/*
 * Captures a projection run as a named, timestamped snapshot. Capture copies the year rows and
 * asks BuildAssumptions to summarise the profile inputs behind them. BuildAssumptions reads
 * retirement and investment balances through ProjectionEngine, replaces unusable retirement ages
 * with 65, nulls spouse-only values for a single filer and totals expenses per year. It then fills
 * Facts from the finished assumptions, using formatting helpers that show an em dash where a value
 * is absent or not positive. Every member is static and no state is kept between calls.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using RetirementPlanner.Models;

namespace RetirementPlanner.Services;

public static class ProjectionSnapshotBuilder
{
    /// <summary>
    /// The snapshot gets its own list from rows.ToList(), so later adds or removals on the caller's
    /// list do not change it.
    /// </summary>
    public static ProjectionSnapshotInfo Capture(
        PlannerProfile profile,
        IReadOnlyList<ProjectionYearRow> rows,
        string? name = null)
    {
        ArgumentNullException.ThrowIfNull(profile);
        ArgumentNullException.ThrowIfNull(rows);

        var assumptions = BuildAssumptions(profile, rows);
        // The time is read once so the default name and CapturedUtc describe the same moment.
        var captured = DateTimeOffset.UtcNow;

        return new ProjectionSnapshotInfo
        {
            Id = Guid.NewGuid().ToString("N"),
            Name = string.IsNullOrWhiteSpace(name)
                ? $"Snapshot {captured.ToLocalTime():yyyy-MM-dd HH:mm}"
                : name.Trim(),
            CapturedUtc = captured,
            Assumptions = assumptions,
            Rows = rows.ToList()
        };
    }

    public static ProjectionSnapshotAssumptions BuildAssumptions(
        PlannerProfile profile,
        IReadOnlyList<ProjectionYearRow> rows)
    {
        ArgumentNullException.ThrowIfNull(profile);
        ArgumentNullException.ThrowIfNull(rows);

        var (retirementTaxable, retirementNonTaxable) = ProjectionEngine.SplitRetirementBalances(profile);
        var nonRetirement = ProjectionEngine.SumNonRetirementFinancialAssets(profile);
        var married = profile.IsMarried;
        // A null age fails the range pattern, so null or any age outside 40 to 100 becomes 65; for
        // example 38 gives 65 and 70 stays 70.
        var primaryRetirementAge = profile.Primary.DesiredRetirementAge is >= 40 and <= 100
            ? profile.Primary.DesiredRetirementAge!.Value
            : 65;
        // Spouse retirement age is null for a single filer whatever the spouse record holds, and
        // otherwise follows the same 40 to 100 rule with 65 as the fallback.
        var spouseRetirementAge = married
            ? profile.Spouse.DesiredRetirementAge is >= 40 and <= 100
                ? profile.Spouse.DesiredRetirementAge!.Value
                : 65
            : (int?)null;
        // The first row's Age is taken as the starting age; with no rows it stays null and later
        // shows as a dash.
        var startAge = rows.Count > 0 ? rows[0].Age : (int?)null;
        var expenseTotal = SumAnnualExpenses(profile);

        // The married checks on spouse fields keep spouse data stored in the profile out of a
        // single filer's snapshot. ExpenseLineCount counts only lines with a positive amount,
        // treating null as zero, which matches the lines SumAnnualExpenses adds.
        var a = new ProjectionSnapshotAssumptions
        {
            InterestPercent = profile.AverageAnnualInterestRatePercent,
            InflationPercent = profile.InflationRatePercent,
            SocialSecurityColaPercent = profile.SocialSecurityColaPercent,
            IsMarried = married,
            FilingStatus = married ? "Married filing jointly" : "Single",
            StartAge = startAge,
            RetirementAge = primaryRetirementAge,
            SpouseRetirementAge = spouseRetirementAge,
            TaxableRetirementBalance = retirementTaxable,
            NonTaxableRetirementBalance = retirementNonTaxable,
            NonRetirementInvestments = nonRetirement,
            PrimaryAnnualSalary = profile.Income.PrimaryAnnualSalary,
            SpouseAnnualSalary = married ? profile.Income.SpouseAnnualSalary : null,
            PrimarySocialSecurity = profile.Income.PrimaryAnnualSocialSecurity,
            SpouseSocialSecurity = married ? profile.Income.SpouseAnnualSocialSecurity : null,
            SocialSecurityStartAge = profile.Income.PrimarySocialSecurityStartAge,
            SpouseSocialSecurityStartAge = married ? profile.Income.SpouseSocialSecurityStartAge : null,
            PrimaryPension = profile.Income.PrimaryAnnualPension,
            SpousePension = married ? profile.Income.SpouseAnnualPension : null,
            PrimaryPensionStartAge = profile.Income.PrimaryPensionStartAge,
            SpousePensionStartAge = married ? profile.Income.SpousePensionStartAge : null,
            TaxableWithdrawalAmount = profile.InitialTaxableWithdrawalAmount,
            TaxableWithdrawalAge = profile.InitialTaxableWithdrawalAge,
            NonTaxableWithdrawalAmount = profile.InitialNonTaxableWithdrawalAmount,
            NonTaxableWithdrawalAge = profile.InitialNonTaxableWithdrawalAge,
            BaseAnnualExpenses = expenseTotal,
            ExpenseLineCount = profile.Expenses.Count(e => e.Amount.GetValueOrDefault() > 0m),
            RothOnetimeCount = profile.RothOnetimeConversions.Count,
            RothOngoingCount = profile.RothOngoingConversions.Count,
            YearCount = rows.Count
        };

        // Facts must be built last because BuildFacts reads the values already set on this object.
        a.Facts = BuildFacts(a);
        return a;
    }

    /// <summary>
    /// Returns 23 label/value pairs in a fixed display order; the spouse salary, Social Security
    /// and pension entries show a dash when not married.
    /// </summary>
    private static List<ProjectionSnapshotFact> BuildFacts(ProjectionSnapshotAssumptions a)
    {
        return new List<ProjectionSnapshotFact>
        {
            Fact("Filing status", a.FilingStatus),
            Fact("Start age", a.StartAge?.ToString(CultureInfo.InvariantCulture) ?? "—"),
            Fact("Retirement age", a.RetirementAge.ToString(CultureInfo.InvariantCulture)),
            Fact("Interest", Pct(a.InterestPercent)),
            Fact("Inflation", Pct(a.InflationPercent)),
            Fact("SS COLA", Pct(a.SocialSecurityColaPercent)),
            Fact("Trad (t) start", Money(a.TaxableRetirementBalance)),
            Fact("ROTH start", Money(a.NonTaxableRetirementBalance)),
            Fact("Invest (t) start", Money(a.NonRetirementInvestments)),
            Fact("Your salary", MoneyOptional(a.PrimaryAnnualSalary)),
            Fact("Spouse salary", a.IsMarried ? MoneyOptional(a.SpouseAnnualSalary) : "—"),
            Fact("Your SS", MoneyOptional(a.PrimarySocialSecurity)),
            Fact("Spouse SS", a.IsMarried ? MoneyOptional(a.SpouseSocialSecurity) : "—"),
            Fact("SS start age", a.SocialSecurityStartAge?.ToString(CultureInfo.InvariantCulture) ?? "—"),
            Fact("Your pension", MoneyOptional(a.PrimaryPension)),
            Fact("Spouse pension", a.IsMarried ? MoneyOptional(a.SpousePension) : "—"),
            Fact("Taxable w/d", FormatWithdrawal(a.TaxableWithdrawalAmount, a.TaxableWithdrawalAge)),
            Fact("Non-taxable w/d", FormatWithdrawal(a.NonTaxableWithdrawalAmount, a.NonTaxableWithdrawalAge)),
            Fact("Annual expenses", Money(a.BaseAnnualExpenses)),
            Fact("Expense lines", a.ExpenseLineCount.ToString(CultureInfo.InvariantCulture)),
            Fact("ROTH one-time", a.RothOnetimeCount.ToString(CultureInfo.InvariantCulture)),
            Fact("ROTH ongoing", a.RothOngoingCount.ToString(CultureInfo.InvariantCulture)),
            Fact("Projected years", a.YearCount.ToString(CultureInfo.InvariantCulture))
        };
    }

    private static ProjectionSnapshotFact Fact(string label, string value) =>
        new() { Label = label, Value = value };

    /// <summary>
    /// Always one decimal place with a dot, for example 7 becomes "7.0%" and 2.5 becomes "2.5%".
    /// </summary>
    private static string Pct(decimal value) =>
        value.ToString("0.0", CultureInfo.InvariantCulture) + "%";

    /// <summary>
    /// Formats as en-US currency with no cents, whatever the machine culture, for example 1234567.6
    /// becomes "$1,234,568".
    /// </summary>
    private static string Money(decimal value) =>
        value.ToString("C0", CultureInfo.GetCultureInfo("en-US"));

    /// <summary>
    /// Null, zero and negative values all show as a dash, so a zero salary reads the same as a
    /// missing one.
    /// </summary>
    private static string MoneyOptional(decimal? value) =>
        value is > 0 ? Money(value.Value) : "—";

    /// <summary>
    /// For example amount 20000 at age 62 gives "$20,000 @ 62", and with no age just "$20,000".
    /// </summary>
    private static string FormatWithdrawal(decimal? amount, int? age)
    {
        // A missing or non-positive amount gives a dash even when an age is set.
        if (amount is null or <= 0)
        {
            return "—";
        }

        return age is { } a ? $"{Money(amount.Value)} @ {a}" : Money(amount.Value);
    }

    /// <summary>
    /// Annualises each positive expense line by its frequency, compared case-insensitively after
    /// trimming. For example 100 weekly adds 5200 and 1500 quarterly adds 6000.
    /// </summary>
    private static decimal SumAnnualExpenses(PlannerProfile profile)
    {
        decimal total = 0m;
        foreach (var expense in profile.Expenses)
        {
            var amount = expense.Amount ?? 0m;
            if (amount <= 0m)
            {
                continue;
            }

            // A blank frequency counts as Monthly, and the default arm also multiplies any
            // unrecognised frequency by 12.
            var frequency = string.IsNullOrWhiteSpace(expense.Frequency) ? "Monthly" : expense.Frequency.Trim();
            total += frequency switch
            {
                var f when f.Equals("Annual", StringComparison.OrdinalIgnoreCase) => amount,
                var f when f.Equals("Quarterly", StringComparison.OrdinalIgnoreCase) => amount * 4m,
                var f when f.Equals("Semi-annual", StringComparison.OrdinalIgnoreCase) => amount * 2m,
                var f when f.Equals("Weekly", StringComparison.OrdinalIgnoreCase) => amount * 52m,
                _ => amount * 12m
            };
        }

        // The sum is rounded to whole units with midpoints away from zero, so 5200.5 becomes 5201.
        return Math.Round(total, 0, MidpointRounding.AwayFromZero);
    }
}
