namespace RetirementPlanner.Services;

/// <summary>
/// Progressive income tax on taxable income under the embedded 2026 federal and New York tables
/// (single or married filing jointly, no deduction). The Tax / RMD tab shows the same tables.
/// </summary>
public static class IncomeTaxCalculator
{
    /// <summary>Where an income falls in a bracket table and the tax it owes.</summary>
    public sealed record TaxBracketPosition(
        decimal TaxAmount,
        decimal EffectiveRate,
        decimal MarginalRate,
        decimal? RemainingInBracket,
        decimal BracketLowerExclusive,
        decimal? BracketUpperInclusive);

    /// <summary>Rates with the upper bound of every bracket but the last, which is open.</summary>
    internal sealed record BracketTable(decimal[] Rates, decimal[] UpperBounds);

    /// <summary>
    /// Every federal table shares this rate list. Each UpperBounds array holds one fewer entry than
    /// Rates.
    /// </summary>
    internal static readonly decimal[] FederalRates = [0.10m, 0.12m, 0.22m, 0.24m, 0.32m, 0.35m, 0.37m];

    internal static readonly BracketTable FederalSingle =
        new(FederalRates, [12_400m, 50_400m, 105_700m, 201_775m, 256_225m, 640_600m]);

    internal static readonly BracketTable FederalMarriedJointly =
        new(FederalRates, [24_800m, 100_800m, 211_400m, 403_550m, 512_450m, 768_700m]);

    /// <summary>Shown on the Tax / RMD tab only; projections file single or married filing jointly.</summary>
    internal static readonly BracketTable FederalHeadOfHousehold =
        new(FederalRates, [17_700m, 67_450m, 105_700m, 201_750m, 256_200m, 640_600m]);

    /// <summary>
    /// Nine rates against eight bounds; the last bracket has no upper limit.
    /// </summary>
    internal static readonly decimal[] NewYorkRates =
        [0.039m, 0.044m, 0.0515m, 0.054m, 0.059m, 0.0685m, 0.0965m, 0.103m, 0.109m];

    internal static readonly BracketTable NewYorkSingle =
        new(NewYorkRates, [8_500m, 11_700m, 13_900m, 80_650m, 215_400m, 1_077_550m, 5_000_000m, 25_000_000m]);

    internal static readonly BracketTable NewYorkMarriedJointly =
        new(NewYorkRates, [17_150m, 23_600m, 27_900m, 161_550m, 323_200m, 2_155_350m, 5_000_000m, 25_000_000m]);

    public static TaxBracketPosition AnalyzeFederal(decimal income, bool married)
        => Analyze(income, married ? FederalMarriedJointly : FederalSingle);

    public static TaxBracketPosition AnalyzeState(decimal income, bool married)
        => Analyze(income, married ? NewYorkMarriedJointly : NewYorkSingle);

    public static decimal ComputeFederalTax(decimal income, bool married) => AnalyzeFederal(income, married).TaxAmount;

    public static decimal ComputeStateTax(decimal income, bool married) => AnalyzeState(income, married).TaxAmount;

    private static TaxBracketPosition Analyze(decimal income, BracketTable table)
    {
        // Negative income is taxed as zero.
        income = Math.Max(0m, income);
        decimal tax = 0m;
        decimal lower = 0m;
        for (var i = 0; ; i++)
        {
            decimal? upper = i < table.UpperBounds.Length ? table.UpperBounds[i] : null;
            // Bounds are inclusive: income exactly at a bound stays in the lower bracket.
            if (upper is null || income <= upper.Value)
            {
                // Only the final total is rounded to cents; the full brackets add up unrounded.
                // Example: single filer at 60,000 owes 1,240 + 4,560 + 9,600 × 0.22 = 7,912.
                tax = Math.Round(tax + (income - lower) * table.Rates[i], 2, MidpointRounding.AwayFromZero);
                // In the open top bracket, upper - income is null.
                return new TaxBracketPosition(
                    tax,
                    income > 0m ? tax / income : 0m,
                    table.Rates[i],
                    upper - income,
                    lower,
                    upper);
            }

            tax += (upper.Value - lower) * table.Rates[i];
            lower = upper.Value;
        }
    }
}
