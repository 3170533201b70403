using System.Windows.Controls;

namespace RetirementPlanner.Views;

/// <summary>
/// Interaction logic for IncomeView.xaml
/// </summary>
public partial class IncomeView : UserControl
{
    /// <summary>
    /// The code-behind only loads the XAML and has no handlers.
    /// </summary>
    public IncomeView()
    {
        InitializeComponent();
    }
}
