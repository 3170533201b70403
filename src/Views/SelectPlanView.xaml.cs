/*
 * Code-behind for the plan picker, whose DataContext is either a SelectPlanSectionViewModel
 * wrapping the plans or a PlanSelectionViewModel itself. It follows DataContext changes so exactly
 * one PropertyChanged subscription exists, and focuses the new-name box when creation starts. Open
 * and delete go through MainViewModel taken from the window's DataContext. Enter and Escape in the
 * name box create or cancel.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using RetirementPlanner.ViewModels;

namespace RetirementPlanner.Views;

public partial class SelectPlanView : UserControl
{
    public SelectPlanView()
    {
        InitializeComponent();

        DataContextChanged += OnDataContextChanged;
    }

    /// <summary>
    /// Resolves either DataContext shape to the plan list, or null for anything else.
    /// </summary>
    private PlanSelectionViewModel? Plans =>
        DataContext is SelectPlanSectionViewModel section
            ? section.Plans
            : DataContext as PlanSelectionViewModel;

    private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        // The old context's subscription is removed before the new one is added, so switching
        // contexts never leaves two handlers firing.
        if (e.OldValue is SelectPlanSectionViewModel oldSection)
        {
            oldSection.Plans.PropertyChanged -= OnPlansPropertyChanged;
        }
        else if (e.OldValue is PlanSelectionViewModel oldPlans)
        {
            oldPlans.PropertyChanged -= OnPlansPropertyChanged;
        }

        var plans = Plans;
        if (plans != null)
        {
            plans.PropertyChanged += OnPlansPropertyChanged;
        }
    }

    private void OnPlansPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Reacts only when IsCreating becomes true; selecting all lets typing replace any
        // prefilled name.
        if (e.PropertyName == nameof(PlanSelectionViewModel.IsCreating)
            && sender is PlanSelectionViewModel { IsCreating: true })
        {
            NewPlanNameBox.Focus();
            NewPlanNameBox.SelectAll();
        }
    }

    private void OnOpenClick(object sender, RoutedEventArgs e)
    {
        RequestOpenPlan();
    }

    private void OnPlanDoubleClick(object sender, MouseButtonEventArgs e)
    {
        RequestOpenPlan();
    }

    private void OnDeleteClick(object sender, RoutedEventArgs e)
    {
        // Does nothing when the window's DataContext is not a MainViewModel.
        if (Window.GetWindow(this)?.DataContext is MainViewModel workbench)
        {
            workbench.DeleteSelectedPlan();
        }
    }

    private void RequestOpenPlan()
    {
        if (Window.GetWindow(this)?.DataContext is MainViewModel workbench)
        {
            workbench.OpenSelectedPlan();
        }
    }

    private void OnNewPlanNameKeyDown(object sender, KeyEventArgs e)
    {
        var plans = Plans;
        if (plans == null)
        {
            return;
        }

        // Enter is consumed only when creation can run; otherwise the key passes on. Escape always
        // cancels without a CanExecute check.
        if (e.Key == Key.Enter && plans.CreateCommand.CanExecute(null))
        {
            e.Handled = true;
            plans.CreateCommand.Execute(null);
        }
        else if (e.Key == Key.Escape)
        {
            e.Handled = true;
            plans.CancelCreateCommand.Execute(null);
        }
    }
}
