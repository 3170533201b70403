/*
 * Names and timestamps one saved projection, holding its assumptions and year-by-year rows.
 */
using System;
using System.Collections.Generic;

namespace RetirementPlanner.Models;

public sealed class ProjectionSnapshotInfo
{
    /// <summary>
    /// The "N" format gives 32 hex digits with no hyphens.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Name { get; set; } = string.Empty;
    public DateTimeOffset CapturedUtc { get; set; } = DateTimeOffset.UtcNow;
    public ProjectionSnapshotAssumptions Assumptions { get; set; } = new();
    public List<ProjectionYearRow> Rows { get; set; } = new();

    /// <summary>
    /// With no name, the label is just the local capture time, such as "5 Mar 2025, 3:07 PM"; with
    /// a name, the time follows it after a middle dot.
    /// </summary>
    public string DisplayLabel =>
        string.IsNullOrWhiteSpace(Name)
            ? CapturedUtc.ToLocalTime().ToString("d MMM yyyy, h:mm tt")
            : $"{Name} · {CapturedUtc.ToLocalTime():d MMM yyyy, h:mm tt}";

    public override string ToString() => DisplayLabel;
}
