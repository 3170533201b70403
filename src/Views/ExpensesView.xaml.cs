/*
 * Handles delete clicks on expense rows by taking the view model from DataContext and the row from
 * the sender's Tag, ignoring rows without content, confirming with a Yes/No box that defaults to
 * No, and then running DeleteExpenseCommand if it can execute.
 */
using System.Windows;
using System.Windows.Controls;
using RetirementPlanner.ViewModels;

namespace RetirementPlanner.Views;

/// <summary>
/// Interaction logic for ExpensesView.xaml
/// </summary>
public partial class ExpensesView : UserControl
{
    public ExpensesView()
    {
        InitializeComponent();
    }

    private void OnDeleteExpenseClick(object sender, RoutedEventArgs e)
    {
        if (DataContext is not ExpensesSectionViewModel vm)
        {
            return;
        }

        if (sender is not FrameworkElement { Tag: ExpenseRowViewModel row } || !row.HasContent)
        {
            return;
        }

        // A blank expense type falls back to "this expense"; otherwise the trimmed type is quoted,
        // so " Rent " becomes "Rent".
        string label = string.IsNullOrWhiteSpace(row.ExpenseType) ? "this expense" : $"\"{row.ExpenseType.Trim()}\"";
        MessageBoxResult confirmation = MessageBox.Show(
            $"Delete {label} from the plan?",
            "Delete expense",
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning,
            MessageBoxResult.No);

        // Any result other than Yes, including closing the box, cancels the delete.
        if (confirmation != MessageBoxResult.Yes)
        {
            return;
        }

        if (vm.DeleteExpenseCommand.CanExecute(row))
        {
            vm.DeleteExpenseCommand.Execute(row);
        }
    }
}
