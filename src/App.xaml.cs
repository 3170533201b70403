/*
 * Loads the plan catalog and checks the license, then builds the main view model from both and
 * shows the main window bound to it, with the license gate deferred until the window has loaded.
 * Closing the window, exiting the app and an unhandled UI exception each call LockCurrentPlan
 * before shutting down.
 */
using System.Windows;
using RetirementPlanner.ViewModels;
using RetirementPlanner.Views;

namespace RetirementPlanner;

public partial class App : Application
{
    private readonly RetirementPlanner.Services.PlanCatalogService _catalog = new();
    private readonly BMA.Licensing.LicenseService _license = new("Retirement Planner");
    private MainViewModel? _main;

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        DispatcherUnhandledException += OnUnhandledException;
        // With explicit shutdown, closing windows never ends the app by itself, so the Closed
        // handler and the exception handler call Shutdown.
        ShutdownMode = ShutdownMode.OnExplicitShutdown;
        ShowMainWindow();
    }

    private void ShowMainWindow()
    {
        // The catalog is loaded and the license checked before the view model is built, because it
        // receives both.
        _catalog.Load();
        _license.CheckAndSynchronize();
        _main = new MainViewModel(_catalog, _license);
        var window = new MainWindow { DataContext = _main };
        window.Closed += (_, _) =>
        {
            _main.LockCurrentPlan();
            Shutdown();
        };
        MainWindow = window;
        window.Show();
        // Queued at Loaded priority so the license gate runs after the window has rendered, not
        // during Show.
        window.Dispatcher.BeginInvoke(new Action(_main.PresentLicenseGate), System.Windows.Threading.DispatcherPriority.Loaded);
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // After a window close this runs a second time, because the Closed handler has already
        // locked the plan; the null check covers an exit before the view model exists.
        _main?.LockCurrentPlan();
        base.OnExit(e);
    }

    private void OnUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
    {
        MessageBox.Show(
            $"An unexpected error occurred and the application will close.\n\n{e.Exception.Message}",
            "Retirement Planner",
            MessageBoxButton.OK,
            MessageBoxImage.Error);
        _main?.LockCurrentPlan();
        // Marking the exception handled stops the default crash so that locking and Shutdown still
        // run.
        e.Handled = true;
        Shutdown();
    }
}
