namespace RetirementPlanner.ViewModels;

public sealed partial class ExpenseRowViewModel
{
    /// <summary>True once a type or amount is set; decides saving and the delete button.</summary>
    public bool HasContent =>
        !string.IsNullOrWhiteSpace(ExpenseType) ||
        Amount.HasValue;
}
