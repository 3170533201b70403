/*
 * Handles the PDF download button. It takes the main view model from the host window and derives a
 * household name, then asks for a save path and passes the assets and liabilities sections to
 * FinancialPdfReportService. The outcome is shown in a message box, either the saved path or the
 * exception message.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using RetirementPlanner.Services;
using RetirementPlanner.ViewModels;

namespace RetirementPlanner.Views;

/// <summary>
/// Interaction logic for GeneralView.xaml
/// </summary>
public partial class GeneralView : UserControl
{
    public GeneralView()
    {
        InitializeComponent();
    }

    private void OnDownloadPdfClick(object sender, RoutedEventArgs e)
    {
        // The view model comes from the window, not from this control's DataContext. If there is
        // no window, or it holds another type, the click does nothing.
        if (Window.GetWindow(this)?.DataContext is not MainViewModel viewModel)
        {
            return;
        }

        // A non-blank primary last name wins: it is trimmed and suffixed with " Household".
        // Otherwise the assets section's household name is used.
        var householdName = string.IsNullOrWhiteSpace(viewModel.General.Primary.LastName)
            ? viewModel.Assets.HouseholdName
            : $"{viewModel.General.Primary.LastName.Trim()} Household";
        // Every character that is invalid in a file name becomes '_'. This only affects the
        // suggested file name; the report still receives the unsanitized householdName.
        var safeName = new string(householdName
            .Select(character => Path.GetInvalidFileNameChars().Contains(character) ? '_' : character)
            .ToArray());
        var dialog = new SaveFileDialog
        {
            Title = "Save assets & liabilities report",
            Filter = "PDF document (*.pdf)|*.pdf",
            DefaultExt = ".pdf",
            AddExtension = true,
            FileName = $"{safeName} Financial Summary {DateTime.Today:yyyy-MM-dd}.pdf"
        };
        // ShowDialog returns bool?, so a cancelled or closed dialog (false or null) abandons the
        // export.
        if (dialog.ShowDialog(Window.GetWindow(this)) != true)
        {
            return;
        }

        // Any exception from report creation is caught and shown, so it does not escape the click
        // handler.
        try
        {
            FinancialPdfReportService.Create(
                dialog.FileName,
                viewModel.Assets,
                viewModel.Liabilities,
                householdName);
            MessageBox.Show("Financial report saved to:\n" + dialog.FileName,
                "Report created", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show("The PDF report could not be created.\n\n" + ex.Message,
                "Financial report", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }
}
