/*
 * Keeps the plan list in memory as an observable collection. It is loaded from the catalog file
 * and written back after every create, delete, rename and open. Each entry's Id names its vault
 * file, so a display name can change without moving any file. Each write goes to a temporary file,
 * which then replaces the catalog.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Text.Json;

namespace RetirementPlanner.Services;

/// <summary>One plan in the household's plan list; its vault lives under <see cref="AppPaths.PlansDirectory"/>.</summary>
public sealed class PlanCatalogEntry : INotifyPropertyChanged
{
    private string _displayName = string.Empty;

    /// <summary>
    /// The Id is 32 hex digits with no hyphens, and GetVaultPath builds the vault file name from
    /// it.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");

    public string DisplayName
    {
        get => _displayName;
        set
        {
            // PropertyChanged is raised only on an actual change, so bound lists refresh after a
            // rename.
            if (_displayName != value)
            {
                _displayName = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(DisplayName)));
            }
        }
    }

    public DateTimeOffset CreatedUtc { get; set; } = DateTimeOffset.UtcNow;

    public DateTimeOffset? LastOpenedUtc { get; set; }

    public event PropertyChangedEventHandler? PropertyChanged;
}

/// <summary>
/// The list of plans kept in plans.json (<see cref="AppPaths.PlanCatalogPath"/>), most recently opened first.
/// </summary>
public sealed class PlanCatalogService
{
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    public ObservableCollection<PlanCatalogEntry> Plans { get; } = new();

    public void Load()
    {
        Plans.Clear();
        if (!File.Exists(AppPaths.PlanCatalogPath))
        {
            return;
        }

        List<PlanCatalogEntry>? entries;
        try
        {
            entries = JsonSerializer.Deserialize<List<PlanCatalogEntry>>(File.ReadAllText(AppPaths.PlanCatalogPath));
        }
        catch (JsonException ex)
        {
            throw new InvalidDataException($"The plan list ({AppPaths.PlanCatalogPath}) is damaged: {ex.Message}", ex);
        }

        // Plans that were never opened sort by their creation time. A file holding JSON null loads
        // as an empty list.
        foreach (var entry in (entries ?? new List<PlanCatalogEntry>())
                     .OrderByDescending(entry => entry.LastOpenedUtc ?? entry.CreatedUtc))
        {
            Plans.Add(entry);
        }
    }

    public PlanCatalogEntry Create(string name)
    {
        var entry = new PlanCatalogEntry { DisplayName = ValidateName(name, null) };
        // The new entry goes to the front, which matches the most-recently-opened-first order that
        // Load produces.
        Plans.Insert(0, entry);
        Save();
        return entry;
    }

    public void Delete(PlanCatalogEntry entry)
    {
        var vaultPath = GetVaultPath(entry);
        // The vault and its backup are deleted before the entry leaves the list; File.Delete does
        // not throw when a file is absent.
        File.Delete(vaultPath);
        File.Delete(vaultPath + ".bak");
        Plans.Remove(entry);
        Save();
    }

    public void Rename(PlanCatalogEntry entry, string name)
    {
        entry.DisplayName = ValidateName(name, entry);
        Save();
    }

    public void MarkOpened(PlanCatalogEntry entry)
    {
        entry.LastOpenedUtc = DateTimeOffset.UtcNow;
        Save();
    }

    public string GetVaultPath(PlanCatalogEntry entry) => Path.Combine(AppPaths.PlansDirectory, entry.Id + ".vault");

    private string ValidateName(string name, PlanCatalogEntry? renaming)
    {
        var trimmed = (name ?? string.Empty).Trim();
        if (trimmed.Length == 0)
        {
            throw new ArgumentException("Enter a name for the plan.");
        }

        // Names are compared case-insensitively after trimming, and the entry being renamed is
        // skipped. This lets a plan's own name change only in letter case.
        if (Plans.Any(plan => plan != renaming && string.Equals(plan.DisplayName, trimmed, StringComparison.OrdinalIgnoreCase)))
        {
            throw new ArgumentException($"A plan named \"{trimmed}\" already exists.");
        }

        return trimmed;
    }

    private void Save()
    {
        Directory.CreateDirectory(AppPaths.PlansDirectory);
        var temporary = AppPaths.PlanCatalogPath + ".tmp";
        File.WriteAllText(temporary, JsonSerializer.Serialize(Plans.ToList(), JsonOptions));
        File.Move(temporary, AppPaths.PlanCatalogPath, overwrite: true);
    }
}
