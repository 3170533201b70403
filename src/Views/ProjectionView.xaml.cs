/*
 * Code-behind for the projection page that sizes the control to the nearest ancestor
 * ScrollViewer's viewport, toggles a jump button between the page top and the toolbar, and exports
 * a PDF report. On load it hooks that ancestor's SizeChanged event and sets Height; on unload it
 * unhooks and returns Height to automatic. The report handler takes MainViewModel from the
 * window's DataContext and ProjectionSectionViewModel from this control's own DataContext.
 */
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Win32;
using RetirementPlanner.Models;
using RetirementPlanner.Services;
using RetirementPlanner.ViewModels;

namespace RetirementPlanner.Views;

public partial class ProjectionView : UserControl
{
    /// <summary>
    /// True after a jump down to the toolbar, so the next click goes back to the top; manual
    /// scrolling does not update it.
    /// </summary>
    private bool _showingGrid;
    /// <summary>
    /// The ancestor whose SizeChanged handler is attached; null when detached or when no
    /// ScrollViewer encloses this control.
    /// </summary>
    private ScrollViewer? _hostScrollViewer;

    public ProjectionView()
    {
        InitializeComponent();

        Loaded += OnLoaded;
        Unloaded += OnUnloaded;
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        // Attaching must come first, because SyncViewportHeight does nothing without a host.
        AttachHostScrollViewer();
        SyncViewportHeight();
    }

    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        DetachHostScrollViewer();
        // NaN restores automatic height, so a fixed height from the last viewport does not persist
        // after unloading.
        Height = double.NaN;
    }

    private void OnJumpScrollClick(object sender, RoutedEventArgs e)
    {
        if (_showingGrid)
        {
            ProjectionPageScroll.ScrollToVerticalOffset(0);
            _showingGrid = false;
            // The glyph and tooltip are swapped to show the direction the next click will take.
            JumpScrollGlyph.Text = "\uE70D";
            JumpScrollButton.ToolTip = "Jump down to captions and grid";
            return;
        }

        // Toolbar's top edge in ScrollViewer content coordinates.
        Point toolbarInScroll = ToolbarSection
            .TransformToVisual(ProjectionPageScroll)
            .Transform(new Point(0, 0));
        // The transform gives the toolbar's position relative to the visible area, so adding the
        // current offset turns it into a content offset; for example, 150 below the viewport top
        // at offset 400 gives a target of 550.
        double target = toolbarInScroll.Y + ProjectionPageScroll.VerticalOffset;

        ProjectionPageScroll.ScrollToVerticalOffset(System.Math.Max(0, target));
        _showingGrid = true;
        JumpScrollGlyph.Text = "\uE70E";
        JumpScrollButton.ToolTip = "Jump back to top of page";
    }

    private void OnProjectionReportClick(object sender, RoutedEventArgs e)
    {
        // Returns silently unless both the window's and this control's contexts have the expected
        // types.
        if (Window.GetWindow(this)?.DataContext is not MainViewModel workbench ||
            DataContext is not ProjectionSectionViewModel projection)
        {
            return;
        }

        // Refreshing first makes the empty check and the export use rows built from current
        // inputs.
        projection.Refresh();
        if (projection.Rows.Count == 0)
        {
            MessageBox.Show("Build a projection before creating a report.", "Projection Report",
                MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        string householdName = string.IsNullOrWhiteSpace(workbench.General.Primary.LastName)
            ? "Retirement Plan"
            : workbench.General.Primary.LastName.Trim() + " Household";
        // Swaps each character invalid in file names for '_', so "O/Brien Household" becomes
        // "O_Brien Household"; the unaltered name is still passed to the report.
        string safeHouseholdName = string.Concat(householdName.Select(character =>
            Path.GetInvalidFileNameChars().Contains(character) ? '_' : character));

        var dialog = new SaveFileDialog
        {
            Title = "Save projection report",
            Filter = "PDF document (*.pdf)|*.pdf",
            DefaultExt = ".pdf",
            AddExtension = true,
            FileName = $"{safeHouseholdName} Projection Report {System.DateTime.Today:yyyy-MM-dd}.pdf"
        };

        // ShowDialog returns a nullable bool, and anything other than true (cancel or close)
        // aborts.
        if (dialog.ShowDialog(Window.GetWindow(this)) != true)
        {
            return;
        }

        // Any exception from capturing the profile or writing the PDF is shown in an error box,
        // and the status message is then left unchanged.
        try
        {
            PlannerProfile profile = workbench.CaptureProfileForReport();
            ProjectionPdfReportService.Create(dialog.FileName, profile, projection.Rows.ToList(), householdName);
            workbench.SetStatusMessage($"Projection report saved: {Path.GetFileName(dialog.FileName)}");
            MessageBox.Show($"Projection report saved to:\n{dialog.FileName}", "Report created",
                MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (System.Exception ex)
        {
            MessageBox.Show($"The projection report could not be created.\n\n{ex.Message}",
                "Projection Report", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void AttachHostScrollViewer()
    {
        // Detaching first keeps repeated Loaded events from subscribing the handler twice.
        DetachHostScrollViewer();

        _hostScrollViewer = FindAncestor<ScrollViewer>(this);
        if (_hostScrollViewer == null)
        {
            return;
        }

        _hostScrollViewer.SizeChanged += OnHostScrollViewerSizeChanged;
    }

    private void DetachHostScrollViewer()
    {
        if (_hostScrollViewer == null)
        {
            return;
        }

        _hostScrollViewer.SizeChanged -= OnHostScrollViewerSizeChanged;
        _hostScrollViewer = null;
    }

    private void OnHostScrollViewerSizeChanged(object sender, SizeChangedEventArgs e)
    {
        SyncViewportHeight();
    }

    private void SyncViewportHeight()
    {
        if (_hostScrollViewer == null || !IsLoaded)
        {
            return;
        }

        // ViewportHeight can be 0 before layout, so the fallback uses ActualHeight minus vertical
        // padding.
        double viewport = _hostScrollViewer.ViewportHeight;
        if (viewport <= 0)
        {
            viewport = System.Math.Max(0,
                _hostScrollViewer.ActualHeight
                - _hostScrollViewer.Padding.Top
                - _hostScrollViewer.Padding.Bottom);
        }

        if (viewport > 0)
        {
            // Height never drops below 280: a 200 viewport yields 280 and a 900 viewport yields
            // 900; a zero result leaves Height as it was.
            Height = System.Math.Max(280, viewport);
        }
    }

    /// <summary>
    /// Walks up the visual tree starting with the given element itself, returning the first match
    /// or null at the root.
    /// </summary>
    private static T? FindAncestor<T>(DependencyObject? current) where T : DependencyObject
    {
        while (current != null)
        {
            if (current is T typed)
            {
                return typed;
            }

            current = VisualTreeHelper.GetParent(current);
        }

        return null;
    }
}
