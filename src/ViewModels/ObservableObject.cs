using System.Collections;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace RetirementPlanner.ViewModels;

/// <summary>
/// Base class for every bindable object in the app. Provides property-changed notification
/// plus <see cref="INotifyDataErrorInfo"/> support for validation feedback, without pulling in
/// a framework dependency.
/// </summary>
public abstract class ObservableObject : INotifyPropertyChanged, INotifyDataErrorInfo
{
    /// <summary>
    /// Property names are matched case-sensitively.
    /// </summary>
    private readonly Dictionary<string, List<string>> _errors =
        new(StringComparer.Ordinal);

    public event PropertyChangedEventHandler? PropertyChanged;

    public event EventHandler<DataErrorsChangedEventArgs>? ErrorsChanged;

    public bool HasErrors => _errors.Count > 0;

    /// <summary>
    /// Assigns a field and raises <see cref="PropertyChanged"/> when the value actually changes.
    /// </summary>
    /// <returns>True when the value changed.</returns>
    protected bool SetProperty<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        // Equal values return false without raising PropertyChanged, so setting the same value
        // again does not refresh bindings.
        if (EqualityComparer<T>.Default.Equals(field, value))
        {
            return false;
        }

        field = value;
        OnPropertyChanged(propertyName);
        return true;
    }

    protected void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

    /// <inheritdoc />
    public IEnumerable GetErrors(string? propertyName)
    {
        if (string.IsNullOrEmpty(propertyName))
        {
            // A null or empty name asks for all messages of the object, flattened into one new
            // list.
            return _errors.SelectMany(pair => pair.Value).ToList();
        }

        return _errors.TryGetValue(propertyName, out var messages)
            ? messages
            : Array.Empty<string>();
    }

    /// <summary>
    /// Replaces the validation messages for a property and notifies bound views.
    /// </summary>
    protected void SetErrors(string propertyName, IEnumerable<string> errors)
    {
        // The messages are materialized once, so a lazy sequence is not enumerated twice.
        var messages = errors.ToList();
        var hadErrors = _errors.ContainsKey(propertyName);

        if (messages.Count == 0)
        {
            if (!hadErrors)
            {
                return;
            }

            _errors.Remove(propertyName);
        }
        else
        {
            // An identical message list skips both events, so views are not refreshed for no
            // change.
            if (hadErrors && _errors[propertyName].SequenceEqual(messages))
            {
                return;
            }

            _errors[propertyName] = messages;
        }

        ErrorsChanged?.Invoke(this, new DataErrorsChangedEventArgs(propertyName));
        // HasErrors is announced on every change of the error set, even when its value stays true.
        OnPropertyChanged(nameof(HasErrors));
    }

    protected void ClearErrors(string propertyName) => SetErrors(propertyName, Array.Empty<string>());
}
