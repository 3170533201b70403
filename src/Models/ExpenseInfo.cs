/*
 * Holds one expense entry: a type, an optional amount, a frequency string, an optional end date
 * and notes.
 */
using System;

namespace RetirementPlanner.Models;

public sealed class ExpenseInfo
{
    public string ExpenseType { get; set; } = string.Empty;
    public decimal? Amount { get; set; }
    public string Frequency { get; set; } = string.Empty;
    public DateTime? EndDate { get; set; }
    public string Notes { get; set; } = string.Empty;
}
