using System.Linq;
using System.Windows.Controls;
using System.Windows.Input;

namespace RetirementPlanner.Views;

/// <summary>
/// Interaction logic for PersonEditorView.xaml
/// </summary>
public partial class PersonEditorView : UserControl
{
    public PersonEditorView()
    {
        InitializeComponent();
    }

    /// <summary>Accepts ASCII digits only.</summary>
    private void OnDigitsOnlyInput(object sender, TextCompositionEventArgs e)
    {
        // Setting Handled rejects the whole composition if any character is not 0-9. Empty text
        // passes.
        e.Handled = !e.Text.All(char.IsAsciiDigit);
    }
}
