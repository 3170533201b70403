/*
 * Code-behind for the Roth conversion delete buttons. It reads the row from the clicked element's
 * Tag, asks for confirmation, then runs the section's delete command for one-time or ongoing rows.
 */
using System.Windows;
using System.Windows.Controls;
using RetirementPlanner.ViewModels;

namespace RetirementPlanner.Views;

public partial class RothConversionsView : UserControl
{
    public RothConversionsView()
    {
        InitializeComponent();
    }

    private void OnDeleteOnetimeClick(object sender, RoutedEventArgs e)
    {
        // Rows without content are ignored, with no prompt and no deletion.
        if (DataContext is not RothConversionsSectionViewModel section ||
            sender is not FrameworkElement element ||
            element.Tag is not RothOnetimeConversionRowViewModel row ||
            !row.HasContent)
        {
            return;
        }

        if (!ConfirmDelete(row.Year))
        {
            return;
        }

        // CanExecute is checked after the prompt, so a confirmed delete can still be refused by
        // the command.
        if (section.DeleteOnetimeCommand.CanExecute(row))
        {
            section.DeleteOnetimeCommand.Execute(row);
        }
    }

    private void OnDeleteOngoingClick(object sender, RoutedEventArgs e)
    {
        if (DataContext is not RothConversionsSectionViewModel section ||
            sender is not FrameworkElement element ||
            element.Tag is not RothOngoingConversionRowViewModel row ||
            !row.HasContent)
        {
            return;
        }

        if (!ConfirmDelete(row.StartYear))
        {
            return;
        }

        if (section.DeleteOngoingCommand.CanExecute(row))
        {
            section.DeleteOngoingCommand.Execute(row);
        }
    }

    /// <summary>
    /// Names the year when known, and defaults to No so pressing Enter on the prompt keeps the
    /// conversion.
    /// </summary>
    private static bool ConfirmDelete(int? year)
    {
        string label = year.HasValue ? $"the {year.Value} conversion" : "this conversion";
        MessageBoxResult result = MessageBox.Show(
            $"Delete {label} from the plan?",
            "Delete conversion",
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning,
            MessageBoxResult.No);

        return result == MessageBoxResult.Yes;
    }
}
