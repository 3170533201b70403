/*
 * Asks for confirmation before deleting a liability row. The row comes from the clicked element's
 * Tag, and deletion goes through the section view model's command.
 */
using System.Windows;
using System.Windows.Controls;
using RetirementPlanner.ViewModels;

namespace RetirementPlanner.Views;

/// <summary>
/// Interaction logic for LiabilitiesView.xaml
/// </summary>
public partial class LiabilitiesView : UserControl
{
    public LiabilitiesView()
    {
        InitializeComponent();
    }

    private void OnDeleteLiabilityClick(object sender, RoutedEventArgs e)
    {
        // Nothing happens unless all three hold: DataContext is the section view model, the sender
        // carries a LiabilityRowViewModel Tag, and the row has content. Empty rows are skipped
        // without asking.
        if (DataContext is not LiabilitiesSectionViewModel section ||
            sender is not FrameworkElement { Tag: LiabilityRowViewModel row } ||
            !row.HasContent)
        {
            return;
        }

        var label = string.IsNullOrWhiteSpace(row.LiabilityType)
            ? "this liability"
            : "\"" + row.LiabilityType.Trim() + "\"";
        // The default button is No, so pressing Enter does not delete. Any answer other than Yes
        // stops here.
        if (MessageBox.Show(
                $"Delete {label} from the plan?",
                "Delete liability",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning,
                MessageBoxResult.No) != MessageBoxResult.Yes)
        {
            return;
        }

        // The command's own CanExecute still decides, even after the user confirms.
        if (section.DeleteLiabilityCommand.CanExecute(row))
        {
            section.DeleteLiabilityCommand.Execute(row);
        }
    }
}
