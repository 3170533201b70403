/*
 * Holds the editable lists of financial and physical assets for one planner profile and keeps
 * running totals over them. Load fills both ObservableCollections from a PlannerProfile, and Apply
 * writes back only the rows that hold some data. Each collection change hooks or unhooks the
 * affected rows' PropertyChanged to OnRowChanged. Later edits inside a row therefore mark the
 * section dirty and refresh the totals and the delete commands. Load and MarkEdited share the
 * _loading flag, so repopulating the lists is not reported as a user edit.
 */
using System.Collections.ObjectModel;
using RetirementPlanner.Models;

namespace RetirementPlanner.ViewModels;

public sealed class AssetsSectionViewModel : PlannerSectionViewModel
{
    public static IReadOnlyList<string> FinancialAssetTypes { get; } =
    [
        "Cash",
        "CD",
        "Bonds",
        "Money Market",
        "Investment",
        "403(b)",
        "401(k) Traditional",
        "401(k) Roth",
        "IRA Traditional",
        "IRA Roth",
        "HSA",
        "Other"
    ];

    public static IReadOnlyList<string> PhysicalAssetTypes { get; } =
    [
        "Home",
        "Land",
        "Car",
        "Boat",
        "Jewelry",
        "Collectible",
        "Other"
    ];

    /// <summary>
    /// True only while Load runs. MarkEdited checks it so that the clear and the re-adds done by
    /// Load do not raise the dirty event.
    /// </summary>
    private bool _loading;

    public AssetsSectionViewModel() : base(
        title: "Assets",
        subtitle: "Financial accounts and physical property",
        icon: "\uE825")
    {
        AddFinancialAssetCommand = new RelayCommand(AddFinancialAsset);
        // Remove acts on the current selection, so it is enabled only while one is set. The
        // SelectedFinancialAsset setter re-queries this predicate on each change.
        RemoveFinancialAssetCommand = new RelayCommand(RemoveFinancialAsset, () => SelectedFinancialAsset is not null);
        AddPhysicalAssetCommand = new RelayCommand(AddPhysicalAsset);
        RemovePhysicalAssetCommand = new RelayCommand(RemovePhysicalAsset, () => SelectedPhysicalAsset is not null);
        // Per-row delete is enabled from the row's own HasContent. OnRowChanged re-queries it when
        // that flag or AssetType changes.
        DeleteFinancialAssetCommand = new RelayCommand<FinancialAssetRowViewModel>(DeleteFinancialAsset, row => row.HasContent);
        DeletePhysicalAssetCommand = new RelayCommand<PhysicalAssetRowViewModel>(DeletePhysicalAsset, row => row.HasContent);
        // Subscribed in the constructor so that every row added later, including by Load, gets its
        // PropertyChanged hooked in OnRowsChanged.
        FinancialAssets.CollectionChanged += OnFinancialAssetsChanged;
        PhysicalAssets.CollectionChanged += OnPhysicalAssetsChanged;
    }

    public ObservableCollection<FinancialAssetRowViewModel> FinancialAssets { get; } = [];
    public ObservableCollection<PhysicalAssetRowViewModel> PhysicalAssets { get; } = [];
    public RelayCommand AddFinancialAssetCommand { get; }
    public RelayCommand RemoveFinancialAssetCommand { get; }
    public RelayCommand AddPhysicalAssetCommand { get; }
    public RelayCommand RemovePhysicalAssetCommand { get; }
    public RelayCommand<FinancialAssetRowViewModel> DeleteFinancialAssetCommand { get; }
    public RelayCommand<PhysicalAssetRowViewModel> DeletePhysicalAssetCommand { get; }

    private FinancialAssetRowViewModel? _selectedFinancialAsset;

    public FinancialAssetRowViewModel? SelectedFinancialAsset
    {
        get => _selectedFinancialAsset;
        set
        {
            if (SetProperty(ref _selectedFinancialAsset, value))
            {
                RemoveFinancialAssetCommand.RaiseCanExecuteChanged();
            }
        }
    }

    private PhysicalAssetRowViewModel? _selectedPhysicalAsset;

    public PhysicalAssetRowViewModel? SelectedPhysicalAsset
    {
        get => _selectedPhysicalAsset;
        set
        {
            if (SetProperty(ref _selectedPhysicalAsset, value))
            {
                RemovePhysicalAssetCommand.RaiseCanExecuteChanged();
            }
        }
    }

    /// <summary>
    /// Rows with no value count as 0, so values 1000, empty and 250 give 1250. These totals are
    /// computed on each read, so RaiseTotalsChanged must follow any change that can move them.
    /// </summary>
    public decimal FinancialAssetsTotal => FinancialAssets.Sum(asset => asset.Value ?? 0m);
    public decimal PhysicalAssetsTotal => PhysicalAssets.Sum(asset => asset.EstimatedValue ?? 0m);
    public decimal TotalAssets => FinancialAssetsTotal + PhysicalAssetsTotal;
    public string HouseholdName { get; private set; } = "Household";

    public override void Load(PlannerProfile profile)
    {
        // The flag is set before ClearRows so the clear and each re-add pass through MarkEdited
        // without dirtying. The finally block resets the flag even if a row fails to convert, then
        // raises the totals once for the whole batch.
        _loading = true;
        try
        {
            ClearRows();
            // A blank last name gives plain "Household". Otherwise the trimmed last name is
            // followed by " Household". No change notification is raised for this property.
            HouseholdName = string.IsNullOrWhiteSpace(profile.Primary.LastName)
                ? "Household"
                : $"{profile.Primary.LastName.Trim()} Household";

            foreach (var asset in profile.FinancialAssets)
            {
                AddRow(FinancialAssetRowViewModel.FromModel(asset));
            }

            foreach (var asset in profile.PhysicalAssets)
            {
                AddRow(PhysicalAssetRowViewModel.FromModel(asset));
            }
        }
        finally
        {
            _loading = false;
            RaiseTotalsChanged();
        }
    }

    public override void Apply(PlannerProfile profile)
    {
        // Blank rows, such as ones just added and never filled in, are dropped. A row is kept when
        // any of its type, value, institution or notes is filled.
        profile.FinancialAssets = FinancialAssets
            .Where(HasFinancialContent)
            .Select(asset => asset.ToModel())
            .ToList();

        profile.PhysicalAssets = PhysicalAssets
            .Where(HasPhysicalContent)
            .Select(asset => asset.ToModel())
            .ToList();
    }

    private void AddFinancialAsset()
    {
        var row = new FinancialAssetRowViewModel();
        AddRow(row);
        SelectedFinancialAsset = row;
        MarkEdited();
    }

    private void RemoveFinancialAsset()
    {
        var row = SelectedFinancialAsset;
        if (row is null)
        {
            return;
        }

        // Delete does the removal, the dirty marking and the total refresh. Clearing the selection
        // afterwards disables Remove again.
        DeleteFinancialAsset(row);
        SelectedFinancialAsset = null;
    }

    private void AddPhysicalAsset()
    {
        var row = new PhysicalAssetRowViewModel();
        AddRow(row);
        SelectedPhysicalAsset = row;
        MarkEdited();
    }

    private void RemovePhysicalAsset()
    {
        var row = SelectedPhysicalAsset;
        if (row is null)
        {
            return;
        }

        DeletePhysicalAsset(row);
        SelectedPhysicalAsset = null;
    }

    private void DeleteFinancialAsset(FinancialAssetRowViewModel row)
    {
        // Remove returns false for a row that is not in the list; nothing is raised in that case.
        if (FinancialAssets.Remove(row))
        {
            MarkEdited();
            RaiseTotalsChanged();
        }
    }

    private void DeletePhysicalAsset(PhysicalAssetRowViewModel row)
    {
        if (PhysicalAssets.Remove(row))
        {
            MarkEdited();
            RaiseTotalsChanged();
        }
    }

    private void AddRow(FinancialAssetRowViewModel row)
    {
        FinancialAssets.Add(row);
    }

    private void AddRow(PhysicalAssetRowViewModel row)
    {
        PhysicalAssets.Add(row);
    }

    private void OnFinancialAssetsChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
        OnRowsChanged<FinancialAssetRowViewModel>(e);
    }

    private void OnPhysicalAssetsChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
        OnRowsChanged<PhysicalAssetRowViewModel>(e);
    }

    /// <summary>
    /// Serves both collections. TRow only sets the type that each changed item is cast to in the
    /// foreach loops.
    /// </summary>
    private void OnRowsChanged<TRow>(System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        where TRow : System.ComponentModel.INotifyPropertyChanged
    {
        if (e.OldItems is not null)
        {
            foreach (TRow oldRow in e.OldItems)
            {
                oldRow.PropertyChanged -= OnRowChanged;
            }
        }

        if (e.NewItems is not null)
        {
            foreach (TRow newRow in e.NewItems)
            {
                newRow.PropertyChanged += OnRowChanged;
            }
        }

        MarkEdited();
    }

    private void OnRowChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        MarkEdited();
        // nameof yields just the member name, so these checks match by property name on rows of
        // either type. Value and EstimatedValue are the two names that feed the totals.
        if (e.PropertyName is nameof(FinancialAssetRowViewModel.Value) or nameof(PhysicalAssetRowViewModel.EstimatedValue))
        {
            RaiseTotalsChanged();
        }

        // One handler serves both collections and ignores the sender, so both delete commands are
        // re-queried.
        if (e.PropertyName is nameof(FinancialAssetRowViewModel.HasContent) or nameof(FinancialAssetRowViewModel.AssetType))
        {
            DeleteFinancialAssetCommand.RaiseCanExecuteChanged();
            DeletePhysicalAssetCommand.RaiseCanExecuteChanged();
        }
    }

    private void ClearRows()
    {
        // Handlers are removed by hand because Clear raises a Reset change with no OldItems.
        // OnRowsChanged therefore could not unhook the old rows.
        foreach (var row in FinancialAssets)
        {
            row.PropertyChanged -= OnRowChanged;
        }

        foreach (var row in PhysicalAssets)
        {
            row.PropertyChanged -= OnRowChanged;
        }

        FinancialAssets.Clear();
        PhysicalAssets.Clear();
    }

    private void MarkEdited()
    {
        if (!_loading)
        {
            RaiseDirtied();
        }
    }

    /// <summary>
    /// All three are raised together because TotalAssets depends on both subtotals.
    /// </summary>
    private void RaiseTotalsChanged()
    {
        OnPropertyChanged(nameof(FinancialAssetsTotal));
        OnPropertyChanged(nameof(PhysicalAssetsTotal));
        OnPropertyChanged(nameof(TotalAssets));
    }

    private static bool HasFinancialContent(FinancialAssetRowViewModel asset)
    {
        // One filled field is enough. Whitespace-only text counts as empty, but a value of 0
        // counts as filled, since only HasValue is checked.
        return !string.IsNullOrWhiteSpace(asset.AssetType)
            || asset.Value.HasValue
            || !string.IsNullOrWhiteSpace(asset.Institution)
            || !string.IsNullOrWhiteSpace(asset.Notes);
    }

    private static bool HasPhysicalContent(PhysicalAssetRowViewModel asset)
    {
        return !string.IsNullOrWhiteSpace(asset.AssetType)
            || !string.IsNullOrWhiteSpace(asset.Description)
            || asset.EstimatedValue.HasValue
            || !string.IsNullOrWhiteSpace(asset.Notes);
    }
}
