/*
 * Builds the planner's file locations under one per-user application-data folder. DataDirectory is
 * computed once, when the type is first used. The other paths are rebuilt from it on each access.
 */
namespace RetirementPlanner.Services;

public static class AppPaths
{
    private const string AppFolderName = "RetirementPlanner";
    private const string VaultFileName = "planner.vault";

    public static string DataDirectory { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        AppFolderName);

    public static string VaultPath => Path.Combine(DataDirectory, VaultFileName);

    /// <summary>
    /// The backup name is the vault path plus a suffix, so it always sits beside the vault.
    /// </summary>
    public static string VaultBackupPath => VaultPath + ".bak";

    public static string PlansDirectory => Path.Combine(DataDirectory, "Plans");

    public static string PlanCatalogPath => Path.Combine(DataDirectory, "plans.json");

    public static string UiSettingsPath => Path.Combine(DataDirectory, "ui-settings.json");
}
