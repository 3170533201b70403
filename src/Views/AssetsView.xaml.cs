/*
 * Handles delete clicks for financial and physical asset rows. Each handler takes the section view
 * model from DataContext and the row from the clicked element's Tag, ignores rows without content,
 * asks for confirmation, and then runs the matching delete command if it can execute.
 * ConfirmDelete builds the prompt both handlers share.
 */
using System.Windows;
using System.Windows.Controls;
using RetirementPlanner.ViewModels;

namespace RetirementPlanner.Views;

/// <summary>
/// Interaction logic for AssetsView.xaml
/// </summary>
public partial class AssetsView : UserControl
{
    public AssetsView()
    {
        InitializeComponent();
    }

    private void OnDeleteFinancialAssetClick(object sender, RoutedEventArgs e)
    {
        if (DataContext is not AssetsSectionViewModel vm)
        {
            return;
        }

        // Rows without content return before any prompt appears.
        if (sender is not FrameworkElement { Tag: FinancialAssetRowViewModel row } || !row.HasContent)
        {
            return;
        }

        if (!ConfirmDelete(row.AssetType))
        {
            return;
        }

        // CanExecute is checked only after the user confirms, so a command that refuses does
        // nothing and shows no message.
        if (vm.DeleteFinancialAssetCommand.CanExecute(row))
        {
            vm.DeleteFinancialAssetCommand.Execute(row);
        }
    }

    private void OnDeletePhysicalAssetClick(object sender, RoutedEventArgs e)
    {
        if (DataContext is not AssetsSectionViewModel vm)
        {
            return;
        }

        if (sender is not FrameworkElement { Tag: PhysicalAssetRowViewModel row } || !row.HasContent)
        {
            return;
        }

        if (!ConfirmDelete(row.AssetType))
        {
            return;
        }

        if (vm.DeletePhysicalAssetCommand.CanExecute(row))
        {
            vm.DeletePhysicalAssetCommand.Execute(row);
        }
    }

    private bool ConfirmDelete(string assetType)
    {
        // A blank type gives "Delete this asset from the plan?", while " Car " gives "Delete "Car"
        // from the plan?".
        string label = string.IsNullOrWhiteSpace(assetType) ? "this asset" : $"\"{assetType.Trim()}\"";
        // No is the default button, so Enter declines; only Yes returns true.
        return MessageBox.Show(
                $"Delete {label} from the plan?",
                "Delete asset",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning,
                MessageBoxResult.No)
            == MessageBoxResult.Yes;
    }
}
