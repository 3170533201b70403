/*
 * One Roth conversion: an optional year and amount, plus a tax percent.
 */
namespace RetirementPlanner.Models;

public sealed class RothOnetimeConversionInfo
{
    public int? Year { get; set; }
    public decimal? ConversionAmount { get; set; }
    public decimal TaxFromConversionPercent { get; set; }
}
