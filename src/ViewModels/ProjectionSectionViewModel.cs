/*
 * Drives the year-by-year projection tab. RefreshFrom runs ProjectionEngine.Build on a profile,
 * fills Rows, sets chart milestone ages for the primary person and, when married, the spouse, and
 * rebuilds the input facts in three display rows. Each fact's Changed event is wired to
 * OnFactChanged, which sets HasInputChanges. Apply writes the facts back into a profile through
 * ProjectionInputFactApplier. Refresh captures the current profile, lets other sections sync from
 * it, then rebuilds; RefreshCommand and snapshots both go through it. Caption visibility is saved
 * through UiSettingsService, while zoom stays in memory only.
 */
using System;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using RetirementPlanner.Models;
using RetirementPlanner.Services;

namespace RetirementPlanner.ViewModels;

public sealed class ProjectionSectionViewModel : PlannerSectionViewModel, IProjectionDisplaySettings
{
    public ObservableCollection<ProjectionYearRow> Rows { get; } = new();

    public ObservableCollection<ProjectionInputFactViewModel> Facts { get; } = new();

    public ObservableCollection<ProjectionInputFactViewModel> FactRow1 { get; } = new();

    public ObservableCollection<ProjectionInputFactViewModel> FactRow2 { get; } = new();

    public ObservableCollection<ProjectionInputFactViewModel> FactRow3 { get; } = new();

    /// <summary>
    /// Loads UI settings once and keeps that same UiSettings instance, so ShowCaptions later saves
    /// the object it read, with other settings unchanged.
    /// </summary>
    internal ProjectionSectionViewModel(
        Func<PlannerProfile> captureProfile,
        UiSettingsService uiSettings,
        Action? takeSnapshot = null,
        Action<PlannerProfile>? syncOtherSections = null,
        Action<string>? navigateToSection = null)
        : base(
            "Projection",
            "Year-by-year results",
            "\uE9D2")
    {
        _captureProfile = captureProfile;
        _uiSettings = uiSettings;
        _settings = _uiSettings.Load();
        _showCaptions = _settings.ProjectionShowCaptions;
        _takeSnapshot = takeSnapshot;
        _syncOtherSections = syncOtherSections;
        _navigateToSection = navigateToSection;
        // Bound to the recalculate button, which only recalculates when some fact differs from its
        // baseline.
        RefreshCommand = new RelayCommand(RecalculateIfDirty);
        SnapshotCommand = new RelayCommand(
            TakeSnapshot,
            () => CanTakeSnapshot);
        ZoomInCommand = new RelayCommand(
            ZoomIn,
            () => ZoomPercent < MaxZoomPercent);
        ZoomOutCommand = new RelayCommand(
            ZoomOut,
            () => ZoomPercent > MinZoomPercent);
    }

    public bool HasFacts => Facts.Count > 0;

    public bool HasRows => Rows.Count > 0;

    public bool HasInputChanges
    {
        get => _hasInputChanges;
        private set
        {
            if (SetProperty(ref _hasInputChanges, value))
            {
                OnPropertyChanged(nameof(RecalculateButtonStyleKey));
            }
        }
    }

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

    /// <summary>
    /// HasInputChanges raises a notice for this key in its setter, so the button restyles as soon
    /// as edits appear or are undone.
    /// </summary>
    public string RecalculateButtonStyleKey =>
        HasInputChanges ? "PrimaryButton" : "SecondaryButton";

    public int? ChartRetirementAge
    {
        get => _chartRetirementAge;
        private set => SetProperty(ref _chartRetirementAge, value);
    }

    /// <summary>
    /// Axis ages place a spouse milestone on the primary person's age axis, while label ages are
    /// the spouse's own ages shown as text. All four spouse values are null for an unmarried
    /// profile.
    /// </summary>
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

    public RelayCommand RefreshCommand { get; }

    public RelayCommand SnapshotCommand { get; }

    public RelayCommand ZoomInCommand { get; }

    public RelayCommand ZoomOutCommand { get; }

    public string StatusMessage
    {
        get => _statusMessage;
        private set => SetProperty(ref _statusMessage, value);
    }

    public string SnapshotName
    {
        get => _snapshotName;
        set
        {
            if (!SetProperty(ref _snapshotName, value ?? string.Empty))
            {
                return;
            }

            // CanTakeSnapshot and the style key depend on the name, so they and the command are
            // re-evaluated on every real change.
            OnPropertyChanged(nameof(CanTakeSnapshot));
            OnPropertyChanged(nameof(SnapshotButtonStyleKey));
            SnapshotCommand.RaiseCanExecuteChanged();
        }
    }

    /// <summary>
    /// Needs both a built projection and a non-blank name; TakeSnapshot checks this again before
    /// acting.
    /// </summary>
    public bool CanTakeSnapshot =>
        Rows.Count > 0
        && !string.IsNullOrWhiteSpace(SnapshotName);

    public string SnapshotButtonStyleKey =>
        CanTakeSnapshot ? "PrimaryButton" : "SecondaryButton";

    public bool ShowCaptions
    {
        get => _showCaptions;
        set
        {
            if (!SetProperty(ref _showCaptions, value))
            {
                return;
            }

            // Every real toggle is written to the settings store at once; setting the same value
            // saves nothing.
            _settings.ProjectionShowCaptions = value;
            _uiSettings.Save(_settings);
        }
    }

    /// <summary>
    /// Display-only zoom for the projection table. Does not affect calculations
    /// or save data.
    /// </summary>
    public int ZoomPercent
    {
        get => _zoomPercent;
        private set
        {
            if (!SetProperty(ref _zoomPercent, value))
            {
                return;
            }

            // The derived caption and scale are notified, and both commands are re-queried so each
            // button disables at its limit.
            OnPropertyChanged(nameof(ZoomCaption));
            OnPropertyChanged(nameof(ZoomScale));
            ZoomInCommand.RaiseCanExecuteChanged();
            ZoomOutCommand.RaiseCanExecuteChanged();
        }
    }

    public string ZoomCaption => $"{ZoomPercent}%";

    /// <summary>
    /// For example, 110 percent gives a scale of 1.1.
    /// </summary>
    public double ZoomScale => ZoomPercent / 100.0;

    /// <summary>
    /// Starting from 100, four zoom-in steps reach 140 and three zoom-out steps reach 70.
    /// </summary>
    public const int MinZoomPercent = 70;
    public const int MaxZoomPercent = 140;
    public const int ZoomStepPercent = 10;

    private readonly Func<PlannerProfile> _captureProfile;
    private readonly Action<PlannerProfile>? _syncOtherSections;
    private readonly Action<string>? _navigateToSection;
    private readonly UiSettingsService _uiSettings;
    private readonly UiSettings _settings;
    private readonly Action? _takeSnapshot;
    private bool _showCaptions;
    private bool _hasInputChanges;
    /// <summary>
    /// True while RefreshFrom adds fact rows, so OnFactChanged ignores Changed events raised during
    /// the rebuild.
    /// </summary>
    private bool _suppressFactChange;
    private int? _chartRetirementAge;
    private int? _chartSpouseRetirementAxisAge;
    private int? _chartSpouseRetirementLabelAge;
    private int? _chartSocialSecurityStartAge;
    private int? _chartSpouseSocialSecurityAxisAge;
    private int? _chartSpouseSocialSecurityLabelAge;
    private string _statusMessage = "Open this tab to calculate the year-by-year projection.";
    private string _filingStatusText = string.Empty;
    private string _snapshotName = string.Empty;
    private int _zoomPercent = 100;

    /// <summary>
    /// Uses a fresh UiSettingsService and passes no sync or navigation callbacks, so the navigate
    /// actions of navigable facts do nothing here.
    /// </summary>
    public ProjectionSectionViewModel(
        Func<PlannerProfile> captureProfile,
        Action? takeSnapshot = null)
        : this(
            captureProfile,
            new UiSettingsService(),
            takeSnapshot,
            syncOtherSections: null,
            navigateToSection: null)
    {
    }

    public override void Load(PlannerProfile profile)
    {
        // Unlike Refresh, no profile is captured and no other section is synced; RefreshFrom
        // itself clears HasInputChanges.
        RefreshFrom(profile);
    }

    public override void Apply(PlannerProfile profile)
    {
        // Copies the current fact values into the given profile; the projection itself is not
        // rebuilt here.
        ProjectionInputFactApplier.Apply(Facts, profile);
    }

    public void Refresh()
    {
        var profile = _captureProfile();
        // Other sections are synced from the captured profile before rebuilding, and the dirty
        // flag is cleared only after the rebuild succeeds.
        _syncOtherSections?.Invoke(profile);
        RefreshFrom(profile);
        HasInputChanges = false;
    }

    private void RecalculateIfDirty()
    {
        if (!HasInputChanges)
        {
            return;
        }

        // A pending edit is applied by recapturing the whole profile, not by reading the facts
        // directly.
        Refresh();
    }

    private void TakeSnapshot()
    {
        // Picks the message by cause: a blank name is reported first, otherwise the projection is
        // empty.
        if (!CanTakeSnapshot)
        {
            StatusMessage = string.IsNullOrWhiteSpace(SnapshotName)
                ? "Enter a snapshot name before taking a snapshot."
                : "Nothing to snapshot yet — build a projection first.";
            return;
        }

        // Recalculates first so the snapshot reflects current inputs. Rows are checked again
        // because the fresh projection may come out empty.
        Refresh();
        if (Rows.Count == 0)
        {
            StatusMessage = "Nothing to snapshot yet — build a projection first.";
            return;
        }

        _takeSnapshot?.Invoke();
        // Clearing the name turns CanTakeSnapshot false, so the same name cannot be reused by a
        // second click.
        SnapshotName = string.Empty;
        SnapshotCommand.RaiseCanExecuteChanged();
    }

    private void ZoomIn()
    {
        // Clamped at the limit, so at 140 a zoom-in leaves the value at 140.
        ZoomPercent = Math.Min(MaxZoomPercent, ZoomPercent + ZoomStepPercent);
    }

    private void ZoomOut()
    {
        ZoomPercent = Math.Max(MinZoomPercent, ZoomPercent - ZoomStepPercent);
    }

    private void RefreshFrom(PlannerProfile profile)
    {
        // Rows and facts are cleared before building. ClearFacts also detaches the old facts'
        // Changed handlers.
        Rows.Clear();
        ClearFacts();

        var projectionRows = ProjectionEngine.Build(profile);
        foreach (var row in projectionRows)
        {
            Rows.Add(row);
        }

        // An age outside 40 to 100, or none, falls back to 65. For example, 38 gives 65 and 67
        // stays 67.
        var primaryRetire = profile.Primary.DesiredRetirementAge is >= 40 and <= 100
            ? profile.Primary.DesiredRetirementAge
            : 65;
        ChartRetirementAge = primaryRetire;
        ChartSocialSecurityStartAge = profile.Income.PrimarySocialSecurityStartAge;

        if (profile.IsMarried)
        {
            var spouseAge = profile.Spouse.DesiredRetirementAge is >= 40 and <= 100
                ? profile.Spouse.DesiredRetirementAge
                : 65;
            ChartSpouseRetirementLabelAge = spouseAge;
            // The spouse marker uses the primary axis age only when both people share a birth year
            // and retire at the same age. Otherwise it uses the engine's mapped position of the
            // spouse's age.
            ChartSpouseRetirementAxisAge = SnapMilestoneAxis(
                ChartRetirementAge,
                spouseAge,
                ProjectionEngine.MapSpouseAgeOntoPrimaryAxis(
                    profile,
                    spouseAge,
                    projectionRows),
                profile);
            ChartSpouseSocialSecurityLabelAge = profile.Income.SpouseSocialSecurityStartAge;
            ChartSpouseSocialSecurityAxisAge = SnapMilestoneAxis(
                ChartSocialSecurityStartAge,
                profile.Income.SpouseSocialSecurityStartAge,
                ProjectionEngine.MapSpouseAgeOntoPrimaryAxis(
                    profile,
                    profile.Income.SpouseSocialSecurityStartAge,
                    projectionRows),
                profile);
        }
        else
        {
            ChartSpouseRetirementLabelAge = null;
            ChartSpouseRetirementAxisAge = null;
            ChartSpouseSocialSecurityLabelAge = null;
            ChartSpouseSocialSecurityAxisAge = null;
        }

        // Rows changed without a setter, so everything derived from its count is notified by hand.
        OnPropertyChanged(nameof(HasRows));
        OnPropertyChanged(nameof(CanTakeSnapshot));
        OnPropertyChanged(nameof(SnapshotButtonStyleKey));
        SnapshotCommand.RaiseCanExecuteChanged();

        // With no projection rows, no facts are built, the filing status is cleared and the status
        // text explains which inputs are needed.
        if (projectionRows.Count == 0)
        {
            FilingStatusText = string.Empty;
            OnPropertyChanged(nameof(HasFacts));
            HasInputChanges = false;
            StatusMessage = "Enter birth year (or desired retirement age) and asset balances on General / Assets to build the projection.";
            return;
        }

        // Set inside try and reset in finally, so an exception while building rows cannot leave
        // fact changes ignored for good.
        _suppressFactChange = true;
        try
        {
            AddFacts(
                FactRow1,
                BuildFactRow1(profile, projectionRows));
            AddFacts(
                FactRow2,
                BuildFactRow2(profile, projectionRows));
            AddFacts(
                FactRow3,
                BuildFactRow3(profile, projectionRows));
        }
        finally
        {
            _suppressFactChange = false;
        }

        OnPropertyChanged(nameof(HasFacts));
        // Freshly built facts match their baselines, so the section starts clean.
        HasInputChanges = false;

        var assumptions = ProjectionSnapshotBuilder.BuildAssumptions(profile, projectionRows);
        FilingStatusText = assumptions.FilingStatus;
        var (taxable, nonTaxable) = ProjectionEngine.SplitRetirementBalances(profile);
        // Summarises the run, for example the number of projected years, the first row's age, and
        // the taxable and non-taxable balances as currency with no decimals.
        StatusMessage =
            $"Projected {projectionRows.Count} years starting at age {projectionRows[0].Age}. " +
            $"Taxable {taxable:C0} · Non-taxable {nonTaxable:C0} · " +
            $"Growth {profile.AverageAnnualInterestRatePercent:0.0}% · " +
            $"Inflation {profile.InflationRatePercent:0.0}%.";
    }

    private void ClearFacts()
    {
        foreach (var fact in Facts)
        {
            // Detached before clearing so discarded facts no longer call back into this section.
            fact.Changed -= OnFactChanged;
        }

        Facts.Clear();
        FactRow1.Clear();
        FactRow2.Clear();
        FactRow3.Clear();
    }

    private void AddFacts(
        ObservableCollection<ProjectionInputFactViewModel> row,
        System.Collections.Generic.IEnumerable<ProjectionInputFactViewModel> facts)
    {
        foreach (var fact in facts)
        {
            // FactOrNull yields null for empty values; skipping them leaves those facts out of
            // both the row and Facts.
            if (fact == null)
            {
                continue;
            }

            fact.Changed += OnFactChanged;
            row.Add(fact);
            Facts.Add(fact);
        }
    }

    private void OnFactChanged(object? sender, EventArgs e)
    {
        if (_suppressFactChange)
        {
            return;
        }

        // Recomputed across all facts rather than set to true, so reverting an edit clears the
        // flag; RaiseDirtied is still called on every change that is not suppressed.
        HasInputChanges = Facts.Any(f => f.IsDirty);
        RaiseDirtied();
    }

    private System.Collections.Generic.IEnumerable<ProjectionInputFactViewModel> BuildFactRow1(
        PlannerProfile profile,
        System.Collections.Generic.IReadOnlyList<ProjectionYearRow> rows)
    {
        var assumptions = ProjectionSnapshotBuilder.BuildAssumptions(profile, rows);
        // Uses the same 40 to 100 range with a fallback of 65 as the chart spouse age, so the fact
        // and the marker agree.
        var spouseRetire = profile.Spouse.DesiredRetirementAge is >= 40 and <= 100
            ? profile.Spouse.DesiredRetirementAge!.Value
            : 65;

        // Spouse entries follow their primary counterparts and appear only for married profiles;
        // zero or missing salaries render as a dash, so those facts are dropped.
        yield return FactOrNull(ProjectionFactKey.YourSalary, "Salary", MoneyOptional(assumptions.PrimaryAnnualSalary));
        if (assumptions.IsMarried)
        {
            yield return FactOrNull(ProjectionFactKey.SpouseSalary, "Spouse salary", MoneyOptional(assumptions.SpouseAnnualSalary));
        }

        yield return FactOrNull(ProjectionFactKey.RetirementAge, "Retire age", assumptions.RetirementAge.ToString(CultureInfo.InvariantCulture));
        if (assumptions.IsMarried)
        {
            yield return FactOrNull(
                ProjectionFactKey.SpouseRetirementAge,
                "Spouse retire age",
                spouseRetire.ToString(CultureInfo.InvariantCulture));
        }

        yield return FactOrNull(ProjectionFactKey.Interest, "Interest", Pct(assumptions.InterestPercent));
        yield return FactOrNull(ProjectionFactKey.Inflation, "Inflation", Pct(assumptions.InflationPercent));
        yield return FactOrNull(ProjectionFactKey.SsCola, "SS COLA", Pct(assumptions.SocialSecurityColaPercent));
    }

    private System.Collections.Generic.IEnumerable<ProjectionInputFactViewModel> BuildFactRow2(
        PlannerProfile profile,
        System.Collections.Generic.IReadOnlyList<ProjectionYearRow> rows)
    {
        var assumptions = ProjectionSnapshotBuilder.BuildAssumptions(profile, rows);

        yield return FactOrNull(ProjectionFactKey.YourSs, "SS", MoneyOptional(assumptions.PrimarySocialSecurity));
        if (assumptions.IsMarried)
        {
            yield return FactOrNull(ProjectionFactKey.SpouseSs, "Spouse SS", MoneyOptional(assumptions.SpouseSocialSecurity));
        }

        // The primary start age comes from the assumptions, while the spouse and pension start
        // ages are read straight from the profile's income data.
        yield return FactOrNull(ProjectionFactKey.SsStartAge, "SS start age", IntOrDash(assumptions.SocialSecurityStartAge));
        if (assumptions.IsMarried)
        {
            yield return FactOrNull(
                ProjectionFactKey.SpouseSsStartAge,
                "Spouse SS start age",
                IntOrDash(profile.Income.SpouseSocialSecurityStartAge));
        }

        yield return FactOrNull(ProjectionFactKey.YourPension, "Pension", MoneyOptional(assumptions.PrimaryPension));
        if (assumptions.IsMarried)
        {
            yield return FactOrNull(ProjectionFactKey.SpousePension, "Spouse pension", MoneyOptional(assumptions.SpousePension));
        }

        yield return FactOrNull(ProjectionFactKey.PensionStartAge, "Pension start age", IntOrDash(profile.Income.PrimaryPensionStartAge));
        if (assumptions.IsMarried)
        {
            yield return FactOrNull(
                ProjectionFactKey.SpousePensionStartAge,
                "Spouse pension start age",
                IntOrDash(profile.Income.SpousePensionStartAge));
        }
    }

    private System.Collections.Generic.IEnumerable<ProjectionInputFactViewModel> BuildFactRow3(
        PlannerProfile profile,
        System.Collections.Generic.IReadOnlyList<ProjectionYearRow> rows)
    {
        var assumptions = ProjectionSnapshotBuilder.BuildAssumptions(profile, rows);
        // These balances use Money, not MoneyOptional, so a zero balance still shows as "$0".
        // Facts with a navigate action are read-only and jump to the named section instead.
        yield return FactOrNull(
            ProjectionFactKey.TradStart,
            "Trad (t) start",
            Money(assumptions.TaxableRetirementBalance),
            navigate: () => _navigateToSection?.Invoke("Assets"));
        yield return FactOrNull(
            ProjectionFactKey.RothStart,
            "ROTH start",
            Money(assumptions.NonTaxableRetirementBalance),
            navigate: () => _navigateToSection?.Invoke("Assets"));
        yield return FactOrNull(ProjectionFactKey.InvestStart, "Invest (t) start", Money(assumptions.NonRetirementInvestments));
        yield return FactOrNull(
            ProjectionFactKey.TaxableWd,
            "Taxable w/d",
            FormatWithdrawal(assumptions.TaxableWithdrawalAmount, assumptions.TaxableWithdrawalAge));
        yield return FactOrNull(
            ProjectionFactKey.NonTaxableWd,
            "Non-taxable w/d",
            FormatWithdrawal(assumptions.NonTaxableWithdrawalAmount, assumptions.NonTaxableWithdrawalAge));
        yield return FactOrNull(
            ProjectionFactKey.AnnualExpenses,
            "Annual expenses",
            Money(assumptions.BaseAnnualExpenses),
            navigate: () => _navigateToSection?.Invoke("Expenses"));
    }

    private static ProjectionInputFactViewModel? FactOrNull(
        ProjectionFactKey key,
        string label,
        string value,
        bool isReadOnly = false,
        Action? navigate = null)
    {
        // For example, MoneyOptional(0) yields "—", which counts as empty, so no fact is created.
        if (IsEmptyFactValue(value))
        {
            return null;
        }

        return new ProjectionInputFactViewModel(key, label, value, isReadOnly, navigate);
    }

    private static bool IsEmptyFactValue(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return true;
        }

        var trimmed = value.Trim();
        // Hyphen, en dash, em dash and N/A in either case all count as no value once trimmed.
        return trimmed is "-" or "—" or "–" or "N/A" or "n/a";
    }

    /// <summary>
    /// Prefer the primary-axis age when the spouse's label age matches it and
    /// both share a birth year; fall back to the mapped spouse-axis age otherwise.
    /// </summary>
    private static int? SnapMilestoneAxis(
        int? primaryAxisAge,
        int? spouseLabelAge,
        int? mappedSpouseAxisAge,
        PlannerProfile profile)
    {
        // Without a spouse label age there is no marker at all, whatever the mapped age is.
        if (spouseLabelAge == null)
        {
            return null;
        }

        if (primaryAxisAge is { } primaryAge
            && spouseLabelAge == primaryAge
            && profile.Primary.BirthYear is int primaryBirthYear
            && profile.Spouse.BirthYear is int spouseBirthYear
            && primaryBirthYear == spouseBirthYear)
        {
            return primaryAge;
        }

        return mappedSpouseAxisAge;
    }

    private static string Pct(decimal value) =>
        value.ToString("0.0", CultureInfo.InvariantCulture) + "%";

    /// <summary>
    /// Always uses US formatting with no decimals, for example 250000 becomes "$250,000".
    /// </summary>
    private static string Money(decimal value) =>
        value.ToString("C0", CultureInfo.GetCultureInfo("en-US"));

    private static string MoneyOptional(decimal? value) =>
        value is > 0
            ? Money(value.Value)
            : "—";

    private static string IntOrDash(int? value) =>
        value?.ToString(CultureInfo.InvariantCulture) ?? "—";

    /// <summary>
    /// For example, 40000 at age 62 gives "$40,000 @ 62", 40000 with no age gives "$40,000", and a
    /// null or non-positive amount gives a dash.
    /// </summary>
    private static string FormatWithdrawal(decimal? amount, int? age)
    {
        if (amount is null or <= 0)
        {
            return "—";
        }

        if (age is not { } withdrawalAge)
        {
            return Money(amount.Value);
        }

        return $"{Money(amount.Value)} @ {withdrawalAge}";
    }
}
