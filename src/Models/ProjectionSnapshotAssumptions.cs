/*
 * Records the inputs a projection used, so that a saved snapshot can be compared with later ones.
 * Each value is a copy of a figure, not a link back to the profile. Lists of expenses and Roth
 * conversions are kept only as counts, and further details go into Facts.
 */
using System.Collections.Generic;

namespace RetirementPlanner.Models;

public sealed class ProjectionSnapshotAssumptions
{
    /// <summary>
    /// Percent values follow the profile's convention: 3.0 means 3 percent.
    /// </summary>
    public decimal InterestPercent { get; set; }
    public decimal InflationPercent { get; set; }
    public decimal SocialSecurityColaPercent { get; set; }
    public bool IsMarried { get; set; }
    /// <summary>
    /// StartAge, the salaries, benefits and withdrawal fields are nullable, so a missing input
    /// stays null instead of reading as zero.
    /// </summary>
    public int? StartAge { get; set; }
    public int RetirementAge { get; set; }
    public int? SpouseRetirementAge { get; set; }
    public decimal TaxableRetirementBalance { get; set; }
    public decimal NonTaxableRetirementBalance { get; set; }
    public decimal NonRetirementInvestments { get; set; }
    public decimal? PrimaryAnnualSalary { get; set; }
    public decimal? SpouseAnnualSalary { get; set; }
    public decimal? PrimarySocialSecurity { get; set; }
    public decimal? SpouseSocialSecurity { get; set; }
    public int? SocialSecurityStartAge { get; set; }
    public int? SpouseSocialSecurityStartAge { get; set; }
    public decimal? PrimaryPension { get; set; }
    public decimal? SpousePension { get; set; }
    public int? PrimaryPensionStartAge { get; set; }
    public int? SpousePensionStartAge { get; set; }
    public decimal? TaxableWithdrawalAmount { get; set; }
    public int? TaxableWithdrawalAge { get; set; }
    public decimal? NonTaxableWithdrawalAmount { get; set; }
    public int? NonTaxableWithdrawalAge { get; set; }
    public decimal BaseAnnualExpenses { get; set; }
    /// <summary>
    /// These fields hold only how many items there were, not the items themselves.
    /// </summary>
    public int ExpenseLineCount { get; set; }
    public int RothOnetimeCount { get; set; }
    public int RothOngoingCount { get; set; }
    public int YearCount { get; set; }
    public string FilingStatus { get; set; } = string.Empty;
    /// <summary>
    /// Facts starts as an empty list, never null.
    /// </summary>
    public List<ProjectionSnapshotFact> Facts { get; set; } = new();
}
