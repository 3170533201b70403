/*
 * Coordinates the planner's main window. It holds at most one open encrypted plan vault, a fixed
 * list of section view models, and the license state. Sections load from the vault's profile when
 * a plan opens, and they write their edits back into that same profile object before a save or a
 * projection. A Dirtied event from any section marks the whole window dirty. Opening a plan goes
 * through a license check, an optional save prompt and an unlock dialog before the vault is
 * swapped in and the sections reload; locking reverses this and returns to plan selection. A
 * one-second timer and the license service's StatusChanged event keep the license caption, key
 * colour and blocked flag current.
 */
using System.Collections.ObjectModel;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using BMA.Licensing;
using RetirementPlanner.Models;
using RetirementPlanner.Security;
using RetirementPlanner.Services;
using RetirementPlanner.Views;

namespace RetirementPlanner.ViewModels;

public sealed class MainViewModel : ObservableObject
{
    /// <summary>
    /// Null while no plan is open. ReplaceVault swaps it and LockCurrentPlan clears it.
    /// </summary>
    private VaultService _vault;
    private readonly PlanCatalogService _catalog;
    private PlanCatalogEntry _plan;
    private readonly LicenseService _license;
    private string _statusMessage = string.Empty;
    /// <summary>
    /// True only for vaults created by OpenSelectedPlan, so locking or replacing also disposes
    /// them. A vault passed to the constructor leaves this false, so it is only locked.
    /// </summary>
    private bool _ownsVault;
    private bool _isDirty;
    private bool _isBusy;
    private bool _isRenamingPlan;
    private bool _isLicenseBlocked;
    /// <summary>
    /// Ensures PresentLicenseGate opens the license dialog at most once, however often it is
    /// called.
    /// </summary>
    private bool _licensePrompted;
    private string _editedPlanName = string.Empty;
    private string _licenseCaption = string.Empty;
    private string _licenseDetail = string.Empty;
    private bool _isLicenseKeyGreen = true;
    private PlannerSectionViewModel _selectedSection;
    /// <summary>
    /// Ticks every second so that a license becoming blocked while the app runs is noticed without
    /// user action.
    /// </summary>
    private readonly DispatcherTimer _licenseWatch;

    public MainViewModel(VaultService vault)
        : this(vault, catalog: null, plan: null, new LicenseService("Retirement Planner"))
    {
    }

    public MainViewModel(VaultService vault, PlanCatalogService catalog, PlanCatalogEntry plan)
        : this(vault, catalog, plan, new LicenseService("Retirement Planner"))
    {
    }

    /// <summary>
    /// With no vault, the window starts on plan selection and every other section is locked.
    /// </summary>
    public MainViewModel(PlanCatalogService catalog, LicenseService license)
        : this(vault: null, catalog, plan: null, license)
    {
    }

    public MainViewModel(VaultService vault, PlanCatalogService catalog, PlanCatalogEntry plan, LicenseService license)
    {
        _vault = vault;
        _catalog = catalog;
        // Uses the catalog's own entry with the same Id when one exists, so later renames act on
        // the catalog's instance.
        _plan = ResolvePlan(catalog, plan);
        _license = license;
        _editedPlanName = plan?.DisplayName ?? "Retirement Plan";
        SyncLicensePresentation();
        SelectPlan = new SelectPlanSectionViewModel(new PlanSelectionViewModel(catalog));
        // Creating a plan in the selection list opens it at once, through the same license, save
        // and unlock steps as opening an existing one.
        SelectPlan.Plans.PlanCreated += (_, _) => OpenSelectedPlan();
        General = new GeneralSectionViewModel();
        Income = new IncomeSectionViewModel();
        Assets = new AssetsSectionViewModel();
        Liabilities = new LiabilitiesSectionViewModel();
        Expenses = new ExpensesSectionViewModel();
        TaxRmd = new TaxRmdSectionViewModel();
        RothConversions = new RothConversionsSectionViewModel();
        // The projection and snapshots sections share this single settings instance.
        var configuration = new UiSettingsService();
        // Projection receives delegates instead of the vault. They read the working profile with
        // current edits applied, capture a snapshot, push a changed profile back into the input
        // sections, and jump to a section by title.
        Projection = new ProjectionSectionViewModel(CaptureWorkingProfile, configuration, CaptureProjectionSnapshot, SyncSectionsFromProfile, NavigateToSection);
        Snapshots = new SnapshotsSectionViewModel(configuration);
        // The order of this collection is the order in which sections load from and apply to the
        // profile.
        Sections = new ObservableCollection<PlannerSectionViewModel>
        {
            SelectPlan, General, Income, Assets, Liabilities, Expenses, TaxRmd, RothConversions, Projection, Snapshots
        };
        // Assigned to the field directly, so the SelectedSection setter's selectability check is
        // skipped while availability is still unset.
        _selectedSection = HasOpenPlan ? General : SelectPlan;
        UpdateSectionAvailability();
        // Save is enabled only when there are unsaved edits, no operation is running, a plan is
        // open and every section is valid.
        SaveCommand = new AsyncRelayCommand(SaveAsync, () => IsDirty && !_isBusy && CanSave);

        foreach (var section in Sections)
        {
            // An edit in any section marks the whole window dirty, and the IsDirty setter then
            // refreshes SaveCommand.
            section.Dirtied += (_, _) => IsDirty = true;
            section.PropertyChanged += (_, args) =>
            {
                // CanSave reads every section's IsValid, so a validity change in one section must
                // re-evaluate the save button.
                if (args.PropertyName == nameof(PlannerSectionViewModel.IsValid))
                    SaveCommand.RaiseCanExecuteChanged();
            };
        }

        LockCommand = new RelayCommand(LockCurrentPlan, () => !_isBusy && HasOpenPlan);
        OpenVaultFolderCommand = new RelayCommand(OpenVaultFolder, () => HasOpenPlan);
        ChangeMasterPasswordCommand = new AsyncRelayCommand(ChangeMasterPasswordAsync, () => !_isBusy && HasOpenPlan);
        // Renaming needs both a catalog and a plan entry; the single-vault constructor supplies
        // neither.
        BeginRenamePlanCommand = new RelayCommand(BeginRenamePlan, () => _catalog is not null && _plan is not null);
        SavePlanNameCommand = new RelayCommand(SavePlanName, () => !string.IsNullOrWhiteSpace(EditedPlanName));
        CancelRenamePlanCommand = new RelayCommand(CancelRenamePlan);
        OpenLicenseCommand = new RelayCommand(() => OpenLicense(true));
        _licenseWatch = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _licenseWatch.Tick += (_, _) => WatchLicenseExpiry();
        _licenseWatch.Start();
        // The handler is posted to the UI dispatcher so bound properties change on that thread;
        // with no current Application nothing is posted.
        _license.StatusChanged += (_, _) => System.Windows.Application.Current?.Dispatcher.BeginInvoke(new Action(SyncLicensePresentation));
        General.PropertyChanged += (_, args) =>
        {
            // Copies General's married flag into Income whenever it changes.
            if (args.PropertyName == nameof(GeneralSectionViewModel.IsMarried))
                Income.IsMarried = General.IsMarried;
        };
        // If the given vault is already unlocked with a profile, the sections load from it;
        // otherwise the empty-state status is shown.
        LoadFromVault();
        SyncLicensePresentation();
    }

    public event EventHandler LockRequested;
    public ObservableCollection<PlannerSectionViewModel> Sections { get; }
    public SelectPlanSectionViewModel SelectPlan { get; }
    public GeneralSectionViewModel General { get; }
    public IncomeSectionViewModel Income { get; }
    public AssetsSectionViewModel Assets { get; }
    public LiabilitiesSectionViewModel Liabilities { get; }
    public ExpensesSectionViewModel Expenses { get; }
    public TaxRmdSectionViewModel TaxRmd { get; }
    public RothConversionsSectionViewModel RothConversions { get; }
    public ProjectionSectionViewModel Projection { get; }
    public SnapshotsSectionViewModel Snapshots { get; }
    public AsyncRelayCommand SaveCommand { get; }
    public RelayCommand LockCommand { get; }
    public RelayCommand OpenVaultFolderCommand { get; }
    public AsyncRelayCommand ChangeMasterPasswordCommand { get; }
    public RelayCommand BeginRenamePlanCommand { get; }
    public RelayCommand SavePlanNameCommand { get; }
    public RelayCommand CancelRenamePlanCommand { get; }
    public RelayCommand OpenLicenseCommand { get; }
    public string LicenseCaption { get => _licenseCaption; private set => SetProperty(ref _licenseCaption, value); }
    public string LicenseDetail { get => _licenseDetail; private set => SetProperty(ref _licenseDetail, value); }
    /// <summary>
    /// LicenseKeyBrush is computed from this flag, so a change here also raises the brush's change.
    /// </summary>
    public bool IsLicenseKeyGreen { get => _isLicenseKeyGreen; private set { if (SetProperty(ref _isLicenseKeyGreen, value)) OnPropertyChanged(nameof(LicenseKeyBrush)); } }
    public Brush LicenseKeyBrush => IsLicenseKeyGreen ? new SolidColorBrush(System.Windows.Media.Color.FromRgb(46, 139, 87)) : new SolidColorBrush(System.Windows.Media.Color.FromRgb(192, 57, 43));
    /// <summary>
    /// IsAppUsable is derived from this flag, so its change is raised alongside.
    /// </summary>
    public bool IsLicenseBlocked { get => _isLicenseBlocked; private set { if (SetProperty(ref _isLicenseBlocked, value)) OnPropertyChanged(nameof(IsAppUsable)); } }
    public bool IsAppUsable => !IsLicenseBlocked;
    /// <summary>
    /// A plan counts as open only when a vault exists, is unlocked, and has a loaded profile.
    /// </summary>
    public bool HasOpenPlan => _vault?.IsUnlocked == true && _vault.Profile is not null;
    public string VaultLocation => _vault?.VaultPath ?? string.Empty;
    /// <summary>
    /// Prefers the catalog entry's name, then the household caption when a vault is open, then a
    /// fixed placeholder.
    /// </summary>
    public string ActivePlanName => _plan?.DisplayName ?? (HasOpenPlan ? HouseholdCaption : "No plan selected");
    public bool IsRenamingPlan { get => _isRenamingPlan; private set => SetProperty(ref _isRenamingPlan, value); }
    public string EditedPlanName
    {
        get => _editedPlanName;
        set
        {
            if (SetProperty(ref _editedPlanName, value))
                SavePlanNameCommand?.RaiseCanExecuteChanged();
        }
    }

    public PlannerSectionViewModel SelectedSection
    {
        get => _selectedSection;
        set
        {
            // A rejected value re-raises the change for the current section, so a bound selector
            // that already moved is told to show the current section again.
            if (value is null || !value.IsImplemented || !value.IsSelectable)
            {
                OnPropertyChanged(nameof(SelectedSection));
                return;
            }

            // Projection recomputes only when it becomes newly selected with an open plan.
            // Re-selecting the same section makes SetProperty return false, so no refresh happens.
            if (SetProperty(ref _selectedSection, value) && value is ProjectionSectionViewModel projection && HasOpenPlan)
                projection.Refresh();
        }
    }

    public bool IsDirty
    {
        get => _isDirty;
        private set
        {
            if (SetProperty(ref _isDirty, value))
            {
                // SaveStateCaption is derived from IsDirty, so its change is raised alongside.
                OnPropertyChanged(nameof(SaveStateCaption));
                SaveCommand.RaiseCanExecuteChanged();
            }
        }
    }

    public bool IsBusy
    {
        get => _isBusy;
        private set
        {
            // Refreshes every command whose enabled state is re-checked when work starts or ends.
            if (SetProperty(ref _isBusy, value))
            {
                SaveCommand.RaiseCanExecuteChanged();
                LockCommand.RaiseCanExecuteChanged();
                ChangeMasterPasswordCommand.RaiseCanExecuteChanged();
                OpenVaultFolderCommand.RaiseCanExecuteChanged();
                BeginRenamePlanCommand.RaiseCanExecuteChanged();
            }
        }
    }

    public string StatusMessage { get => _statusMessage; private set => SetProperty(ref _statusMessage, value); }
    public void SetStatusMessage(string message) => StatusMessage = message;
    public string SaveStateCaption => IsDirty ? "Unsaved changes" : "All changes saved";
    /// <summary>
    /// Uses the primary person's trimmed last name. A missing, empty or blank name gives "New
    /// plan".
    /// </summary>
    public string HouseholdCaption => _vault?.Profile?.Primary.LastName is { } lastName && !string.IsNullOrWhiteSpace(lastName) ? $"The {lastName.Trim()} plan" : "New plan";

    /// <summary>
    /// CanSave reads IsValid as it stands, without validating; SaveAsync runs Validate on every
    /// section first.
    /// </summary>
    private bool CanSave => HasOpenPlan && Sections.All(section => section.IsValid);

    /// <summary>
    /// Writes every section's current values into the vault's live profile object and returns that
    /// object, so callers see unsaved edits. Throws when no vault or profile is loaded.
    /// </summary>
    private PlannerProfile CaptureWorkingProfile()
    {
        var profile = _vault?.Profile ?? throw new InvalidOperationException("The vault is locked.");
        foreach (var section in Sections)
            section.Apply(profile);
        return profile;
    }

    public PlannerProfile CaptureProfileForReport() => CaptureWorkingProfile();

    private void SyncSectionsFromProfile(PlannerProfile profile)
    {
        // Only the input sections reload; the projection and snapshots sections are excluded.
        foreach (var section in Sections.Where(section => section is not (ProjectionSectionViewModel or SnapshotsSectionViewModel)))
            section.Load(profile);
    }

    private void NavigateToSection(string title)
    {
        // Titles match case-insensitively. An unknown title, or one for an unimplemented or locked
        // section, is ignored.
        var match = Sections.FirstOrDefault(s => string.Equals(s.Title, title, StringComparison.OrdinalIgnoreCase));
        if (match is not null && match.IsImplemented && match.IsSelectable)
            SelectedSection = match;
    }

    /// <summary>
    /// The snapshot is added to the Snapshots list first. If the plan is invalid, it stays in the
    /// list unsaved with a prompt to fix errors. Otherwise the plan is saved, and the message
    /// changes only if the save cleared IsDirty, so a failure message from SaveAsync remains.
    /// </summary>
    private async void CaptureProjectionSnapshot()
    {
        var profile = _vault?.Profile ?? throw new InvalidOperationException("The vault is locked.");
        var snapshot = ProjectionSnapshotBuilder.Capture(profile, Projection.Rows.ToList(), Projection.SnapshotName);
        Snapshots.AddSnapshot(snapshot);
        if (!CanSave)
        {
            StatusMessage = $"Snapshot captured: {snapshot.Name} — fix validation errors, then save the plan.";
            return;
        }

        await SaveAsync();
        if (!IsDirty)
            StatusMessage = $"Snapshot saved: {snapshot.Name}";
    }

    private void OpenVaultFolder()
    {
        if (_vault is null)
            return;
        // Falls back to the data directory when the vault path has no directory part. The folder
        // is created so Explorer opens a directory that exists.
        var folder = Path.GetDirectoryName(_vault.VaultPath) ?? AppPaths.DataDirectory;
        Directory.CreateDirectory(folder);
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo { FileName = "explorer.exe", Arguments = $"\"{folder}\"", UseShellExecute = true });
    }

    private async Task ChangeMasterPasswordAsync()
    {
        // The dialog is owned by the active window, or by the main window if none is active.
        var owner = System.Windows.Application.Current?.Windows.OfType<System.Windows.Window>()
            .FirstOrDefault(w => w.IsActive)
            ?? System.Windows.Application.Current?.MainWindow;

        if (_vault is null)
            return;

        var dialog = new MasterPasswordWindow(new MasterPasswordViewModel(_vault, MasterPasswordMode.Change, ActivePlanName));
        if (owner is not null)
            dialog.Owner = owner;
        // ShowDialog returns a nullable bool, and only true counts as a changed password.
        var changed = dialog.ShowDialog();

        StatusMessage = changed == true
            ? "Master password changed. Plan re-encrypted with AES-256."
            : "Master password not changed.";

        await Task.CompletedTask.ConfigureAwait(true);
    }

    private void BeginRenamePlan()
    {
        // Seeds the edit box with the name currently shown.
        EditedPlanName = ActivePlanName;
        IsRenamingPlan = true;
    }

    private void SavePlanName()
    {
        if (_catalog is null || _plan is null || string.IsNullOrWhiteSpace(EditedPlanName))
            return;

        try
        {
            // Looks the entry up by Id so the rename applies to the catalog's instance, falling
            // back to the held entry.
            var current = _catalog.Plans.FirstOrDefault(item => item.Id == _plan.Id) ?? _plan;
            _catalog.Rename(current, EditedPlanName);
            _plan = current;
            IsRenamingPlan = false;
            OnPropertyChanged(nameof(ActivePlanName));
            StatusMessage = $"Plan renamed to {_plan.DisplayName}.";
        }
        catch (Exception ex) when (ex is ArgumentException or IOException)
        {
            StatusMessage = $"Plan name could not be changed: {ex.Message}";
        }
    }

    private void CancelRenamePlan()
    {
        EditedPlanName = ActivePlanName;
        IsRenamingPlan = false;
    }

    private void LoadFromVault()
    {
        // Refreshes every property and command that depends on whether a plan is open, before any
        // loading.
        UpdateSectionAvailability();
        OnPropertyChanged(nameof(HasOpenPlan));
        OnPropertyChanged(nameof(ActivePlanName));
        OnPropertyChanged(nameof(VaultLocation));
        OnPropertyChanged(nameof(HouseholdCaption));
        BeginRenamePlanCommand.RaiseCanExecuteChanged();
        LockCommand.RaiseCanExecuteChanged();
        OpenVaultFolderCommand.RaiseCanExecuteChanged();
        ChangeMasterPasswordCommand.RaiseCanExecuteChanged();
        SaveCommand.RaiseCanExecuteChanged();

        var profile = _vault?.Profile;
        if (profile is null)
        {
            // With no profile, the sections keep whatever they last showed and only the flags and
            // status reset.
            IsDirty = false;
            StatusMessage = "Select or create a plan to get started.";
            return;
        }

        // Unlike SyncSectionsFromProfile, this loads every section, projection and snapshots
        // included.
        foreach (var section in Sections)
            section.Load(profile);

        // Cleared after loading so the freshly loaded state counts as saved.
        IsDirty = false;
        // A backup recovery reported by the vault takes precedence over the last-saved time. A
        // profile never saved gets a getting-started hint.
        StatusMessage = _vault.RecoveredFromBackup
            ? "The main vault file was unreadable, so the previous save was restored. Check your details before saving."
            : profile.LastSavedUtc is { } savedAt
                ? $"Last saved {savedAt.ToLocalTime():d MMM yyyy, HH:mm}"
                : "Ready — fill in the General tab to get started.";
    }

    public async Task SaveAsync()
    {
        // Validates every section before checking, so all invalid fields are highlighted at once.
        foreach (var section in Sections)
            section.Validate();

        if (!CanSave)
        {
            StatusMessage = "Fix the highlighted fields before saving.";
            SaveCommand.RaiseCanExecuteChanged();
            return;
        }

        var profile = _vault?.Profile ?? throw new InvalidOperationException("The vault is locked.");
        // The profile is stamped with the current schema version before it is written.
        profile.SchemaVersion = PlannerProfile.CurrentSchemaVersion;
        // Busy disables save, lock and password change for the duration. It is reset in finally,
        // even on failure.
        IsBusy = true;
        try
        {
            foreach (var section in Sections)
                section.Apply(profile);

            // ConfigureAwait(true) resumes on the UI thread, so the property setters that follow
            // run there.
            await _vault.SaveAsync().ConfigureAwait(true);
            IsDirty = false;
            StatusMessage = $"Encrypted and saved at {DateTime.Now:HH:mm:ss}";
            OnPropertyChanged(nameof(HouseholdCaption));
        }
        catch (Exception ex)
        {
            StatusMessage = "Save failed: " + ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    public void PresentLicenseGate()
    {
        // Each call refreshes the license state, but the dialog opens only on the first call, and
        // then only when use is blocked or the status asks for a prompt.
        SyncLicensePresentation();
        if (_licensePrompted)
            return;

        _licensePrompted = true;
        if (IsLicenseBlocked || _license.Status.UiKind == LicenseUiKind.Prompt)
            OpenLicense();
    }

    public void OpenSelectedPlan()
    {
        if (_catalog is null || SelectPlan.Plans.SelectedPlan is not { } plan)
            return;

        // Checked before any save prompt or unlock dialog, so a blocked license stops the switch
        // without side effects.
        if (!EnsureLicenseAllowsUse())
            return;

        // Choosing the plan that is already open just moves to General, with no second unlock.
        if (HasOpenPlan && _plan?.Id == plan.Id)
        {
            SelectedSection = General;
            return;
        }

        if (!ConfirmSaveBeforePlanChange())
            return;

        var replacementVault = new VaultService(_catalog.GetVaultPath(plan));
        var owner = System.Windows.Application.Current?.Windows.OfType<System.Windows.Window>()
            .FirstOrDefault(w => w.IsActive)
            ?? System.Windows.Application.Current?.MainWindow;
        // The dialog is told whether the vault file is missing, along with the plan's display
        // name.
        var unlock = new MasterPasswordWindow(new MasterPasswordViewModel(replacementVault, !replacementVault.Exists(), plan.DisplayName))
        {
            Title = $"Retirement Planner — {plan.DisplayName}"
        };
        if (owner is not null)
            unlock.Owner = owner;

        // A cancelled or failed unlock disposes the unused vault and leaves the current plan
        // untouched.
        if (unlock.ShowDialog() != true)
        {
            replacementVault.Dispose();
            return;
        }

        // The old vault is locked, and disposed if owned, only after the new one is unlocked. The
        // new vault is marked owned so a later lock disposes it.
        ReplaceVault(replacementVault, plan, ownsVault: true);
        _catalog.MarkOpened(plan);
        LoadFromVault();
        SelectedSection = General;
    }

    public void DeleteSelectedPlan()
    {
        var plan = SelectPlan.Plans.SelectedPlan;
        if (plan is null)
            return;

        var response = System.Windows.MessageBox.Show(
            $"Delete plan \"{plan.DisplayName}\"?\n\nThis permanently removes the plan and its encrypted vault. This cannot be undone.",
            "Delete plan",
            System.Windows.MessageBoxButton.YesNo,
            System.Windows.MessageBoxImage.Warning,
            System.Windows.MessageBoxResult.No);
        if (response != System.Windows.MessageBoxResult.Yes)
            return;

        // Deleting the open plan locks it first, which also raises LockRequested.
        if (_plan?.Id == plan.Id)
            LockCurrentPlan();
        SelectPlan.Plans.DeleteSelectedPlan();
    }

    public void LockCurrentPlan()
    {
        // Same lock-or-dispose rule as ReplaceVault: only vaults this class created are disposed.
        if (_ownsVault)
        {
            _vault?.Lock();
            _vault?.Dispose();
        }
        else
        {
            _vault?.Lock();
        }
        _vault = null;
        _plan = null;
        _ownsVault = false;
        // The field is written directly, resetting the edit text to the default name.
        _editedPlanName = "Retirement Plan";
        IsRenamingPlan = false;
        IsDirty = false;
        // Plan selection is always selectable, so the setter accepts it before LoadFromVault marks
        // the other sections locked.
        SelectedSection = SelectPlan;
        LoadFromVault();
        // Replaces the getting-started message that LoadFromVault has just set.
        StatusMessage = "Plan locked. Select a plan to continue.";
        LockRequested?.Invoke(this, EventArgs.Empty);
    }

    private bool EnsureLicenseAllowsUse()
    {
        // Forces a fresh check with the license service. When blocked, the dialog is shown, and
        // use is allowed only if the status is no longer blocked afterwards.
        _license.CheckAndSynchronize();
        SyncLicensePresentation();
        if (!IsLicenseBlocked)
            return true;
        OpenLicense();
        return !IsLicenseBlocked;
    }

    private bool ConfirmSaveBeforePlanChange()
    {
        // No prompt is needed when nothing is unsaved or no plan is open.
        if (!IsDirty || !HasOpenPlan)
            return true;

        var response = System.Windows.MessageBox.Show(
            "You have unsaved changes. Save them to the encrypted vault before switching plans?",
            "Retirement Planner",
            System.Windows.MessageBoxButton.YesNoCancel,
            System.Windows.MessageBoxImage.Question,
            System.Windows.MessageBoxResult.Yes);
        if (response == System.Windows.MessageBoxResult.Cancel)
            return false;
        if (response == System.Windows.MessageBoxResult.Yes)
        {
            // Blocks until the save finishes. Returns false when validation or the write failed,
            // which cancels the plan switch.
            SaveAsync().GetAwaiter().GetResult();
            return !IsDirty;
        }

        // Choosing No clears the flag, so the old plan is left without saving.
        IsDirty = false;
        return true;
    }

    private void ReplaceVault(VaultService vault, PlanCatalogEntry plan, bool ownsVault)
    {
        // The outgoing vault is always locked, but disposed only if this class created it.
        if (_ownsVault)
        {
            _vault?.Lock();
            _vault?.Dispose();
        }
        else
        {
            _vault?.Lock();
        }

        _vault = vault;
        _plan = plan;
        _ownsVault = ownsVault;
        _editedPlanName = plan.DisplayName;
    }

    /// <summary>
    /// Example: if the catalog holds an entry with the same Id, that instance is returned. With no
    /// match, or with a null catalog, the passed entry is returned unchanged.
    /// </summary>
    private static PlanCatalogEntry ResolvePlan(PlanCatalogService catalog, PlanCatalogEntry plan)
        => catalog is not null && plan is not null ? catalog.Plans.FirstOrDefault(item => item.Id == plan.Id) ?? plan : plan;

    private void UpdateSectionAvailability()
    {
        var hasPlan = HasOpenPlan;
        // Plan selection is always selectable; every other section only while a plan is open.
        foreach (var section in Sections)
            section.IsSelectable = section is SelectPlanSectionViewModel || hasPlan;
    }

    private void WatchLicenseExpiry()
    {
        // Acts only on a transition from allowed to blocked since the last sync, so a dialog opens
        // once per transition rather than every tick.
        var wasAllowed = !IsLicenseBlocked;
        SyncLicensePresentation();
        if (!wasAllowed || !IsLicenseBlocked)
            return;

        var kind = _license.Status.Kind;
        // Only these license kinds trigger an automatic dialog; other blocked states wait for the
        // user.
        if (kind is not (LicenseKind.TrialExpired or LicenseKind.Unlicensed or LicenseKind.TestKeyExpired or LicenseKind.TestKeyLimited))
            return;

        // Skipped while any license window is already open, so timer ticks do not stack dialogs.
        if (System.Windows.Application.Current?.Windows.OfType<BMA.Licensing.LicenseWindow>().Any() == true)
            return;

        OpenLicense();
    }

    private void OpenLicense(bool checkWithManager = false)
    {
        // Only the key-button path asks the service to check on the click before the dialog opens.
        if (checkWithManager)
            _license.CheckOnKeyClick();

        var owner = System.Windows.Application.Current?.Windows.OfType<System.Windows.Window>()
            .FirstOrDefault(window => window.IsActive)
            ?? System.Windows.Application.Current?.MainWindow;
        // The dialog gets SyncLicensePresentation as a callback, so changes made inside it update
        // this window's caption and key colour.
        var viewModel = new BMA.Licensing.LicenseViewModel(_license, SyncLicensePresentation);
        viewModel.UseBrand("Retirement Planner", ApplicationLogo());
        var window = new BMA.Licensing.LicenseWindow(viewModel);
        if (owner is not null)
            window.Owner = owner;
        window.ShowDialog();
        // Synced again after the dialog closes, before the service's final test-key call.
        SyncLicensePresentation();
        _license.CloseHostIfTestKeyBlocked();
    }

    private static System.Windows.Media.ImageSource ApplicationLogo()
    {
        // Loaded from an application resource. OnLoad caching reads the pixels during EndInit, and
        // Freeze makes the image read-only so it can be used from other threads.
        var image = new BitmapImage();
        image.BeginInit();
        image.UriSource = new Uri("pack://application:,,,/Resources/RetirementPlanner.png", UriKind.Absolute);
        image.CacheOption = BitmapCacheOption.OnLoad;
        image.EndInit();
        image.Freeze();
        return image;
    }

    private static System.Windows.Window ActiveOwnerWindow()
        => System.Windows.Application.Current?.Windows.OfType<System.Windows.Window>().FirstOrDefault(w => w.IsActive)
        ?? System.Windows.Application.Current?.MainWindow;

    private void SyncLicensePresentation()
    {
        // The status clock is refreshed first so the copied values reflect the current time. Each
        // setter raises a change only when the value differs, so syncing every second is cheap for
        // bindings.
        _license.RefreshStatusClock();
        LicenseCaption = _license.Status.Caption;
        LicenseDetail = _license.Status.Detail;
        IsLicenseKeyGreen = _license.Status.IsKeyGreen;
        IsLicenseBlocked = !_license.Status.AllowsAppUse;
    }
}
