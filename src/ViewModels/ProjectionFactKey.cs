namespace RetirementPlanner.ViewModels;

/// <summary>
/// Identifies which profile input an editable projection fact writes back to.
/// </summary>
public enum ProjectionFactKey
{
    /// <summary>
    /// Each editable projection fact carries one of these keys, and Apply passes the facts on to be
    /// written back into the profile by key.
    /// </summary>
    FilingStatus,
    StartAge,
    RetirementAge,
    SpouseRetirementAge,
    Interest,
    Inflation,
    SsCola,
    TradStart,
    RothStart,
    InvestStart,
    YourSalary,
    SpouseSalary,
    YourSs,
    SpouseSs,
    SsStartAge,
    SpouseSsStartAge,
    YourPension,
    SpousePension,
    PensionStartAge,
    SpousePensionStartAge,
    TaxableWd,
    NonTaxableWd,
    AnnualExpenses
}
