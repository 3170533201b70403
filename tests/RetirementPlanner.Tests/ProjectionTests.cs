using System.Globalization;
using RetirementPlanner.Models;
using RetirementPlanner.Services;
using RetirementPlanner.ViewModels;
using static RetirementPlanner.Tests.TestSetup;

namespace RetirementPlanner.Tests;

public sealed class ProjectionTests
{
    public ProjectionTests() => ResetDataDirectory();

    [Fact]
    public void TheProjectionRunsYearByYearWithTaxesRmdsAndConversions()
    {
        var rows = ProjectionEngine.Build(SampleProfile());

        Assert.Equal(Enumerable.Range(70, 31), rows.Select(row => row.Age));
        Assert.Equal(DateTime.Today.Year, rows[0].CalendarYear);
        Assert.Null(rows[0].RothConversion);
        Assert.Equal(50_000m, rows[0].TaxableInvestments);
        Assert.Equal(600_000m, rows[0].FinancialAssetsTotal);
        var markedTaxable = SampleProfile();
        markedTaxable.FinancialAssets[2].IsTaxable = true;
        Assert.Equal(500_000m, ProjectionEngine.Build(markedTaxable)[0].TaxableBalance);

        var conversionYear = rows[1];
        Assert.Equal(20_000m, conversionYear.RothConversion);
        Assert.Equal(-2_152m, conversionYear.FederalTax);
        Assert.Equal(-915m, conversionYear.StateTax);
        Assert.Equal(12.0m, conversionYear.FederalTaxBracketPercent);
        Assert.Equal(30_400m, conversionYear.TaxBracketRemaining);
        Assert.Equal(conversionYear.Expenses + conversionYear.TotalTax, conversionYear.NetSavings);
        Assert.Equal(Math.Round((100_000m * 1.045m + 20_000m) * 1.045m, 0, MidpointRounding.AwayFromZero), rows[2].NonTaxableBalance);

        var firstRmd = rows[2];
        Assert.Equal(27.4m, firstRmd.RmdMultiplier);
        Assert.Equal(Math.Round(firstRmd.TaxableBalance / 27.4m, 0, MidpointRounding.AwayFromZero), firstRmd.RequiredRmdWithdrawal);
        Assert.Equal(30_000m, firstRmd.ElectiveSocialSecurityWithdrawal);
        Assert.Equal(firstRmd.FederalTax + firstRmd.StateTax, firstRmd.TotalTax);
        Assert.Equal(6.4m, rows[^1].RmdMultiplier);
        Assert.Equal(2.0m, TaxRmdDataService.GetRmdPeriod(125));
        Assert.Null(TaxRmdDataService.GetRmdPeriod(71));
        Assert.Empty(ProjectionEngine.Build(new PlannerProfile { Primary = { DesiredRetirementAge = null } }));
    }

    [Fact]
    public void EditingAnInputFactRecalculatesTheProjection()
    {
        var profile = SampleProfile();
        var sections = new List<PlannerSectionViewModel>
        {
            new GeneralSectionViewModel(), new IncomeSectionViewModel(), new AssetsSectionViewModel(),
            new LiabilitiesSectionViewModel(), new ExpensesSectionViewModel(), new RothConversionsSectionViewModel()
        };
        sections.ForEach(section => section.Load(profile));
        ProjectionSectionViewModel projection = null!;
        projection = new ProjectionSectionViewModel(() =>
        {
            // As MainViewModel.CaptureWorkingProfile applies every section, then syncs the others.
            sections.ForEach(section => section.Apply(profile));
            projection.Apply(profile);
            sections.ForEach(section => section.Load(profile));
            return profile;
        });

        projection.Refresh();
        Assert.Equal(31, projection.Rows.Count);
        Assert.Equal(500_000m * 1.045m, projection.Rows[1].TaxableBalance);
        var interest = projection.FactRow1.Single(fact => fact.Key == ProjectionFactKey.Interest);
        Assert.Equal("4.5%", interest.EditText);
        Assert.True(projection.Facts.Single(fact => fact.Key == ProjectionFactKey.TradStart).IsNavigable);

        interest.EditText = "6%";
        Assert.True(projection.HasInputChanges);
        projection.RefreshCommand.Execute(null);

        Assert.False(projection.HasInputChanges);
        Assert.Equal(6m, profile.AverageAnnualInterestRatePercent);
        Assert.Equal("6.0", ((GeneralSectionViewModel)sections[0]).AverageAnnualInterestText);
        Assert.Equal(530_000m, projection.Rows[1].TaxableBalance);
        Assert.Contains("Growth 6.0%", projection.StatusMessage);

        var general = (GeneralSectionViewModel)sections[0];
        general.AverageAnnualInterestText = "4.25";
        projection.Refresh();
        Assert.Equal(4.25m, profile.AverageAnnualInterestRatePercent);
        Assert.Equal("4.25", general.AverageAnnualInterestText);
    }

    [Fact]
    public void InputFactsScaleBalancesExpensesAndWithdrawals()
    {
        var profile = SampleProfile();
        profile.FinancialAssets.Add(new FinancialAssetInfo { AssetType = "401(k) Traditional", Value = 300_000m });
        var facts = new[]
        {
            new ProjectionInputFactViewModel(ProjectionFactKey.TradStart, "Trad (t) start", "$800,000"),
            new ProjectionInputFactViewModel(ProjectionFactKey.AnnualExpenses, "Annual expenses", "$36,000"),
            new ProjectionInputFactViewModel(ProjectionFactKey.TaxableWd, "Taxable w/d", "—"),
            new ProjectionInputFactViewModel(ProjectionFactKey.SsStartAge, "SS start age", "72"),
            new ProjectionInputFactViewModel(ProjectionFactKey.RothStart, "ROTH start", "$100,000", isReadOnly: true)
        };
        facts[0].EditText = "$400,000";
        facts[1].EditText = "72,000";
        facts[2].EditText = "$25,000 @ 67";
        facts[3].EditText = "75";
        facts[4].EditText = "$1";
        profile.Income.PrimaryAnnualSalary = 80_000m;
        var typo = new ProjectionInputFactViewModel(ProjectionFactKey.YourSalary, "Your salary", "$80,000") { EditText = "80,000x" };
        var decimalComma = new ProjectionInputFactViewModel(ProjectionFactKey.Inflation, "Inflation", "3.0%") { EditText = "2,5%" };
        var culture = CultureInfo.CurrentCulture;
        CultureInfo.CurrentCulture = CultureInfo.GetCultureInfo("de-DE");
        try
        {
            ProjectionInputFactApplier.Apply(facts.Append(typo).Append(decimalComma), profile);
        }
        finally
        {
            CultureInfo.CurrentCulture = culture;
        }

        Assert.Equal(new decimal?[] { 250_000m, 100_000m, 50_000m, 150_000m }, profile.FinancialAssets.Select(asset => asset.Value));
        Assert.Equal(new decimal?[] { 5_000m, 6_000m }, profile.Expenses.Select(expense => expense.Amount));
        Assert.Equal(25_000m, profile.InitialTaxableWithdrawalAmount);
        Assert.Equal(67, profile.InitialTaxableWithdrawalAge);
        Assert.Equal(72, profile.Income.PrimarySocialSecurityStartAge);
        Assert.Equal(80_000m, profile.Income.PrimaryAnnualSalary);
        Assert.Equal(2.5m, profile.InflationRatePercent);
    }

    [Fact]
    public void ASnapshotIsCapturedRenamedAndDeleted()
    {
        var profile = SampleProfile();
        var snapshots = new SnapshotsSectionViewModel();
        snapshots.Load(profile);
        ProjectionSectionViewModel projection = null!;
        projection = new ProjectionSectionViewModel(
            () => profile,
            () => snapshots.AddSnapshot(ProjectionSnapshotBuilder.Capture(profile, projection.Rows.ToList(), projection.SnapshotName)));

        Assert.False(projection.SnapshotCommand.CanExecute(null));
        projection.Refresh();
        projection.SnapshotName = " Baseline ";
        projection.SnapshotCommand.Execute(null);

        var snapshot = snapshots.SelectedSnapshot!;
        Assert.Equal("Baseline", snapshot.Name);
        Assert.Equal(string.Empty, projection.SnapshotName);
        Assert.Equal(31, snapshots.Rows.Count);
        Assert.Equal(72, snapshots.ChartSocialSecurityStartAge);
        Assert.Contains(snapshot.Assumptions.Facts, fact => fact.Label == "Annual expenses" && fact.Value == "$36,000");
        Assert.Contains(snapshots.FactRow3, fact => fact.Label == "Annual expenses" && fact.Value == "$36,000");

        snapshots.SelectedSnapshotName = "Retire at 65";
        snapshots.RenameSnapshotCommand.Execute(null);
        snapshots.Apply(profile);
        Assert.Equal("Retire at 65", Assert.Single(profile.ProjectionSnapshots).Name);

        var reopened = new SnapshotsSectionViewModel();
        reopened.Load(profile);
        Assert.Equal("Retire at 65", reopened.SelectedSnapshot!.Name);
        reopened.DeleteSnapshotCommand.Execute(null);
        reopened.Apply(profile);
        Assert.Empty(profile.ProjectionSnapshots);
        Assert.False(reopened.HasRows);

        profile.IsMarried = true;
        projection.Refresh();
        projection.SnapshotName = "Married";
        projection.SnapshotCommand.Execute(null);
        Assert.Equal(72, snapshots.ChartSocialSecurityStartAge);
        Assert.Null(snapshots.ChartSpouseSocialSecurityLabelAge);
    }

    [Fact]
    public void ShowCaptionsIsRememberedAcrossAReloadOfUiSettings()
    {
        var projection = new ProjectionSectionViewModel(() => new PlannerProfile());
        Assert.True(projection.ShowCaptions);
        projection.ShowCaptions = false;

        Assert.True(File.Exists(AppPaths.UiSettingsPath));
        Assert.False(new SnapshotsSectionViewModel().ShowCaptions);
        Assert.False(new ProjectionSectionViewModel(() => new PlannerProfile()).ShowCaptions);

        File.WriteAllText(AppPaths.UiSettingsPath, "{ not json");
        Assert.True(new UiSettingsService().Load().ProjectionShowCaptions);
    }

    [Fact]
    public void TaxIsProgressiveWithTheBracketPositionAtEachEdge()
    {
        var edge = IncomeTaxCalculator.AnalyzeFederal(50_400m, married: false);
        Assert.Equal(5_800m, edge.TaxAmount);
        Assert.Equal(0.12m, edge.MarginalRate);
        Assert.Equal(0m, edge.RemainingInBracket);
        Assert.Equal(12_400m, edge.BracketLowerExclusive);
        Assert.Equal(5_800m / 50_400m, edge.EffectiveRate);

        var above = IncomeTaxCalculator.AnalyzeFederal(50_401m, married: false);
        Assert.Equal(0.22m, above.MarginalRate);
        Assert.Equal(5_800.22m, above.TaxAmount);
        Assert.Equal(2_480m, IncomeTaxCalculator.ComputeFederalTax(24_800m, married: true));

        var top = IncomeTaxCalculator.AnalyzeFederal(1_000_000m, married: true);
        Assert.Equal(0.37m, top.MarginalRate);
        Assert.Null(top.RemainingInBracket);
        Assert.Null(top.BracketUpperInclusive);

        Assert.Equal(0m, IncomeTaxCalculator.AnalyzeFederal(0m, married: false).EffectiveRate);
        Assert.Equal(915m, IncomeTaxCalculator.ComputeStateTax(20_000m, married: false));
        Assert.Equal(0.0965m, IncomeTaxCalculator.AnalyzeState(5_000_000m, married: true).MarginalRate);
    }
}
