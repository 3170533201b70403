/*
 * Prepares the shared environment for the whole test assembly and supplies helpers the tests
 * reuse. When the assembly loads, it creates a fresh temporary folder, points XDG_CONFIG_HOME at
 * it and fixes both default thread cultures to en-US. Tests then call ResetDataDirectory to start
 * from an empty data folder, Secure to turn passphrases into SecureString values, and
 * SampleProfile for a filled-in plan. Parallel test runs are turned off because every test shares
 * that one environment variable and data folder.
 */
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Security;
using RetirementPlanner.Models;
using RetirementPlanner.Services;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace RetirementPlanner.Tests;

/// <summary>Points AppPaths at a temporary XDG_CONFIG_HOME before anything reads it, and fixes the culture.</summary>
internal static class TestSetup
{
    /// <summary>
    /// A module initializer runs before any other code in this assembly, so the variable is set
    /// before any test can touch AppPaths.
    /// </summary>
    [ModuleInitializer]
    internal static void Initialize()
    {
        // Format "N" gives 32 hex digits with no hyphens, so every test run gets its own folder
        // name.
        var home = Path.Combine(Path.GetTempPath(), "retirement-planner-tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(home);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", home);
        // Fixing en-US keeps text such as "2.5" and the expected messages the same on machines
        // with other regional settings.
        CultureInfo.DefaultThreadCurrentCulture = CultureInfo.GetCultureInfo("en-US");
        CultureInfo.DefaultThreadCurrentUICulture = CultureInfo.GetCultureInfo("en-US");
    }

    internal static void ResetDataDirectory()
    {
        // Directory.Delete throws if the folder is missing, which is the case before the first
        // save of a run.
        if (Directory.Exists(AppPaths.DataDirectory))
        {
            Directory.Delete(AppPaths.DataDirectory, recursive: true);
        }
    }

    internal static SecureString Secure(string text)
    {
        var secure = new SecureString();
        foreach (var character in text)
        {
            secure.AppendChar(character);
        }

        // Making it read-only hands callers a finished value that can no longer be appended to.
        secure.MakeReadOnly();
        return secure;
    }

    /// <summary>A single 70-year-old (born in January) with retirement accounts, Social Security, expenses and a conversion next year.</summary>
    internal static PlannerProfile SampleProfile() => new()
    {
        Primary = { FirstName = "Ann", LastName = "Smith", BirthYear = DateTime.Today.Year - 70, BirthMonth = 1, DesiredRetirementAge = 65 },
        Income = { PrimaryAnnualSocialSecurity = 30_000m, PrimarySocialSecurityStartAge = 72 },
        FinancialAssets =
        {
            new FinancialAssetInfo { AssetType = "IRA Traditional", Value = 500_000m },
            new FinancialAssetInfo { AssetType = "IRA Roth", Value = 100_000m },
            new FinancialAssetInfo { AssetType = "Cash", Value = 50_000m }
        },
        Expenses =
        {
            new ExpenseInfo { ExpenseType = "Living", Amount = 2_500m, Frequency = "Monthly" },
            new ExpenseInfo { ExpenseType = "Insurance", Amount = 3_000m, Frequency = "Semi-annual" }
        },
        RothOnetimeConversions = { new RothOnetimeConversionInfo { Year = DateTime.Today.Year + 1, ConversionAmount = 20_000m } }
    };
}
