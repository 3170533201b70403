/*
 * Describes one physical asset: its type, description, an optional estimated value as of a date,
 * and notes.
 */
using System;

namespace RetirementPlanner.Models;

public sealed class PhysicalAssetInfo
{
    public string AssetType { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public decimal? EstimatedValue { get; set; }
    public DateTime? ValueAsOfDate { get; set; }
    public string Notes { get; set; } = string.Empty;
}
