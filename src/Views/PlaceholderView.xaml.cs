using System.Windows.Controls;

namespace RetirementPlanner.Views;

/// <summary>
/// Interaction logic for PlaceholderView.xaml
/// </summary>
public partial class PlaceholderView : UserControl
{
    /// <summary>
    /// The code-behind only loads the XAML and has no handlers.
    /// </summary>
    public PlaceholderView()
    {
        InitializeComponent();
    }
}
