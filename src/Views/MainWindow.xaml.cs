/*
 * Code-behind for a borderless main window. It supplies its own edge resizing by hooking the Win32
 * hit-test message, and it runs drag, minimize, maximize and close from a custom title bar. On
 * first show it fits the window to the work area. Closing is intercepted to offer saving unsaved
 * changes. IsLocking marks a close started by CloseForLock and is cleared whenever that close ends
 * up cancelled; _forceClose lets the second Close after a successful save skip the prompt. The
 * plan-name handlers commit or cancel inline renaming through MainViewModel commands.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using RetirementPlanner.ViewModels;

namespace RetirementPlanner.Views;

/// <summary>
/// Interaction logic for MainWindow.xaml
/// </summary>
public partial class MainWindow : Window
{
    /// <summary>
    /// This is the Win32 non-client hit-test message; the Ht constants below are the standard codes
    /// returned for it.
    /// </summary>
    private const int WmNcHitTest = 0x0084;
    private const int HtClient = 1;
    private const int HtLeft = 10;
    private const int HtRight = 11;
    private const int HtTop = 12;
    private const int HtTopLeft = 13;
    private const int HtTopRight = 14;
    private const int HtBottom = 15;
    private const int HtBottomLeft = 16;
    private const int HtBottomRight = 17;
    /// <summary>
    /// Width, in device-independent units, of the band along each edge that acts as a resize
    /// handle.
    /// </summary>
    private const int ResizeBorderDip = 14;

    private bool _forceClose;

    /// <summary>
    /// Caps each side at the work area minus 24 units, but never below MinWidth or MinHeight, then
    /// centres the window. Example: a 1920-wide work area with Width 2000 gives Width 1896 and Left
    /// = work.Left + 12. If the minimum size exceeds the work area, Math.Max(0, ...) pins the
    /// window to the work area's top-left corner.
    /// </summary>
    private void FitToWorkArea()
    {
        var work = SystemParameters.WorkArea;
        var maxWidth = Math.Max(MinWidth, work.Width - 24);
        var maxHeight = Math.Max(MinHeight, work.Height - 24);
        if (Width > maxWidth) Width = maxWidth;
        if (Height > maxHeight) Height = maxHeight;
        Left = work.Left + Math.Max(0, (work.Width - Width) / 2);
        Top = work.Top + Math.Max(0, (work.Height - Height) / 2);
    }

    public MainWindow()
    {
        InitializeComponent();
        // Runs once here so the frame and maximize button match the initial WindowState; later
        // changes arrive through OnWindowStateChanged.
        UpdateMaximizeChrome();
    }

    /// <summary>Set before closing from the lock action.</summary>
    public bool IsLocking { get; private set; }

    /// <summary>
    /// IsLocking is set before Close so it is already true while OnClosing runs. OnClosing clears
    /// it again if this close is cancelled.
    /// </summary>
    public void CloseForLock()
    {
        IsLocking = true;
        Close();
    }

    protected override void OnSourceInitialized(EventArgs e)
    {
        base.OnSourceInitialized(e);
        // Runs after the window handle exists, before the window is shown.
        FitToWorkArea();
        // Borderless windows only get edge resizing when the non-client hit
        // test reports resize zones.
        if (PresentationSource.FromVisual(this) is HwndSource source)
        {
            source.AddHook(WndProc);
        }
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        base.OnClosing(e);
        // The prompt appears only when the view model reports IsDirty. A close with another
        // DataContext, or the forced close after saving, passes straight through.
        if (_forceClose || DataContext is not MainViewModel { IsDirty: true } viewModel)
        {
            return;
        }

        var result = MessageBox.Show(
            "You have unsaved changes. Save them to the encrypted vault before closing?",
            "Retirement Planner", MessageBoxButton.YesNoCancel, MessageBoxImage.Question,
            MessageBoxResult.Yes);
        // Cancel keeps the window open and clears IsLocking, so a later ordinary close is not
        // treated as a lock.
        if (result == MessageBoxResult.Cancel)
        {
            e.Cancel = true;
            IsLocking = false;
            return;
        }
        // No closes without saving.
        if (result != MessageBoxResult.Yes)
        {
            return;
        }
        // Yes cancels this close because saving is asynchronous. SaveThenCloseAsync issues a fresh
        // Close once the save finishes.
        e.Cancel = true;
        _ = SaveThenCloseAsync(viewModel);
    }

    private async Task SaveThenCloseAsync(MainViewModel viewModel)
    {
        await viewModel.SaveAsync();
        // If changes are still reported after saving, the window stays open and the lock flag is
        // cleared.
        if (viewModel.IsDirty)
        {
            IsLocking = false;
            return;
        }
        // This makes the re-entrant OnClosing return before prompting again.
        _forceClose = true;
        Close();
    }

    private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        // While maximized no resize zones are reported. Returning zero with handled left false
        // hands every other message to default processing.
        if (msg != WmNcHitTest || WindowState == WindowState.Maximized)
        {
            return IntPtr.Zero;
        }

        // lParam packs signed 16-bit screen coordinates, X in the low word and Y in the high word.
        // Casting to short keeps negative positions on monitors left of or above the primary; for
        // example, low word 0xFFF6 becomes -10.
        var screenX = (short)(lParam.ToInt64() & 0xFFFF);
        var screenY = (short)((lParam.ToInt64() >> 16) & 0xFFFF);
        var point = PointFromScreen(new Point(screenX, screenY));
        const double border = ResizeBorderDip;
        var width = ActualWidth;
        var height = ActualHeight;
        if (width <= 0 || height <= 0)
        {
            return IntPtr.Zero;
        }

        // A point counts as on an edge when it lies within the border band of it. Example: with
        // width 800, X = 790 is onRight because 790 >= 786.
        var onLeft = point.X >= 0 && point.X <= border;
        var onRight = point.X >= width - border && point.X <= width;
        var onTop = point.Y >= 0 && point.Y <= border;
        var onBottom = point.Y >= height - border && point.Y <= height;

        // Corners are tested before single edges, so a point such as (5, 5), which lies in both
        // the left and top bands, resolves to top-left.
        int hit =
            onLeft && onTop ? HtTopLeft :
            onRight && onTop ? HtTopRight :
            onLeft && onBottom ? HtBottomLeft :
            onRight && onBottom ? HtBottomRight :
            onLeft ? HtLeft :
            onRight ? HtRight :
            onTop ? HtTop :
            onBottom ? HtBottom :
            HtClient;

        // Interior points fall through to normal hit testing, so title bar and content clicks keep
        // working.
        if (hit == HtClient)
        {
            return IntPtr.Zero;
        }

        // Marking the message handled and returning an edge code makes Windows treat the point as
        // a resize border.
        handled = true;
        return new IntPtr(hit);
    }

    private void OnTitleBarMouseDown(object sender, MouseButtonEventArgs e)
    {
        // A double-click toggles maximize and returns before DragMove is reached.
        if (e.ClickCount == 2)
        {
            ToggleMaximize();
            return;
        }

        if (e.ChangedButton == MouseButton.Left)
        {
            DragMove();
        }
    }

    private void OnMinimizeClick(object sender, RoutedEventArgs e)
    {
        WindowState = WindowState.Minimized;
    }

    private void OnMaximizeClick(object sender, RoutedEventArgs e)
    {
        ToggleMaximize();
    }

    private void OnCloseClick(object sender, RoutedEventArgs e)
    {
        Close();
    }

    private void OnWindowStateChanged(object? sender, EventArgs e)
    {
        UpdateMaximizeChrome();
    }

    private void ToggleMaximize()
    {
        WindowState = WindowState == WindowState.Maximized
            ? WindowState.Normal
            : WindowState.Maximized;
    }

    private void UpdateMaximizeChrome()
    {
        var maximized = WindowState == WindowState.Maximized;
        // A normal window gets a 10-unit inset and rounded corners. Maximized removes both, so the
        // frame fills the screen.
        WindowFrame.Margin = maximized ? new Thickness(0) : new Thickness(10);
        WindowFrame.CornerRadius = maximized ? new CornerRadius(0) : new CornerRadius(4);
        MaximizeButton.Content = maximized ? "\uE923" : "\uE922";
        MaximizeButton.ToolTip = maximized ? "Restore" : "Maximize";
    }

    private void OnPlanNameEditorVisibleChanged(
        object sender, DependencyPropertyChangedEventArgs e)
    {
        if (e.NewValue is true)
        {
            // Focus and selection are queued on the dispatcher, so they run after the visibility
            // change has been processed.
            Dispatcher.BeginInvoke(() =>
            {
                PlanNameEditor.Focus();
                PlanNameEditor.SelectAll();
            });
        }
    }

    private void OnPlanNameKeyDown(object sender, KeyEventArgs e)
    {
        if (DataContext is not MainViewModel viewModel)
        {
            return;
        }

        // Enter saves only when the command allows it; otherwise the key is left unhandled. Escape
        // always cancels.
        if (e.Key == Key.Enter && viewModel.SavePlanNameCommand.CanExecute(null))
        {
            e.Handled = true;
            viewModel.SavePlanNameCommand.Execute(null);
        }
        else if (e.Key == Key.Escape)
        {
            e.Handled = true;
            viewModel.CancelRenamePlanCommand.Execute(null);
        }
    }

    /// <summary>
    /// When focus leaves during a rename, a valid name is committed; otherwise the rename is
    /// cancelled, so the editor never stays open without focus.
    /// </summary>
    private void OnPlanNameLostFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
        if (DataContext is MainViewModel viewModel && viewModel.IsRenamingPlan)
        {
            if (viewModel.SavePlanNameCommand.CanExecute(null))
            {
                viewModel.SavePlanNameCommand.Execute(null);
            }
            else
            {
                viewModel.CancelRenamePlanCommand.Execute(null);
            }
        }
    }
}
