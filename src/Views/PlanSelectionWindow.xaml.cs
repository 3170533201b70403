/*
 * Lets the user pick, create or delete a plan and closes as a dialog, with SelectedPlan telling
 * the caller which plan to open. On first load it can defer a license check that closes the window
 * when use is refused. Every open path goes through OpenSelectedPlan, which re-checks the license
 * before setting DialogResult to true. The view model drives focus when creating starts and
 * triggers an open once a plan is created.
 */
using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using BMA.Licensing;
using RetirementPlanner.Services;
using RetirementPlanner.ViewModels;

namespace RetirementPlanner.Views;

public partial class PlanSelectionWindow : Window
{
    private readonly PlanSelectionViewModel _viewModel;
    private readonly LicenseService _license;
    /// <summary>
    /// When false, the license check on first load is skipped, but opening a plan still checks the
    /// license.
    /// </summary>
    private readonly bool _performLicenseCheckOnLoad;
    /// <summary>
    /// Loaded can be raised more than once, so this flag keeps the load-time license gate to a
    /// single run.
    /// </summary>
    private bool _licenseGateCompleted;

    public PlanSelectionWindow(
        PlanSelectionViewModel viewModel,
        LicenseService license,
        bool performLicenseCheckOnLoad = true)
    {
        _viewModel = viewModel;
        _license = license;
        _performLicenseCheckOnLoad = performLicenseCheckOnLoad;
        InitializeComponent();
        DataContext = viewModel;
        viewModel.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(PlanSelectionViewModel.IsCreating)
                && viewModel.IsCreating)
            {
                NewPlanNameBox.Focus();
                NewPlanNameBox.SelectAll();
            }
        };
        // Opens whatever SelectedPlan holds when the view model reports a new plan, so creation
        // leads straight into opening.
        viewModel.PlanCreated += (_, _) => OpenSelectedPlan();
        Loaded += OnLoaded;
    }

    public PlanCatalogEntry? SelectedPlan => _viewModel.SelectedPlan;

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        if (!_performLicenseCheckOnLoad || _licenseGateCompleted)
            return;

        _licenseGateCompleted = true;
        // Queued at Loaded priority so the window finishes loading before the modal license
        // window, owned by this one, is shown.
        Dispatcher.BeginInvoke(new Action(() =>
        {
            if (!EnsureLicenseAllowsUse())
            {
                try
                {
                    // Setting DialogResult throws InvalidOperationException unless the window was
                    // shown with ShowDialog, so Close is the fallback.
                    DialogResult = false;
                }
                catch (InvalidOperationException)
                {
                    Close();
                }
            }
        }), DispatcherPriority.Loaded);
    }

    /// <returns><see langword="true"/> when the app may continue; <see langword="false"/> when the user must exit.</returns>
    private bool EnsureLicenseAllowsUse()
    {
        _license.CheckAndSynchronize();
        var status = _license.Status;
        // Returns early only when the status has a UI kind other than None and allows use; any
        // other status shows the license window.
        if (status.UiKind != LicenseUiKind.None && status.AllowsAppUse)
            return true;

        var viewModel = new LicenseViewModel(_license, () => { });
        viewModel.UseBrand("Retirement Planner", ApplicationLogo());
        var window = new LicenseWindow(viewModel) { Owner = this };
        window.ShowDialog();

        // Refreshed after the dialog, because the user may have entered or changed a key there.
        _license.RefreshStatusClock();
        if (_license.TestKeyBlocked && !_license.Status.AllowsAppUse)
        {
            // With a blocked test key and no permitted use, the whole application shuts down
            // instead of just this window closing.
            Application.Current.Shutdown();
            return false;
        }

        if (_license.Status.AllowsAppUse)
            return true;

        MessageBox.Show(
            "Your trial has expired or no valid license is present.\n\n" +
            "A valid license key is required to use this software.\nSubmit a request from License Manager, or contact support@licensing.example.",
            "License required",
            MessageBoxButton.OK,
            MessageBoxImage.Warning);
        return false;
    }

    private static ImageSource? ApplicationLogo()
    {
        var logo = new BitmapImage();
        logo.BeginInit();
        logo.UriSource = new Uri(
            "pack://application:,,,/Resources/RetirementPlanner.png",
            UriKind.Absolute);
        // OnLoad decodes the image during EndInit, and Freeze then makes it read-only so the
        // license window can share it.
        logo.CacheOption = BitmapCacheOption.OnLoad;
        logo.EndInit();
        logo.Freeze();
        return logo;
    }

    private void OnOpenClick(object sender, RoutedEventArgs e) => OpenSelectedPlan();

    private void OnPlanDoubleClick(object sender, MouseButtonEventArgs e) => OpenSelectedPlan();

    private void OnDeleteClick(object sender, RoutedEventArgs e)
    {
        if (_viewModel.SelectedPlan is null)
            return;

        var name = _viewModel.SelectedPlan.DisplayName;
        var confirm = MessageBox.Show(
            $"Delete plan \"{name}\"?\n\nThis permanently removes the plan and its encrypted vault. This cannot be undone.",
            "Delete plan",
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning,
            MessageBoxResult.No);

        if (confirm == MessageBoxResult.Yes)
            _viewModel.DeleteSelectedPlan();
    }

    private void OpenSelectedPlan()
    {
        if (_viewModel.SelectedPlan is null)
            return;

        // The clock is refreshed first, so a trial that expired while this window sat open is
        // caught. The license prompt appears only when use is not currently allowed.
        _license.RefreshStatusClock();
        if (!_license.Status.AllowsAppUse && !EnsureLicenseAllowsUse())
            return;

        // Closes the dialog with success, and the caller then reads SelectedPlan.
        DialogResult = true;
    }

    private void OnNewPlanNameKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        // Enter creates only when the command can run. Marking the key handled stops it from also
        // reaching other handlers.
        if (e.Key == Key.Enter && _viewModel.CreateCommand.CanExecute(null))
        {
            e.Handled = true;
            _viewModel.CreateCommand.Execute(null);
        }
        else if (e.Key == Key.Escape)
        {
            e.Handled = true;
            _viewModel.CancelCreateCommand.Execute(null);
        }
    }

    private void OnHeaderDrag(object sender, MouseButtonEventArgs e)
    {
        if (e.ChangedButton == MouseButton.Left)
            DragMove();
    }

    /// <summary>
    /// Closing returns false, so the caller gets no plan to open.
    /// </summary>
    private void OnCloseClick(object sender, RoutedEventArgs e) => DialogResult = false;
}
