using RetirementPlanner.Models;
using RetirementPlanner.ViewModels;

namespace RetirementPlanner.Tests;

public sealed class SectionTests
{
    /// <summary>
    /// Returns the first validation message for the property and throws if there is none, so every
    /// use also asserts that an error exists.
    /// </summary>
    private static string FirstError(ObservableObject source, string property)
        => source.GetErrors(property).Cast<string>().First();

    [Fact]
    public void GeneralLoadsValidatesAndAppliesTheHousehold()
    {
        var profile = new PlannerProfile
        {
            Primary = { FirstName = "Ann", LastName = "Smith", BirthYear = 1960, BirthMonth = 4, DesiredRetirementAge = 67 },
            InflationRatePercent = 2.5m
        };
        var general = new GeneralSectionViewModel();
        var dirtied = 0;
        general.Dirtied += (_, _) => dirtied++;

        // Loading a married profile first means the second Load must reset the marital state.
        // Neither Load may raise Dirtied; only user edits count.
        general.Load(new PlannerProfile { IsMarried = true });
        general.Load(profile);
        Assert.Equal(0, dirtied);
        // 2.5m is shown as plain "2.5", with no trailing zeros and no percent sign.
        Assert.Equal("2.5", general.InflationText);
        Assert.Equal(67, general.Primary.DesiredRetirementAge);
        Assert.Equal(4, general.Primary.SelectedMonth.Number);
        Assert.True(general.IsValid);

        // 150 is outside the 0 to 100 range, so the whole section turns invalid.
        general.AverageAnnualInterestText = "150";
        Assert.False(general.IsValid);
        Assert.Equal("Enter a percentage between 0 and 100.", FirstError(general, nameof(general.AverageAnnualInterestText)));
        // A trailing percent sign is accepted and stripped: "5.5%" is applied as 5.5m.
        general.AverageAnnualInterestText = "5.5%";
        general.Primary.DesiredRetirementAge = 70;
        Assert.True(general.IsValid);
        Assert.True(dirtied > 0);

        general.Apply(profile);
        Assert.Equal(5.5m, profile.AverageAnnualInterestRatePercent);
        Assert.Equal(70, profile.Primary.DesiredRetirementAge);
        // Nothing in this test sets the COLA, so 2.1 is a default that survives Load and Apply.
        Assert.Equal(2.1m, profile.SocialSecurityColaPercent);
    }

    [Fact]
    public void AMarriedHouseholdRequiresSpouseDetailsAndASingleOneDropsThem()
    {
        var profile = new PlannerProfile
        {
            Primary = { FirstName = "Ann", LastName = "Smith", BirthYear = 1960, BirthMonth = 4 },
            Spouse = { FirstName = "Old", LastName = "Entry" }
        };
        var general = new GeneralSectionViewModel();
        // Only Primary is loaded, so the spouse fields start blank and marking the household
        // married has something to flag.
        general.Load(new PlannerProfile { Primary = profile.Primary });

        general.IsMarried = true;
        // The spouse errors are asserted only after an explicit Validate call.
        general.Validate();
        Assert.False(general.IsValid);
        Assert.Equal("First name is required.", FirstError(general.Spouse, nameof(PersonEditorViewModel.FirstName)));
        Assert.Equal("Birth year is required.", FirstError(general.Spouse, nameof(PersonEditorViewModel.BirthYearText)));

        // 1850 is below the 1900 lower bound.
        general.Primary.BirthYearText = "1850";
        Assert.StartsWith("Birth year must be between 1900", FirstError(general.Primary, nameof(PersonEditorViewModel.BirthYearText)));
        general.Primary.BirthYearText = "1960";

        // Switching back to single clears the spouse errors. Apply then blanks the "Old" spouse
        // entry already stored in the profile.
        general.IsMarried = false;
        Assert.True(general.IsValid);
        general.Apply(profile);
        Assert.False(profile.IsMarried);
        Assert.Equal(string.Empty, profile.Spouse.FirstName);
    }

    [Fact]
    public void IncomeValidatesMoneyAndKeepsStartAgesOnlyBesideAnAmount()
    {
        var profile = new PlannerProfile
        {
            Primary = { DesiredRetirementAge = 62 },
            Income = { PrimaryAnnualSalary = 90_000m, PrimaryPensionStartAge = 60 }
        };
        var income = new IncomeSectionViewModel();
        income.Load(profile);
        // Money loads with two decimals in the en-US culture fixed by TestSetup.
        Assert.Equal("90000.00", income.PrimaryAnnualSalaryText);
        // The profile sets no withdrawal age, so Load takes the primary's desired retirement age,
        // 62.
        Assert.Equal(62, income.InitialTaxableWithdrawalAge);
        // A pension start age of 60 with no pension amount counts as no pension. Apply therefore
        // drops the age (asserted as null further down).
        Assert.False(income.HasPrimaryPensionAmount);

        income.PrimaryAnnualSocialSecurityText = "abc";
        Assert.False(income.IsValid);
        Assert.Equal("Enter a positive dollar amount.", FirstError(income, nameof(income.PrimaryAnnualSocialSecurityText)));
        income.PrimaryAnnualSocialSecurityText = "24000";
        Assert.True(income.IsValid);
        Assert.True(income.HasPrimarySocialSecurityAmount);
        income.PrimarySocialSecurityStartAge = 67;
        // Spouse salary typed while single is not applied. It is written only after IsMarried is
        // set.
        income.SpouseAnnualSalaryText = "50000";
        income.InitialTaxableWithdrawalAmountText = "20000";

        income.Apply(profile);
        Assert.Equal(24_000m, profile.Income.PrimaryAnnualSocialSecurity);
        Assert.Equal(67, profile.Income.PrimarySocialSecurityStartAge);
        Assert.Null(profile.Income.PrimaryPensionStartAge);
        Assert.Null(profile.Income.SpouseAnnualSalary);
        Assert.Equal(20_000m, profile.InitialTaxableWithdrawalAmount);
        Assert.Equal(62, profile.InitialTaxableWithdrawalAge);

        income.IsMarried = true;
        income.Apply(profile);
        Assert.Equal(50_000m, profile.Income.SpouseAnnualSalary);
    }

    [Fact]
    public void AssetsAreAddedRemovedDeletedAndTotalled()
    {
        var profile = new PlannerProfile
        {
            Primary = { LastName = "Smith" },
            FinancialAssets = { new FinancialAssetInfo { AssetType = "IRA Traditional", Value = 300_000m } },
            PhysicalAssets = { new PhysicalAssetInfo { AssetType = "Home", EstimatedValue = 450_000m } }
        };
        var assets = new AssetsSectionViewModel();
        assets.Load(profile);
        // The name is built from the primary's last name plus " Household".
        Assert.Equal("Smith Household", assets.HouseholdName);
        // 300,000 financial + 450,000 physical = 750,000.
        Assert.Equal(750_000m, assets.TotalAssets);

        assets.AddFinancialAssetCommand.Execute(null);
        var added = assets.SelectedFinancialAsset!;
        // A freshly added blank row cannot be deleted. It becomes deletable once it has content.
        Assert.False(assets.DeleteFinancialAssetCommand.CanExecute(added));
        added.AssetType = "Cash";
        added.Value = 20_000m;
        Assert.True(assets.DeleteFinancialAssetCommand.CanExecute(added));
        // 300,000 IRA + 20,000 cash = 320,000.
        Assert.Equal(320_000m, assets.FinancialAssetsTotal);

        // The blank physical row added here is absent after Apply, which keeps only "Home".
        assets.AddPhysicalAssetCommand.Execute(null);
        assets.SelectedFinancialAsset = assets.FinancialAssets[0];
        // Remove acts on the selected row (the IRA), while Delete takes the row as its parameter.
        assets.RemoveFinancialAssetCommand.Execute(null);
        Assert.Equal(20_000m, assets.FinancialAssetsTotal);

        assets.Apply(profile);
        Assert.Equal("Cash", Assert.Single(profile.FinancialAssets).AssetType);
        Assert.Equal("Home", Assert.Single(profile.PhysicalAssets).AssetType);

        assets.DeletePhysicalAssetCommand.Execute(assets.PhysicalAssets[0]);
        Assert.Equal(0m, assets.PhysicalAssetsTotal);
    }

    [Fact]
    public void LiabilitiesAreTotalledAndOnlyRowsWithContentAreKept()
    {
        var liabilities = new LiabilitiesSectionViewModel();
        liabilities.Load(new PlannerProfile { Liabilities = { new LiabilityInfo { LiabilityType = "Car Loan", BalanceAmount = 12_000m } } });

        liabilities.AddLiabilityCommand.Execute(null);
        var row = liabilities.SelectedLiability!;
        Assert.False(row.HasContent);
        Assert.False(liabilities.DeleteLiabilityCommand.CanExecute(row));
        // An interest rate alone is enough content to enable Delete.
        row.InterestRate = 6.5m;
        Assert.True(liabilities.DeleteLiabilityCommand.CanExecute(row));
        row.BalanceAmount = 3_000m;
        // 12,000 loaded + 3,000 new = 15,000.
        Assert.Equal(15_000m, liabilities.TotalLiabilities);
        // This trailing blank row is dropped by Apply, leaving 2.
        liabilities.AddLiabilityCommand.Execute(null);

        var profile = new PlannerProfile();
        liabilities.Apply(profile);
        Assert.Equal(2, profile.Liabilities.Count);

        liabilities.DeleteLiabilityCommand.Execute(row);
        Assert.Equal(12_000m, liabilities.TotalLiabilities);
    }

    [Fact]
    public void ExpensesAreAnnualisedByFrequencyAndOnlyRowsWithContentAreKept()
    {
        var expenses = new ExpensesSectionViewModel();
        expenses.Load(new PlannerProfile
        {
            Expenses =
            {
                new ExpenseInfo { ExpenseType = "Electric", Amount = 100m, Frequency = "Monthly" },
                new ExpenseInfo { ExpenseType = "Water", Amount = 300m, Frequency = "Quarterly" },
                new ExpenseInfo { ExpenseType = "Trash", Amount = 200m, Frequency = "Semi-annual" },
                new ExpenseInfo { ExpenseType = "Misc.", Amount = 1_000m, Frequency = "Annual" }
            }
        });
        // 100×12 + 300×4 + 200×2 + 1,000×1 = 1,200 + 1,200 + 400 + 1,000 = 3,800.
        Assert.Equal(3_800m, expenses.TotalAnnualExpenses);

        expenses.AddExpenseCommand.Execute(null);
        var row = expenses.SelectedExpense!;
        Assert.False(row.HasContent);
        Assert.False(expenses.DeleteExpenseCommand.CanExecute(row));
        row.Amount = 50m;
        // New rows default to Monthly, so 50 adds 600: 3,800 + 600 = 4,400.
        Assert.Equal("Monthly", row.Frequency);
        Assert.Equal(4_400m, expenses.TotalAnnualExpenses);
        expenses.AddExpenseCommand.Execute(null);

        var profile = new PlannerProfile();
        expenses.Apply(profile);
        // 4 loaded rows + the 50 row = 5; the second blank row is dropped.
        Assert.Equal(5, profile.Expenses.Count);

        expenses.DeleteExpenseCommand.Execute(row);
        Assert.Equal(3_800m, expenses.TotalAnnualExpenses);
    }

    [Fact]
    public void RothConversionsLoadApplyAndDropUntouchedRows()
    {
        var year = DateTime.Today.Year + 2;
        var roth = new RothConversionsSectionViewModel();
        roth.Load(new PlannerProfile
        {
            RothOnetimeConversions = { new RothOnetimeConversionInfo { Year = year, ConversionAmount = 50_000m, TaxFromConversionPercent = 20m } },
            RothOngoingConversions = { new RothOngoingConversionInfo { StartYear = year, NumberOfYears = 3, ConversionAmount = 40_000m } }
        });

        // Rows are added straight to the collections, bypassing any add command. Untouched rows
        // are not deletable and are dropped by Apply.
        roth.OnetimeConversions.Add(new RothOnetimeConversionRowViewModel());
        roth.OngoingConversions.Add(new RothOngoingConversionRowViewModel());
        Assert.False(roth.DeleteOnetimeCommand.CanExecute(roth.OnetimeConversions[1]));
        Assert.True(roth.DeleteOnetimeCommand.CanExecute(roth.OnetimeConversions[0]));
        // 150 is clamped to 100 when applied.
        roth.OnetimeConversions[0].TaxFromConversionPercent = 150m;

        var profile = new PlannerProfile();
        roth.Apply(profile);
        var onetime = Assert.Single(profile.RothOnetimeConversions);
        Assert.Equal(year, onetime.Year);
        Assert.Equal(100m, onetime.TaxFromConversionPercent);
        Assert.Equal(3, Assert.Single(profile.RothOngoingConversions).NumberOfYears);

        roth.DeleteOngoingCommand.Execute(roth.OngoingConversions[0]);
        // Apply replaces the profile's lists rather than appending, so the deleted ongoing row
        // disappears.
        roth.Apply(profile);
        Assert.Empty(profile.RothOngoingConversions);
    }
}
