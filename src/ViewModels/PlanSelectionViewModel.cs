/*
 * Lets the user pick, create or delete a plan held in the catalog's Plans collection, falling back
 * to a private empty collection when no catalog is held. Construction loads the catalog only if it
 * has no entries yet, then preselects the first plan. Creation is a small flow: StartCreateCommand
 * opens the form and clears the name and error, CreateCommand asks the catalog for a new plan,
 * selects it and raises PlanCreated, and CancelCreateCommand only closes the form. Selected
 * exception types from catalog calls become ErrorMessage text instead of propagating.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using RetirementPlanner.Services;

namespace RetirementPlanner.ViewModels;

public sealed class PlanSelectionViewModel : ObservableObject
{
    private readonly PlanCatalogService? _catalog;
    /// <summary>
    /// Returned by Plans when there is no catalog, so bindings get a collection rather than null.
    /// </summary>
    private readonly ObservableCollection<PlanCatalogEntry> _emptyPlans = new();
    private PlanCatalogEntry? _selectedPlan;
    private bool _isCreating;
    private string _newPlanName = string.Empty;
    private string _errorMessage = string.Empty;

    public PlanSelectionViewModel(PlanCatalogService catalog)
    {
        _catalog = catalog;
        // A catalog that already has entries is reused as is; Load runs only when its Plans
        // collection is empty.
        if (_catalog != null
            && _catalog.Plans.Count == 0)
        {
            _catalog.Load();
        }

        // Takes the first plan, or null when the list is empty, which leaves CanOpen false.
        SelectedPlan = Plans.FirstOrDefault();

        StartCreateCommand = new RelayCommand(() =>
        {
            IsCreating = true;
            NewPlanName = string.Empty;
            ErrorMessage = string.Empty;
        });

        CancelCreateCommand = new RelayCommand(() =>
        {
            IsCreating = false;
        });

        // The predicate is re-evaluated when the NewPlanName setter calls RaiseCanExecuteChanged,
        // so a blank or whitespace-only name keeps the command disabled.
        CreateCommand = new RelayCommand(
            CreatePlan,
            () => !string.IsNullOrWhiteSpace(NewPlanName));
    }

    public ObservableCollection<PlanCatalogEntry> Plans =>
        _catalog?.Plans ?? _emptyPlans;

    public RelayCommand StartCreateCommand { get; }

    public RelayCommand CancelCreateCommand { get; }

    public RelayCommand CreateCommand { get; }

    public PlanCatalogEntry? SelectedPlan
    {
        get => _selectedPlan;
        set
        {
            if (SetProperty(ref _selectedPlan, value))
            {
                OnPropertyChanged(nameof(CanOpen));
            }
        }
    }

    public bool CanOpen => SelectedPlan != null;

    /// <summary>
    /// No setter backs HasPlans, so CreatePlan and DeleteSelectedPlan raise its change notice by
    /// hand after they alter the list.
    /// </summary>
    public bool HasPlans => Plans.Count > 0;

    public bool IsCreating
    {
        get => _isCreating;
        set => SetProperty(ref _isCreating, value);
    }

    public string NewPlanName
    {
        get => _newPlanName;
        set
        {
            if (SetProperty(ref _newPlanName, value))
            {
                CreateCommand.RaiseCanExecuteChanged();
            }
        }
    }

    public string ErrorMessage
    {
        get => _errorMessage;
        private set
        {
            if (SetProperty(ref _errorMessage, value))
            {
                OnPropertyChanged(nameof(HasError));
            }
        }
    }

    public bool HasError => !string.IsNullOrEmpty(ErrorMessage);

    public event EventHandler? PlanCreated;

    private void CreatePlan()
    {
        if (_catalog == null)
        {
            ErrorMessage = "No plan catalog is available.";
            return;
        }

        try
        {
            // If Create throws, the selection, the open form and the typed name are left as they
            // were, so the user can correct the name and retry.
            SelectedPlan = _catalog.Create(NewPlanName);
            IsCreating = false;
            OnPropertyChanged(nameof(HasPlans));
            PlanCreated?.Invoke(this, EventArgs.Empty);
        }
        catch (ArgumentException exception)
        {
            ErrorMessage = exception.Message;
        }
        catch (System.IO.IOException exception)
        {
            ErrorMessage = "The plan list could not be saved: " + exception.Message;
        }
    }

    /// <summary>
    /// Returns true only when the catalog deletes the selected plan without a caught exception.
    /// With no selection or no catalog it returns false and leaves ErrorMessage unchanged; on a
    /// caught exception it returns false and sets ErrorMessage.
    /// </summary>
    public bool DeleteSelectedPlan()
    {
        if (SelectedPlan == null)
        {
            return false;
        }

        if (_catalog == null)
        {
            return false;
        }

        try
        {
            _catalog.Delete(SelectedPlan);
            // The deleted plan is no longer selectable, so the selection moves to the first
            // remaining plan, or null when none remain.
            SelectedPlan = Plans.FirstOrDefault();
            OnPropertyChanged(nameof(HasPlans));
            ErrorMessage = string.Empty;
            return true;
        }
        catch (System.IO.IOException exception)
        {
            ErrorMessage = "The plan could not be deleted: " + exception.Message;
            return false;
        }
        catch (System.IO.InvalidDataException exception)
        {
            ErrorMessage = exception.Message;
            return false;
        }
    }
}
