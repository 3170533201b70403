/*
 * Exposes the injected plan selection view model as a planner section. Load and Apply do nothing,
 * so the profile is never read or changed here.
 */
using RetirementPlanner.Models;

namespace RetirementPlanner.ViewModels;

public sealed class SelectPlanSectionViewModel : PlannerSectionViewModel
{
    public SelectPlanSectionViewModel(PlanSelectionViewModel plans)
        : base("Select Plan", "Choose or create a client plan", "\uE8F1")
    {
        Plans = plans;
    }

    public PlanSelectionViewModel Plans { get; }

    public override void Load(PlannerProfile profile)
    {
    }

    public override void Apply(PlannerProfile profile)
    {
    }
}
