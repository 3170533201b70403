/*
 * Writes user-edited projection facts back onto a planner profile. Apply walks the facts in order,
 * and ApplyOne picks the profile field from each fact's key and parses the trimmed text with
 * lenient helpers that accept currency symbols, commas, percent signs and dash placeholders. Most
 * scalar fields are set only when the parsed value falls inside a fixed range; otherwise they keep
 * their previous value. Balance and expense totals are spread over the matching asset or expense
 * entries in proportion to their current values. Spouse fields change only while IsMarried is
 * true, so a filing-status fact earlier in the sequence decides whether later spouse facts are
 * applied.
 */
using System.Text.RegularExpressions;
using RetirementPlanner.Models;
using RetirementPlanner.ViewModels;

namespace RetirementPlanner.Services;

/// <summary>
/// Applies each edited <see cref="ProjectionInputFactViewModel.EditText"/> back onto a <see cref="PlannerProfile"/>.
/// </summary>
public static class ProjectionInputFactApplier
{
    /// <summary>
    /// Each fact is applied to the same profile in enumeration order, so later facts see the
    /// changes made by earlier ones.
    /// </summary>
    public static void Apply(IEnumerable<ProjectionInputFactViewModel> facts, PlannerProfile profile)
    {
        ArgumentNullException.ThrowIfNull(facts);
        ArgumentNullException.ThrowIfNull(profile);

        foreach (var fact in facts)
        {
            // Only editable facts marked dirty reach ApplyOne; any other fact leaves the profile
            // as it is.
            if (fact.IsReadOnly || !fact.IsDirty)
                continue;

            ApplyOne(fact.Key, fact.EditText, profile);
        }
    }

    /// <summary>
    /// Null text is treated as empty. Text that is out of range or cannot be parsed generally
    /// leaves the field unchanged. Blank text clears the optional income fields and start ages, and
    /// withdrawals are always overwritten.
    /// </summary>
    private static void ApplyOne(ProjectionFactKey key, string text, PlannerProfile profile)
    {
        string raw = (text ?? string.Empty).Trim();

        switch (key)
        {
            case ProjectionFactKey.FilingStatus:
                // Any text containing "married" in any case, such as "Married filing jointly",
                // sets true; blank or other text sets false.
                profile.IsMarried = raw.Contains("married", StringComparison.OrdinalIgnoreCase);
                break;

            case ProjectionFactKey.StartAge:
                if (TryParseInt(raw, out int currentAge) && currentAge is >= 18 and <= 110)
                {
                    // The birth year is the current calendar year minus the entered age, so 45
                    // yields this year minus 45. The month is filled with 1 only when none is
                    // stored yet.
                    profile.Primary.BirthYear = DateTime.Today.Year - currentAge;
                    profile.Primary.BirthMonth ??= 1;
                }

                break;

            case ProjectionFactKey.RetirementAge:
                if (TryParseInt(raw, out int retAge) && retAge is >= 40 and <= 100)
                    profile.Primary.DesiredRetirementAge = retAge;
                break;

            case ProjectionFactKey.SpouseRetirementAge:
                if (profile.IsMarried && TryParseInt(raw, out int spouseRetAge) && spouseRetAge is >= 40 and <= 100)
                    profile.Spouse.DesiredRetirementAge = spouseRetAge;
                break;

            case ProjectionFactKey.Interest:
                // The number is stored as written, so "5%" and "5" both store 5, not 0.05. No
                // range is enforced for the three rate fields.
                if (TryParsePercent(raw, out decimal interest))
                    profile.AverageAnnualInterestRatePercent = interest;
                break;

            case ProjectionFactKey.Inflation:
                if (TryParsePercent(raw, out decimal inflation))
                    profile.InflationRatePercent = inflation;
                break;

            case ProjectionFactKey.SsCola:
                if (TryParsePercent(raw, out decimal cola))
                    profile.SocialSecurityColaPercent = cola;
                break;

            case ProjectionFactKey.TradStart:
                // TryParseMoney rounds and clamps, so "-500" becomes 0 and every matching asset is
                // zeroed.
                if (TryParseMoney(raw, out decimal trad))
                    ScaleTraditional(profile, trad);
                break;

            case ProjectionFactKey.RothStart:
                if (TryParseMoney(raw, out decimal roth))
                    ScaleRoth(profile, roth);
                break;

            case ProjectionFactKey.InvestStart:
                if (TryParseMoney(raw, out decimal invest))
                    ScaleNonRetirement(profile, invest);
                break;

            case ProjectionFactKey.YourSalary:
                // Blank text clears the salary to null, while unparseable text keeps the current
                // value.
                profile.Income.PrimaryAnnualSalary = ParseOptionalMoney(raw, profile.Income.PrimaryAnnualSalary);
                break;

            case ProjectionFactKey.SpouseSalary:
                if (profile.IsMarried)
                    profile.Income.SpouseAnnualSalary = ParseOptionalMoney(raw, profile.Income.SpouseAnnualSalary);
                break;

            case ProjectionFactKey.YourSs:
                profile.Income.PrimaryAnnualSocialSecurity = ParseOptionalMoney(raw, profile.Income.PrimaryAnnualSocialSecurity);
                break;

            case ProjectionFactKey.SpouseSs:
                if (profile.IsMarried)
                    profile.Income.SpouseAnnualSocialSecurity = ParseOptionalMoney(raw, profile.Income.SpouseAnnualSocialSecurity);
                break;

            case ProjectionFactKey.SsStartAge:
                // Only ages 60 through 70 are accepted; blank clears the start age, and any other
                // text leaves it unchanged.
                if (TryParseInt(raw, out int ssAge) && ssAge is >= 60 and <= 70)
                    profile.Income.PrimarySocialSecurityStartAge = ssAge;
                else if (IsBlank(raw))
                    profile.Income.PrimarySocialSecurityStartAge = null;
                break;

            case ProjectionFactKey.SpouseSsStartAge:
                if (profile.IsMarried)
                {
                    if (TryParseInt(raw, out int spouseSsAge) && spouseSsAge is >= 60 and <= 70)
                        profile.Income.SpouseSocialSecurityStartAge = spouseSsAge;
                    else if (IsBlank(raw))
                        profile.Income.SpouseSocialSecurityStartAge = null;
                }

                break;

            case ProjectionFactKey.YourPension:
                profile.Income.PrimaryAnnualPension = ParseOptionalMoney(raw, profile.Income.PrimaryAnnualPension);
                break;

            case ProjectionFactKey.SpousePension:
                if (profile.IsMarried)
                    profile.Income.SpouseAnnualPension = ParseOptionalMoney(raw, profile.Income.SpouseAnnualPension);
                break;

            case ProjectionFactKey.PensionStartAge:
                if (TryParseInt(raw, out int pensionAge) && pensionAge is >= 40 and <= 100)
                    profile.Income.PrimaryPensionStartAge = pensionAge;
                else if (IsBlank(raw))
                    profile.Income.PrimaryPensionStartAge = null;
                break;

            case ProjectionFactKey.SpousePensionStartAge:
                if (profile.IsMarried)
                {
                    if (TryParseInt(raw, out int spousePensionAge) && spousePensionAge is >= 40 and <= 100)
                        profile.Income.SpousePensionStartAge = spousePensionAge;
                    else if (IsBlank(raw))
                        profile.Income.SpousePensionStartAge = null;
                }

                break;

            case ProjectionFactKey.TaxableWd:
                // The text may be an amount alone or "amount @ age", for example "$20,000 @ 62".
                ParseWithdrawal(raw,
                    out decimal? taxableAmt,
                    out int? taxableAge);
                profile.InitialTaxableWithdrawalAmount = taxableAmt;
                // The age is stored only alongside a positive amount, so "@ 62" stores neither.
                // Text that cannot be parsed clears both fields.
                profile.InitialTaxableWithdrawalAge = taxableAmt is > 0 ? taxableAge : null;
                break;

            case ProjectionFactKey.NonTaxableWd:
                ParseWithdrawal(raw,
                    out decimal? nonAmt,
                    out int? nonAge);
                profile.InitialNonTaxableWithdrawalAmount = nonAmt;
                profile.InitialNonTaxableWithdrawalAge = nonAmt is > 0 ? nonAge : null;
                break;

            case ProjectionFactKey.AnnualExpenses:
                if (TryParseMoney(raw, out decimal annual))
                    ScaleAnnualExpenses(profile, annual);
                break;
        }
    }

    /// <summary>
    /// When no usable traditional balance exists, a taxable "401(k) Traditional" asset is added to
    /// hold the whole target.
    /// </summary>
    private static void ScaleTraditional(PlannerProfile profile, decimal target)
    {
        ScaleAssets(profile,
            asset => IsTraditionalRetirement(asset),
            target,
            () => new FinancialAssetInfo
            {
                AssetType = "401(k) Traditional",
                Value = target,
                IsTaxable = true,
            });
    }

    private static void ScaleRoth(PlannerProfile profile, decimal target)
    {
        ScaleAssets(profile,
            asset => IsRothLike(asset),
            target,
            () => new FinancialAssetInfo
            {
                AssetType = "IRA Roth",
                Value = target,
                IsTaxable = false,
            });
    }

    private static void ScaleNonRetirement(PlannerProfile profile, decimal target)
    {
        ScaleAssets(profile,
            asset => IsNonRetirementFinancial(asset),
            target,
            () => new FinancialAssetInfo
            {
                AssetType = "Brokerage",
                Value = target,
                IsTaxable = true,
            });
    }

    /// <summary>
    /// The target is split across the assets selected by match in proportion to their current
    /// values. For example, balances of 30000 and 10000 with a target of 60000 give a scale of 1.5:
    /// the first becomes 45000 and the last takes the remaining 15000.
    /// </summary>
    private static void ScaleAssets(
        PlannerProfile profile,
        Func<FinancialAssetInfo, bool> match,
        decimal target,
        Func<FinancialAssetInfo> createSeed)
    {
        target = Math.Max(0m, decimal.Round(target, 0, MidpointRounding.AwayFromZero));

        var matching = profile.FinancialAssets.Where(match).ToList();
        // Null and negative balances count as zero in the total that the scale is based on.
        decimal existing = matching.Sum(a => Math.Max(0m, a.Value ?? 0m));

        if (target <= 0m)
        {
            foreach (var asset in matching)
                asset.Value = 0m;
            return;
        }

        // Without any positive matching balance there is nothing to scale against, so the matches
        // are zeroed and a single seeded asset is added.
        if (matching.Count == 0 || existing <= 0m)
        {
            foreach (var asset in matching)
                asset.Value = 0m;

            profile.FinancialAssets.Add(createSeed());
            return;
        }

        decimal scale = target / existing;
        decimal assigned = 0m;
        for (int i = 0; i < matching.Count; i++)
        {
            // The last asset receives the remainder rather than a rounded share, so the balances
            // always sum exactly to the target.
            if (i == matching.Count - 1)
            {
                matching[i].Value = target - assigned;
                break;
            }

            decimal scaled = decimal.Round((matching[i].Value ?? 0m) * scale, 0, MidpointRounding.AwayFromZero);
            matching[i].Value = scaled;
            assigned += scaled;
        }
    }

    /// <summary>
    /// Only expenses with a positive amount are rescaled; entries that are zero or null are left
    /// untouched.
    /// </summary>
    private static void ScaleAnnualExpenses(PlannerProfile profile, decimal targetAnnual)
    {
        targetAnnual = Math.Max(0m, decimal.Round(targetAnnual, 0, MidpointRounding.AwayFromZero));

        var entries = profile.Expenses.Where(e => (e.Amount ?? 0m) > 0m).ToList();
        if (targetAnnual <= 0m)
        {
            foreach (var e in entries)
                e.Amount = 0m;
            return;
        }

        // When no positive expense exists, one annual entry carrying the whole target is added.
        if (entries.Count == 0)
        {
            profile.Expenses.Add(new ExpenseInfo
            {
                ExpenseType = "Annual expenses",
                Amount = targetAnnual,
                Frequency = "Annual",
            });
            return;
        }

        decimal currentAnnual = 0m;
        foreach (var e in entries)
            currentAnnual += ToAnnual(e);

        if (currentAnnual <= 0m)
        {
            entries[0].Amount = targetAnnual;
            entries[0].Frequency = "Annual";
            return;
        }

        // For example, 1000 monthly (12000 a year) plus 6000 annual with a target of 36000 gives a
        // scale of 2. The monthly entry becomes 2000, and the annual entry takes the remaining
        // 12000.
        decimal scale = targetAnnual / currentAnnual;
        decimal assigned = 0m;

        for (int i = 0; i < entries.Count; i++)
        {
            if (i == entries.Count - 1)
            {
                decimal remaining = targetAnnual - assigned;
                // The remainder is converted back to the entry's own frequency and rounded per
                // period. For a monthly entry, a remainder of 10001 is stored as 833, which is
                // 9996 a year.
                entries[i].Amount = FromAnnual(remaining, entries[i].Frequency);
                break;
            }

            decimal scaledAnnual = decimal.Round(ToAnnual(entries[i]) * scale, 0, MidpointRounding.AwayFromZero);
            entries[i].Amount = FromAnnual(scaledAnnual, entries[i].Frequency);
            assigned += scaledAnnual;
        }
    }

    /// <summary>
    /// A blank frequency, or any value other than Annual, Quarterly or Semi-annual, is treated as
    /// monthly and multiplied by 12.
    /// </summary>
    private static decimal ToAnnual(ExpenseInfo expense)
    {
        decimal amount = expense.Amount ?? 0m;
        string freq = string.IsNullOrWhiteSpace(expense.Frequency) ? "Monthly" : expense.Frequency.Trim();

        return freq.Equals("Annual", StringComparison.OrdinalIgnoreCase) ? amount
            : freq.Equals("Quarterly", StringComparison.OrdinalIgnoreCase) ? amount * 4m
            : freq.Equals("Semi-annual", StringComparison.OrdinalIgnoreCase) ? amount * 2m
            : amount * 12m;
    }

    /// <summary>
    /// Uses the same frequency rules as ToAnnual and rounds each period's amount to whole units,
    /// away from zero at the midpoint.
    /// </summary>
    private static decimal FromAnnual(decimal annual, string? frequency)
    {
        string freq = string.IsNullOrWhiteSpace(frequency) ? "Monthly" : frequency.Trim();
        if (freq.Equals("Annual", StringComparison.OrdinalIgnoreCase))
            return annual;
        if (freq.Equals("Quarterly", StringComparison.OrdinalIgnoreCase))
            return decimal.Round(annual / 4m, 0, MidpointRounding.AwayFromZero);
        if (freq.Equals("Semi-annual", StringComparison.OrdinalIgnoreCase))
            return decimal.Round(annual / 2m, 0, MidpointRounding.AwayFromZero);

        return decimal.Round(annual / 12m, 0, MidpointRounding.AwayFromZero);
    }

    /// <summary>
    /// HSA accounts are grouped with Roth accounts, so they are scaled by the Roth fact.
    /// </summary>
    private static bool IsRothLike(FinancialAssetInfo asset)
    {
        string type = asset.AssetType ?? string.Empty;
        return type.Contains("Roth", StringComparison.OrdinalIgnoreCase)
               || type.Contains("HSA", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The Roth check runs first, so a type such as "Roth IRA" or "Roth 401(k)" is never counted as
    /// traditional.
    /// </summary>
    private static bool IsTraditionalRetirement(FinancialAssetInfo asset)
    {
        if (IsRothLike(asset))
            return false;

        string type = asset.AssetType ?? string.Empty;
        return type.Contains("401", StringComparison.OrdinalIgnoreCase)
               || type.Contains("403", StringComparison.OrdinalIgnoreCase)
               || type.Contains("457", StringComparison.OrdinalIgnoreCase)
               || type.Contains("IRA", StringComparison.OrdinalIgnoreCase)
               || type.Contains("Pension", StringComparison.OrdinalIgnoreCase)
               || type.Contains("Retirement", StringComparison.OrdinalIgnoreCase)
               || (asset.IsTaxable == true && IsLikelyRetirement(type));
    }

    private static bool IsLikelyRetirement(string type)
    {
        return type.Contains("401", StringComparison.OrdinalIgnoreCase)
               || type.Contains("IRA", StringComparison.OrdinalIgnoreCase)
               || type.Contains("Retirement", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Everything that is neither Roth-like nor traditional falls here, including "Brokerage" and
    /// assets with no type.
    /// </summary>
    private static bool IsNonRetirementFinancial(FinancialAssetInfo asset)
    {
        if (IsRothLike(asset) || IsTraditionalRetirement(asset))
            return false;

        string type = asset.AssetType ?? string.Empty;
        return !type.Contains("401", StringComparison.OrdinalIgnoreCase)
               && !type.Contains("IRA", StringComparison.OrdinalIgnoreCase)
               && !type.Contains("Retirement", StringComparison.OrdinalIgnoreCase);
    }

    private static void ParseWithdrawal(string raw,
        out decimal? amount,
        out int? age)
    {
        amount = null;
        age = null;

        if (IsBlank(raw))
            return;

        // The lazy first group takes everything before the last "@", and the second group needs a
        // two- or three-digit age at the end. "15000 @ 65" splits into "15000" and 65.
        var at = Regex.Match(raw, @"^(.*?)\s*@\s*(\d{2,3})\s*$");
        if (at.Success)
        {
            if (TryParseMoney(at.Groups[1].Value, out decimal amt) && amt > 0m)
                amount = amt;
            // An age outside 40 to 100 is dropped while the amount is kept.
            if (TryParseInt(at.Groups[2].Value, out int atAge) && atAge is >= 40 and <= 100)
                age = atAge;
            return;
        }

        // Without an "@" suffix, the whole text is read as an amount, and no age is set.
        if (TryParseMoney(raw, out decimal plain) && plain > 0m)
            amount = plain;
    }

    private static decimal? ParseOptionalMoney(string raw, decimal? current)
    {
        if (IsBlank(raw))
            return null;
        return TryParseMoney(raw, out decimal value) ? value : current;
    }

    /// <summary>
    /// Whitespace and a lone hyphen, en dash or em dash all count as blank.
    /// </summary>
    private static bool IsBlank(string raw) =>
        string.IsNullOrWhiteSpace(raw) || raw is "-" or "—" or "–";

    private static bool TryParseInt(string raw, out int value)
    {
        // A trailing percent sign is stripped before the invariant parse; the current-culture
        // retry uses the untrimmed text. Whole numbers only, so "65.5" fails.
        string trimmed = raw.Trim().TrimEnd('%');
        return int.TryParse(trimmed, System.Globalization.NumberStyles.Integer,
                   System.Globalization.CultureInfo.InvariantCulture, out value)
               || int.TryParse(raw, System.Globalization.NumberStyles.Integer,
                   System.Globalization.CultureInfo.CurrentCulture, out value);
    }

    private static bool TryParsePercent(string raw, out decimal value)
    {
        // Every percent sign is removed. Float style allows a decimal point and exponent but no
        // thousands separators, so "1,5" fails the invariant parse and then depends on the current
        // culture.
        string normalized = raw.Replace("%", string.Empty, StringComparison.Ordinal).Trim();
        return decimal.TryParse(normalized, System.Globalization.NumberStyles.Float,
                   System.Globalization.CultureInfo.InvariantCulture, out value)
               || decimal.TryParse(normalized, System.Globalization.NumberStyles.Float,
                   System.Globalization.CultureInfo.CurrentCulture, out value);
    }

    private static bool TryParseMoney(string raw, out decimal value)
    {
        if (IsBlank(raw))
        {
            value = 0m;
            return false;
        }

        // Dollar signs and commas are removed first, so "$1,234.50" is parsed as 1234.50.
        string normalized = raw.Replace("$", string.Empty, StringComparison.Ordinal)
            .Replace(",", string.Empty, StringComparison.Ordinal)
            .Trim();

        bool ok = decimal.TryParse(normalized, System.Globalization.NumberStyles.Number,
                      System.Globalization.CultureInfo.InvariantCulture, out value)
                  || decimal.TryParse(normalized, System.Globalization.NumberStyles.Number,
                      System.Globalization.CultureInfo.CurrentCulture, out value);
        if (ok)
            value = Math.Max(0m, decimal.Round(value, 0, MidpointRounding.AwayFromZero));
        return ok;
    }
}
