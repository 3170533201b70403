/*
 * Dialog code-behind that feeds PasswordBox contents to MasterPasswordViewModel as SecureString,
 * on every change and again at submission. The confirmation box is passed only when the view model
 * requires it, and the current-password box only in change mode. The window closes with
 * DialogResult true only after a successful submit. Inputs are cleared both on success and on
 * close.
 */
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using RetirementPlanner.ViewModels;

namespace RetirementPlanner.Views;

/// <summary>
/// Modal window used to create, unlock or change the master password.
/// </summary>
public partial class MasterPasswordWindow : Window
{
    private readonly MasterPasswordViewModel _viewModel;

    public MasterPasswordWindow(MasterPasswordViewModel viewModel)
    {
        _viewModel = viewModel;
        InitializeComponent();
        DataContext = viewModel;
        Loaded += (_, _) =>
        {
            // In change mode typing starts in the current-password box; otherwise it starts in the
            // new or unlock password box.
            if (_viewModel.IsChangeMode)
            {
                CurrentPasswordInput.Focus();
            }
            else
            {
                PasswordInput.Focus();
            }
        };
    }

    /// <summary>
    /// Pushes the latest values on every keystroke, so state such as CanSubmit can be recomputed.
    /// </summary>
    private void OnPasswordChanged(object sender, RoutedEventArgs e)
    {
        _viewModel.UpdateFrom(
            PasswordInput.SecurePassword,
            _viewModel.RequiresConfirmation ? ConfirmInput.SecurePassword : null,
            _viewModel.IsChangeMode ? CurrentPasswordInput.SecurePassword : null);
    }

    private void OnPasswordKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            e.Handled = true;
            // Enter and the submit button share one path, which is ignored while CanSubmit is
            // false.
            _ = SubmitAsync();
        }
    }

    private void OnSubmitClick(object sender, RoutedEventArgs e) => _ = SubmitAsync();

    private async Task SubmitAsync()
    {
        if (!_viewModel.CanSubmit)
        {
            return;
        }

        // Only the main and current passwords are submitted; the confirmation value reaches the
        // view model solely through UpdateFrom.
        if (await _viewModel.SubmitAsync(
            PasswordInput.SecurePassword,
            _viewModel.IsChangeMode ? CurrentPasswordInput.SecurePassword : null))
        {
            ClearInputs();
            DialogResult = true;
            return;
        }

        // Keep the window open on a wrong password so the user can retry.
        if (_viewModel.IsUnlockMode)
        {
            // The entry to retry is selected for overtyping. Create mode has no branch here and
            // leaves focus unchanged.
            PasswordInput.SelectAll();
            PasswordInput.Focus();
        }
        else if (_viewModel.IsChangeMode)
        {
            CurrentPasswordInput.SelectAll();
            CurrentPasswordInput.Focus();
        }
    }

    private void ClearInputs()
    {
        PasswordInput.Clear();
        ConfirmInput.Clear();
        CurrentPasswordInput.Clear();
    }

    private void OnHeaderDrag(object sender, MouseButtonEventArgs e)
    {
        if (e.ChangedButton == MouseButton.Left)
        {
            DragMove();
        }
    }

    private void OnCloseClick(object sender, RoutedEventArgs e)
    {
        ClearInputs();
        // Setting DialogResult to false closes the modal window, and ShowDialog reports false.
        DialogResult = false;
    }
}
