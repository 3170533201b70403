/*
 * Keeps a private list of saved projection snapshots, shows it newest-first in a bound collection,
 * and loads the chosen snapshot's year rows, assumption facts, chart marker ages and a status
 * summary. Load copies snapshots in from the profile and Apply writes a fresh list back. Add,
 * remove and rename edit the private list, then RebuildSnapshotList refills the bound collection
 * and reselects; the SelectedSnapshot setter then reloads the detail data. The caption toggle is
 * written to UI settings on every change, while the zoom level lives only in this object and is
 * clamped to 70–140 in steps of 10.
 */
using System.Collections.ObjectModel;
using System.Linq;
using RetirementPlanner.Models;
using RetirementPlanner.Services;
using System.Globalization;

namespace RetirementPlanner.ViewModels;

/// <summary>
/// Comparison page for saved projection snapshots captured from the Projection tab.
/// </summary>
public sealed class SnapshotsSectionViewModel : PlannerSectionViewModel, IProjectionDisplaySettings
{
    /// <summary>
    /// Starting from 100, the steps reach exactly 70, 80, …, 140, and ZoomIn/ZoomOut clamp to these
    /// bounds with Math.Min/Math.Max.
    /// </summary>
    public const int MinZoomPercent = 70;
    public const int MaxZoomPercent = 140;
    public const int ZoomStepPercent = 10;

    private readonly UiSettingsService _uiSettings;
    private readonly UiSettings _settings;

    /// <summary>
    /// Source of truth for snapshots; Snapshots is only a sorted view rebuilt from this list, and
    /// Apply saves this list's order.
    /// </summary>
    private readonly List<ProjectionSnapshotInfo> _stored = new();

    private ProjectionSnapshotInfo? _selectedSnapshot;
    private string _selectedSnapshotName = string.Empty;
    /// <summary>
    /// The same text is restored by RebuildSnapshotList whenever the list becomes empty.
    /// </summary>
    private string _statusMessage = "Capture a snapshot from the Projection tab to compare later.";
    private string _filingStatusText = string.Empty;
    private bool _showCaptions;
    private int _zoomPercent = 100;
    /// <summary>
    /// Chart marker ages; null means no marker. LoadSelectedRows resets all six to null and gives
    /// each spouse axis/label pair the same value.
    /// </summary>
    private int? _chartRetirementAge;
    private int? _chartSpouseRetirementAxisAge;
    private int? _chartSpouseRetirementLabelAge;
    private int? _chartSocialSecurityStartAge;
    private int? _chartSpouseSocialSecurityAxisAge;
    private int? _chartSpouseSocialSecurityLabelAge;

    public SnapshotsSectionViewModel() : this(new UiSettingsService())
    {
    }

    internal SnapshotsSectionViewModel(UiSettingsService uiSettings) : base("Snapshots", "Saved projection copies", "\uE81C")
    {
        _uiSettings = uiSettings;
        // Settings are loaded once, and ShowCaptions mutates and saves this same instance.
        _settings = _uiSettings.Load();
        _showCaptions = _settings.ProjectionShowCaptions;
        // These CanExecute checks depend on ZoomPercent and selection, so their setters call
        // RaiseCanExecuteChanged to refresh button states.
        ZoomInCommand = new RelayCommand(ZoomIn, () => ZoomPercent < MaxZoomPercent);
        ZoomOutCommand = new RelayCommand(ZoomOut, () => ZoomPercent > MinZoomPercent);
        DeleteSnapshotCommand = new RelayCommand(DeleteSelected, () => SelectedSnapshot is not null);
        RenameSnapshotCommand = new RelayCommand(RenameSelected, CanRenameSelected);
    }

    public ObservableCollection<ProjectionSnapshotInfo> Snapshots { get; } = new();

    public ObservableCollection<ProjectionYearRow> Rows { get; } = new();

    public ObservableCollection<ProjectionSnapshotFact> Facts { get; } = new();
    /// <summary>
    /// Facts are split into three display rows; Facts holds every fact of all rows in build order
    /// and backs HasFacts.
    /// </summary>
    public ObservableCollection<ProjectionSnapshotFact> FactRow1 { get; } = new();
    public ObservableCollection<ProjectionSnapshotFact> FactRow2 { get; } = new();
    public ObservableCollection<ProjectionSnapshotFact> FactRow3 { get; } = new();

    /// <summary>
    /// Computed from collection counts, so LoadSelectedRows raises the change notices for HasFacts
    /// and HasRows by hand.
    /// </summary>
    public bool HasFacts => Facts.Count > 0;

    public string FilingStatusText
    {
        get => _filingStatusText;
        private set
        {
            if (SetProperty(ref _filingStatusText, value))
            {
                OnPropertyChanged(nameof(HasFilingStatusText));
            }
        }
    }

    public bool HasFilingStatusText => !string.IsNullOrWhiteSpace(FilingStatusText);

    public bool HasRows => Rows.Count > 0;

    public int? ChartRetirementAge
    {
        get => _chartRetirementAge;
        private set => SetProperty(ref _chartRetirementAge, value);
    }

    public int? ChartSpouseRetirementAxisAge
    {
        get => _chartSpouseRetirementAxisAge;
        private set => SetProperty(ref _chartSpouseRetirementAxisAge, value);
    }

    public int? ChartSpouseRetirementLabelAge
    {
        get => _chartSpouseRetirementLabelAge;
        private set => SetProperty(ref _chartSpouseRetirementLabelAge, value);
    }

    public int? ChartSocialSecurityStartAge
    {
        get => _chartSocialSecurityStartAge;
        private set => SetProperty(ref _chartSocialSecurityStartAge, value);
    }

    public int? ChartSpouseSocialSecurityAxisAge
    {
        get => _chartSpouseSocialSecurityAxisAge;
        private set => SetProperty(ref _chartSpouseSocialSecurityAxisAge, value);
    }

    public int? ChartSpouseSocialSecurityLabelAge
    {
        get => _chartSpouseSocialSecurityLabelAge;
        private set => SetProperty(ref _chartSpouseSocialSecurityLabelAge, value);
    }

    public RelayCommand ZoomInCommand { get; }

    public RelayCommand ZoomOutCommand { get; }

    public RelayCommand DeleteSnapshotCommand { get; }

    public RelayCommand RenameSnapshotCommand { get; }

    public string StatusMessage
    {
        get => _statusMessage;
        private set => SetProperty(ref _statusMessage, value);
    }

    public ProjectionSnapshotInfo? SelectedSnapshot
    {
        get => _selectedSnapshot;
        set
        {
            // Reassigning the same instance returns here, so rows are not reloaded and the name
            // field keeps its edited text.
            if (!SetProperty(ref _selectedSnapshot, value))
            {
                return;
            }

            // Copying the current name into the edit field makes CanRenameSelected false until the
            // user types a different name.
            SelectedSnapshotName = value?.Name ?? string.Empty;
            LoadSelectedRows();
            DeleteSnapshotCommand.RaiseCanExecuteChanged();
            RenameSnapshotCommand.RaiseCanExecuteChanged();
            OnPropertyChanged(nameof(HasSelection));
            OnPropertyChanged(nameof(HasSnapshots));
        }
    }

    public string SelectedSnapshotName
    {
        get => _selectedSnapshotName;
        set
        {
            if (SetProperty(ref _selectedSnapshotName, value))
            {
                RenameSnapshotCommand.RaiseCanExecuteChanged();
            }
        }
    }

    public bool HasSnapshots => Snapshots.Count > 0;
    public bool HasSelection => SelectedSnapshot is not null;

    public bool ShowCaptions
    {
        get => _showCaptions;
        set
        {
            if (!SetProperty(ref _showCaptions, value))
            {
                return;
            }

            _settings.ProjectionShowCaptions = value;
            _uiSettings.Save(_settings);
        }
    }

    public int ZoomPercent
    {
        get => _zoomPercent;
        private set
        {
            if (!SetProperty(ref _zoomPercent, value))
            {
                return;
            }

            OnPropertyChanged(nameof(ZoomCaption));
            OnPropertyChanged(nameof(ZoomScale));
            ZoomInCommand.RaiseCanExecuteChanged();
            ZoomOutCommand.RaiseCanExecuteChanged();
        }
    }

    public string ZoomCaption => $"{ZoomPercent}%";
    public double ZoomScale => ZoomPercent / 100d;

    public override void Load(PlannerProfile profile)
    {
        _stored.Clear();
        // A null snapshot list on the profile is treated as empty.
        _stored.AddRange(profile.ProjectionSnapshots ?? new List<ProjectionSnapshotInfo>());
        // Passing the current Id keeps the same snapshot selected across reloads when it still
        // exists; otherwise the newest is chosen.
        RebuildSnapshotList(SelectedSnapshot?.Id);
    }

    /// <summary>
    /// ToList creates a new list, so later edits to _stored don't change the profile's list; the
    /// snapshot objects themselves are shared.
    /// </summary>
    public override void Apply(PlannerProfile profile) => profile.ProjectionSnapshots = _stored.ToList();

    public void AddSnapshot(ProjectionSnapshotInfo snapshot)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        // Inserting at the front affects only the order Apply saves, since display order comes
        // from CapturedUtc; among equal timestamps the stable sort keeps the new one first.
        _stored.Insert(0, snapshot);
        RebuildSnapshotList(snapshot.Id);
        RaiseDirtied();
    }

    public bool RemoveSelectedSnapshot()
    {
        if (SelectedSnapshot is null)
        {
            return false;
        }

        // Removes every entry sharing the Id, including duplicates; the rebuild then selects the
        // newest remaining snapshot.
        _stored.RemoveAll(item => item.Id == SelectedSnapshot.Id);
        RebuildSnapshotList();
        RaiseDirtied();
        return true;
    }

    public bool RenameSelectedSnapshot()
    {
        // The check is repeated because this public method can be called directly, not only
        // through the command.
        if (!CanRenameSelected() || SelectedSnapshot is null)
        {
            return false;
        }

        var name = SelectedSnapshotName.Trim();
        var id = SelectedSnapshot.Id;
        // Snapshots holds the same references as _stored, so the lookup by Id normally finds the
        // selected object itself.
        var stored = _stored.FirstOrDefault(item => item.Id == id);
        if (stored is null)
        {
            return false;
        }

        // Renames in place using the trimmed text, e.g. "  Plan B " becomes "Plan B"; after this
        // the trimmed field equals the name, so the rename command disables.
        stored.Name = name;
        RebuildSnapshotList(id);
        RaiseDirtied();
        StatusMessage = $"Renamed snapshot to \"{name}\".";
        return true;
    }

    /// <summary>
    /// Command wrappers that discard the success result.
    /// </summary>
    private void DeleteSelected() => RemoveSelectedSnapshot();

    private void RenameSelected() => RenameSelectedSnapshot();

    private bool CanRenameSelected()
    {
        // The comparison is ordinal, so a case-only edit such as "plan" to "Plan" counts as a
        // rename, while surrounding spaces alone do not.
        return SelectedSnapshot is not null
               && !string.IsNullOrWhiteSpace(SelectedSnapshotName)
               && !string.Equals(
                   SelectedSnapshot.Name,
                   SelectedSnapshotName.Trim(),
                   StringComparison.Ordinal);
    }

    private void RebuildSnapshotList(string? selectId = null)
    {
        Snapshots.Clear();
        // Newest CapturedUtc first; OrderByDescending is stable, so ties keep their order from
        // _stored.
        foreach (var snapshot in _stored.OrderByDescending(item => item.CapturedUtc))
        {
            Snapshots.Add(snapshot);
        }

        // An Id that is no longer present falls back to the first (newest) snapshot, or to null
        // when the list is empty.
        SelectedSnapshot = selectId is not null
            ? Snapshots.FirstOrDefault(item => item.Id == selectId) ?? Snapshots.FirstOrDefault()
            : Snapshots.FirstOrDefault();
        OnPropertyChanged(nameof(HasSnapshots));
        // A non-empty list gets its status text from LoadSelectedRows when the selection changes.
        if (Snapshots.Count == 0)
        {
            StatusMessage = "Capture a snapshot from the Projection tab to compare later.";
        }
    }

    private void LoadSelectedRows()
    {
        // Everything is cleared first so switching or clearing the selection leaves no stale rows,
        // facts or markers.
        Rows.Clear();
        Facts.Clear();
        FactRow1.Clear();
        FactRow2.Clear();
        FactRow3.Clear();
        FilingStatusText = string.Empty;
        ChartRetirementAge = null;
        ChartSpouseRetirementAxisAge = null;
        ChartSpouseRetirementLabelAge = null;
        ChartSocialSecurityStartAge = null;
        ChartSpouseSocialSecurityAxisAge = null;
        ChartSpouseSocialSecurityLabelAge = null;
        if (SelectedSnapshot is null)
        {
            OnPropertyChanged(nameof(HasRows));
            OnPropertyChanged(nameof(HasFacts));
            return;
        }

        foreach (var row in SelectedSnapshot.Rows)
        {
            Rows.Add(row);
        }

        var assumptions = SelectedSnapshot.Assumptions;
        FilingStatusText = assumptions.FilingStatus;
        // Retirement ages outside 40–100 fall back to 65 for the chart, e.g. 30 gives 65 and 62
        // stays 62.
        ChartRetirementAge = assumptions.RetirementAge is >= 40 and <= 100
            ? assumptions.RetirementAge
            : 65;
        ChartSocialSecurityStartAge = assumptions.SocialSecurityStartAge;
        if (assumptions.IsMarried)
        {
            // An in-range spouse age is used, otherwise the primary chart age; e.g. spouse 120
            // with primary 62 gives 62. The final ?? 65 covers a null result.
            var spouseRetirementMarker = (assumptions.SpouseRetirementAge is >= 40 and <= 100
                                             ? assumptions.SpouseRetirementAge
                                             : ChartRetirementAge)
                                         ?? 65;
            ChartSpouseRetirementLabelAge = spouseRetirementMarker;
            ChartSpouseRetirementAxisAge = spouseRetirementMarker;

            // The spouse start age falls back to the primary one, but the marker appears only when
            // the spouse benefit is above zero and some start age exists.
            var spouseSsMarker = assumptions.SpouseSocialSecurityStartAge
                                 ?? assumptions.SocialSecurityStartAge;
            if (assumptions.SpouseSocialSecurity is > 0 && spouseSsMarker is not null)
            {
                ChartSpouseSocialSecurityLabelAge = spouseSsMarker;
                ChartSpouseSocialSecurityAxisAge = spouseSsMarker;
            }
        }

        // Facts whose value is empty or a dash are dropped by FactOrNull and skipped by AddFacts.
        AddFacts(FactRow1, BuildFactRow1(assumptions));
        AddFacts(FactRow2, BuildFactRow2(assumptions));
        AddFacts(FactRow3, BuildFactRow3(assumptions));
        OnPropertyChanged(nameof(HasRows));
        OnPropertyChanged(nameof(HasFacts));
        var summary = $"Snapshot \"{SelectedSnapshot.Name}\" · {Rows.Count} years";
        // The start-age phrase is omitted when StartAge is null, giving e.g. Snapshot "Base" · 30
        // years · Growth 6.0% · Inflation 2.5%.
        var start = assumptions.StartAge is int age ? $" starting at age {age}" : string.Empty;
        // These numbers use the current culture, unlike Pct, which formats with the invariant
        // culture.
        StatusMessage = $"{summary}{start} · Growth {assumptions.InterestPercent:0.0}% · Inflation {assumptions.InflationPercent:0.0}%.";
    }

    private void AddFacts(ObservableCollection<ProjectionSnapshotFact> row, IEnumerable<ProjectionSnapshotFact?> facts)
    {
        foreach (var fact in facts)
        {
            if (fact is null)
            {
                continue;
            }

            row.Add(fact);
            Facts.Add(fact);
        }
    }

    private static IEnumerable<ProjectionSnapshotFact?> BuildFactRow1(ProjectionSnapshotAssumptions a)
    {
        // MoneyOptional returns a dash for null or non-positive amounts, so a zero salary produces
        // no fact.
        yield return FactOrNull("Salary", MoneyOptional(a.PrimaryAnnualSalary));
        if (a.IsMarried)
        {
            yield return FactOrNull("Spouse salary", MoneyOptional(a.SpouseAnnualSalary));
        }

        // The raw retirement age is shown even when the chart substituted 65 for an out-of-range
        // value.
        yield return FactOrNull("Retire age", a.RetirementAge.ToString(System.Globalization.CultureInfo.InvariantCulture));
        if (a.IsMarried)
        {
            // The same 40–100 check as the chart, but the fallback here is the raw primary age,
            // not 65.
            var spouseRetirementAge = a.SpouseRetirementAge is >= 40 and <= 100
                ? a.SpouseRetirementAge.Value
                : a.RetirementAge;
            yield return FactOrNull("Spouse retire age", spouseRetirementAge.ToString(System.Globalization.CultureInfo.InvariantCulture));
        }

        // Pct never yields a dash, so these three facts appear even at 0.0%.
        yield return FactOrNull("Interest", Pct(a.InterestPercent));
        yield return FactOrNull("Inflation", Pct(a.InflationPercent));
        yield return FactOrNull("SS COLA", Pct(a.SocialSecurityColaPercent));
    }

    private static IEnumerable<ProjectionSnapshotFact?> BuildFactRow2(ProjectionSnapshotAssumptions a)
    {
        yield return FactOrNull("SS", MoneyOptional(a.PrimarySocialSecurity));
        if (a.IsMarried)
        {
            yield return FactOrNull("Spouse SS", MoneyOptional(a.SpouseSocialSecurity));
        }

        // A null start age becomes a dash and its fact is dropped.
        yield return FactOrNull("SS start age", IntOrDash(a.SocialSecurityStartAge));
        if (a.IsMarried)
        {
            yield return FactOrNull("Spouse SS start age", IntOrDash(a.SpouseSocialSecurityStartAge));
        }

        yield return FactOrNull("Pension", MoneyOptional(a.PrimaryPension));
        if (a.IsMarried)
        {
            yield return FactOrNull("Spouse pension", MoneyOptional(a.SpousePension));
        }

        yield return FactOrNull("Pension start age", IntOrDash(a.PrimaryPensionStartAge));
        if (a.IsMarried)
        {
            yield return FactOrNull("Spouse pension start age", IntOrDash(a.SpousePensionStartAge));
        }
    }

    private static IEnumerable<ProjectionSnapshotFact?> BuildFactRow3(ProjectionSnapshotAssumptions a)
    {
        // Money never yields a dash, so the three balances and expenses always appear, even as $0.
        yield return FactOrNull("Trad (t) start", Money(a.TaxableRetirementBalance));
        yield return FactOrNull("ROTH start", Money(a.NonTaxableRetirementBalance));
        yield return FactOrNull("Invest (t) start", Money(a.NonRetirementInvestments));
        // A withdrawal fact is dropped when its amount is null or not positive.
        yield return FactOrNull("Taxable w/d", FormatWithdrawal(a.TaxableWithdrawalAmount, a.TaxableWithdrawalAge));
        yield return FactOrNull("Non-taxable w/d", FormatWithdrawal(a.NonTaxableWithdrawalAmount, a.NonTaxableWithdrawalAge));
        yield return FactOrNull("Annual expenses", Money(a.BaseAnnualExpenses));
    }

    private static ProjectionSnapshotFact? FactOrNull(string label, string value)
    {
        if (IsEmptyFactValue(value))
        {
            return null;
        }

        return new ProjectionSnapshotFact { Label = label, Value = value };
    }

    /// <summary>
    /// Blank text, any of the three dash characters, and "N/A" in either case all count as empty.
    /// </summary>
    private static bool IsEmptyFactValue(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return true;
        }

        var trimmed = value.Trim();
        return trimmed is "-" or "—" or "–" or "N/A" or "n/a";
    }

    private static string Pct(decimal value) =>
        value.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) + "%";

    /// <summary>
    /// Uses fixed en-US currency with no decimals, e.g. 1234567.89 gives "$1,234,568".
    /// </summary>
    private static string Money(decimal value) =>
        value.ToString("C0", CultureInfo.GetCultureInfo("en-US"));

    /// <summary>
    /// Zero, negative and null amounts all become a dash, e.g. 0 gives "—".
    /// </summary>
    private static string MoneyOptional(decimal? value) =>
        value is > 0 ? Money(value.Value) : "—";

    private static string IntOrDash(int? value) =>
        value?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? "—";

    private static string FormatWithdrawal(decimal? amount, int? age)
    {
        if (amount is not > 0)
        {
            return "—";
        }

        // E.g. 40000 at age 60 gives "$40,000 @ 60"; a null age gives just "$40,000".
        return age is { } a ? $"{Money(amount.Value)} @ {a}" : Money(amount.Value);
    }

    /// <summary>
    /// E.g. 130 goes to 140, and 140 stays 140 because of the clamp.
    /// </summary>
    private void ZoomIn() => ZoomPercent = Math.Min(MaxZoomPercent, ZoomPercent + ZoomStepPercent);

    private void ZoomOut() => ZoomPercent = Math.Max(MinZoomPercent, ZoomPercent - ZoomStepPercent);
}
