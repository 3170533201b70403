using System.Globalization;

namespace RetirementPlanner.ViewModels;

/// <summary>
/// One row in a birthday month selector.
/// </summary>
public sealed record MonthOption(int? Number, string Name)
{
    /// <summary>Month values 1-12, localized to the system culture, plus a blank "not set" choice.</summary>
    public static IReadOnlyList<MonthOption> All { get; } = Build();

    private static IReadOnlyList<MonthOption> Build()
    {
        // The culture is read once, at type initialization, so a later culture change leaves these
        // month names as they were.
        var format = CultureInfo.CurrentCulture.DateTimeFormat;
        // The blank "not set" row is always first, at index 0, ahead of months 1 to 12.
        var months = new List<MonthOption>(13) { new(null, "— Not set —") };
        months.AddRange(Enumerable.Range(1, 12)
            .Select(m => new MonthOption(m, format.GetMonthName(m))));
        return months;
    }

    /// <summary>
    /// Lists without a display path show the month name.
    /// </summary>
    public override string ToString() => Name;
}
