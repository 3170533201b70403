/*
 * Edits the household's recurring expenses as a list of rows and totals them as a yearly amount.
 * Each ExpenseRowViewModel converts to and from an ExpenseInfo and derives AnnualAmount from
 * Amount and Frequency, filling in Monthly once the row gets content. The section loads rows from
 * a PlannerProfile and hooks each row's PropertyChanged as the collection changes. It turns row
 * edits into dirty notifications and total refreshes. Apply writes back only the rows whose
 * HasContent is true.
 */
using System.Collections.ObjectModel;
using RetirementPlanner.Models;

namespace RetirementPlanner.ViewModels;

public sealed partial class ExpenseRowViewModel : ObservableObject
{
    private string _expenseType = string.Empty;
    private decimal? _amount;
    private string _frequency = string.Empty;
    private DateTime? _endDate;
    private string _notes = string.Empty;

    public string ExpenseType
    {
        get => _expenseType;
        set
        {
            if (SetProperty(ref _expenseType, value))
            {
                NotifyContentChanged();
            }
        }
    }

    public decimal? Amount
    {
        get => _amount;
        set
        {
            if (SetProperty(ref _amount, value))
            {
                // AnnualAmount is derived, so it is announced whenever Amount or Frequency
                // changes.
                OnPropertyChanged(nameof(AnnualAmount));
                NotifyContentChanged();
            }
        }
    }

    public string Frequency
    {
        get => _frequency;
        set
        {
            if (SetProperty(ref _frequency, value))
            {
                OnPropertyChanged(nameof(AnnualAmount));
            }
        }
    }

    public DateTime? EndDate
    {
        get => _endDate;
        set => SetProperty(ref _endDate, value);
    }

    public string Notes
    {
        get => _notes;
        set => SetProperty(ref _notes, value);
    }

    public decimal AnnualAmount
    {
        get
        {
            var amount = Amount ?? 0m;
            // Any frequency other than the three named here is treated as monthly, including one
            // outside Frequencies. For example, 250 Quarterly gives 1000, 250 with a blank
            // frequency gives 3000, and an empty amount gives 0.
            var multiplier = NormalizedFrequency switch
            {
                "Quarterly" => 4m,
                "Semi-annual" => 2m,
                "Annual" => 1m,
                _ => 12m
            };
            return amount * multiplier;
        }
    }

    /// <summary>
    /// A blank frequency reads as Monthly, so ToModel never writes a blank one and AnnualAmount
    /// falls to the monthly multiplier.
    /// </summary>
    private string NormalizedFrequency => string.IsNullOrWhiteSpace(Frequency) ? "Monthly" : Frequency;

    public static ExpenseRowViewModel FromModel(ExpenseInfo model)
    {
        return new ExpenseRowViewModel
        {
            ExpenseType = model.ExpenseType,
            Amount = model.Amount,
            Frequency = string.IsNullOrWhiteSpace(model.Frequency) ? "Monthly" : model.Frequency,
            EndDate = model.EndDate,
            Notes = model.Notes ?? string.Empty
        };
    }

    public ExpenseInfo ToModel()
    {
        return new ExpenseInfo
        {
            ExpenseType = ExpenseType.Trim(),
            Amount = Amount,
            Frequency = NormalizedFrequency,
            EndDate = EndDate,
            Notes = Notes.Trim()
        };
    }

    private void NotifyContentChanged()
    {
        // Writes the field directly instead of going through the Frequency setter, then raises
        // both notifications itself. A row that gains content while its frequency is blank thus
        // shows Monthly, which AnnualAmount already assumed.
        if (HasContent && string.IsNullOrWhiteSpace(_frequency))
        {
            _frequency = "Monthly";
            OnPropertyChanged(nameof(Frequency));
            OnPropertyChanged(nameof(AnnualAmount));
        }

        // Raised on each type or amount change so the section can re-query the delete command.
        OnPropertyChanged(nameof(HasContent));
    }
}

public sealed class ExpensesSectionViewModel : PlannerSectionViewModel
{
    public static IReadOnlyList<string> ExpenseTypes { get; } =
    [
        "Auto Loan",
        "Mortgage",
        "Electric",
        "Water",
        "Gas",
        "Trash",
        "Cellphone",
        "Healthcare",
        "College",
        "Investments",
        "Misc."
    ];

    public static IReadOnlyList<string> Frequencies { get; } =
    [
        "Monthly",
        "Quarterly",
        "Semi-annual",
        "Annual"
    ];

    /// <summary>
    /// True only while Load runs. MarkEdited checks it so repopulating the list does not raise the
    /// dirty event.
    /// </summary>
    private bool _loading;

    public ExpensesSectionViewModel() : base(
        title: "Expenses",
        subtitle: "Recurring household spending",
        icon: "\uE8EC")
    {
        AddExpenseCommand = new RelayCommand(AddExpense);
        // Enabled per row from HasContent. OnRowChanged re-queries it when that flag or
        // ExpenseType changes.
        DeleteExpenseCommand = new RelayCommand<ExpenseRowViewModel>(DeleteExpense, row => row.HasContent);
        Expenses.CollectionChanged += OnExpensesChanged;
    }

    public ObservableCollection<ExpenseRowViewModel> Expenses { get; } = [];
    public RelayCommand AddExpenseCommand { get; }
    public RelayCommand<ExpenseRowViewModel> DeleteExpenseCommand { get; }

    private ExpenseRowViewModel? _selectedExpense;

    public ExpenseRowViewModel? SelectedExpense
    {
        get => _selectedExpense;
        set => SetProperty(ref _selectedExpense, value);
    }

    /// <summary>
    /// Sum of each row's AnnualAmount. For example, 100 Monthly plus 600 Semi-annual gives 1200 +
    /// 1200 = 2400.
    /// </summary>
    public decimal TotalAnnualExpenses => Expenses.Sum(expense => expense.AnnualAmount);

    public override void Load(PlannerProfile profile)
    {
        // While _loading is set, the Clear and each Add reach MarkEdited without raising dirty.
        // The total is announced once afterwards, even if a row fails to convert.
        _loading = true;
        try
        {
            Expenses.Clear();
            foreach (var expense in profile.Expenses)
            {
                Expenses.Add(ExpenseRowViewModel.FromModel(expense));
            }
        }
        finally
        {
            _loading = false;
            OnPropertyChanged(nameof(TotalAnnualExpenses));
        }
    }

    public override void Apply(PlannerProfile profile)
    {
        // Rows that never got content are left out of the profile.
        profile.Expenses = Expenses
            .Where(expense => expense.HasContent)
            .Select(expense => expense.ToModel())
            .ToList();
    }

    /// <summary>
    /// No explicit MarkEdited call is needed. The Add fires CollectionChanged, whose handler marks
    /// the section edited and refreshes the total.
    /// </summary>
    private void AddExpense()
    {
        var row = new ExpenseRowViewModel();
        Expenses.Add(row);
        SelectedExpense = row;
    }

    private void DeleteExpense(ExpenseRowViewModel row)
    {
        // Remove returns false when the row is not in the list, and then nothing is raised.
        if (Expenses.Remove(row))
        {
            MarkEdited();
            OnPropertyChanged(nameof(TotalAnnualExpenses));
        }
    }

    private void OnExpensesChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
        if (e.OldItems is not null)
        {
            foreach (ExpenseRowViewModel oldRow in e.OldItems)
            {
                oldRow.PropertyChanged -= OnRowChanged;
            }
        }

        if (e.NewItems is not null)
        {
            foreach (ExpenseRowViewModel newRow in e.NewItems)
            {
                newRow.PropertyChanged += OnRowChanged;
            }
        }

        MarkEdited();
        OnPropertyChanged(nameof(TotalAnnualExpenses));
    }

    private void OnRowChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        MarkEdited();
        // Each of these names can change the row's AnnualAmount and so the total.
        if (e.PropertyName is nameof(ExpenseRowViewModel.Amount)
            or nameof(ExpenseRowViewModel.Frequency)
            or nameof(ExpenseRowViewModel.AnnualAmount))
        {
            OnPropertyChanged(nameof(TotalAnnualExpenses));
        }

        if (e.PropertyName is nameof(ExpenseRowViewModel.HasContent)
            or nameof(ExpenseRowViewModel.ExpenseType))
        {
            DeleteExpenseCommand.RaiseCanExecuteChanged();
        }
    }

    private void MarkEdited()
    {
        if (!_loading)
        {
            RaiseDirtied();
        }
    }
}
