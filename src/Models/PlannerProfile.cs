/*
 * Holds everything a user enters for a plan: both people, income, tax settings, growth rates,
 * asset, liability and expense lists, Roth conversions and saved projection snapshots. Every
 * object and list starts non-null, so code can add to them without checking.
 */
using System.Collections.Generic;

namespace RetirementPlanner.Models;

public sealed class PlannerProfile
{
    /// <summary>
    /// A new profile records this value in SchemaVersion, so changing the constant changes what new
    /// profiles carry.
    /// </summary>
    public const int CurrentSchemaVersion = 10;

    public int SchemaVersion { get; set; } = CurrentSchemaVersion;
    public PersonInfo Primary { get; set; } = new();
    /// <summary>
    /// Spouse is allocated even when IsMarried is false.
    /// </summary>
    public PersonInfo Spouse { get; set; } = new();
    public bool IsMarried { get; set; }
    /// <summary>
    /// These withdrawal amounts and ages are nullable, so null means nothing was entered, which is
    /// different from zero.
    /// </summary>
    public decimal? InitialTaxableWithdrawalAmount { get; set; }
    public int? InitialTaxableWithdrawalAge { get; set; }
    public decimal? InitialNonTaxableWithdrawalAmount { get; set; }
    public int? InitialNonTaxableWithdrawalAge { get; set; }
    public IncomeInfo Income { get; set; } = new();
    public TaxSettingsInfo TaxSettings { get; set; } = new();
    /// <summary>
    /// Rates are stored as percents, so 4.5 means 4.5 percent, not 0.045.
    /// </summary>
    public decimal AverageAnnualInterestRatePercent { get; set; } = 4.5m;
    public decimal InflationRatePercent { get; set; } = 3.0m;
    public decimal SocialSecurityColaPercent { get; set; } = 2.1m;
    public List<FinancialAssetInfo> FinancialAssets { get; set; } = new();
    public List<PhysicalAssetInfo> PhysicalAssets { get; set; } = new();
    public List<LiabilityInfo> Liabilities { get; set; } = new();
    public List<ExpenseInfo> Expenses { get; set; } = new();
    public List<RothOnetimeConversionInfo> RothOnetimeConversions { get; set; } = new();
    public List<RothOngoingConversionInfo> RothOngoingConversions { get; set; } = new();
    public List<ProjectionSnapshotInfo> ProjectionSnapshots { get; set; } = new();

    public System.DateTimeOffset? LastSavedUtc { get; set; }
}
