/*
 * Describes one financial holding: its type, an optional value as of a date, whether it is
 * taxable, the institution and notes.
 */
using System;

namespace RetirementPlanner.Models;

public sealed class FinancialAssetInfo
{
    public string AssetType { get; set; } = string.Empty;
    public decimal? Value { get; set; }
    public bool IsTaxable { get; set; }
    public DateTime? ValueAsOfDate { get; set; }
    public string Institution { get; set; } = string.Empty;
    public string Notes { get; set; } = string.Empty;
}
