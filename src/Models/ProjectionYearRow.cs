/*
 * Holds one year of a projection table. Most values are paired with a string Tip property beside
 * them, which defaults to empty rather than null. CalendarYear is the exception and has no tip.
 */
namespace RetirementPlanner.Models;

public sealed class ProjectionYearRow
{
    /// <summary>
    /// Age, Year and CalendarYear are stored separately, so each must be filled in on its own.
    /// </summary>
    public int Age { get; set; }
    public string AgeTip { get; set; } = string.Empty;
    public int Year { get; set; }
    public string YearTip { get; set; } = string.Empty;
    public int CalendarYear { get; set; }
    /// <summary>
    /// Nullable amounts can be left empty for a year, whereas non-nullable amounts always hold a
    /// number, zero by default.
    /// </summary>
    public decimal? RmdMultiplier { get; set; }
    public string RmdMultiplierTip { get; set; } = string.Empty;
    public decimal FinancialAssetsTotal { get; set; }
    public string FinancialAssetsTotalTip { get; set; } = string.Empty;
    public decimal TaxableBalance { get; set; }
    public string TaxableBalanceTip { get; set; } = string.Empty;
    /// <summary>
    /// The Roth conversion, the required withdrawal and the elective withdrawals are nullable, so a
    /// year without one can hold null instead of zero.
    /// </summary>
    public decimal? RothConversion { get; set; }
    public string RothConversionTip { get; set; } = string.Empty;
    public decimal? RequiredRmdWithdrawal { get; set; }
    public string RequiredRmdWithdrawalTip { get; set; } = string.Empty;
    public decimal? ElectiveTaxableWithdrawal { get; set; }
    public string ElectiveTaxableWithdrawalTip { get; set; } = string.Empty;
    public decimal? ElectiveSocialSecurityWithdrawal { get; set; }
    public string ElectiveSocialSecurityWithdrawalTip { get; set; } = string.Empty;
    public decimal NonTaxableBalance { get; set; }
    public string NonTaxableBalanceTip { get; set; } = string.Empty;
    public decimal? ElectiveNonTaxableWithdrawal { get; set; }
    public string ElectiveNonTaxableWithdrawalTip { get; set; } = string.Empty;
    public decimal TaxableInvestments { get; set; }
    public string TaxableInvestmentsTip { get; set; } = string.Empty;
    public decimal? Expenses { get; set; }
    public string ExpensesTip { get; set; } = string.Empty;
    public decimal? TaxableIncome { get; set; }
    public string TaxableIncomeTip { get; set; } = string.Empty;
    /// <summary>
    /// TotalTax, FederalTax and StateTax are plain decimals, so they always read as a number even
    /// when no tax was figured.
    /// </summary>
    public decimal TotalTax { get; set; }
    public string TotalTaxTip { get; set; } = string.Empty;
    public decimal NetSavings { get; set; }
    public string NetSavingsTip { get; set; } = string.Empty;
    /// <summary>
    /// Rate fields are in percent, so 22 means 22 percent. Their tip properties drop the "Percent"
    /// from the name.
    /// </summary>
    public decimal? EffectiveTaxRatePercent { get; set; }
    public string EffectiveTaxRateTip { get; set; } = string.Empty;
    public decimal? FederalTaxBracketPercent { get; set; }
    public string FederalTaxBracketTip { get; set; } = string.Empty;
    /// <summary>
    /// TaxBracketRemaining is nullable, with its tip in TaxBracketRemainingTip.
    /// </summary>
    public decimal? TaxBracketRemaining { get; set; }
    public string TaxBracketRemainingTip { get; set; } = string.Empty;
    public decimal FederalTax { get; set; }
    public string FederalTaxTip { get; set; } = string.Empty;
    public decimal StateTax { get; set; }
    public string StateTaxTip { get; set; } = string.Empty;
}
