/*
 * Presents a household's debts as an editable list of rows and copies them to and from a
 * PlannerProfile. Each row is a LiabilityRowViewModel that converts to and from LiabilityInfo. The
 * section subscribes to each row's PropertyChanged through the collection's CollectionChanged
 * event, so row edits, additions and removals raise the dirtied signal and refresh the balance
 * total. Load rebuilds the list under a _loading flag that suppresses those signals, and Apply
 * saves only rows that report HasContent.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;
using System.ComponentModel;
using RetirementPlanner.Models;

namespace RetirementPlanner.ViewModels;

public sealed partial class LiabilityRowViewModel : ObservableObject
{
    private string _liabilityType = string.Empty;
    private decimal? _interestRate;
    private decimal? _balanceAmount;
    private DateTime? _balanceDate;
    private DateTime? _estimatedPayoffDate;
    private decimal? _durationYears;

    /// <summary>
    /// LiabilityType, InterestRate and BalanceAmount re-announce HasContent on change; the date and
    /// duration setters do not.
    /// </summary>
    public string LiabilityType
    {
        get => _liabilityType;
        set
        {
            if (SetProperty(ref _liabilityType, value))
            {
                NotifyContentChanged();
            }
        }
    }

    public decimal? InterestRate
    {
        get => _interestRate;
        set
        {
            if (SetProperty(ref _interestRate, value))
            {
                NotifyContentChanged();
            }
        }
    }

    public decimal? BalanceAmount
    {
        get => _balanceAmount;
        set
        {
            if (SetProperty(ref _balanceAmount, value))
            {
                NotifyContentChanged();
            }
        }
    }

    public DateTime? BalanceDate
    {
        get => _balanceDate;
        set => SetProperty(ref _balanceDate, value);
    }

    public DateTime? EstimatedPayoffDate
    {
        get => _estimatedPayoffDate;
        set => SetProperty(ref _estimatedPayoffDate, value);
    }

    public decimal? DurationYears
    {
        get => _durationYears;
        set => SetProperty(ref _durationYears, value);
    }

    /// <summary>
    /// Built through the setters, whose change events fire before the row is added to the list and
    /// so before the section subscribes to it.
    /// </summary>
    public static LiabilityRowViewModel FromModel(LiabilityInfo model)
        => new()
        {
            LiabilityType = model.LiabilityType,
            InterestRate = model.InterestRate,
            BalanceAmount = model.BalanceAmount,
            BalanceDate = model.BalanceDate,
            EstimatedPayoffDate = model.EstimatedPayoffDate,
            DurationYears = model.DurationYears
        };

    /// <summary>
    /// The type is trimmed on the way out, so " Car Loan " is saved as "Car Loan"; the other values
    /// are copied as they are.
    /// </summary>
    public LiabilityInfo ToModel()
        => new()
        {
            LiabilityType = LiabilityType.Trim(),
            InterestRate = InterestRate,
            BalanceAmount = BalanceAmount,
            BalanceDate = BalanceDate,
            EstimatedPayoffDate = EstimatedPayoffDate,
            DurationYears = DurationYears
        };

    private void NotifyContentChanged() => OnPropertyChanged(nameof(HasContent));
}

public sealed class LiabilitiesSectionViewModel : PlannerSectionViewModel
{
    private bool _loading;
    private LiabilityRowViewModel? _selectedLiability;

    public ObservableCollection<LiabilityRowViewModel> Liabilities { get; } = [];
    public RelayCommand AddLiabilityCommand { get; }
    public RelayCommand RemoveLiabilityCommand { get; }
    public RelayCommand<LiabilityRowViewModel> DeleteLiabilityCommand { get; }

    public static IReadOnlyList<string> LiabilityTypes { get; } =
    [
        "Credit Card",
        "Home Mortgage",
        "Home Equity Loan",
        "Car Loan",
        "Personal Loan",
        "Student Loan",
        "Other"
    ];

    public LiabilityRowViewModel? SelectedLiability
    {
        get => _selectedLiability;
        set
        {
            if (SetProperty(ref _selectedLiability, value))
            {
                RemoveLiabilityCommand.RaiseCanExecuteChanged();
            }
        }
    }

    /// <summary>
    /// Missing balances count as zero: rows of 1000, none and 250 total 1250.
    /// </summary>
    public decimal TotalLiabilities => Liabilities.Sum(liability => liability.BalanceAmount ?? 0);

    public LiabilitiesSectionViewModel()
        : base("Liabilities", "Mortgages, loans and revolving debt", "\uE8C7")
    {
        AddLiabilityCommand = new RelayCommand(AddLiability);
        // Enabled only while a row is selected; the SelectedLiability setter re-queries it.
        RemoveLiabilityCommand = new RelayCommand(
            RemoveLiability,
            () => SelectedLiability is not null);
        // Per-row delete is enabled only for rows whose HasContent is true; OnRowChanged
        // re-queries it when a row's content or type changes.
        DeleteLiabilityCommand = new RelayCommand<LiabilityRowViewModel>(
            DeleteLiability,
            row => row.HasContent);
        // Attaching here gives every row added later, by Load or by the commands, its
        // PropertyChanged handler.
        Liabilities.CollectionChanged += OnLiabilitiesChanged;
    }

    public override void Load(PlannerProfile profile)
    {
        _loading = true;
        try
        {
            // Handlers are detached by hand because Clear raises a Reset event whose OldItems is
            // null, so OnLiabilitiesChanged cannot detach them.
            foreach (var row in Liabilities)
            {
                row.PropertyChanged -= OnRowChanged;
            }

            Liabilities.Clear();
            foreach (var row in profile.Liabilities)
            {
                AddRow(LiabilityRowViewModel.FromModel(row));
            }
        }
        finally
        {
            _loading = false;
            // Raised in finally, after the flag is cleared, so the total is re-read even if
            // building a row throws.
            OnPropertyChanged(nameof(TotalLiabilities));
        }
    }

    /// <summary>
    /// Rows whose HasContent is false are left out of the profile.
    /// </summary>
    public override void Apply(PlannerProfile profile)
        => profile.Liabilities = Liabilities
            .Where(liability => liability.HasContent)
            .Select(liability => liability.ToModel())
            .ToList();

    private void AddLiability()
    {
        var row = new LiabilityRowViewModel();
        AddRow(row);
        // Selecting the new row also enables the remove command.
        SelectedLiability = row;
        MarkEdited();
    }

    private void RemoveLiability()
    {
        if (SelectedLiability is null)
        {
            return;
        }

        DeleteLiability(SelectedLiability);
        SelectedLiability = null;
    }

    private void DeleteLiability(LiabilityRowViewModel row)
    {
        // Remove returns false for a row not in the list, and nothing is signalled then.
        if (Liabilities.Remove(row))
        {
            MarkEdited();
            OnPropertyChanged(nameof(TotalLiabilities));
        }
    }

    private void AddRow(LiabilityRowViewModel row) => Liabilities.Add(row);

    /// <summary>
    /// Keeps row subscriptions in step with the collection: removed rows are detached, added rows
    /// attached, and any change counts as an edit unless loading.
    /// </summary>
    private void OnLiabilitiesChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        if (e.OldItems is not null)
        {
            foreach (LiabilityRowViewModel row in e.OldItems)
            {
                row.PropertyChanged -= OnRowChanged;
            }
        }

        if (e.NewItems is not null)
        {
            foreach (LiabilityRowViewModel row in e.NewItems)
            {
                row.PropertyChanged += OnRowChanged;
            }
        }

        MarkEdited();
    }

    private void OnRowChanged(object? sender, PropertyChangedEventArgs e)
    {
        MarkEdited();
        // Only balance changes affect TotalLiabilities, and only content or type changes can alter
        // whether a row may be deleted.
        if (e.PropertyName == nameof(LiabilityRowViewModel.BalanceAmount))
        {
            OnPropertyChanged(nameof(TotalLiabilities));
        }
        if (e.PropertyName is nameof(LiabilityRowViewModel.HasContent)
            or nameof(LiabilityRowViewModel.LiabilityType))
        {
            DeleteLiabilityCommand.RaiseCanExecuteChanged();
        }
    }

    /// <summary>
    /// Suppressed while _loading is true, so rows rebuilt by Load do not count as edits.
    /// </summary>
    private void MarkEdited()
    {
        if (!_loading)
        {
            RaiseDirtied();
        }
    }
}
