/*
 * Forwards the command parameter to typed delegates only when it is a T. A null or mismatched
 * parameter makes CanExecute false and Execute do nothing.
 */
using System.Windows.Input;

namespace RetirementPlanner.ViewModels;

/// <summary>
/// Minimal generic <see cref="ICommand"/> that forwards to delegates.
/// </summary>
public sealed class RelayCommand<T>(Action<T> execute, Func<T, bool>? canExecute = null) : ICommand
    where T : class
{
    private readonly Action<T> _execute = execute ?? throw new ArgumentNullException(nameof(execute));
    private readonly Func<T, bool>? _canExecute = canExecute;

    public event EventHandler? CanExecuteChanged;

    public bool CanExecute(object? parameter)
        => parameter is T item && (_canExecute?.Invoke(item) ?? true);

    public void Execute(object? parameter)
    {
        // Execute does not consult the predicate; it only checks the parameter's type.
        if (parameter is T item)
        {
            _execute(item);
        }
    }

    public void RaiseCanExecuteChanged()
        => CanExecuteChanged?.Invoke(this, EventArgs.Empty);
}
