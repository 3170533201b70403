namespace RetirementPlanner.ViewModels;

public sealed partial class LiabilityRowViewModel
{
    /// <summary>True once a type, rate or balance is set; decides saving and the delete button.</summary>
    public bool HasContent =>
        !string.IsNullOrWhiteSpace(LiabilityType) ||
        InterestRate.HasValue ||
        BalanceAmount.HasValue;
}
