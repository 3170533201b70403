/*
 * Holds rows for reference tables of federal and state brackets and required distribution periods.
 */
namespace RetirementPlanner.Models;

public sealed class FederalTaxBracketRow
{
    /// <summary>
    /// Bracket cells are display strings, set once through init, rather than numbers.
    /// </summary>
    public string TaxRate { get; init; } = string.Empty;
    public string SingleFilers { get; init; } = string.Empty;
    public string MarriedFilingJointly { get; init; } = string.Empty;
    public string HeadsOfHousehold { get; init; } = string.Empty;
}

public sealed class StateTaxBracketRow
{
    public string TaxRate { get; init; } = string.Empty;
    public string SingleFilers { get; init; } = string.Empty;
    public string MarriedFilingJointly { get; init; } = string.Empty;
}

public sealed class RmdPeriodRow
{
    /// <summary>
    /// Age is text, while the distribution period is a decimal number of years.
    /// </summary>
    public string Age { get; init; } = string.Empty;
    public decimal DistributionPeriodYears { get; init; }
}
