/*
 * A repeated Roth conversion: an optional start year, year count and amount, plus a tax percent.
 */
namespace RetirementPlanner.Models;

public sealed class RothOngoingConversionInfo
{
    public int? StartYear { get; set; }
    public int? NumberOfYears { get; set; }
    public decimal? ConversionAmount { get; set; }
    public decimal TaxFromConversionPercent { get; set; }
}
