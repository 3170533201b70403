using RetirementPlanner.Services;
using RetirementPlanner.ViewModels;

namespace RetirementPlanner.Tests;

public sealed class PlanCatalogTests
{
    public PlanCatalogTests() => TestSetup.ResetDataDirectory();

    [Fact]
    public void PlansAreCreatedRenamedReopenedAndDeletedWithTheirVault()
    {
        var catalog = new PlanCatalogService();
        catalog.Load();
        var plans = new PlanSelectionViewModel(catalog);
        var created = 0;
        plans.PlanCreated += (_, _) => created++;

        plans.StartCreateCommand.Execute(null);
        plans.NewPlanName = "  Smith retirement ";
        plans.CreateCommand.Execute(null);

        var plan = Assert.Single(catalog.Plans);
        Assert.Equal(1, created);
        Assert.Same(plan, plans.SelectedPlan);
        Assert.False(plans.IsCreating);
        Assert.Equal("Smith retirement", plan.DisplayName);

        catalog.Rename(plan, "Smith household");
        var reopened = new PlanCatalogService();
        reopened.Load();
        Assert.Equal("Smith household", Assert.Single(reopened.Plans).DisplayName);
        Assert.Equal(catalog.GetVaultPath(plan), reopened.GetVaultPath(reopened.Plans[0]));
        Assert.StartsWith(AppPaths.PlansDirectory, catalog.GetVaultPath(plan));

        var vaultPath = catalog.GetVaultPath(plan);
        File.WriteAllText(vaultPath, "vault");
        File.WriteAllText(vaultPath + ".bak", "backup");
        Assert.True(plans.DeleteSelectedPlan());
        Assert.False(File.Exists(vaultPath));
        Assert.False(File.Exists(vaultPath + ".bak"));
        Assert.Null(plans.SelectedPlan);
        reopened.Load();
        Assert.Empty(reopened.Plans);
    }

    [Fact]
    public void BlankOrDuplicateNamesAreRefusedWithAMessageForTheUser()
    {
        var catalog = new PlanCatalogService();
        var plans = new PlanSelectionViewModel(catalog);
        plans.NewPlanName = "Jones";
        plans.CreateCommand.Execute(null);

        plans.NewPlanName = " JONES ";
        plans.CreateCommand.Execute(null);
        Assert.Equal("A plan named \"JONES\" already exists.", plans.ErrorMessage);
        Assert.Single(catalog.Plans);

        plans.NewPlanName = "   ";
        Assert.False(plans.CreateCommand.CanExecute(null));
        Assert.Equal("Enter a name for the plan.", Assert.Throws<ArgumentException>(() => catalog.Create(" ")).Message);

        var brown = catalog.Create("Brown");
        Assert.Throws<ArgumentException>(() => catalog.Rename(brown, "jones"));
        catalog.Rename(brown, "BROWN");
        Assert.Equal("BROWN", brown.DisplayName);
    }

    [Fact]
    public void TheLastOpenedPlanComesFirstAndADamagedListIsReported()
    {
        var catalog = new PlanCatalogService();
        var older = catalog.Create("Older");
        catalog.Create("Newer");
        catalog.MarkOpened(older);

        var reopened = new PlanCatalogService();
        reopened.Load();
        Assert.Equal(new[] { "Older", "Newer" }, reopened.Plans.Select(plan => plan.DisplayName));

        File.WriteAllText(AppPaths.PlanCatalogPath, "[ { not json");
        Assert.Throws<InvalidDataException>(reopened.Load);
    }
}
