namespace RetirementPlanner.Services;

/// <summary>
/// Reference tables behind the Tax / RMD tab: tax brackets and the IRS Uniform Lifetime Table.
/// </summary>
public static class TaxRmdDataService
{
    /// <summary>IRS Uniform Lifetime Table distribution periods from age 72; the last row covers 120 and over.</summary>
    private static readonly decimal[] UniformLifetimePeriods =
    [
        27.4m, 26.5m, 25.5m, 24.6m, 23.7m, 22.9m, 22.0m, 21.1m, 20.2m, 19.4m,
        18.5m, 17.7m, 16.8m, 16.0m, 15.2m, 14.4m, 13.7m, 12.9m, 12.2m, 11.5m,
        10.8m, 10.1m, 9.5m, 8.9m, 8.4m, 7.8m, 7.3m, 6.8m, 6.4m, 6.0m,
        5.6m, 5.2m, 4.9m, 4.6m, 4.3m, 4.1m, 3.9m, 3.7m, 3.5m, 3.4m,
        3.3m, 3.1m, 3.0m, 2.9m, 2.8m, 2.7m, 2.5m, 2.3m, 2.0m
    ];

    private const int FirstRmdAge = 72;

    /// <summary>The distribution period for an IRA owner's age, or null below 72 when no RMD is due.</summary>
    public static decimal? GetRmdPeriod(int age)
        => age < FirstRmdAge
            ? null
            : UniformLifetimePeriods[Math.Min(age - FirstRmdAge, UniformLifetimePeriods.Length - 1)];
}
