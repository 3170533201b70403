/*
 * Code-behind that only loads the TaxRmdView XAML, with no handlers.
 */
using System.Windows.Controls;

namespace RetirementPlanner.Views;

public partial class TaxRmdView : UserControl
{
    public TaxRmdView()
    {
        InitializeComponent();
    }
}
