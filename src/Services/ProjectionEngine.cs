/*
 * Turns a planner profile into one projection row per age, from a resolved start age through at
 * least 100. Build seeds three running balances: a pre-tax "Trad (t)" bucket and a Roth bucket,
 * both from SplitRetirementBalances, and non-retirement investments from
 * SumNonRetirementFinancialAssets. Each year it takes the RMD, then any scheduled Roth conversion,
 * then elective withdrawals, Social Security, inflated expenses and salary. It sends the year's
 * ordinary income to IncomeTaxCalculator for federal and state tax and records a row with
 * explanatory tooltip strings. Only after the row is recorded does it subtract withdrawals and
 * apply growth, so each row shows beginning-of-year balances. The remaining static helpers build
 * the tooltip text, annualize expenses, classify account types by substring, and map a spouse's
 * age onto the primary's age axis.
 */
using System.Globalization;
using RetirementPlanner.Models;

namespace RetirementPlanner.Services;

/// <summary>
/// Builds a year-by-year projection table from the current planner profile.
/// </summary>
public static class ProjectionEngine
{
    /// <summary>
    /// Projects Age / Year / FinancialAssetsTotal / TaxableBalance / ROTH / TaxableInvestments
    /// using the entered balances, contributions, growth rate, and withdrawals.
    /// </summary>
    public static IReadOnlyList<ProjectionYearRow> Build(PlannerProfile profile)
    {
        // The start age is the primary's current age when it can be derived and falls in 18–110,
        // otherwise the desired retirement age when it falls in 40–100; with neither, there is no
        // age axis and an empty list is returned.
        int? startAge = ResolveStartAge(profile);
        if (startAge is null)
        {
            return Array.Empty<ProjectionYearRow>();
        }

        (decimal taxable, decimal roth) = SplitRetirementBalances(profile);
        // Non-retirement assets form their own running balance that is never grown by the interest
        // rate; it changes only by each year's net savings.
        decimal taxableInvestments = SumNonRetirementFinancialAssets(profile);
        // Negative percentages are clamped to zero before converting to fractions (6.5 becomes
        // 0.065), so no rate can shrink a balance or deflate an amount.
        decimal interestRate = Math.Max(0m, profile.AverageAnnualInterestRatePercent) / 100m;
        decimal inflationRate = Math.Max(0m, profile.InflationRatePercent) / 100m;
        decimal ssColaRate = Math.Max(0m, profile.SocialSecurityColaPercent) / 100m;
        bool married = profile.IsMarried;

        // A missing or out-of-range desired retirement age falls back to 65; this value only
        // decides when earned income stops and does not move the projection's start.
        int primaryRetirementAge = profile.Primary.DesiredRetirementAge is >= 40 and <= 100
            ? profile.Primary.DesiredRetirementAge.Value
            : 65;

        // Elective withdrawal amounts are expressed in dollars of their start age and are inflated
        // from that age onward; NormalizeWithdrawalAge maps a missing age or one outside 40–100 to
        // 65.
        decimal electiveTaxable = Math.Max(0m, profile.InitialTaxableWithdrawalAmount ?? 0m);
        int electiveTaxableStartAge = NormalizeWithdrawalAge(profile.InitialTaxableWithdrawalAge);
        // Spouse Social Security is added only when married, and both benefits are merged into one
        // stream that starts at the primary's start age and grows at the COLA rate.
        decimal electiveSocialSecurity = Math.Max(0m, profile.Income.PrimaryAnnualSocialSecurity ?? 0m);
        if (married)
        {
            electiveSocialSecurity += Math.Max(0m, profile.Income.SpouseAnnualSocialSecurity ?? 0m);
        }

        // Unlike the withdrawal ages, this start age is not range-checked; only a missing value
        // becomes 65.
        int ssStartAge = profile.Income.PrimarySocialSecurityStartAge ?? 65;
        decimal electiveNonTaxable = Math.Max(0m, profile.InitialNonTaxableWithdrawalAmount ?? 0m);
        int electiveNonTaxableStartAge = NormalizeWithdrawalAge(profile.InitialNonTaxableWithdrawalAge);

        decimal currentTaxableEarnedIncome = SumCurrentTaxableEarnedIncome(profile, married);
        decimal annualExpensesBase = SumAnnualExpenses(profile);
        // The filing-status text only feeds tooltips; the tax calculator receives the married flag
        // instead.
        string filingStatus = married ? "married filing jointly" : "single";

        // The end age is never below 100, so a start age above 100 (possible because current age
        // is accepted up to 110) yields exactly one row.
        int endAge = Math.Max(startAge.Value, 100);
        var rows = new List<ProjectionYearRow>();

        for (int age = startAge.Value; age <= endAge; age++)
        {
            int yearsFromStart = age - startAge.Value;
            // Row 1 is always the current calendar year, which is how scheduled Roth conversions
            // keyed by calendar year line up with ages.
            int calendarYear = DateTime.Today.Year + yearsFromStart;
            // A null or non-positive factor means no RMD this year; for example, a taxable balance
            // of 500,000 with a factor of 25.0 gives an RMD of 20,000, which is capped at the
            // balance itself.
            decimal? rmdPeriod = TaxRmdDataService.GetRmdPeriod(age);
            decimal requiredRmd = 0m;
            if (rmdPeriod is > 0m && taxable > 0m)
            {
                requiredRmd = Math.Min(taxable, RoundMoney(taxable / rmdPeriod.Value));
            }

            (decimal conversionRequested, decimal conversionTaxPercent) =
                SumRothConversionsForCalendarYear(profile, calendarYear);

            // The pre-tax bucket is drawn in a fixed order: RMD first, then the conversion, then
            // the elective withdrawal, each capped by what is left; with 30,000 available, a 2,000
            // RMD and a 40,000 requested conversion, the conversion becomes 28,000 and the
            // elective withdrawal 0.
            decimal afterRmd = Math.Max(0m, taxable - requiredRmd);
            decimal rothConversion = Math.Min(afterRmd, conversionRequested);
            decimal electiveTaxableWithdrawal = Math.Min(
                Math.Max(0m, afterRmd - rothConversion),
                InflatedAmount(electiveTaxable, electiveTaxableStartAge, age, inflationRate));

            // The benefit is zero before the start age and then compounds at the COLA rate rather
            // than at general inflation.
            decimal socialSecurity = InflatedAmount(
                electiveSocialSecurity,
                ssStartAge,
                age,
                ssColaRate);

            decimal electiveNonTaxableReq = InflatedAmount(
                electiveNonTaxable,
                electiveNonTaxableStartAge,
                age,
                inflationRate);
            // The Roth withdrawal is capped by the beginning-of-year Roth balance, so money
            // converted this year cannot be withdrawn until the following row.
            decimal electiveNonTaxableWithdrawal = Math.Min(roth, electiveNonTaxableReq);

            // Expenses inflate from the first projected year, not from any start age, and every
            // positive expense line counts in every year; expense end dates appear only in the
            // tooltip text.
            decimal expensesThisYear = InflatedFromStart(
                annualExpensesBase,
                yearsFromStart,
                inflationRate);

            // Salary stops in the year the primary reaches the retirement age; before that, it
            // grows with inflation from the first projected year.
            decimal earnedIncome = age < primaryRetirementAge
                ? InflatedFromStart(currentTaxableEarnedIncome, yearsFromStart, inflationRate)
                : 0m;

            // Social Security is left out of this first sum so the check below can tell whether
            // any other ordinary income exists.
            decimal taxableIncomeForTax =
                requiredRmd +
                rothConversion +
                electiveTaxableWithdrawal +
                earnedIncome;

            decimal taxableSocialSecurity = 0m;
            // A flat 85% of the benefit becomes taxable only when other taxable income is
            // positive: a 30,000 benefit with 10,000 of other income adds 25,500, while with no
            // other income the benefit is untaxed.
            if (socialSecurity > 0m && taxableIncomeForTax > 0m)
            {
                taxableSocialSecurity = RoundMoney(socialSecurity * 0.85m);
                taxableIncomeForTax += taxableSocialSecurity;
            }

            IncomeTaxCalculator.TaxBracketPosition federalAnalysis =
                IncomeTaxCalculator.AnalyzeFederal(taxableIncomeForTax, married);
            IncomeTaxCalculator.TaxBracketPosition stateAnalysis =
                IncomeTaxCalculator.AnalyzeState(taxableIncomeForTax, married);
            decimal federalTax = federalAnalysis.TaxAmount;
            decimal stateTax = stateAnalysis.TaxAmount;
            decimal totalTax = federalTax + stateTax;
            decimal? effectiveTaxRatePercent = null;
            decimal? federalTaxBracketPercent = null;
            decimal? taxBracketRemaining = null;
            // With no taxable income, the rate, bracket and remaining-room values stay null, so
            // those cells show as blank rather than zero.
            if (taxableIncomeForTax > 0m)
            {
                // The federal and state effective rates are fractions; they are added before
                // scaling, so 0.1234 + 0.0456 becomes 16.9 after rounding to one decimal.
                effectiveTaxRatePercent = Math.Round(
                    (federalAnalysis.EffectiveRate + stateAnalysis.EffectiveRate) * 100m,
                    1,
                    MidpointRounding.AwayFromZero);
                federalTaxBracketPercent = Math.Round(
                    federalAnalysis.MarginalRate * 100m,
                    1,
                    MidpointRounding.AwayFromZero);
                taxBracketRemaining = federalAnalysis.RemainingInBracket;
            }

            decimal taxPaidFromConversion = 0m;
            decimal rothConversionToRoth = rothConversion;
            // The tax on a conversion is its marginal cost: total tax minus the federal and state
            // tax on income without the conversion. With a 20,000 conversion, a 4,400 difference
            // and a 50% setting, 2,200 is paid from the conversion and 17,800 reaches the Roth.
            if (rothConversion > 0m && conversionTaxPercent > 0m)
            {
                decimal taxableIncomeWithoutConversion = Math.Max(0m, taxableIncomeForTax - rothConversion);
                decimal federalTaxWithout = IncomeTaxCalculator.ComputeFederalTax(taxableIncomeWithoutConversion, married);
                decimal stateTaxWithout = IncomeTaxCalculator.ComputeStateTax(taxableIncomeWithoutConversion, married);
                decimal taxDueOnConversion = Math.Max(0m, totalTax - (federalTaxWithout + stateTaxWithout));
                taxPaidFromConversion = RoundMoney(taxDueOnConversion * (conversionTaxPercent / 100m));
                rothConversionToRoth = Math.Max(0m, RoundMoney(rothConversion - taxPaidFromConversion));
            }

            // This is the Income (t) column and deliberately excludes taxable Social Security,
            // which appears only in the tax base (taxableIncomeForTax).
            decimal taxableIncomeTotal = RoundMoney(
                earnedIncome +
                electiveTaxableWithdrawal +
                requiredRmd +
                rothConversion);

            // Outflows are stored as negative numbers so they can be added directly in the
            // net-savings formula and shown as negative columns.
            decimal expensesSigned = expensesThisYear > 0m ? -RoundMoney(expensesThisYear) : 0m;
            decimal federalTaxSigned = federalTax > 0m ? -RoundMoney(federalTax) : 0m;
            decimal stateTaxSigned = stateTax > 0m ? -RoundMoney(stateTax) : 0m;
            decimal totalTaxSigned = federalTaxSigned + stateTaxSigned;

            // The conversion is counted as income, but its Roth-bound part leaves cash flow, so it
            // is subtracted. Example: 80,000 income − 17,800 kept in Roth − 40,000 expenses −
            // 15,000 tax = 7,200. A negative result draws down the investment balance.
            decimal netSavings = RoundMoney(
                taxableIncomeTotal -
                rothConversionToRoth +
                expensesSigned +
                totalTaxSigned);

            // The investment balance has no floor, so a run of negative net savings carries a
            // negative balance into later rows.
            decimal taxableInvestmentsBeginning = RoundMoney(taxableInvestments);
            decimal taxableInvestmentsNext = RoundMoney(taxableInvestmentsBeginning + netSavings);

            // All three balances are captured before this year's withdrawals, conversions and
            // growth are applied at the end of the loop body.
            decimal financialAssetsTotal = RoundMoney(taxable + roth);
            decimal taxableBalance = RoundMoney(taxable);
            decimal nonTaxableBalance = RoundMoney(roth);

            // The tooltip recomputes next year's balance with the same formula as the update at
            // the end of the loop, so the two must be changed together.
            var taxableBalanceTip = BuildTaxableBalanceTip(
                taxableBalance,
                requiredRmd,
                rothConversion,
                electiveTaxableWithdrawal,
                interestRate,
                profile.AverageAnnualInterestRatePercent);

            var rothConversionTip = BuildRothConversionTip(
                calendarYear,
                conversionRequested,
                rothConversion,
                rothConversionToRoth,
                taxPaidFromConversion,
                conversionTaxPercent);

            var taxableInvestmentsTip = BuildTaxableInvestmentsTip(
                year: rows.Count + 1,
                beginning: taxableInvestmentsBeginning,
                netSavings: netSavings,
                next: taxableInvestmentsNext);

            // The note distinguishes three cases: at or past retirement age, an inflated salary
            // before retirement, and no salary entered at all.
            string earnedIncomeNote = age >= primaryRetirementAge
                ? $"\nEarned income ended at retirement age {primaryRetirementAge}."
                : earnedIncome > 0m
                    ? $"\nEarned income is salary inflated {yearsFromStart} year(s) at {Pct(profile.InflationRatePercent)} " +
                      $"(ends at retirement age {primaryRetirementAge})."
                    : "\nNo current salary entered on the Income tab.";

            // NullIfZero turns zero (and any negative) amounts into blank cells, while balances,
            // taxes and net savings are always stored as numbers.
            rows.Add(new ProjectionYearRow
            {
                Age = age,
                Year = rows.Count + 1,
                CalendarYear = calendarYear,
                RmdMultiplier = rmdPeriod,
                FinancialAssetsTotal = financialAssetsTotal,
                TaxableBalance = taxableBalance,
                RothConversion = NullIfZero(rothConversion),
                RequiredRmdWithdrawal = NullIfZero(requiredRmd),
                ElectiveTaxableWithdrawal = NullIfZero(electiveTaxableWithdrawal),
                ElectiveSocialSecurityWithdrawal = NullIfZero(socialSecurity),
                NonTaxableBalance = nonTaxableBalance,
                ElectiveNonTaxableWithdrawal = NullIfZero(electiveNonTaxableWithdrawal),
                TaxableInvestments = taxableInvestmentsBeginning,
                Expenses = expensesSigned < 0m ? expensesSigned : null,
                TaxableIncome = NullIfZero(taxableIncomeTotal),
                TotalTax = totalTaxSigned,
                NetSavings = netSavings,
                EffectiveTaxRatePercent = effectiveTaxRatePercent,
                FederalTaxBracketPercent = federalTaxBracketPercent,
                TaxBracketRemaining = taxBracketRemaining,
                FederalTax = federalTaxSigned,
                StateTax = stateTaxSigned,
                AgeTip =
                    $"Age {age} in calendar year {calendarYear}.",
                YearTip =
                    $"Projection year {rows.Count + 1} of {endAge - startAge.Value + 1} " +
                    $"(age {startAge} → {endAge}).",
                RmdMultiplierTip = rmdPeriod is > 0m
                    ? $"IRS Uniform Lifetime Table factor at age {age}: {Fmt(rmdPeriod.Value, "0.0")}.\n" +
                      "RMD = taxable balance ÷ this factor."
                    : $"No RMD required at age {age} (RMDs begin at age 72).",
                FinancialAssetsTotalTip =
                    $"Taxable {Money(taxableBalance)} + non-taxable {Money(nonTaxableBalance)} = {Money(financialAssetsTotal)}.\n" +
                    "Balances shown before this year's withdrawals.",
                TaxableBalanceTip = taxableBalanceTip,
                RothConversionTip = rothConversionTip,
                RequiredRmdWithdrawalTip = requiredRmd > 0m
                    ? $"Required RMD = {Money(taxableBalance)} ÷ {Fmt(rmdPeriod!.Value, "0.0")} = {Money(requiredRmd)}.\n" +
                      "Pulled from Trad (t)."
                    : (rmdPeriod is > 0m
                        ? $"RMD applies at this age, but taxable balance is $0."
                        : $"No RMD at age {age}."),
                ElectiveTaxableWithdrawalTip = BuildElectiveTip(
                    "taxable",
                    electiveTaxable,
                    electiveTaxableStartAge,
                    age,
                    inflationRate,
                    requested: InflatedAmount(electiveTaxable, electiveTaxableStartAge, age, inflationRate),
                    taken: electiveTaxableWithdrawal,
                    capped: electiveTaxableWithdrawal < InflatedAmount(
                        electiveTaxable,
                        electiveTaxableStartAge,
                        age,
                        inflationRate)),
                ElectiveSocialSecurityWithdrawalTip = BuildSsTip(
                    electiveSocialSecurity,
                    ssStartAge,
                    age,
                    ssColaRate,
                    socialSecurity,
                    profile.SocialSecurityColaPercent),
                NonTaxableBalanceTip = BuildNonTaxableBalanceTip(
                    nonTaxableBalance,
                    rothConversionToRoth,
                    taxPaidFromConversion,
                    electiveNonTaxableWithdrawal,
                    interestRate,
                    profile.AverageAnnualInterestRatePercent),
                ElectiveNonTaxableWithdrawalTip = BuildElectiveTip(
                    "non-taxable",
                    electiveNonTaxable,
                    electiveNonTaxableStartAge,
                    age,
                    inflationRate,
                    requested: electiveNonTaxableReq,
                    taken: electiveNonTaxableWithdrawal,
                    capped: electiveNonTaxableWithdrawal < electiveNonTaxableReq),
                TaxableInvestmentsTip = taxableInvestmentsTip,
                ExpensesTip = BuildExpensesTip(
                    profile,
                    annualExpensesBase,
                    yearsFromStart,
                    inflationRate,
                    profile.InflationRatePercent,
                    expensesThisYear,
                    expensesSigned),
                TaxableIncomeTip =
                    $"Income (t) = earned income {Money(earnedIncome)} + " +
                    $"Trad w/d (t) {Money(electiveTaxableWithdrawal)} + RMD w/d (t) {Money(requiredRmd)} + " +
                    $"ROTH Conv (t) {Money(rothConversion)} = {Money(taxableIncomeTotal)}." +
                    earnedIncomeNote,
                FederalTaxTip =
                    $"Federal income tax ({filingStatus}) on taxable income {Money(taxableIncomeForTax)}.\n" +
                    $"Taxable income = RMD w/d (t) {Money(requiredRmd)} + ROTH Conv (t) {Money(rothConversion)} + " +
                    $"Trad w/d (t) {Money(electiveTaxableWithdrawal)} + taxable SS {Money(taxableSocialSecurity)} + earned income {Money(earnedIncome)}.\n" +
                    "Taxable SS uses 85% of SS when other ordinary income exists.\n" +
                    $"Shown as an outflow: {Money(federalTaxSigned)}.",
                StateTaxTip =
                    $"NY state income tax ({filingStatus}) on the same taxable income {Money(taxableIncomeForTax)}.\n" +
                    $"Shown as an outflow: {Money(stateTaxSigned)}.",
                TotalTaxTip =
                    $"Federal {Money(federalTaxSigned)} + State {Money(stateTaxSigned)} = {Money(totalTaxSigned)}.\n" +
                    "Taxes are shown as negative outflows.",
                NetSavingsTip =
                    "Formula used: Income (t) − ROTH Conv kept in ROTH + Expenses + Total Tax\n" +
                    "(Expenses and Total Tax are negative outflows)\n" +
                    $"= {Money(taxableIncomeTotal)} − {Money(rothConversionToRoth)} + {Money(expensesSigned)} + {Money(totalTaxSigned)} = {Money(netSavings)}.",
                EffectiveTaxRateTip = BuildEffectiveTaxRateTip(
                    taxableIncomeForTax,
                    federalTax,
                    stateTax,
                    federalAnalysis.EffectiveRate,
                    stateAnalysis.EffectiveRate,
                    effectiveTaxRatePercent),
                FederalTaxBracketTip = BuildFederalTaxBracketTip(
                    taxableIncomeForTax,
                    filingStatus,
                    federalAnalysis),
                TaxBracketRemainingTip = BuildTaxBracketRemainingTip(
                    taxableIncomeForTax,
                    federalAnalysis)
            });

            // Withdrawals and the net conversion are applied before growth, so money taken out
            // this year earns nothing; both buckets are floored at zero before interest is
            // applied.
            taxable = Math.Max(0m, taxable - requiredRmd - rothConversion - electiveTaxableWithdrawal);
            roth = Math.Max(0m, roth - electiveNonTaxableWithdrawal + rothConversionToRoth);

            taxable = RoundMoney(taxable * (1m + interestRate));
            roth = RoundMoney(roth * (1m + interestRate));
            // The investment balance carries the already-rounded value shown in this row's
            // tooltip, keeping consecutive rows consistent.
            taxableInvestments = taxableInvestmentsNext;
        }

        return rows;
    }

    /// <summary>
    /// Requested ROTH Conv (t) amount and amount-weighted tax-from-conversion percent for matching calendar rows on the Income tab.
    /// </summary>
    public static (decimal RequestedAmount, decimal TaxFromConversionPercent)
        SumRothConversionsForCalendarYear(PlannerProfile profile, int calendarYear)
    {
        // The percent is weighted by amount: 10,000 at 20% plus 30,000 at 40% gives (200,000 +
        // 1,200,000) ÷ 40,000 = 35%.
        decimal totalRequested = 0m;
        decimal weightedTaxPercent = 0m;

        foreach (RothOnetimeConversionInfo conversion in profile.RothOnetimeConversions)
        {
            decimal amount = conversion.ConversionAmount ?? 0m;
            if (amount <= 0m)
            {
                continue;
            }

            // One-time conversions match only their exact year; conversions with non-positive or
            // missing amounts were already skipped above.
            if (conversion.Year != calendarYear)
            {
                continue;
            }

            totalRequested += amount;
            weightedTaxPercent += amount * Math.Clamp(conversion.TaxFromConversionPercent, 0m, 100m);
        }

        foreach (RothOngoingConversionInfo conversion in profile.RothOngoingConversions)
        {
            decimal amount = conversion.ConversionAmount ?? 0m;
            if (amount <= 0m)
            {
                continue;
            }

            // An ongoing conversion without a start year never applies.
            if (conversion.StartYear is not int startYear)
            {
                continue;
            }

            // A missing or sub-1 duration means one year; a start of 2030 with 3 years covers
            // 2030, 2031 and 2032, and the range's upper bound is exclusive.
            int years = conversion.NumberOfYears is >= 1 ? conversion.NumberOfYears!.Value : 1;
            if (calendarYear < startYear || calendarYear >= startYear + years)
            {
                continue;
            }

            totalRequested += amount;
            weightedTaxPercent += amount * Math.Clamp(conversion.TaxFromConversionPercent, 0m, 100m);
        }

        // With no matching conversions, the percent is 0 rather than a division by zero; it is
        // returned unrounded, while the total is rounded to whole dollars.
        decimal weightedPercent = totalRequested > 0m
            ? weightedTaxPercent / totalRequested
            : 0m;

        return (RoundMoney(totalRequested), weightedPercent);
    }

    /// <summary>
    /// Sum of non-retirement financial assets (cash, CD, bonds, MM, investment, other — not 401(k), 403(b), IRA, Roth…).
    /// </summary>
    public static decimal SumNonRetirementFinancialAssets(PlannerProfile profile)
    {
        // Only positive values count, and an asset with a blank type is treated as non-retirement
        // because IsRetirementAccount returns false for it.
        return RoundMoney(profile.FinancialAssets
            .Where(asset => (asset.Value ?? 0m) > 0m)
            .Where(asset => !IsRetirementAccount(asset.AssetType))
            .Sum(asset => asset.Value ?? 0m));
    }

    /// <summary>
    /// Taxable bucket: Traditional IRA, SEP IRA, 401(k) (including Solo 401(k) and 401(k)), and Traditional 403(b).
    /// Roth IRA, Roth 401(k), and Roth 403(b) are excluded — they belong in the Roth/non-taxable bucket.
    /// Any other retirement account explicitly marked IsTaxable is also counted as taxable.
    /// Non-retirement assets (cash, CD, brokerage…) are left out: they are taxable investments.
    /// </summary>
    public static (decimal Taxable, decimal Roth) SplitRetirementBalances(PlannerProfile profile)
    {
        // Retirement assets are classified by substring. The Roth/HSA test runs first, so "Roth
        // 401(k)" lands in the Roth bucket even though it also matches the pre-tax 401(k) test.
        // HSA accounts are also placed in the Roth bucket.
        decimal taxable = 0m;
        decimal roth = 0m;

        foreach (FinancialAssetInfo asset in profile.FinancialAssets)
        {
            decimal value = asset.Value ?? 0m;
            if (value <= 0m || !IsRetirementAccount(asset.AssetType))
            {
                continue;
            }

            string type = asset.AssetType ?? string.Empty;
            if (type.Contains("Roth", StringComparison.OrdinalIgnoreCase) ||
                type.Contains("HSA", StringComparison.OrdinalIgnoreCase))
            {
                roth += value;
                continue;
            }

            // An account counts as taxable either because its type matches the pre-tax rules or
            // because its IsTaxable flag is set.
            if (IsPreTaxRetirement(type) || asset.IsTaxable)
            {
                taxable += value;
                continue;
            }

            roth += value;
        }

        return (taxable, roth);
    }

    private static string BuildRothConversionTip(
        int calendarYear,
        decimal requested,
        decimal taken,
        decimal toRoth,
        decimal taxPaidFromConversion,
        decimal taxFromConversionPercent)
    {
        // The tip describes the requested amount first, then any cap from the pre-tax balance,
        // then how the conversion tax was split.
        if (requested <= 0m)
        {
            return $"No ROTH conversions scheduled for calendar year {calendarYear}.";
        }

        var tip = $"ROTH Conv (t) scheduled for {calendarYear}: {Money(requested)} pulled from Trad (t).";

        if (taken < requested)
        {
            tip += $"\nCapped by Trad (t) after RMD w/d (t) to {Money(taken)}.";
        }

        // When a tax percent applies, the tip shows the dollars withheld and the net reaching the
        // Roth; otherwise the full converted amount is shown as reaching the Roth.
        if (taken > 0m && taxFromConversionPercent > 0m)
        {
            tip +=
                $"\n{Pct(taxFromConversionPercent)} of conversion tax paid from conversion dollars " +
                $"({Money(taxPaidFromConversion)}); {Money(toRoth)} increases ROTH.";
        }
        else if (taken > 0m)
        {
            tip += $"\nFull {Money(toRoth)} increases ROTH; tax paid from other sources.";
        }

        return tip;
    }

    private static string BuildTaxableInvestmentsTip(
        int year,
        decimal beginning,
        decimal netSavings,
        decimal next)
        => string.Concat(
            year == 1
                ? "Year 1 starts as the sum of non-retirement financial assets (Cash, CD, Bonds, Money Market, Investment, Other — excludes 401(k), IRA, Roth, HSA, 403(b), etc.).\n"
                : "Beginning balance carried from prior year after adding Net Savings.\n",
            "Formula used: Invest (t) + Net Savings\n",
            $"= {Money(beginning)} + {Money(netSavings)} = {Money(next)} next year.\n",
            "Net Savings = Income (t) − ROTH Conv kept in ROTH − Expenses − Total Tax.");

    private static string BuildEffectiveTaxRateTip(
        decimal taxableIncomeForTax,
        decimal federalTax,
        decimal stateTax,
        decimal federalEffectiveRate,
        decimal stateEffectiveRate,
        decimal? combinedPercent)
    {
        // The check on combinedPercent mirrors Build, which sets the combined rate only when
        // taxable income is positive.
        if (taxableIncomeForTax <= 0m || combinedPercent is null)
        {
            return "No taxable income this year, so effective tax rate is not calculated.";
        }

        decimal federalPercent = federalEffectiveRate * 100m;
        decimal statePercent = stateEffectiveRate * 100m;
        return
            $"Formula used: (Federal tax ÷ taxable income) + (State tax ÷ taxable income)\n" +
            $"Federal effective = {Money(federalTax)} ÷ {Money(taxableIncomeForTax)} = {Pct(federalPercent)}\n" +
            $"State effective = {Money(stateTax)} ÷ {Money(taxableIncomeForTax)} = {Pct(statePercent)}\n" +
            $"Tax rate = {Pct(federalPercent)} + {Pct(statePercent)} = {Pct(combinedPercent.Value)}.";
    }

    private static string BuildFederalTaxBracketTip(
        decimal taxableIncomeForTax,
        string filingStatus,
        IncomeTaxCalculator.TaxBracketPosition federalAnalysis)
    {
        // A zero marginal rate is reported the same way as zero income, with no bracket shown.
        if (taxableIncomeForTax <= 0m || federalAnalysis.MarginalRate <= 0m)
        {
            return "No taxable income this year, so federal tax bracket is not calculated.";
        }

        string marginalPercent = Pct(federalAnalysis.MarginalRate * 100m);
        string lower = Money(federalAnalysis.BracketLowerExclusive);
        // A null upper bound marks the top bracket, which is shown as having no upper limit.
        string upper = federalAnalysis.BracketUpperInclusive is decimal top
            ? Money(top)
            : "no upper limit";

        return
            $"Formula used: find the highest federal bracket whose range contains taxable income for tax.\n" +
            $"Taxable income ({filingStatus}): {Money(taxableIncomeForTax)}\n" +
            $"Fits in federal bracket {marginalPercent} " +
            $"(income above {lower} through {upper}).\n" +
            $"Tax bracket = {marginalPercent}.";
    }

    private static string BuildTaxBracketRemainingTip(
        decimal taxableIncomeForTax,
        IncomeTaxCalculator.TaxBracketPosition federalAnalysis)
    {
        if (taxableIncomeForTax <= 0m)
        {
            return "No taxable income this year, so tax bracket remaining is not calculated.";
        }

        // In the top bracket there is no ceiling to subtract from, so the remaining room is
        // reported as not applicable.
        if (federalAnalysis.BracketUpperInclusive is not decimal bracketTop)
        {
            return
                $"Formula used: bracket upper bound − taxable income.\n" +
                $"Current federal bracket ({Pct(federalAnalysis.MarginalRate * 100m)}) has no upper limit " +
                $"(income {Money(taxableIncomeForTax)} is in the top bracket), so remaining is n/a.";
        }

        // A null remaining amount is shown as $0 here, even though Build stores it as null in the
        // row.
        decimal remaining = federalAnalysis.RemainingInBracket ?? 0m;

        return
            $"Formula used: federal bracket upper bound − taxable income for tax\n" +
            $"= {Money(bracketTop)} − {Money(taxableIncomeForTax)} " +
            $"= {Money(remaining)}.\n" +
            $"This is how much more taxable income fits in the {Pct(federalAnalysis.MarginalRate * 100m)} federal bracket.";
    }

    private static string BuildTaxableBalanceTip(
        decimal beginning,
        decimal requiredRmd,
        decimal rothConversion,
        decimal electiveTaxable,
        decimal growthRate,
        decimal interestPercent)
    {
        // This mirrors the end-of-loop update: floor at zero, then grow and round; for example,
        // (100,000 − 4,000 − 10,000 − 6,000) × 1.05 = 84,000.
        decimal ending = Math.Max(0m, beginning - requiredRmd - rothConversion - electiveTaxable);
        decimal withInterest = RoundMoney(ending * (1m + growthRate));
        return
            $"Beginning Trad (t) this year: {Money(beginning)}.\n" +
            $"Formula used: (Trad (t) − RMD w/d (t) − ROTH Conv (t) − Trad w/d (t)) × (1 + interest)\n" +
            $"= ({Money(beginning)} − {Money(requiredRmd)} − {Money(rothConversion)} − {Money(electiveTaxable)}) × (1 + {Pct(interestPercent)})\n" +
            $"= {Money(ending)} × {Fmt(1m + growthRate, "0.####")} = {Money(withInterest)} next year.";
    }

    private static string BuildNonTaxableBalanceTip(
        decimal beginning,
        decimal toRoth,
        decimal taxPaidFromConversion,
        decimal electiveNonTaxable,
        decimal growthRate,
        decimal interestPercent)
    {
        // The Roth counterpart adds only the net conversion, so toRoth plus the tax paid recovers
        // the gross conversion for the extra line below.
        decimal ending = Math.Max(0m, beginning - electiveNonTaxable + toRoth);
        decimal withInterest = RoundMoney(ending * (1m + growthRate));
        string tip =
            $"Beginning ROTH this year: {Money(beginning)}.\n" +
            $"Formula used: (ROTH − ROTH w/d + ROTH Conv (t) net of conversion-tax %) × (1 + interest)\n" +
            $"= ({Money(beginning)} − {Money(electiveNonTaxable)} + {Money(toRoth)}) × (1 + {Pct(interestPercent)})\n" +
            $"= {Money(ending)} × {Fmt(1m + growthRate, "0.####")} = {Money(withInterest)} next year.";

        if (taxPaidFromConversion > 0m)
        {
            tip +=
                $"\nROTH Conv (t) net = conversion − tax from conversion $ = {Money(toRoth + taxPaidFromConversion)} − {Money(taxPaidFromConversion)} = {Money(toRoth)}.";
        }

        return tip;
    }

    private static string BuildElectiveTip(
        string kind,
        decimal baseAmount,
        int startAge,
        int age,
        decimal inflationRate,
        decimal requested,
        decimal taken,
        bool capped)
    {
        // The checks run in order: nothing entered, then not yet started; only after both does the
        // tip show the inflation math.
        if (baseAmount <= 0m)
        {
            return $"No initial {kind} elective withdrawal entered on the Income tab.";
        }

        if (age < startAge)
        {
            return $"Elective {kind} withdrawal starts at age {startAge} (this row is age {age}).";
        }

        int years = age - startAge;
        string tip =
            $"Initial {kind} w/d {Money(RoundMoney(baseAmount))} at age {startAge}, " +
            $"inflated {years} year(s) at {Pct(inflationRate * 100m)} = {Money(requested)}.";
        if (capped)
        {
            // The kind string selects which balance is named as the cap, so callers must pass
            // exactly "taxable" for the pre-tax wording.
            tip += kind == "taxable"
                ? $"\nCapped by available Trad (t) after RMD w/d (t) and ROTH Conv (t) to {Money(taken)}."
                : $"\nCapped by available ROTH balance to {Money(taken)}.";
        }

        return tip;
    }

    private static string BuildSsTip(
        decimal baseAnnual,
        int startAge,
        int age,
        decimal colaRate,
        decimal amount,
        decimal colaPercent)
    {
        if (baseAnnual <= 0m)
        {
            return "No Social Security amount entered on the Income tab.";
        }

        if (age < startAge)
        {
            return $"Social Security begins at age {startAge} (this row is age {age}).";
        }

        int years = age - startAge;
        // In the first benefit year there is no growth yet, so only the starting amount is shown.
        if (years == 0)
        {
            return $"Social Security starts this year at age {startAge}: {Money(amount)}.";
        }

        return
            $"Base SS {Money(RoundMoney(baseAnnual))} at age {startAge}, " +
            $"inflated {years} year(s) at SS COLA {Pct(colaPercent)} = {Money(amount)}.";
    }

    private static string BuildExpensesTip(
        PlannerProfile profile,
        decimal baseAnnualExpenses,
        int yearsFromStart,
        decimal inflationRate,
        decimal inflationPercent,
        decimal expensesThisYear,
        decimal expensesSigned)
    {
        // Either an empty expense base or a zero inflated amount suppresses the detailed
        // breakdown.
        if (baseAnnualExpenses <= 0m || expensesThisYear <= 0m)
        {
            return "No expenses entered on the Expenses tab.";
        }

        string tip =
            $"Formula used: Σ(annualized expense lines) × (1 + inflation)^{yearsFromStart}\n" +
            $"= {Money(RoundMoney(baseAnnualExpenses))} × {Fmt(1m + inflationRate, "0.####")}^{yearsFromStart} = {Money(expensesThisYear)}.\n" +
            $"Shown as an outflow: {Money(expensesSigned)}.\n" +
            "Details:";

        foreach (ExpenseInfo expense in profile.Expenses)
        {
            decimal amount = expense.Amount ?? 0m;
            if (amount <= 0m)
            {
                continue;
            }

            // A blank frequency is labelled Monthly, matching the default that ToAnnualAmount
            // applies to a null frequency.
            string frequency = string.IsNullOrWhiteSpace(expense.Frequency) ? "Monthly" : expense.Frequency.Trim();
            decimal annual = RoundMoney(ToAnnualAmount(amount, frequency));
            // Each line is annualized, rounded and inflated on its own, so the listed lines may
            // differ by a few dollars from the inflated total.
            decimal line = InflatedFromStart(annual, yearsFromStart, inflationRate);
            string name = string.IsNullOrWhiteSpace(expense.ExpenseType) ? "(unnamed)" : expense.ExpenseType.Trim();

            tip += $"\n• {name}: {Money(amount)} {frequency} → {Money(annual)}/yr";
            if (yearsFromStart > 0)
            {
                tip += $" → {Money(line)} this year";
            }

            if (expense.EndDate is DateTime end)
            {
                tip += $" (end {end:MMM yyyy})";
            }

            if (!string.IsNullOrWhiteSpace(expense.Notes))
            {
                tip += $" — {expense.Notes.Trim()}";
            }
        }

        tip +=
            $"\nBase annual total {Money(RoundMoney(baseAnnualExpenses))} inflated {yearsFromStart} year(s) " +
            $"at {Pct(inflationPercent)} = {Money(expensesThisYear)} " +
            $"(column value {Money(expensesSigned)}, through age 100).";

        return tip;
    }

    /// <summary>
    /// The total is left unrounded; rounding happens only after inflation, in InflatedFromStart.
    /// </summary>
    private static decimal SumAnnualExpenses(PlannerProfile profile)
    {
        decimal total = 0m;
        foreach (ExpenseInfo expense in profile.Expenses)
        {
            decimal amount = expense.Amount ?? 0m;
            if (amount <= 0m)
            {
                continue;
            }

            total += ToAnnualAmount(amount, expense.Frequency);
        }

        return total;
    }

    /// <summary>
    /// The spouse's salary counts only when married, and negative salaries are clamped to zero.
    /// </summary>
    private static decimal SumCurrentTaxableEarnedIncome(PlannerProfile profile, bool married)
    {
        decimal primary = Math.Max(0m, profile.Income.PrimaryAnnualSalary ?? 0m);
        decimal spouse = married ? Math.Max(0m, profile.Income.SpouseAnnualSalary ?? 0m) : 0m;
        return primary + spouse;
    }

    private static decimal ToAnnualAmount(decimal amount, string? frequency)
    {
        // Matching is case-insensitive and ignores surrounding spaces; any unrecognized text, like
        // a null value, is treated as monthly. For example, 500 quarterly gives 2,000 per year.
        return (frequency ?? "Monthly").Trim().ToLowerInvariant() switch
        {
            "monthly" => amount * 12m,
            "quarterly" => amount * 4m,
            "semi-annual" or "semiannual" or "semi annual" => amount * 2m,
            "annual" => amount,
            _ => amount * 12m,
        };
    }

    /// <summary>
    /// Matching is by case-insensitive substring, so any type containing IRA, 401(k), 403(b), Roth,
    /// HSA or a pre-tax keyword counts as a retirement account.
    /// </summary>
    private static bool IsRetirementAccount(string? type)
    {
        if (string.IsNullOrWhiteSpace(type))
        {
            return false;
        }

        return IsPreTaxRetirement(type) ||
               type.Contains("Roth", StringComparison.OrdinalIgnoreCase) ||
               type.Contains("HSA", StringComparison.OrdinalIgnoreCase) ||
               type.Contains("401(k)", StringComparison.OrdinalIgnoreCase) ||
               type.Contains("403(b)", StringComparison.OrdinalIgnoreCase) ||
               type.Contains("IRA", StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsPreTaxRetirement(string type)
    {
        // Any type containing "Traditional" counts as pre-tax even without an account keyword;
        // 401(k) and IRA types count only when "Roth" is absent.
        return type.Contains("Traditional", StringComparison.OrdinalIgnoreCase) ||
               type.Contains("403(b)", StringComparison.OrdinalIgnoreCase) ||
               (type.Contains("401(k)", StringComparison.OrdinalIgnoreCase) &&
                !type.Contains("Roth", StringComparison.OrdinalIgnoreCase)) ||
               (type.Contains("IRA", StringComparison.OrdinalIgnoreCase) &&
                !type.Contains("Roth", StringComparison.OrdinalIgnoreCase));
    }

    private static int? ResolveStartAge(PlannerProfile profile)
    {
        // A current age outside 18–110 is ignored rather than clamped, so the desired retirement
        // age becomes the fallback start.
        if (ResolveCurrentAge(profile.Primary) is int currentAge and >= 18 and <= 110)
        {
            return currentAge;
        }

        if (profile.Primary.DesiredRetirementAge is int desired and >= 40 and <= 100)
        {
            return profile.Primary.DesiredRetirementAge.Value;
        }

        return null;
    }

    /// <summary>
    /// Maps spouse age onto the primary user's age axis (for spouse SS row highlights).
    /// </summary>
    public static int? MapSpouseAgeOntoPrimaryAxis(
        PlannerProfile profile,
        int? spouseAge,
        IReadOnlyList<ProjectionYearRow>? rows = null)
    {
        // With both birth years, the axis age is the spouse age plus the birth-year gap: a primary
        // born 1960, a spouse born 1963 and a spouse age 67 give 70.
        if (!profile.IsMarried || spouseAge is null)
        {
            return null;
        }

        if (profile.Primary.BirthYear is int primaryBirthYear &&
            profile.Spouse.BirthYear is int spouseBirthYear)
        {
            int axisAge = spouseAge.Value + (spouseBirthYear - primaryBirthYear);
            if (rows is { Count: > 0 })
            {
                ProjectionYearRow? match = rows.FirstOrDefault(r => r.Age == axisAge);
                if (match is not null)
                {
                    return match.Age;
                }

                // When no row has that age, the event's calendar year picks the row, falling back
                // to the row with the nearest calendar year.
                int eventYear = spouseBirthYear + spouseAge.Value;
                ProjectionYearRow? byCalendar = rows.FirstOrDefault(r => r.CalendarYear == eventYear)
                    ?? rows.OrderBy(r => Math.Abs(r.CalendarYear - eventYear)).FirstOrDefault();
                if (byCalendar is not null)
                {
                    return byCalendar.Age;
                }
            }

            return axisAge;
        }

        // Without both birth years, the gap between the two current ages is used instead; if
        // either is unknown, the spouse age is returned unchanged.
        int? primaryAge = ResolveCurrentAge(profile.Primary);
        int? spouseAnchorAge = ResolveCurrentAge(profile.Spouse);
        if (primaryAge is not null && spouseAnchorAge is not null)
        {
            return spouseAge.Value + (primaryAge.Value - spouseAnchorAge.Value);
        }

        return spouseAge;
    }

    public static int? ResolveCurrentAge(PersonInfo person)
    {
        if (person.BirthYear is not int birthYear)
        {
            return null;
        }

        // A missing birth month counts as January, so the birthday is treated as already reached
        // this year; the day of the month is ignored.
        int birthMonth = person.BirthMonth ?? 1;
        DateTime today = DateTime.Today;
        int age = today.Year - birthYear;
        if (today.Month < birthMonth)
        {
            age--;
        }

        // Computed ages outside 0–120 return null, which callers treat the same as an unknown
        // birth year.
        return age is >= 0 and <= 120 ? age : null;
    }

    private static decimal InflatedAmount(decimal baseAmount, int startAge, int age, decimal inflationRate)
    {
        // Before its start age an amount is zero; at the start age it equals the rounded base
        // amount.
        if (baseAmount <= 0m || age < startAge)
        {
            return 0m;
        }

        int years = age - startAge;
        return InflatedFromStart(baseAmount, years, inflationRate);
    }

    private static decimal InflatedFromStart(decimal baseAmount, int yearsFromStart, decimal inflationRate)
    {
        if (baseAmount <= 0m)
        {
            return 0m;
        }

        if (yearsFromStart <= 0)
        {
            return RoundMoney(baseAmount);
        }

        // The power is computed in double and converted back to decimal; for example, 10,000 at 3%
        // for 2 years uses a factor of 1.0609 and gives 10,609.
        decimal factor = (decimal)Math.Pow((double)(1m + inflationRate), yearsFromStart);
        return RoundMoney(baseAmount * factor);
    }

    /// <summary>
    /// Only ages 40–100 are accepted; anything else, including null, becomes 65.
    /// </summary>
    private static int NormalizeWithdrawalAge(int? age) =>
        age is >= 40 and <= 100 ? age.Value : 65;

    /// <summary>
    /// Negative values also become null, not just zero.
    /// </summary>
    private static decimal? NullIfZero(decimal value) => value > 0m ? value : null;

    /// <summary>
    /// Rounds to whole dollars with halves rounded away from zero, so 2.5 becomes 3 and −2.5
    /// becomes −3.
    /// </summary>
    private static decimal RoundMoney(decimal value) =>
        Math.Round(value, 0, MidpointRounding.AwayFromZero);

    /// <summary>
    /// Currency with no decimals uses the current culture's symbol and negative-number pattern.
    /// </summary>
    private static string Money(decimal value) => value.ToString("C0", CultureInfo.CurrentCulture);

    private static string Pct(decimal percent) => $"{percent.ToString("0.0", CultureInfo.CurrentCulture)}%";

    private static string Fmt(decimal value, string format) => value.ToString(format, CultureInfo.CurrentCulture);
}
