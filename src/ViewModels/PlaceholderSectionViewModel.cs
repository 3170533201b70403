using RetirementPlanner.Models;

namespace RetirementPlanner.ViewModels;

/// <summary>
/// Stand-in for wizard steps that have not been built yet — shows what the step will include
/// while keeping the step list and numbering intact.
/// </summary>
public sealed class PlaceholderSectionViewModel : PlannerSectionViewModel
{
    public PlaceholderSectionViewModel(string title, string subtitle, string glyph, string description)
        : base(title, subtitle, glyph)
    {
        Description = description;
    }

    public string Description { get; }

    /// <summary>
    /// The step always reports itself as not implemented.
    /// </summary>
    public override bool IsImplemented => false;

    /// <summary>
    /// Loading and applying do nothing, so the profile passes through this step unchanged.
    /// </summary>
    public override void Load(PlannerProfile profile)
    {
        // Placeholder steps have no state to bind.
    }

    public override void Apply(PlannerProfile profile)
    {
        // Nothing to write back.
    }
}
