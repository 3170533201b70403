/*
 * Mirrors a profile's one-time and ongoing Roth conversion lists as editable row collections, and
 * writes back only rows with content. Load fills the collections under a loading flag, so the add
 * notifications it triggers wire row handlers without marking the section dirty. After loading,
 * any add, remove or row property change raises the dirty notification. Changes to the fields that
 * decide HasContent also re-query the matching delete command. Apply replaces the profile's lists
 * outright rather than merging into them.
 */
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using RetirementPlanner.Models;

namespace RetirementPlanner.ViewModels;

/// <summary>
/// Traditional-to-Roth conversion plans, split into a one-time grid and an
/// ongoing grid that convert the same amount in every year of a range.
/// </summary>
public sealed class RothConversionsSectionViewModel : PlannerSectionViewModel
{
    /// <summary>Year options for the Year and Start Year dropdowns: the current year
    /// through 50 years out.</summary>
    public static IReadOnlyList<int> ConversionYears { get; } =
        [.. Enumerable.Range(DateTime.Today.Year, 51)];

    /// <summary>N. of Years options, 1 through 40, defaulting to 1.</summary>
    public static IReadOnlyList<int> YearCounts { get; } = [.. Enumerable.Range(1, 40)];

    /// <summary>
    /// True only inside Load; MarkEdited checks it to suppress dirty notifications caused by
    /// repopulating.
    /// </summary>
    private bool _loading;
    private RothOnetimeConversionRowViewModel? _selectedOnetime;
    private RothOngoingConversionRowViewModel? _selectedOngoing;

    public RothConversionsSectionViewModel()
        : base("ROTH Conversions", "Traditional-to-Roth conversion plans", "\uE8CB")
    {
        // Delete is enabled only when the parameter is a row of this type that has content, so an
        // untouched placeholder row leaves the button disabled.
        DeleteOnetimeCommand = new RelayCommand<RothOnetimeConversionRowViewModel>(
            DeleteOnetime,
            row => row.HasContent);
        DeleteOngoingCommand = new RelayCommand<RothOngoingConversionRowViewModel>(
            DeleteOngoing,
            row => row.HasContent);

        // Subscribed in the constructor so that rows added later by Load are also wired to the
        // row-level handlers.
        OnetimeConversions.CollectionChanged += OnOnetimeChanged;
        OngoingConversions.CollectionChanged += OnOngoingChanged;
    }

    public ObservableCollection<RothOnetimeConversionRowViewModel> OnetimeConversions { get; } = [];

    public ObservableCollection<RothOngoingConversionRowViewModel> OngoingConversions { get; } = [];

    public RelayCommand<RothOnetimeConversionRowViewModel> DeleteOnetimeCommand { get; }

    public RelayCommand<RothOngoingConversionRowViewModel> DeleteOngoingCommand { get; }

    public RothOnetimeConversionRowViewModel? SelectedOnetime
    {
        get => _selectedOnetime;
        set => SetProperty(ref _selectedOnetime, value);
    }

    public RothOngoingConversionRowViewModel? SelectedOngoing
    {
        get => _selectedOngoing;
        set => SetProperty(ref _selectedOngoing, value);
    }

    public override void Load(PlannerProfile profile)
    {
        _loading = true;
        try
        {
            OnetimeConversions.Clear();
            foreach (RothOnetimeConversionInfo row in profile.RothOnetimeConversions)
            {
                OnetimeConversions.Add(RothOnetimeConversionRowViewModel.FromModel(row));
            }

            OngoingConversions.Clear();
            foreach (RothOngoingConversionInfo row in profile.RothOngoingConversions)
            {
                OngoingConversions.Add(RothOngoingConversionRowViewModel.FromModel(row));
            }
        }
        finally
        {
            _loading = false;
        }
    }

    public override void Apply(PlannerProfile profile)
    {
        // Rows without content are dropped, so placeholders never reach the profile; for example,
        // three grid rows with one blank produce a two-item list.
        profile.RothOnetimeConversions = OnetimeConversions
            .Where(row => row.HasContent)
            .Select(row => row.ToModel())
            .ToList();

        profile.RothOngoingConversions = OngoingConversions
            .Where(row => row.HasContent)
            .Select(row => row.ToModel())
            .ToList();
    }

    private void DeleteOnetime(RothOnetimeConversionRowViewModel row)
    {
        // Remove returns false when the row is not in the collection, and then no edit is reported
        // from here.
        if (OnetimeConversions.Remove(row))
        {
            MarkEdited();
        }
    }

    private void DeleteOngoing(RothOngoingConversionRowViewModel row)
    {
        if (OngoingConversions.Remove(row))
        {
            MarkEdited();
        }
    }

    private void OnOnetimeChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        WireRows<RothOnetimeConversionRowViewModel>(e, OnOnetimeRowChanged);
        MarkEdited();
    }

    private void OnOngoingChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        WireRows<RothOngoingConversionRowViewModel>(e, OnOngoingRowChanged);
        MarkEdited();
    }

    /// <summary>
    /// Moves PropertyChanged subscriptions along with the collection: removed or replaced rows are
    /// unhooked and added rows hooked, so edits inside a row reach the section. A Reset raised by
    /// Clear carries neither list, so it changes no subscriptions.
    /// </summary>
    private static void WireRows<T>(NotifyCollectionChangedEventArgs e, PropertyChangedEventHandler handler)
        where T : INotifyPropertyChanged
    {
        if (e.OldItems is not null)
        {
            foreach (T old in e.OldItems)
            {
                old.PropertyChanged -= handler;
            }
        }

        if (e.NewItems is not null)
        {
            foreach (T added in e.NewItems)
            {
                added.PropertyChanged += handler;
            }
        }
    }

    private void OnOnetimeRowChanged(object? sender, PropertyChangedEventArgs e)
    {
        MarkEdited();
        // HasContent is listed along with the fields it depends on, so the delete button is
        // re-evaluated whichever of these names the row reports.
        if (e.PropertyName is nameof(RothOnetimeConversionRowViewModel.HasContent)
            or nameof(RothOnetimeConversionRowViewModel.Year)
            or nameof(RothOnetimeConversionRowViewModel.ConversionAmount))
        {
            DeleteOnetimeCommand.RaiseCanExecuteChanged();
        }
    }

    private void OnOngoingRowChanged(object? sender, PropertyChangedEventArgs e)
    {
        MarkEdited();
        // NumberOfYears needs no entry here because its setter also raises HasContent.
        if (e.PropertyName is nameof(RothOngoingConversionRowViewModel.HasContent)
            or nameof(RothOngoingConversionRowViewModel.StartYear)
            or nameof(RothOngoingConversionRowViewModel.ConversionAmount))
        {
            DeleteOngoingCommand.RaiseCanExecuteChanged();
        }
    }

    /// <summary>
    /// Every edit path goes through here, so nothing reports a change while Load is rebuilding the
    /// collections.
    /// </summary>
    private void MarkEdited()
    {
        if (!_loading)
        {
            RaiseDirtied();
        }
    }
}
