/*
 * Code-behind for the snapshot list: Enter in the name box runs the rename command, and the delete
 * button confirms before removing the selected snapshot.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using RetirementPlanner.ViewModels;

namespace RetirementPlanner.Views;

public partial class SnapshotsView : UserControl
{
    public SnapshotsView()
    {
        InitializeComponent();
    }

    private void OnSnapshotNameKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter)
        {
            return;
        }

        // The key is left unhandled when rename cannot run, so Enter keeps its normal behavior.
        if (DataContext is not SnapshotsSectionViewModel section ||
            !section.RenameSnapshotCommand.CanExecute(null))
        {
            return;
        }

        e.Handled = true;
        section.RenameSnapshotCommand.Execute(null);
    }

    private void OnDeleteSnapshotClick(object sender, RoutedEventArgs e)
    {
        if (DataContext is not SnapshotsSectionViewModel section || section.SelectedSnapshot == null)
        {
            return;
        }

        // The label is read before the dialog opens; No is the default button, so Enter keeps the
        // snapshot.
        string label = section.SelectedSnapshot.DisplayLabel;
        MessageBoxResult result = MessageBox.Show(
            $"Delete snapshot \"{label}\"?\n\nThis cannot be undone.",
            "Delete snapshot",
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning,
            MessageBoxResult.No);

        if (result == MessageBoxResult.Yes)
        {
            section.RemoveSelectedSnapshot();
        }
    }
}
