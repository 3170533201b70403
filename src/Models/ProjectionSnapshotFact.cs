/*
 * One label and value pair, both kept as text.
 */
namespace RetirementPlanner.Models;

public sealed class ProjectionSnapshotFact
{
    public string Label { get; set; } = string.Empty;
    public string Value { get; set; } = string.Empty;
}
