using System.Text;
using System.Text.RegularExpressions;
using RetirementPlanner.Models;
using RetirementPlanner.Services;
using RetirementPlanner.ViewModels;
using static RetirementPlanner.Tests.TestSetup;

namespace RetirementPlanner.Tests;

public sealed class ReportTests : IDisposable
{
    private readonly string _folder = Path.Combine(Path.GetTempPath(), "retirement-planner-reports-" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        if (Directory.Exists(_folder))
        {
            Directory.Delete(_folder, recursive: true);
        }
    }

    /// <summary>Reads a written PDF, checking its header, trailer and that startxref points at the xref table.</summary>
    private static string ReadPdf(string path)
    {
        var text = Encoding.Latin1.GetString(File.ReadAllBytes(path));
        Assert.StartsWith("%PDF-1.4", text);
        Assert.EndsWith("%%EOF\n", text);
        var startXref = int.Parse(Regex.Match(text, @"startxref\n(\d+)").Groups[1].Value);
        Assert.StartsWith("xref", text[startXref..]);
        return text;
    }

    [Fact]
    public void TheAssetsAndLiabilitiesReportHoldsTheHouseholdFigures()
    {
        var profile = new PlannerProfile
        {
            Primary = { LastName = "Smith" },
            FinancialAssets = { new FinancialAssetInfo { AssetType = "IRA Traditional", Value = 300_000m, Institution = "Fidelity" } },
            PhysicalAssets = { new PhysicalAssetInfo { AssetType = "Home", EstimatedValue = 450_000m } },
            Liabilities = { new LiabilityInfo { LiabilityType = "Car Loan", BalanceAmount = 12_000m, InterestRate = 6.5m } }
        };
        var assets = new AssetsSectionViewModel();
        var liabilities = new LiabilitiesSectionViewModel();
        assets.Load(profile);
        liabilities.Load(profile);
        var path = Path.Combine(_folder, "summary.pdf");

        FinancialPdfReportService.Create(path, assets, liabilities);

        var text = ReadPdf(path);
        Assert.Contains("(Smith Household  |  Assets & Liabilities Summary", text);
        Assert.Contains("($738,000.00)", text);
        Assert.Contains("(Fidelity)", text);
        Assert.Contains("(Car Loan)", text);
        Assert.Contains("(6.500%)", text);
    }

    [Fact]
    public void TheProjectionReportHoldsTheSummaryChartsAndYearTables()
    {
        var profile = SampleProfile();
        var rows = ProjectionEngine.Build(profile);
        var path = Path.Combine(_folder, "projection.pdf");

        ProjectionPdfReportService.Create(path, profile, rows, "Smith Household");

        var text = ReadPdf(path);
        Assert.Contains("Smith Household", text);
        Assert.Contains("Projected 31 years starting at age 70. Taxable $500,000 | Non-taxable $100,000 | Growth 4.5% | Inflation 3.0%.", text);
        Assert.Contains("($36,000)", text);
        Assert.True(Regex.Matches(text, @"/Type /Page ").Count >= 5);
    }
}
