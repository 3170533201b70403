/*
 * Describes one debt: its type, interest rate, balance as of a date, and an estimated payoff date
 * or duration in years.
 */
using System;

namespace RetirementPlanner.Models;

public sealed class LiabilityInfo
{
    public string LiabilityType { get; set; } = string.Empty;
    public decimal? InterestRate { get; set; }
    public decimal? BalanceAmount { get; set; }
    public DateTime? BalanceDate { get; set; }
    public DateTime? EstimatedPayoffDate { get; set; }
    public decimal? DurationYears { get; set; }
}
