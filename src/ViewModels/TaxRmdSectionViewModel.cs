/*
 * Backs the tax and RMD section: it fills federal brackets, state brackets and RMD periods from
 * embedded tables in TaxRmdDataService, and it can reload either bracket table asynchronously on
 * command. Load copies a profile's tax settings into the properties, and Apply writes the state
 * and trimmed URLs back. Edits to the URL and state properties report the section as dirty through
 * MarkEdited, except while Load is running. Each reload sets its own busy flag, which disables its
 * command until the download finishes or fails.
 */
using System;
using System.Windows;
using System.Collections.ObjectModel;
using RetirementPlanner.Models;
using RetirementPlanner.Services;

namespace RetirementPlanner.ViewModels;

public sealed class TaxRmdSectionViewModel : PlannerSectionViewModel
{
    private bool _isReloadingFederal;
    private bool _isReloadingState;
    /// <summary>
    /// True only while Load runs, so setters called from Load don't report the section as edited.
    /// </summary>
    private bool _loading;
    private string _federalTaxSourceUrl = "https://taxfoundation.org/data/all/federal/2026-tax-brackets/";
    private string _selectedState = "New York";
    private string _stateTaxSourceUrl = "https://ustax.tools/new-york-tax-brackets-2026/";
    private string _federalStatusMessage = "Showing embedded 2026 federal tax brackets.";
    private string _stateStatusMessage = "Showing embedded 2026 New York state tax brackets.";

    public ObservableCollection<FederalTaxBracketRow> TaxBrackets { get; } = new();
    public ObservableCollection<StateTaxBracketRow> StateTaxBrackets { get; } = new();
    public ObservableCollection<RmdPeriodRow> RmdPeriods { get; } = new();

    public TaxRmdSectionViewModel()
        : base("Tax / RMD", "Federal and state tax brackets, IRA RMD periods", "\uE8C7")
    {
        // The grids start from the embedded tables, so they have rows before any profile is loaded
        // or any reload runs.
        foreach (var b in TaxRmdDataService.CreateDefault2026TaxBrackets())
            TaxBrackets.Add(b);
        foreach (var b in TaxRmdDataService.CreateDefaultNewYorkTaxBrackets())
            StateTaxBrackets.Add(b);
        foreach (var r in TaxRmdDataService.CreateIraRmdTable())
            RmdPeriods.Add(r);

        // Each command is disabled while its own reload is running. The IsReloading setters raise
        // CanExecuteChanged so the bound button updates.
        ReloadFederalTaxDataCommand = new AsyncRelayCommand(
            ReloadFederalTaxDataAsync,
            () => !IsReloadingFederal);
        ReloadStateTaxDataCommand = new AsyncRelayCommand(
            ReloadStateTaxDataAsync,
            () => !IsReloadingState);
    }

    public IReadOnlyList<string> UsStates => TaxRmdDataService.UsStates;
    public AsyncRelayCommand ReloadFederalTaxDataCommand { get; }
    public AsyncRelayCommand ReloadStateTaxDataCommand { get; }

    public string FederalTaxSourceUrl
    {
        get => _federalTaxSourceUrl;
        set
        {
            if (SetProperty(ref _federalTaxSourceUrl, value))
                MarkEdited();
        }
    }

    public string SelectedState
    {
        get => _selectedState;
        set
        {
            // When the value is unchanged, nothing below runs, so reassigning the same state
            // neither resets the URL nor marks the section edited.
            if (!SetProperty(ref _selectedState, value))
                return;

            // A state change replaces the state URL with that state's default, but only when the
            // service returns a non-blank default; otherwise the previous URL stays. This
            // assignment also goes through the URL setter and MarkEdited.
            var defaultUrl = TaxRmdDataService.DefaultTaxUrlForState(value);
            if (!string.IsNullOrWhiteSpace(defaultUrl))
                StateTaxSourceUrl = defaultUrl;

            // The embedded New York table is restored only when the grid is empty. Choosing New
            // York while other rows are shown keeps those rows, and choosing another state never
            // clears the grid.
            if (string.Equals(value, "New York", StringComparison.OrdinalIgnoreCase)
                && StateTaxBrackets.Count == 0)
            {
                ReplaceStateBrackets(TaxRmdDataService.CreateDefaultNewYorkTaxBrackets());
                StateStatusMessage = "Showing embedded 2026 New York state tax brackets.";
            }

            MarkEdited();
        }
    }

    public string StateTaxSourceUrl
    {
        get => _stateTaxSourceUrl;
        set
        {
            if (SetProperty(ref _stateTaxSourceUrl, value))
                MarkEdited();
        }
    }

    public string FederalStatusMessage
    {
        get => _federalStatusMessage;
        private set => SetProperty(ref _federalStatusMessage, value);
    }

    public string StateStatusMessage
    {
        get => _stateStatusMessage;
        private set => SetProperty(ref _stateStatusMessage, value);
    }

    public bool IsReloadingFederal
    {
        get => _isReloadingFederal;
        private set
        {
            if (SetProperty(ref _isReloadingFederal, value))
                ReloadFederalTaxDataCommand.RaiseCanExecuteChanged();
        }
    }

    public bool IsReloadingState
    {
        get => _isReloadingState;
        private set
        {
            if (SetProperty(ref _isReloadingState, value))
                ReloadStateTaxDataCommand.RaiseCanExecuteChanged();
        }
    }

    public override void Load(PlannerProfile profile)
    {
        _loading = true;
        try
        {
            // A profile with no tax settings is read as defaults: the federal default URL and New
            // York.
            var tax = profile.TaxSettings ?? new TaxSettingsInfo();
            FederalTaxSourceUrl = string.IsNullOrWhiteSpace(tax.FederalTaxSourceUrl)
                ? "https://taxfoundation.org/data/all/federal/2026-tax-brackets/"
                : tax.FederalTaxSourceUrl;
            // This runs the SelectedState setter, which may overwrite StateTaxSourceUrl with the
            // state default. The next statement then assigns the final URL, so a stored URL wins.
            SelectedState = string.IsNullOrWhiteSpace(tax.SelectedState) ? "New York" : tax.SelectedState;
            // A blank stored URL, or one containing the host named in the check, is replaced by
            // the selected state's default.
            StateTaxSourceUrl = string.IsNullOrWhiteSpace(tax.StateTaxSourceUrl)
                || tax.StateTaxSourceUrl.Contains("icalculator.com", StringComparison.OrdinalIgnoreCase)
                    ? TaxRmdDataService.DefaultTaxUrlForState(SelectedState)
                    : tax.StateTaxSourceUrl;

            // For New York the grid is reset to the embedded rows on every load, even when it
            // holds reloaded rows. For other states, whatever rows are present are kept.
            if (string.Equals(SelectedState, "New York", StringComparison.OrdinalIgnoreCase))
            {
                ReplaceStateBrackets(TaxRmdDataService.CreateDefaultNewYorkTaxBrackets());
                StateStatusMessage = "Showing 2026 New York state tax brackets. Use Reload to refresh from the URL.";
            }
        }
        finally
        {
            _loading = false;
        }
    }

    public override void Apply(PlannerProfile profile)
    {
        // Creates the settings object when it is missing, so the writes below never hit null.
        // Bracket rows are not written to the profile.
        profile.TaxSettings ??= new TaxSettingsInfo();
        profile.TaxSettings.FederalTaxSourceUrl = FederalTaxSourceUrl.Trim();
        profile.TaxSettings.SelectedState = SelectedState;
        profile.TaxSettings.StateTaxSourceUrl = StateTaxSourceUrl.Trim();
    }

    private async Task ReloadFederalTaxDataAsync()
    {
        IsReloadingFederal = true;
        FederalStatusMessage = "Downloading federal tax brackets…";
        try
        {
            // ConfigureAwait(true) resumes on the captured UI context, which the collection
            // updates and MessageBox below need.
            var rows = await TaxRmdDataService.ReloadFederalTaxBracketsAsync(FederalTaxSourceUrl.Trim()).ConfigureAwait(true);
            // Clearing happens only after a successful download, so a failed reload leaves the old
            // rows in place.
            TaxBrackets.Clear();
            foreach (var row in rows)
                TaxBrackets.Add(row);
            FederalStatusMessage = $"Reloaded {rows.Count} federal brackets ({DateTime.Now:t}).";
        }
        catch (Exception ex)
        {
            FederalStatusMessage = "Federal reload failed — kept the current table.";
            MessageBox.Show(
                "Could not reload federal tax brackets.\n\n" + ex.Message,
                "Retirement Planner",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
        }
        finally
        {
            IsReloadingFederal = false;
        }
    }

    private async Task ReloadStateTaxDataAsync()
    {
        IsReloadingState = true;
        StateStatusMessage = $"Downloading {SelectedState} tax brackets…";
        try
        {
            var result = await TaxRmdDataService.ReloadStateTaxBracketsAsync(
                SelectedState,
                StateTaxSourceUrl.Trim()).ConfigureAwait(true);

            // As with the federal table, the rows are replaced only after the service call returns
            // without throwing.
            ReplaceStateBrackets(result.Rows);
            // If the service fell back to embedded data, its reason is shown, or a generic message
            // when it gives none. Otherwise the row count and the short local time are shown.
            StateStatusMessage = result.UsedFallback
                ? (result.FallbackReason ?? "Loaded embedded New York brackets.")
                : $"Reloaded {result.Rows.Count} {SelectedState} brackets ({DateTime.Now:t}).";
        }
        catch (Exception ex)
        {
            StateStatusMessage = "State reload failed — kept the current table.";
            MessageBox.Show(
                "Could not reload state tax brackets.\n\n" + ex.Message,
                "Retirement Planner",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
        }
        finally
        {
            IsReloadingState = false;
        }
    }

    /// <summary>
    /// Refills the existing collection rather than replacing it, because the property is get-only
    /// and bindings hold this instance.
    /// </summary>
    private void ReplaceStateBrackets(IEnumerable<StateTaxBracketRow> rows)
    {
        StateTaxBrackets.Clear();
        foreach (var row in rows)
            StateTaxBrackets.Add(row);
    }

    private void MarkEdited()
    {
        // Skipping RaiseDirtied during Load keeps values populated from a profile from being
        // reported as user edits.
        if (!_loading)
            RaiseDirtied();
    }
}
