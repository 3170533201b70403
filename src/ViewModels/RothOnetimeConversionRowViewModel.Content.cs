namespace RetirementPlanner.ViewModels;

public sealed partial class RothOnetimeConversionRowViewModel
{
    /// <summary>True once a year or an amount is set; an untouched placeholder row maps to no model.</summary>
    public bool HasContent => Year.HasValue || ConversionAmount.HasValue;
}
